/*
 * Declares the browser-neutral view of a page that the sign-on helpers work through: the document,
 * its elements, forms, inputs, lists, element collections, event objects and frame listing. The
 * helpers find elements through All, GetElementsByTagName and ParentElement and read them only
 * through these members, so each browser gives wrapper classes that implement them, such as the
 * Internet Explorer select element.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MellaTor.IdVaultCore.Browser;
using MellaTor.IdVaultCore.DOMHTML.XPath;

namespace MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML
{
    /// <summary>
    /// A page, whichever browser shows it.
    /// </summary>
    public interface IMellaTorHTMLDocument
    {
        MellaTorBrowserType BrowserType { get; }
        /// <summary>
        /// HtmlUtil2.CheckForSignOnXYFactor looks up recorded fields through this processor,
        /// passing the document back in.
        /// </summary>
        IXPath XPathProcessor { get; }

        /// <summary>
        /// The IMellaTorHTMLFrameDiver type that lists this document's frames; it is made with the
        /// document as its one constructor argument.
        /// </summary>
        Type DocumentFrameDiverType { get; }

        object Url { get; }
        IMellaTorHTMLDocument ParentDocument { get; }
        string ReadyState { get; }
        IMellaTorHTMLElementCollection Forms { get; }
        IMellaTorHTMLElementCollection All { get; }
        IMellaTorHTMLElement ElementFromPoint(int x, int y);
        IMellaTorHTMLEventObj CreateEventObject(ref object obj);
        IMellaTorHTMLElementCollection GetElementsByName(string name);
        /// <summary>
        /// HtmlUtil2.FindSubmitElement counts matches among this collection in its own order, so
        /// the order given here decides which element an index picks.
        /// </summary>
        IMellaTorHTMLElementCollection GetElementsByTagName(string tagName);
    }

    /// <summary>
    /// An element of a page.
    /// </summary>
    public interface IMellaTorHTMLElement
    {
        object All { get; }
        object Children { get; }
        string Id { get; set; }
        object Document { get; }
        /// <summary>
        /// HtmlUtil2.GetElementForm climbs this chain until it meets a form or gets null, so the
        /// top element must return null.
        /// </summary>
        IMellaTorHTMLElement ParentElement { get; }
        bool Visible { get; set; }
        /// <summary>
        /// HtmlUtil.IsElementHidden treats an element as hidden only when both Width and Height are
        /// 0.
        /// </summary>
        int Width { get; }
        int Height { get; }
        int SourceIndex { get; }
        string TagName { get; }
        string Title { get; set; }
        string InnerText { get; set; }
        string InnerHTML { get; set; }
        IMellaTorHTMLElement OffsetParent { get; }
        string OuterHTML { get; set; }
        string OuterText { get; set; }
        int OffsetTop { get; }
        int OffsetLeft { get; }
        int Top { get; set; }
        int Left { get; set; }
        object OnKeyDown { get; set; }
        object OnKeyPress { get; set; }
        object OnKeyUp { get; set; }
        object OnClick { get; set; }
        /// <summary>
        /// HtmlUtil.GetAttribute turns a null or DBNull result into an empty string, so either one
        /// reads as a missing attribute.
        /// </summary>
        object GetAttribute(string strAttributeName, int lFlags = 0);
        void SetAttribute(string strAttributeName, object AttributeValue, int lFlags = 0);
        void Click();
        void Focus();
        string GetAdjacentText(string where);
        IMellaTorHTMLElementCollection GetElementsByTagName(string tagName);
        void FireEvent(string eventStr, ref IMellaTorHTMLEventObj eventObj);
    }

    /// <summary>
    /// GetElementForm knows a form only by this interface, so a wrapper for a form tag that does
    /// not implement it is seen as no form.
    /// </summary>
    public interface IMellaTorHTMLFormElement : IMellaTorHTMLElement
    {
        object Elements { get; }
        object OnSubmit { get; set; }
        void Submit();
    }

    public interface IMellaTorHTMLInputElement : IMellaTorHTMLElement
    {
        bool Selected { get; set; }
    }

    public interface IMellaTorHTMLImgElement : IMellaTorHTMLElement
    {
        string alt { get; set; }
    }

    public interface IMellaTorHTMLAnchorElement : IMellaTorHTMLElement
    {
    }

    public interface IMellaTorHTMLButtonElement : IMellaTorHTMLElement
    {
    }

    /// <summary>
    /// A drop-down list: its value, and the texts of its options in order.
    /// </summary>
    public interface IMellaTorHTMLSelectElement : IMellaTorHTMLElement
    {
        string Value { get; set; }
        string[] Options { get; }
    }

    /// <summary>
    /// The helpers enumerate with IMellaTorHTMLElement as the loop type, so each item must be an
    /// element wrapper; any other item throws InvalidCastException.
    /// </summary>
    public interface IMellaTorHTMLElementCollection : IEnumerable
    {
        object item(object name, object index);
        int length { get; set; }
    }

    public interface IMellaTorHTMLEventObj
    {
        object EventObject { get; }
        int keyCode { get; set; }
    }

    public interface IMellaTorHTMLFrameDiver
    {
        List<IMellaTorHTMLDocument> GetDocumentFrames();
    }
}
