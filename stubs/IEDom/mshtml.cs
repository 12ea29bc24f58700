// Stand-in for Internet Explorer's DOM: the mshtml COM interfaces the library calls, with only the
// members it calls, implemented by an in-memory HTML DOM built with HtmlAgilityPack. It behaves as
// IE does where the library relies on it: tag names are upper case, tables get their TBODY, an
// unset on... handler reads as DBNull, visible elements have non-zero offset sizes, an event
// handler object is called through its default (DispId 0) member with the event on the window,
// and clicking a submit element submits its form through the hosting browser.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;
using HtmlAgilityPack;
using MellaTor.IdVaultCore.Utils;

namespace mshtml
{
    #region Interfaces

    public interface IHTMLDocument2
    {
        string url { get; }
        string readyState { get; }
        IHTMLElementCollection forms { get; }
        IHTMLElementCollection all { get; }
        IHTMLWindow2 parentWindow { get; }
        IHTMLElement elementFromPoint(int x, int y);
    }

    public interface IHTMLDocument3
    {
        object parentDocument { get; }
        IHTMLElementCollection getElementsByName(string v);
        IHTMLElementCollection getElementsByTagName(string v);
        IHTMLElement getElementById(string v);
    }

    public interface IHTMLDocument4
    {
        IHTMLEventObj CreateEventObject(ref object pvarEventObject);
    }

    public interface IHTMLWindow2
    {
        IHTMLEventObj @event { get; }
    }

    public interface IHTMLElement
    {
        object all { get; }
        object children { get; }
        string id { get; set; }
        object document { get; }
        IHTMLElement parentElement { get; }
        IHTMLStyle style { get; }
        int offsetWidth { get; }
        int offsetHeight { get; }
        int offsetTop { get; }
        int offsetLeft { get; }
        IHTMLElement offsetParent { get; }
        int sourceIndex { get; }
        string tagName { get; }
        string title { get; set; }
        string innerText { get; set; }
        string innerHTML { get; set; }
        string outerHTML { get; set; }
        string outerText { get; set; }
        object onkeydown { get; set; }
        object onkeypress { get; set; }
        object onkeyup { get; set; }
        object onclick { get; set; }
        object getAttribute(string strAttributeName, int lFlags);
        void setAttribute(string strAttributeName, object AttributeValue, int lFlags);
        void click();
    }

    public interface IHTMLElement2
    {
        void focus();
        string getAdjacentText(string where);
        IHTMLElementCollection getElementsByTagName(string v);
    }

    public interface IHTMLElement3
    {
        bool FireEvent(string bstrEventName, ref object pvarEventObject);
    }

    public interface IHTMLStyle
    {
        string visibility { get; set; }
        string background { get; set; }
    }

    public interface IHTMLElementCollection : IEnumerable
    {
        int length { get; set; }
        object item(object name, object index);
    }

    public interface IHTMLEventObj
    {
        int keyCode { get; set; }
        string type { get; }
        IHTMLElement srcElement { get; }
    }

    public interface IHTMLFormElement
    {
        object elements { get; }
        object onsubmit { get; set; }
        void submit();
    }

    public interface IHTMLFormElement2 { }
    public interface IHTMLFormElement3 { }
    public interface HTMLFormElement { }

    public interface DispHTMLFormElement
    {
        object all { get; }
    }

    public interface IHTMLInputElement { }
    public interface IHTMLInputElement2 { }

    public interface IHTMLImgElement
    {
        string alt { get; set; }
    }

    public interface IHTMLImgElement2 { }
    public interface IHTMLAnchorElement { }
    public interface IHTMLAnchorElement2 { }
    public interface IHTMLButtonElement { }

    public interface IHTMLSelectElement
    {
        string value { get; set; }
        IHTMLElementCollection options { get; }
    }

    #endregion

