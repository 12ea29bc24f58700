/*
 * Sign-on exception for a missing FavoriteInfo value. It stores only a message, with a default
 * when none is given, and an inner exception, and has a protected constructor for deserialization.
 */
using System;
using System.Runtime.Serialization;

using MellaTor.IdVaultCore.FavoriteInfoNS;

namespace MellaTor.IdVaultCore.SignOn
{
    [Serializable]
    public class MissingFavoriteInfoException : IDVaultSignOnException
    {
        public MissingFavoriteInfoException() : base("No value for FavoriteInfo.") { }
        public MissingFavoriteInfoException(string msg) : base(msg) { }
        public MissingFavoriteInfoException(string msg, Exception innerException) : base(msg, innerException) { }
        protected MissingFavoriteInfoException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    }
}
