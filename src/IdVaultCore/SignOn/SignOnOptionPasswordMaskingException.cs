/*
 * Sign-on exception for a site's password masking. ErrorInfo can hold the related FormInfo entry,
 * and callers assign it, as no constructor sets it.
 */
using System;
using System.Runtime.Serialization;

using MellaTor.IdVaultCore.FavoriteInfoNS;

namespace MellaTor.IdVaultCore.SignOn
{
    [Serializable]
    public class SignOnOptionPasswordMaskingException : IDVaultSignOnException
    {
        private FormInfo errorInfo;

        public SignOnOptionPasswordMaskingException() : base("The site uses some password masking techniques") { }
        public SignOnOptionPasswordMaskingException(string msg) : base(msg) { }
        public SignOnOptionPasswordMaskingException(string msg, Exception innerException) : base(msg, innerException) { }
        protected SignOnOptionPasswordMaskingException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// A simple get and set with no checks, null by default.
        /// </summary>
        public FormInfo ErrorInfo
        {
            get { return errorInfo; }
            set { errorInfo = value; }
        }
    }
}
