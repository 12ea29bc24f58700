/*
 * Wraps a single native MSHTML element behind IMellaTorHTMLElement, holding it through three
 * element interfaces and sending each member to the one that defines the call.
 * GetMappedHTMLElement is the entry point: it picks the most specific wrapper subclass for a
 * native object. Every member that returns a related element or collection goes back through it or
 * through MSIEHTMLElementCollection. Top and Left add cached page positions, computed by walking
 * the offsetParent chain. The static background helpers reach the native style of any wrapper from
 * this library.
 */
using System;

namespace MellaTor.IdVaultCore.DOMHTML.MSIEHTML
{
    using mshtml;
    using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
    using MellaTor.IdVaultCore.DOMHTML.XPath;
    using MellaTor.IdVaultCore.Browser;
    using MellaTor.Common.MSIEHTML;


    /// <summary>
    /// IE Html Element, helper method is the GetMappedHTMLElement
    /// </summary>
    public class MSIEHTMLElement : IMellaTorHTMLElement
    {
        IHTMLElement m_ieHTMLElement;
        IHTMLElement2 m_ieHTMLElement2;
        IHTMLElement3 m_ieHTMLElement3;

        /// <summary>
        /// Being protected, it can be reached only from subclasses and from GetMappedHTMLElement.
        /// Each cast yields null instead of throwing when the interface is missing.
        /// </summary>
        protected MSIEHTMLElement(Object element)
        {
            this.m_ieHTMLElement = element as IHTMLElement;
            this.m_ieHTMLElement2 = element as IHTMLElement2;
            this.m_ieHTMLElement3 = element as IHTMLElement3;
        }


        /// <summary>
        /// mapper method, takes a mshtml element and maps it into mellaTorHTMLElement
        /// </summary>
        /// <param name="element">HTML element to map over</param>
        /// <returns>MellaTor mappedElement</returns>
        public static MSIEHTMLElement GetMappedHTMLElement(Object element)
        {
            // Null input maps to null, so callers can pass native results that may be absent
            // without checking them first.
            if (element == null) return null;
            MSIEHTMLElement mappedElement;
            // The checks run in order and the first match wins, so an object exposing several
            // element interfaces gets the earliest listed wrapper. Anything unmatched falls
            // through to a plain MSIEHTMLElement.
            if (element is IHTMLFormElement || element is IHTMLFormElement2 || element is IHTMLFormElement3)
            {
                mappedElement = new MSIEHTMLFormElement(element);
            }
            else if (element is IHTMLInputElement || element is IHTMLInputElement2)
            {
                mappedElement = new MSIEHTMLInputElement(element);
            }
            else if (element is IHTMLImgElement || element is IHTMLImgElement2)
            {
                mappedElement = new MSIEHTMLImgElement(element);
            }
            else if (element is mshtml.IHTMLAnchorElement || element is mshtml.IHTMLAnchorElement2)
            {
                mappedElement = new MSIEHTMLAnchorElement(element);
            }
            else if (element is mshtml.IHTMLButtonElement)
            {
                mappedElement = new MSIEHTMLButtonElement(element);
            }
            else if (element is mshtml.IHTMLSelectElement)
            {
                mappedElement = new MSIEHTMLSelectElement(element);
            }
            else
            {
                mappedElement = new MSIEHTMLElement(element);
            }

            return mappedElement;
        }
        #region IMellaTorHTMLElement Members

        /// <summary>
        /// This is created here so that browser specific interface methods that are non-IMellaTorHTMLElement specific can be used on objects
        /// that are encapsulated within IMellaTorHTMLElements
        /// </summary>
        public mshtml.IHTMLElement NativeElement
        {
            get
            {
                return m_ieHTMLElement;
            }
        }

        /// <summary>
        /// Writes the inline style background of the wrapped native element, passing color to the
        /// native style unchanged.
        /// </summary>
        public static void SetBackgroundForSignOnElement(IMellaTorHTMLElement inputElem, string color)
        {
            MSIEHTMLElement ieElem = inputElem as MSIEHTMLElement;
            // Only wrappers from this library carry a native element; any other
            // IMellaTorHTMLElement is silently ignored.
            IHTMLElement htmlElem = ieElem == null ? null : ieElem.NativeElement;
            if (htmlElem == null) return;
            htmlElem.style.background = color;
        }

