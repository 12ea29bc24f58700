/*
 * Sign-on exception for an operation the user canceled. It falls back to a default message when
 * none is given and has the protected constructor for deserialization.
 */
using System;
using System.Runtime.Serialization;

using MellaTor.IdVaultCore.FavoriteInfoNS;

namespace MellaTor.IdVaultCore.SignOn
{
    [Serializable]
    public class UserCancelException : IDVaultSignOnException
    {
        public UserCancelException() : base("User canceled operation.") { }
        public UserCancelException(string msg) : base(msg) { }
        public UserCancelException(string msg, Exception innerException) : base(msg, innerException) { }
        protected UserCancelException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    }
}