    /// <summary>
    /// A page. A browser keeps one document and loads each page it shows into it, as IE reuses a
    /// browser's document object; Submit and Navigate hand forms and links back to that browser.
    /// </summary>
    public class HTMLDocumentClass : IHTMLDocument2, IHTMLDocument3, IHTMLDocument4, IOleContainer
    {
        private readonly Dictionary<HtmlNode, HTMLElementClass> elements = new Dictionary<HtmlNode, HTMLElementClass>();
        private readonly HTMLWindowClass window = new HTMLWindowClass();
        private readonly List<SHDocVw.IWebBrowser2> frames = new List<SHDocVw.IWebBrowser2>();
        private HtmlDocument html = new HtmlDocument();
        private List<HtmlNode> documentOrder = new List<HtmlNode>();

        public HTMLDocumentClass(HTMLDocumentClass parent)
        {
            parentDocument = parent;
            readyState = "uninitialized";
        }

        /// <summary>
        /// Fetches the text of a page or frame by its address.
        /// </summary>
        public Func<Uri, string> Loader { get; set; }

        /// <summary>
        /// Where a submitted form or a clicked link goes: the address, the method and the form data.
        /// </summary>
        public Action<string, string, string> Navigate { get; set; }

        public string url { get; private set; }
        /// <summary>
        /// "loading" from the moment its browser starts a navigation, "complete" once the page is in.
        /// </summary>
        public string readyState { get; set; }
        public object parentDocument { get; private set; }

        public IHTMLWindow2 parentWindow
        {
            get { return window; }
        }

        /// <summary>
        /// Shows a page: parses it as IE would and loads its frames.
        /// </summary>
        public void Load(string pageUrl, string content)
        {
            elements.Clear();
            frames.Clear();
            url = pageUrl;
            html = new HtmlDocument();
            html.LoadHtml(content);
            AddTableBodies();
            documentOrder = html.DocumentNode.Descendants().Where(n => n.NodeType == HtmlNodeType.Element).ToList();
            foreach (HtmlNode frame in documentOrder.Where(n => n.Name == "iframe" || n.Name == "frame").ToList())
            {
                string src = frame.GetAttributeValue("src", null);
                // A frame without a src gets no document here, whereas Internet Explorer gives it
                // an empty about:blank page.
                if (src == null || Loader == null)
                    continue;
                Uri frameUri = new Uri(new Uri(pageUrl), src);
                HTMLDocumentClass frameDocument = new HTMLDocumentClass(this) { Loader = Loader, Navigate = Navigate };
                frameDocument.Load(frameUri.AbsoluteUri, Loader(frameUri));
                frames.Add(new SHDocVw.WebBrowserFrame(frameDocument));
            }
            readyState = "complete";
        }

        /// <summary>
        /// IE puts the rows of a table in a TBODY when the page does not.
        /// </summary>
        private void AddTableBodies()
        {
            foreach (HtmlNode table in html.DocumentNode.Descendants("table").ToList())
            {
                List<HtmlNode> rows = table.ChildNodes.Where(n => n.Name == "tr").ToList();
                if (rows.Count == 0)
                    continue;
                HtmlNode body = html.CreateElement("tbody");
                table.InsertBefore(body, rows[0]);
                foreach (HtmlNode row in rows)
                {
                    table.RemoveChild(row);
                    body.AppendChild(row);
                }
            }
        }

        internal HTMLElementClass Wrap(HtmlNode node)
        {
            if (node == null || node.NodeType != HtmlNodeType.Element)
                return null;
            HTMLElementClass element;
            if (!elements.TryGetValue(node, out element))
            {
                element = HTMLElementClass.Create(this, node);
                elements[node] = element;
            }
            return element;
        }

        internal int IndexOf(HtmlNode node)
        {
            return documentOrder.IndexOf(node);
        }

        internal HTMLElementCollection Collect(IEnumerable<HtmlNode> nodes)
        {
            return new HTMLElementCollection(nodes.Select(n => (object)Wrap(n)).ToList());
        }

        internal void SetEvent(IHTMLEventObj eventObj)
        {
            window.@event = eventObj;
        }

        public IHTMLElementCollection forms
        {
            get { return Collect(documentOrder.Where(n => n.Name == "form")); }
        }

        public IHTMLElementCollection all
        {
            get { return Collect(documentOrder); }
        }