        /// <summary>
        /// Returns null for a wrapper from another library, a wrapper without a native element, or
        /// an element with no style object; otherwise it returns the inline background string.
        /// </summary>
        public static string GetBackgroundForSignOnElement(IMellaTorHTMLElement inputElem)
        {
            MSIEHTMLElement ieElem = inputElem as MSIEHTMLElement;
            IHTMLElement htmlElem = ieElem == null ? null : ieElem.NativeElement;
            if (htmlElem == null || htmlElem.style == null) return null;
            return htmlElem.style.background;
        }
        #endregion

        #region IHTMLElement
        public object All
        {
            get
            {
                // Each read wraps the native collection in a new MSIEHTMLElementCollection, whose
                // items are mapped to wrapper types as they are accessed.
                return new MSIEHTMLElementCollection((IHTMLElementCollection)m_ieHTMLElement.all);
            }
        }

        public object Children
        {
            get
            {
                return new MSIEHTMLElementCollection((IHTMLElementCollection)m_ieHTMLElement.children);
            }
        }

        public String Id
        {
            get
            {
                return m_ieHTMLElement.id;
            }
            set
            {
                m_ieHTMLElement.id = value;
            }
        }

        public object Document
        {
            get
            {
                // Every read builds a new document wrapper, which throws InvalidOperationException
                // if the native document is null.
                return new MSIEHTMLDocument(m_ieHTMLElement.document);
            }
        }

        public IMellaTorHTMLElement ParentElement
        {
            get {
                // The check covers wrappers built from objects that lack IHTMLElement. The native
                // parent is then mapped to its most specific wrapper.
                if (m_ieHTMLElement != null)
                {
                    return GetMappedHTMLElement(m_ieHTMLElement.parentElement);
                }
                return null;
            }
        }

        public bool Visible
        {
            // Reads only the inline style. A visibility that is empty, inherited or set by a
            // stylesheet makes the getter return false, even when the element is shown.
            get {
                return m_ieHTMLElement.style.visibility == "visible";
            }
            // The setter writes only the two values the getter understands, so a value that is set
            // reads back unchanged.
            set {
                m_ieHTMLElement.style.visibility = value ? "visible" : "hidden";
            }
        }


        public int Width
        {
            get { return m_ieHTMLElement.offsetWidth; }
        }

        public int Height
        {
            get { return m_ieHTMLElement.offsetHeight; }
        }

        public int SourceIndex
        {
            get { return m_ieHTMLElement.sourceIndex; }
        }

        public String TagName
        {
            get { return m_ieHTMLElement.tagName; }
        }

        public String Title
        {
            get
            {
                return m_ieHTMLElement.title;
            }
            set
            {
                m_ieHTMLElement.title = value; 
            }
        }

        public String InnerText
        {
            get
            {
                return m_ieHTMLElement.innerText;
            }
            set
            {
                m_ieHTMLElement.innerText = value;
            }
        }

        public String InnerHTML
        {
            get
            {
                return m_ieHTMLElement.innerHTML;
            }
            set
            {
                m_ieHTMLElement.innerHTML = value;
            }
        }

        /// <summary>
        /// Mapped the same way as ParentElement; returns null when the element has no offset
        /// parent.
        /// </summary>
        public IMellaTorHTMLElement OffsetParent
        {
            get {
                if (m_ieHTMLElement != null)
                {
                    return GetMappedHTMLElement(m_ieHTMLElement.offsetParent);
                }
                return null;
            }
        }

        public string OuterHTML
        {
            get {
                return m_ieHTMLElement.outerHTML;
            }
            set {
                m_ieHTMLElement.outerHTML = value;
            }
        }

        public string OuterText
        {
            get
            {
                return m_ieHTMLElement.outerText;
            }
            set
            {
                m_ieHTMLElement.outerText= value;
            }
        }


        public int OffsetTop
        {
            get { return m_ieHTMLElement.offsetTop; }
        }

        public int OffsetLeft
        {
            get { return m_ieHTMLElement.offsetLeft; }
        }

