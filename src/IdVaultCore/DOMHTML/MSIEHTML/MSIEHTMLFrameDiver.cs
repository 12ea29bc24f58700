/*
 * Lists the documents of frames embedded in an MSIE document. It enumerates the native document's
 * embedded objects and wraps each one that hosts an HTML document.
 */
using System;
using System.Collections.Generic;

namespace MellaTor.IdVaultCore.DOMHTML.MSIEHTML
{
    using MellaTor.IdVaultCore.Utils;
    using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
    using SHDocVw;
    using mshtml;

    public class MSIEHTMLFrameDiver : IMellaTorHTMLFrameDiver
    {
        MSIEHTMLDocument m_ParentDocument;
        public MSIEHTMLFrameDiver(IMellaTorHTMLDocument htmlParentDocument)
        {
            // The cast requires an MSIEHTMLDocument and throws InvalidCastException for any other
            // IMellaTorHTMLDocument.
            m_ParentDocument = (MSIEHTMLDocument)htmlParentDocument;
        }

        public List<IMellaTorHTMLDocument> GetDocumentFrames()
        {
            List<IMellaTorHTMLDocument> docs = new List<IMellaTorHTMLDocument>();

            IOleContainer doc = this.m_ParentDocument.HTMLNativeObject2 as IOleContainer;

            IEnumUnknown enumDocFrames;
            int ret = doc.EnumObjects(1, out enumDocFrames);

            // A nonzero result from EnumObjects yields an empty list instead of an exception.
            if (ret != 0)
            {
                return docs;
            }

            int fetchedItemCount;
            Object item;
            // Fetches one object per call until Next stops returning zero. Objects that are not
            // web browsers, or whose document is not an HTML document, are skipped.
            while (enumDocFrames.Next(1, out item, out fetchedItemCount) == 0)
            {
                IWebBrowser2 webBrowser2 = item as IWebBrowser2;

                if (webBrowser2 == null) continue;
                IHTMLDocument2 rawDoc = webBrowser2.Document as IHTMLDocument2;
                if (rawDoc == null) continue;

                docs.Add(new MSIEHTMLDocument(rawDoc));
            }

            return docs;
        }
    }
}