        /// <summary>
        /// Ignores x and y and gives the page's body, or null when there is none; Internet Explorer
        /// gives the element drawn at that point.
        /// </summary>
        public IHTMLElement elementFromPoint(int x, int y)
        {
            return Wrap(html.DocumentNode.Descendants("body").FirstOrDefault());
        }

        public IHTMLElementCollection getElementsByName(string v)
        {
            return Collect(documentOrder.Where(n => n.GetAttributeValue("name", null) == v));
        }

        public IHTMLElementCollection getElementsByTagName(string v)
        {
            return Collect(documentOrder.Where(n => v == "*" || string.Equals(n.Name, v, StringComparison.OrdinalIgnoreCase)));
        }

        public IHTMLElement getElementById(string v)
        {
            return Wrap(documentOrder.FirstOrDefault(n => n.GetAttributeValue("id", null) == v));
        }

        /// <summary>
        /// Ignores the event passed in and gives a new, empty one; Internet Explorer's
        /// createEventObject copies the properties of an event it is given.
        /// </summary>
        public IHTMLEventObj CreateEventObject(ref object pvarEventObject)
        {
            return new HTMLEventObjClass();
        }

        /// <summary>
        /// grfFlags is ignored, and only the frames' browsers are listed; in the COM container the
        /// flags choose which kinds of embedded objects are enumerated.
        /// </summary>
        public int EnumObjects(int grfFlags, out IEnumUnknown ppenum)
        {
            ppenum = new FrameEnumerator(frames.Cast<object>().ToList());
            return 0;
        }

        private class FrameEnumerator : IEnumUnknown
        {
            private readonly List<object> items;
            private int position;

            public FrameEnumerator(List<object> items)
            {
                this.items = items;
            }

            /// <summary>
            /// Hands out at most one object per call, whatever celt asks for, and returns 1 with
            /// nothing fetched once the list is used up; the COM enumerator fills up to celt items
            /// in one call.
            /// </summary>
            public int Next(int celt, out object rgelt, out int pceltFetched)
            {
                if (position >= items.Count)
                {
                    rgelt = null;
                    pceltFetched = 0;
                    return 1;
                }
                rgelt = items[position++];
                pceltFetched = 1;
                return 0;
            }
        }
    }

    public class HTMLWindowClass : IHTMLWindow2
    {
        public IHTMLEventObj @event { get; internal set; }
    }

    public class HTMLEventObjClass : IHTMLEventObj
    {
        public int keyCode { get; set; }
        public string type { get; internal set; }
        public IHTMLElement srcElement { get; internal set; }
    }

    public class HTMLElementCollection : IHTMLElementCollection
    {
        private readonly List<object> items;

        public HTMLElementCollection(List<object> items)
        {
            this.items = items;
        }

        public int length
        {
            get { return items.Count; }
            set { items.RemoveRange(Math.Min(value, items.Count), Math.Max(0, items.Count - value)); }
        }

        /// <summary>
        /// The element at an index, or the elements with a name or id: one element, or a collection
        /// when several have it.
        /// </summary>
        public object item(object name, object index)
        {
            if (name is int)
                return (int)name < items.Count ? items[(int)name] : null;

            List<object> named = items.Where(e => ((HTMLElementClass)e).Matches(name as string)).ToList();
            if (named.Count == 0)
                return null;
            if (index is int)
                return (int)index < named.Count ? named[(int)index] : null;
            return named.Count == 1 ? named[0] : new HTMLElementCollection(named);
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    /// <summary>
    /// The inline style of an element, read from and written to its style attribute.
    /// </summary>
    public class HTMLStyleClass : IHTMLStyle, MellaTor.Web.IfacesEnumsStructsClasses.IHTMLStyle
    {
        private readonly HtmlNode node;

        internal HTMLStyleClass(HtmlNode node)
        {
            this.node = node;
        }

        internal string Get(string property)
        {
            foreach (string declaration in node.GetAttributeValue("style", string.Empty).Split(';'))
            {
                int colon = declaration.IndexOf(':');
                if (colon > 0 && declaration.Substring(0, colon).Trim().Equals(property, StringComparison.OrdinalIgnoreCase))
                    return declaration.Substring(colon + 1).Trim();
            }
            return string.Empty;
        }

