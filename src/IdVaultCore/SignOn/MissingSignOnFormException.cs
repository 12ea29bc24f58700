/*
 * Sign-on exception for a page where sign-in fields were not found. It can carry the favorite
 * through the base FaveInfo, plus an error page and a preview bitmap.
 */
using System;
using System.Runtime.Serialization;

using MellaTor.IdVaultCore.FavoriteInfoNS;

namespace MellaTor.IdVaultCore.SignOn
{
    [Serializable]
    public class MissingSignOnFormException : IDVaultSignOnException
    {
        public MissingSignOnFormException() : base("Could not detect sign-in fields on form.") { }
        public MissingSignOnFormException(string msg) : base(msg) { }
        /// <summary>
        /// Only this constructor sets FaveInfo. ErrorPage and PreviewBitmap are left for the caller
        /// to assign.
        /// </summary>
        public MissingSignOnFormException(string msg, FavoriteInfo fi) : base(msg) { FaveInfo = fi; }

        public MissingSignOnFormException(string msg, Exception innerException) : base(msg, innerException) { }
        protected MissingSignOnFormException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        public PageInfo ErrorPage { get; set; }
        public System.Drawing.Bitmap PreviewBitmap { get; set; }

    }
}
