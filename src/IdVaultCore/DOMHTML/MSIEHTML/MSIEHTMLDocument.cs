/*
 * Wraps a native MSHTML document behind IMellaTorHTMLDocument. It holds the document through three
 * document interfaces at once and sends each member to whichever one exposes the needed call.
 * Collections, elements and event objects come back wrapped in this library's MSIE types, so
 * callers never handle mshtml objects directly. DocumentFrameDiverType names MSIEHTMLFrameDiver,
 * which reads the native document back through HTMLNativeObject2. Each instance owns its own MSIE
 * XPath processor.
 */
using System;

namespace MellaTor.IdVaultCore.DOMHTML.MSIEHTML
{
    using mshtml;
    using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
    using MellaTor.IdVaultCore.DOMHTML.XPath;
    using MellaTor.IdVaultCore.Browser;
    using SHDocVw;
    using MellaTor.IdVaultCore.Utils;

    public class MSIEHTMLDocument : IMellaTorHTMLDocument
    {
        IHTMLDocument2 m_ieHtml2Document;
        IHTMLDocument3 m_ieHtml3Document;
        IHTMLDocument4 m_ieHtml4Document;
        IXPath m_XPathProcessor;


        /// <summary>
        /// Each cast yields null when the object lacks that interface. Construction needs only one
        /// of the three to succeed, so a member that uses a missing interface depends on the caller
        /// passing a full document.
        /// </summary>
        public MSIEHTMLDocument(object htmlDoc)
        {
            m_ieHtml2Document = htmlDoc as IHTMLDocument2;
            m_ieHtml3Document = htmlDoc as IHTMLDocument3;
            m_ieHtml4Document = htmlDoc as IHTMLDocument4;

            if (m_ieHtml2Document == null && m_ieHtml3Document == null && m_ieHtml4Document == null)
            {
                throw new InvalidOperationException("Not a native IE HTML object");
            }

            m_XPathProcessor = new MellaTor.IdVaultCore.DOMHTML.XPath.MSIE.MSIEXPath();
        }

        public mshtml.IHTMLDocument2 HTMLNativeObject2
        {
            get { return this.m_ieHtml2Document; }
        }

        #region IMellaTorHTMLDocument specific to MSIE implementation

        public MellaTorBrowserType BrowserType
        {
            get { return MellaTorBrowserType.MSIE7; }
        }
        #endregion
        #region IMellaTorHTMLDocument specific to IHTMLDocument2

        public IXPath XPathProcessor
        {
            get { return this.m_XPathProcessor; }
        }

        public Type DocumentFrameDiverType
        {
            get { return typeof(MSIEHTMLFrameDiver); }
        }

        public object Url
        {
            get { return this.m_ieHtml2Document.url; }
        }

        public IMellaTorHTMLDocument ParentDocument
        {
            get {
                // A null native parentDocument makes the new wrapper's constructor throw
                // InvalidOperationException instead of returning null.
                return new MSIEHTMLDocument(this.m_ieHtml3Document.parentDocument);
            }
        }

        public string ReadyState
        {
            get { return this.m_ieHtml2Document.readyState; }
        }

        public IMellaTorHTMLElementCollection Forms
        {
            get { 
                return new MSIEHTMLElementCollection(this.m_ieHtml2Document.forms);
            }
        }
        #endregion

        #region IMellaTorHTMLDocument specific to IHTMLDocument3
        public IMellaTorHTMLElementCollection All
        {
            get 
            {
                return new MSIEHTMLElementCollection(this.m_ieHtml2Document.all);
            }
        }

        #endregion

        #region IMellaTorHTMLDocument specific to IHTMLDocument4

        public IMellaTorHTMLElement ElementFromPoint(int x, int y)
        {
            // A null hit from the native call is passed through as null; any other result is
            // mapped to its most specific wrapper type.
            return MSIEHTMLElement.GetMappedHTMLElement(m_ieHtml2Document.elementFromPoint(x, y));
        }
        #endregion
        #region IMellaTorHTMLDocument Members

        public IMellaTorHTMLEventObj CreateEventObject(ref object obj)
        {
            // Passes obj by reference to the native call and wraps the returned event object, so
            // MSIEHTMLElement.FireEvent can unwrap it again.
            return new MSIEHTMLEventObj(m_ieHtml4Document.CreateEventObject(ref obj));
        }

        public IMellaTorHTMLElementCollection GetElementsByName(string name)
        {
            return new MSIEHTMLElementCollection(m_ieHtml3Document.getElementsByName(name));
        }

        public IMellaTorHTMLElementCollection GetElementsByTagName(string tagName)
        {
            return new MSIEHTMLElementCollection(m_ieHtml3Document.getElementsByTagName(tagName));
        }

        #endregion
    }
}
