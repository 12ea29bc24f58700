/*
 * Base for the sign-on exceptions. Besides the standard constructors, it carries an optional
 * FavoriteInfo that subclasses or callers can set to tie a failure to a favorite.
 */
using System;
using System.Runtime.Serialization;

using MellaTor.IdVaultCore.FavoriteInfoNS;

namespace MellaTor.IdVaultCore.SignOn
{
    [Serializable]
    public class IDVaultSignOnException : Exception
    {
        public FavoriteInfo FaveInfo { get; set; }

        public IDVaultSignOnException() { }
        public IDVaultSignOnException(string msg) : base(msg) { }
        public IDVaultSignOnException(string msg, Exception innerException) : base(msg, innerException) { }
        protected IDVaultSignOnException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
