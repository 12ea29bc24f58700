/*
 * Sign-on exception that can carry the related FormInfo entry through ErrorInfo. No constructor
 * sets it, so callers assign it after construction.
 */
using System;
using System.Runtime.Serialization;

using MellaTor.IdVaultCore.FavoriteInfoNS;

namespace MellaTor.IdVaultCore.SignOn
{
    [Serializable]
    public class SignOnOptionIncorrectLoginException : IDVaultSignOnException
    {
        private FormInfo errorInfo;

        public SignOnOptionIncorrectLoginException() : base("Options was supplied that form does not present as a choice.") { }
        public SignOnOptionIncorrectLoginException(string msg) : base(msg) { }
        public SignOnOptionIncorrectLoginException(string msg, Exception innerException) : base(msg, innerException) { }
        protected SignOnOptionIncorrectLoginException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// A plain get and set over errorInfo with no checks, null until assigned.
        /// </summary>
        public FormInfo ErrorInfo
        {
            get { return errorInfo; }
            set { errorInfo = value; }
        }
    }
}
