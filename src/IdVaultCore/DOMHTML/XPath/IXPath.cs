/*
 * Declares how favorites' element XPaths are made and followed in a page, one implementation for
 * each browser, with FirefoxXPath reusing Chrome's. Pages reach it through their XPathProcessor.
 */
using System.Collections.Generic;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

namespace MellaTor.IdVaultCore.DOMHTML.XPath
{
    /// <summary>
    /// Makes and follows the XPaths that a favorite keeps for the elements of a page: absolute,
    /// relative to the element's form, and shortened.
    /// </summary>
    public interface IXPath
    {
        /// <summary>
        /// HtmlUtil2.CheckForSignOnXYFactor passes the submit form's XPath and a recorded field's
        /// XPath here and treats null as the field being absent from the page.
        /// </summary>
        IMellaTorHTMLElement GetElementByXPath(IMellaTorHTMLDocument theHTMLDoc, string absFormElementXPath, string absOrRelElementXPath);
        IMellaTorHTMLElement GetElementByAbsoluteXPath(IMellaTorHTMLDocument theHTMLDoc, string theElementXPath);
        /// <summary>
        /// Besides the element, gives back the document that holds it, which may differ from
        /// theHTMLDoc.
        /// </summary>
        IMellaTorHTMLElement GetElementByAbsoluteXPathWithContainingDocument(IMellaTorHTMLDocument theHTMLDoc, string theElementXPath, out IMellaTorHTMLDocument docContainingElement);
        IMellaTorHTMLElement GetElementByRelativeXPath(IMellaTorHTMLDocument theHTMLDoc, string theFormElementXPath, string theElementXPath);
        bool IsXPath(string theXPath);
        string GetXPathFromElement(IMellaTorHTMLElement e);
        string GetXPathFromElement(IMellaTorHTMLElement e, bool bFormRelative);
        string GetXPathFromElement(IMellaTorHTMLElement e, bool bFormRelative, bool ShortenXPath);
        string GetShortenedRelativeXPath(string theFormRelativeXPath);
        List<IMellaTorHTMLDocument> GetFramesList(object theHtmlDoc);
        List<IMellaTorHTMLElement> GetElementsByNode(IMellaTorHTMLElement currentElement, string Node);
    }
}
