/*
 * Sign-on exception for a hidden element. It holds a message, with a default when none is given,
 * an optional inner exception, and the protected constructor used when deserializing.
 */
using System;
using System.Runtime.Serialization;

using MellaTor.IdVaultCore.FavoriteInfoNS;

namespace MellaTor.IdVaultCore.SignOn
{
    [Serializable]
    public class SignOnOptionElementHiddenException : IDVaultSignOnException
    {
        public SignOnOptionElementHiddenException() : base("Hidden element found.") { }
        public SignOnOptionElementHiddenException(string msg) : base(msg) { }
        public SignOnOptionElementHiddenException(string msg, Exception innerException) : base(msg, innerException) { }
        protected SignOnOptionElementHiddenException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