        /// <summary>
        /// Cached page offset; only a positive value is kept, so an element sitting at zero or
        /// above is recomputed on every read.
        /// </summary>
        int top;
        /// <summary>
        /// Adds offsetTop for each element up the offsetParent chain and stops at the first element
        /// whose own offsetParent is null, leaving that element's offset out. Example: an element
        /// at 10 inside a parent at 30, whose offsetParent is the body, gives 10 + 30 = 40, and the
        /// body's offset is skipped.
        /// </summary>
        public int Top
        {
            get
            {
                if (top > 0) return top;

                top = 0;
                IHTMLElement curElem = m_ieHTMLElement;
                for (; curElem != null && curElem.offsetParent != null; curElem = curElem.offsetParent)
                {
                    top += curElem.offsetTop;
                }
                return top;
            }
            // A positive value set here is returned unchanged by later reads; zero or a negative
            // value makes the next read walk the chain again.
            set
            {
                top = value;
            }
        }

        /// <summary>
        /// Cache for Left, kept the same way as top: reads recompute until a positive sum or a
        /// positive set value is stored.
        /// </summary>
        int left;
        public int Left
        {
            get
            {
                if (left > 0) return left;

                left = 0;
                IHTMLElement curElem = m_ieHTMLElement;
                for (; curElem != null && curElem.offsetParent != null; curElem = curElem.offsetParent)
                {
                    left += curElem.offsetLeft;
                }
                return left;
            }
            set
            {
                left = value;
            }
        }


        /// <summary>
        /// The handler properties pass native handler objects through as they are, without wrapping
        /// them.
        /// </summary>
        public object OnKeyDown
        {
            get
            {
                return m_ieHTMLElement.onkeydown;
            }
            set
            {
                m_ieHTMLElement.onkeydown = value;
            }
        }

        public object OnKeyPress
        {
            get
            {
                return m_ieHTMLElement.onkeypress;
            }
            set
            {
                m_ieHTMLElement.onkeypress = value;
            }
        }

        public object OnKeyUp
        {
            get
            {
                return m_ieHTMLElement.onkeyup;
            }
            set
            {
                m_ieHTMLElement.onkeyup = value;
            }
        }

        public object OnClick
        {
            get {
                return m_ieHTMLElement.onclick;
            }
            set {
                m_ieHTMLElement.onclick = value;
            }
        }

        public object GetAttribute(string strAttributeName, int lFlags)
        {
            // Native elements that are HTMLIFrameClass instances always yield null; all others
            // pass the name and flags to the native getAttribute.
            var htmlIFrame = m_ieHTMLElement as HTMLIFrameClass;
            if (htmlIFrame == null)
            {
                return m_ieHTMLElement.getAttribute(strAttributeName, lFlags);
            }
            
             return null;
        }

        public void SetAttribute(string strAttributeName, object AttributeValue, int lFlags)
        {
            m_ieHTMLElement.setAttribute(strAttributeName, AttributeValue, lFlags);
        }

        #endregion
        #region IHTMLElement2
        public void Click()
        {
            m_ieHTMLElement.click();
        }

        /// <summary>
        /// Focus, GetAdjacentText and GetElementsByTagName go through IHTMLElement2, so the native
        /// object must expose that interface.
        /// </summary>
        public void Focus()
        {
            m_ieHTMLElement2.focus();
        }

        public String GetAdjacentText(string where)
        {
            return m_ieHTMLElement2.getAdjacentText(where);
        }

        public IMellaTorHTMLElementCollection GetElementsByTagName(string tagName)
        {
            return new MSIEHTMLElementCollection(m_ieHTMLElement2.getElementsByTagName(tagName));
        }
        #endregion
        #region IHTMLElement3
        public void FireEvent(string eventStr, ref IMellaTorHTMLEventObj eventObj)
        {
            // Unwraps the library event object to its native form for the call. The native ref
            // argument updates only the local copy, so eventObj itself is never reassigned.
            object nativeEventObj = eventObj.EventObject;
            m_ieHTMLElement3.FireEvent(eventStr, ref nativeEventObj);
        }
        #endregion
    }
}
