/*
 * Exception for operations that need an HTML document. The parameterless constructor supplies a
 * fixed message, and the others pass the caller's message and inner exception through.
 */
using System;

namespace MellaTor.IdVaultCore.FavoriteInfoNS
{
    public class HTMLDocumentRequiredException : Exception
    {
        public HTMLDocumentRequiredException() : base("An HTML element is required to request the FormInfo value") { }
        public HTMLDocumentRequiredException(string msg) : base(msg) { }
        public HTMLDocumentRequiredException(string msg, Exception innerException) : base(msg, innerException) { }
    }
}