        private void Set(string property, string value)
        {
            List<string> declarations = node.GetAttributeValue("style", string.Empty).Split(';')
                .Where(d => d.Trim().Length > 0 && !d.Split(':')[0].Trim().Equals(property, StringComparison.OrdinalIgnoreCase)).ToList();
            declarations.Add(property + ": " + value);
            node.SetAttributeValue("style", string.Join("; ", declarations.ToArray()));
        }

        public string visibility
        {
            get { return Get("visibility"); }
            set { Set("visibility", value); }
        }

        public string background
        {
            get { return Get("background"); }
            set { Set("background", value); }
        }

        public object backgroundColor
        {
            get { return Get("background-color"); }
            set { Set("background-color", Convert.ToString(value)); }
        }
    }

    /// <summary>
    /// An element of a page. Its kind decides which of the element interfaces it has, as in IE.
    /// </summary>
    public class HTMLElementClass : IHTMLElement, IHTMLElement2, IHTMLElement3
    {
        private static readonly string[] HandlerNames = { "onclick", "onkeydown", "onkeypress", "onkeyup", "onsubmit", "onfocus", "onblur", "onchange", "onmouseup", "onmousedown" };

        protected readonly HTMLDocumentClass owner;
        protected readonly HtmlNode node;
        private readonly Dictionary<string, object> handlers = new Dictionary<string, object>();

        protected HTMLElementClass(HTMLDocumentClass owner, HtmlNode node)
        {
            this.owner = owner;
            this.node = node;
        }

        internal static HTMLElementClass Create(HTMLDocumentClass owner, HtmlNode node)
        {
            switch (node.Name)
            {
                case "form": return new HTMLFormElementClass(owner, node);
                case "input": return new HTMLInputElementClass(owner, node);
                case "img": return new HTMLImgClass(owner, node);
                case "a": return new HTMLAnchorElementClass(owner, node);
                case "button": return new HTMLButtonElementClass(owner, node);
                case "select": return new HTMLSelectElementClass(owner, node);
                case "iframe": return new HTMLIFrameClass(owner, node);
                default: return new HTMLElementClass(owner, node);
            }
        }

        internal HtmlNode Node
        {
            get { return node; }
        }

        internal bool Matches(string nameOrId)
        {
            return nameOrId != null && (node.GetAttributeValue("name", null) == nameOrId || node.GetAttributeValue("id", null) == nameOrId);
        }

        #region Tree

        public object all
        {
            get { return owner.Collect(node.Descendants().Where(n => n.NodeType == HtmlNodeType.Element)); }
        }

        public object children
        {
            get { return owner.Collect(node.ChildNodes.Where(n => n.NodeType == HtmlNodeType.Element)); }
        }

        public object document
        {
            get { return owner; }
        }

        public IHTMLElement parentElement
        {
            get { return owner.Wrap(node.ParentNode); }
        }

        public IHTMLElementCollection getElementsByTagName(string v)
        {
            return owner.Collect(node.Descendants().Where(n => n.NodeType == HtmlNodeType.Element &&
                (v == "*" || string.Equals(n.Name, v, StringComparison.OrdinalIgnoreCase))));
        }

        public int sourceIndex
        {
            get { return owner.IndexOf(node); }
        }

        public string tagName
        {
            get { return node.Name.ToUpperInvariant(); }
        }

        #endregion

        #region Layout

        public IHTMLStyle style
        {
            get { return new HTMLStyleClass(node); }
        }

