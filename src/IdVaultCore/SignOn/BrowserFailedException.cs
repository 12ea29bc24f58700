/*
 * Sign-on exception for a browser that could not be created. It has the standard constructor set,
 * including the protected one used when deserializing.
 */
using System;
using System.Runtime.Serialization;

using MellaTor.IdVaultCore.FavoriteInfoNS;

namespace MellaTor.IdVaultCore.SignOn
{
    [Serializable]
    public class BrowserFailedException : IDVaultSignOnException
    {
        public BrowserFailedException() : base("Could not create browser.") { }
        public BrowserFailedException(string msg) : base(msg) { }
        public BrowserFailedException(string msg, Exception innerException) : base(msg, innerException) { }
        protected BrowserFailedException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    }
}
