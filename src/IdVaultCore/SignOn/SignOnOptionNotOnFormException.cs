/*
 * Sign-on exception for a value or element the form does not offer, as reported by the form-info
 * Apply methods through their ref exception. ErrorInfo can hold the related entry.
 */
using System;
using System.Runtime.Serialization;

using MellaTor.IdVaultCore.FavoriteInfoNS;

namespace MellaTor.IdVaultCore.SignOn
{
    [Serializable]
    public class SignOnOptionNotOnFormException : IDVaultSignOnException
    {
        private FormInfo errorInfo;

        public SignOnOptionNotOnFormException() : base("Options was supplied that form does not present as a choice.") { }
        public SignOnOptionNotOnFormException(string msg) : base(msg) { }
        public SignOnOptionNotOnFormException(string msg, Exception innerException) : base(msg, innerException) { }
        protected SignOnOptionNotOnFormException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// No constructor sets ErrorInfo, so it stays null until assigned.
        /// </summary>
        public FormInfo ErrorInfo
        {
            get { return errorInfo; }
            set { errorInfo = value; }
        }
    }
}