        /// <summary>
        /// Hidden inputs, and elements that are or sit in display:none or visibility:hidden, take
        /// no room; every other element is 100 wide and 20 high, below the earlier ones in its parent.
        /// </summary>
        private bool TakesRoom
        {
            get
            {
                if (node.Name == "input" && string.Equals(node.GetAttributeValue("type", string.Empty), "hidden", StringComparison.OrdinalIgnoreCase))
                    return false;
                for (HtmlNode current = node; current != null && current.NodeType == HtmlNodeType.Element; current = current.ParentNode)
                {
                    HTMLStyleClass currentStyle = new HTMLStyleClass(current);
                    if (currentStyle.Get("display") == "none" || currentStyle.Get("visibility") == "hidden")
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Internet Explorer measures the element's rendered box; here only whether the size is
        /// zero follows from the page, so code may rely on visible against hidden but not on real
        /// sizes.
        /// </summary>
        public int offsetWidth
        {
            get { return TakesRoom ? 100 : 0; }
        }

        public int offsetHeight
        {
            get { return TakesRoom ? 20 : 0; }
        }

        /// <summary>
        /// Counts 20 for each earlier sibling element that takes room, ignoring the margins, text
        /// and wrapping that Internet Explorer's layout would add: an element after two visible
        /// siblings and one hidden one gives 40.
        /// </summary>
        public int offsetTop
        {
            get
            {
                if (!TakesRoom)
                    return 0;
                int top = 0;
                for (HtmlNode sibling = node.PreviousSibling; sibling != null; sibling = sibling.PreviousSibling)
                {
                    if (sibling.NodeType == HtmlNodeType.Element && owner.Wrap(sibling).TakesRoom)
                        top += 20;
                }
                return top;
            }
        }

        /// <summary>
        /// Always 0; Internet Explorer gives the distance from the left edge of the offset parent.
        /// </summary>
        public int offsetLeft
        {
            get { return 0; }
        }

        public IHTMLElement offsetParent
        {
            get { return node.Name == "body" || node.Name == "html" ? null : parentElement; }
        }

        #endregion

        #region Content

        public string id
        {
            get { return node.GetAttributeValue("id", string.Empty); }
            set { node.SetAttributeValue("id", value); }
        }

        public string title
        {
            get { return node.GetAttributeValue("title", string.Empty); }
            set { node.SetAttributeValue("title", value); }
        }

        public virtual string innerText
        {
            get { return HtmlEntity.DeEntitize(node.InnerText); }
            set
            {
                node.RemoveAllChildren();
                node.AppendChild(node.OwnerDocument.CreateTextNode(HttpUtility.HtmlEncode(value ?? string.Empty)));
            }
        }

        public string innerHTML
        {
            get { return node.InnerHtml; }
            set { node.InnerHtml = value; }
        }

        public string outerHTML
        {
            get { return node.OuterHtml; }
            // Throws, whereas in Internet Explorer setting outerHTML replaces the element itself
            // with the parsed markup.
            set { throw new NotSupportedException("The page's elements cannot be replaced here."); }
        }

        /// <summary>
        /// Reads and writes only the element's contents, like innerText; in Internet Explorer
        /// setting outerText replaces the whole element with the text.
        /// </summary>
        public string outerText
        {
            get { return innerText; }
            set { innerText = value; }
        }

        public string getAdjacentText(string where)
        {
            HtmlNode adjacent;
            switch (where.ToLowerInvariant())
            {
                case "beforebegin": adjacent = node.PreviousSibling; break;
                case "afterbegin": adjacent = node.FirstChild; break;
                case "beforeend": adjacent = node.LastChild; break;
                default: adjacent = node.NextSibling; break;
            }
            return adjacent != null && adjacent.NodeType == HtmlNodeType.Text ? HtmlEntity.DeEntitize(adjacent.InnerText) : string.Empty;
        }

        #endregion

        #region Attributes

        /// <summary>
        /// Reads an attribute as IE does: "value", "checked" and "selected" give the element's
        /// state, "style" its style object, an on... name its handler (DBNull when none is set),
        /// any other the attribute's text or null.
        /// </summary>
        public virtual object getAttribute(string strAttributeName, int lFlags)
        {
            // lFlags is ignored and names match in any case; Internet Explorer's flags can ask for
            // case-sensitive matching or for the value as a string.
            string name = strAttributeName.ToLowerInvariant();
            if (name == "style")
                return style;
            if (Array.IndexOf(HandlerNames, name) >= 0)
                return Handler(name);
            if (name == "checked" || name == "selected")
                return node.Attributes[name] != null;
            return node.GetAttributeValue(name, null);
        }

        public virtual void setAttribute(string strAttributeName, object AttributeValue, int lFlags)
        {
            string name = strAttributeName.ToLowerInvariant();
            if (Array.IndexOf(HandlerNames, name) >= 0)
            {
                handlers[name] = AttributeValue;
                return;
            }
            string value = Convert.ToString(AttributeValue);
            if (name == "checked" || name == "selected")
            {
                bool on = !string.IsNullOrEmpty(value) && !string.Equals(value, bool.FalseString, StringComparison.OrdinalIgnoreCase);
                if (on && name == "selected")
                {
                    foreach (HtmlNode sibling in node.ParentNode.ChildNodes.Where(n => n.Name == "option"))
                        sibling.Attributes.Remove("selected");
                }
                if (on)
                    node.SetAttributeValue(name, name);
                else
                    node.Attributes.Remove(name);
                return;
            }
            node.SetAttributeValue(name, value);
        }

        #endregion

        #region Events

        private object Handler(string name)
        {
            object handler;
            if (handlers.TryGetValue(name, out handler))
                return handler ?? DBNull.Value;
            return node.GetAttributeValue(name, null) ?? (object)DBNull.Value;
        }

        public object onkeydown { get { return Handler("onkeydown"); } set { handlers["onkeydown"] = value; } }
        public object onkeypress { get { return Handler("onkeypress"); } set { handlers["onkeypress"] = value; } }
        public object onkeyup { get { return Handler("onkeyup"); } set { handlers["onkeyup"] = value; } }
        public object onclick { get { return Handler("onclick"); } set { handlers["onclick"] = value; } }

        /// <summary>
        /// Calls the element's handler for the event with the event on the window: a handler
        /// object through its DispId(0) member, a delegate directly. Script text is not run.
        /// </summary>
        public bool FireEvent(string bstrEventName, ref object pvarEventObject)
        {
            HTMLEventObjClass eventObj = pvarEventObject as HTMLEventObjClass ?? new HTMLEventObjClass();
            eventObj.type = bstrEventName.StartsWith("on") ? bstrEventName.Substring(2) : bstrEventName;
            eventObj.srcElement = this;
            CallHandler(Handler(bstrEventName.ToLowerInvariant()), eventObj);
            // Always true; Internet Explorer's fireEvent gives false when a handler cancels the
            // event.
            return true;
        }

        protected void CallHandler(object handler, HTMLEventObjClass eventObj)
        {
            if (handler == null || handler is DBNull || handler is string)
                return;

            owner.SetEvent(eventObj);
            try
            {
                Delegate callback = handler as Delegate;
                if (callback != null)
                {
                    callback.DynamicInvoke(callback.Method.GetParameters().Length == 0 ? new object[0] : new object[] { eventObj });
                    return;
                }
                MethodInfo defaultMember = handler.GetType().GetMethods().FirstOrDefault(m =>
                    m.GetCustomAttributes(typeof(DispIdAttribute), true).Cast<DispIdAttribute>().Any(d => d.Value == 0));
                if (defaultMember != null)
                    defaultMember.Invoke(handler, null);
            }
            finally
            {
                owner.SetEvent(null);
            }
        }

        /// <summary>
        /// Only fires onfocus: nothing records which element has focus, and the element that had it
        /// gets no onblur, as it would in Internet Explorer.
        /// </summary>
        public void focus()
        {
            object eventObj = null;
            FireEvent("onfocus", ref eventObj);
        }

        /// <summary>
        /// Fires onclick, then does what a click does to the element.
        /// </summary>
        public void click()
        {
            object eventObj = null;
            FireEvent("onclick", ref eventObj);
            OnClicked();
        }

        protected virtual void OnClicked()
        {
        }

        internal HTMLFormElementClass Form
        {
            get
            {
                HtmlNode current = node.ParentNode;
                while (current != null && current.Name != "form")
                    current = current.ParentNode;
                return (HTMLFormElementClass)owner.Wrap(current);
            }
        }

        #endregion
    }

    public class HTMLFormElementClass : HTMLElementClass, IHTMLFormElement, IHTMLFormElement2, IHTMLFormElement3
    {
        internal HTMLFormElementClass(HTMLDocumentClass owner, HtmlNode node) : base(owner, node) { }

        public object elements
        {
            get { return owner.Collect(node.Descendants().Where(n => n.Name == "input" || n.Name == "select" || n.Name == "textarea" || n.Name == "button")); }
        }

        public object onsubmit
        {
            get { return getAttribute("onsubmit", 0); }
            set { setAttribute("onsubmit", value, 0); }
        }

        /// <summary>
        /// Fires onsubmit, as a submit button's click does, then submits.
        /// </summary>
        internal void SubmitFromButton()
        {
            object eventObj = null;
            FireEvent("onsubmit", ref eventObj);
            // The form is sent whatever the onsubmit handler did; in Internet Explorer a handler
            // that cancels the event stops the submit.
            submit();
        }

        /// <summary>
        /// Sends the form's fields to its action, through the browser that shows the page.
        /// </summary>
        public void submit()
        {
            List<string> fields = new List<string>();
            foreach (HtmlNode field in node.Descendants().Where(n => n.Name == "input" || n.Name == "select" || n.Name == "textarea"))
            {
                string name = field.GetAttributeValue("name", null);
                if (string.IsNullOrEmpty(name))
                    continue;
                string type = field.GetAttributeValue("type", "text").ToLowerInvariant();
                if ((type == "checkbox" || type == "radio") && field.Attributes["checked"] == null)
                    continue;
                if (type == "submit" || type == "button" || type == "image" || type == "reset")
                    continue;
                // A textarea has no class of its own here, so its value comes from a value
                // attribute and not from its text as in Internet Explorer, and an empty string is
                // sent when there is none.
                object value = owner.Wrap(field).getAttribute("value", 0);
                fields.Add(HttpUtility.UrlEncode(name) + "=" + HttpUtility.UrlEncode(value as string ?? (type == "checkbox" ? "on" : string.Empty)));
            }

            string action = node.GetAttributeValue("action", null);
            string target = new Uri(new Uri(owner.url), string.IsNullOrEmpty(action) ? owner.url : action).AbsoluteUri;
            if (owner.Navigate != null)
                owner.Navigate(target, node.GetAttributeValue("method", "get").ToUpperInvariant(), string.Join("&", fields.ToArray()));
        }
    }

    public class HTMLInputElementClass : HTMLElementClass, IHTMLInputElement, IHTMLInputElement2
    {
        internal HTMLInputElementClass(HTMLDocumentClass owner, HtmlNode node) : base(owner, node) { }

        private string Type
        {
            get { return node.GetAttributeValue("type", "text").ToLowerInvariant(); }
        }

        public override string innerText
        {
            get { return string.Empty; }
            set { }
        }

        public override object getAttribute(string strAttributeName, int lFlags)
        {
            string name = strAttributeName.ToLowerInvariant();
            if (name == "value")
                return node.GetAttributeValue("value", Type == "checkbox" || Type == "radio" ? "on" : string.Empty);
            if (name == "type")
                return Type;
            return base.getAttribute(strAttributeName, lFlags);
        }

        protected override void OnClicked()
        {
            switch (Type)
            {
                case "checkbox":
                    setAttribute("checked", node.Attributes["checked"] == null ? "checked" : string.Empty, 0);
                    break;
                case "radio":
                    foreach (HtmlNode other in node.OwnerDocument.DocumentNode.Descendants("input")
                        .Where(n => n.GetAttributeValue("name", null) == node.GetAttributeValue("name", null)))
                        other.Attributes.Remove("checked");
                    setAttribute("checked", "checked", 0);
                    break;
                case "submit":
                case "image":
                    if (Form != null)
                        Form.SubmitFromButton();
                    break;
            }
        }
    }

    public class HTMLButtonElementClass : HTMLElementClass, IHTMLButtonElement
    {
        internal HTMLButtonElementClass(HTMLDocumentClass owner, HtmlNode node) : base(owner, node) { }

        protected override void OnClicked()
        {
            if (node.GetAttributeValue("type", "submit").ToLowerInvariant() == "submit" && Form != null)
                Form.SubmitFromButton();
        }
    }

    public class HTMLAnchorElementClass : HTMLElementClass, IHTMLAnchorElement, IHTMLAnchorElement2
    {
        internal HTMLAnchorElementClass(HTMLDocumentClass owner, HtmlNode node) : base(owner, node) { }

        protected override void OnClicked()
        {
            string href = node.GetAttributeValue("href", null);
            // A javascript: link does nothing here, whereas Internet Explorer runs its script.
            if (!string.IsNullOrEmpty(href) && !href.StartsWith("#") && !href.StartsWith("javascript:") && owner.Navigate != null)
                owner.Navigate(new Uri(new Uri(owner.url), href).AbsoluteUri, "GET", null);
        }
    }

    public class HTMLImgClass : HTMLElementClass, IHTMLImgElement, IHTMLImgElement2
    {
        internal HTMLImgClass(HTMLDocumentClass owner, HtmlNode node) : base(owner, node) { }

        public string alt
        {
            get { return node.GetAttributeValue("alt", string.Empty); }
            set { node.SetAttributeValue("alt", value); }
        }
    }

    public class HTMLIFrameClass : HTMLElementClass
    {
        internal HTMLIFrameClass(HTMLDocumentClass owner, HtmlNode node) : base(owner, node) { }
    }

    /// <summary>
    /// A drop-down list: its value is the value (or text) of its selected option, the first one
    /// when none is selected.
    /// </summary>
    public class HTMLSelectElementClass : HTMLElementClass, IHTMLSelectElement
    {
        internal HTMLSelectElementClass(HTMLDocumentClass owner, HtmlNode node) : base(owner, node) { }

        private List<HtmlNode> Options
        {
            get { return node.Descendants("option").ToList(); }
        }

        private static string OptionValue(HtmlNode option)
        {
            return option.GetAttributeValue("value", HtmlEntity.DeEntitize(option.InnerText).Trim());
        }

        public IHTMLElementCollection options
        {
            get { return owner.Collect(Options); }
        }

        public string value
        {
            get
            {
                HtmlNode selected = Options.FirstOrDefault(o => o.Attributes["selected"] != null) ?? Options.FirstOrDefault();
                return selected == null ? string.Empty : OptionValue(selected);
            }
            set
            {
                HtmlNode chosen = Options.FirstOrDefault(o => OptionValue(o) == value);
                if (chosen != null)
                    owner.Wrap(chosen).setAttribute("selected", "selected", 0);
            }
        }

        public override object getAttribute(string strAttributeName, int lFlags)
        {
            return strAttributeName.Equals("value", StringComparison.OrdinalIgnoreCase) ? value : base.getAttribute(strAttributeName, lFlags);
        }

        public override void setAttribute(string strAttributeName, object AttributeValue, int lFlags)
        {
            if (strAttributeName.Equals("value", StringComparison.OrdinalIgnoreCase))
                value = Convert.ToString(AttributeValue);
            else
                base.setAttribute(strAttributeName, AttributeValue, lFlags);
        }
    }
}

namespace MellaTor.IdVaultCore.Utils
{
    /// <summary>
    /// The OLE container a document is: its embedded objects, the browsers of its frames.
    /// </summary>
    public interface IOleContainer
    {
        int EnumObjects(int grfFlags, out IEnumUnknown ppenum);
    }

    public interface IEnumUnknown
    {
        int Next(int celt, out object rgelt, out int pceltFetched);
    }
}

namespace SHDocVw
{
    /// <summary>
    /// A browser, as a frame of a page is one.
    /// </summary>
    public interface IWebBrowser2
    {
        object Document { get; }
    }

    public class WebBrowserFrame : IWebBrowser2
    {
        public WebBrowserFrame(object document)
        {
            Document = document;
        }

        public object Document { get; private set; }
    }
}
