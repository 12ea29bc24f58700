/*
 * Finds elements in an HTML element tree from backslash-separated path strings and builds such
 * paths from an element, looking in the top document, its frames and their frames. Path building
 * walks from an element up through its parents to HTML. Each step gets a token keyed by name, id,
 * leaf position, type, href or src, and the path is split at the first enclosing FORM so it can be
 * given as absolute (starting \HTML) or form-relative (starting ..\FORM). Lookup collects every
 * element matching the last token under a root. It then narrows these candidates by checking their
 * ancestors against the earlier tokens from the leaf upward, falling back to uniquely matching
 * tokens and finally to the first candidate. Form-relative lookups first resolve the form from a
 * separate path and search beneath it. If that fails, they splice the relative steps onto the form
 * path's prefix and search again.
 */
using System;
using System.Collections.Generic;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using System.Windows.Forms;

namespace MellaTor.IdVaultCore.DOMHTML.XPath.Chrome
{
    /// <summary>
    /// Implements IXPath over the IMellaTorHTML element interfaces; it holds no fields, so every
    /// result depends only on the arguments and the live element tree.
    /// </summary>
    class ChromeXPath : IXPath
    {
        #region IXPath Members

        public static string GetShortenedRelativeXPathUtil(string theFormRelativeXPath)
        {
            // Anything not starting with ..\ yields an empty string rather than the input, so
            // absolute paths cannot be shortened.
            if (!theFormRelativeXPath.StartsWith("..\\"))
                return "";

            string[] tokens = theFormRelativeXPath.Split('\\');
            // Three or fewer tokens (.., the form and at most one more) are already as short as
            // this makes them and come back unchanged.
            if (tokens.Length > 3)
            {
                // The result still starts with ..\FORM, so lookups keep treating it as relative,
                // but fewer tokens remain for the ancestor checks in CheckBrokenHTMLBackward.
                string shortenedXPath = tokens[0] + "\\" + tokens[1] + "\\" + tokens[tokens.Length - 1];

                return shortenedXPath;
            }

            return theFormRelativeXPath;
        }

        /// <summary>
        /// Dispatches on the path's form: a path starting with ..\ is resolved under the form that
        /// absFormElementXPath locates, and anything else is treated as absolute, with
        /// absFormElementXPath ignored.
        /// </summary>
        public IMellaTorHTMLElement GetElementByXPath(IMellaTorHTMLDocument theHTMLDoc, string absFormElementXPath, string absOrRelElementXPath)
        {
            if (absOrRelElementXPath.StartsWith("..\\"))
            {
                if (!string.IsNullOrEmpty(absFormElementXPath))
                {
                    // First try: locate the form, then search only beneath it.
                    var result = GetElementByRelativeXPath(theHTMLDoc, absFormElementXPath, absOrRelElementXPath);
                    if (result == null)
                    {
                        // If the form isn't found or nothing under it matches, the relative steps
                        // are put after the part of the form path that comes before its FORM
                        // token, and the whole document and its frames are searched with that
                        // absolute path.
                        var absoluteXpath = BuildAbsolutePathToForm(absFormElementXPath, absOrRelElementXPath);
                        // An empty string means the form path contains no form text, so no second
                        // search is made and null is returned.
                        if (absoluteXpath != string.Empty)
                            result = GetElementByAbsoluteXPath(theHTMLDoc, absoluteXpath);
                    }

                    return result;
                }

                // A relative path without a form path has nothing to anchor to, so this case
                // throws instead of returning null.
                throw new Exception("Form element xpath not supplied; relative (..\\) xPath element not found");
            }

            return GetElementByAbsoluteXPath(theHTMLDoc, absOrRelElementXPath);
        }

        public IMellaTorHTMLElement GetElementByAbsoluteXPath(IMellaTorHTMLDocument theHTMLDoc, string theElementXPath)
        {
            IMellaTorHTMLDocument doc;
            return GetElementByAbsoluteXPathWithContainingDocument(theHTMLDoc, theElementXPath, out doc);
        }

        /// <summary>
        /// Searches in a fixed order and returns the first hit: the given document, then for each
        /// of its frames first that frame's own frames and only then the frame itself; frames
        /// nested deeper are not searched. docContainingElement receives the document the match
        /// came from, or null along with a null result.
        /// </summary>
        public IMellaTorHTMLElement GetElementByAbsoluteXPathWithContainingDocument(IMellaTorHTMLDocument theHTMLDoc, string theElementXPath, out IMellaTorHTMLDocument docContainingElement)
        {
            IMellaTorHTMLElement result = null;

            /// first try the document the element is on
            IMellaTorHTMLElementCollection htmls = theHTMLDoc.GetElementsByTagName("html");
            // Each HTML root is searched with CheckBrokenHTMLBackward, which falls back to a best
            // guess when candidates remain ambiguous, so a non-null result here need not be a
            // unique match.
            foreach (IMellaTorHTMLElement oHTML in htmls)
            {
                result = GetElementByXPath(oHTML, theElementXPath);
                if (result != null)
                {
                    docContainingElement = theHTMLDoc;
                    return result;
                }
            }

            /// try the first inner frame document after that
            var docs = GetFramesList(theHTMLDoc);
            List<IMellaTorHTMLDocument> frameFrames;
            // Frames are reached only when the top document had no element matching the path's
            // last token at all, since CheckBrokenHTMLBackward returns null only in that case.
            if (docs.Count > 0)
            {
                // find first matching element within each frame
                foreach (IMellaTorHTMLDocument frame in docs)
                {
                    // A frame's own frames are tried before the frame, so a match in an inner
                    // frame wins over one in its outer frame.
                    frameFrames = GetFramesList(frame);
                    if (frameFrames.Count > 0)
                    {
                        // try the inner frame
                        foreach (var frameFrame in frameFrames)
                        {
                            result = null;
                            htmls = frameFrame.GetElementsByTagName("html");
                            foreach (IMellaTorHTMLElement oHTML in htmls)
                            {
                                result = GetElementByXPath(oHTML, theElementXPath);
                                if (result != null)
                                {
                                    docContainingElement = frameFrame;
                                    return result;
                                }
                            }
                        }
                    }

                    // and try the outer frame
                    result = null;
                    htmls = frame.GetElementsByTagName("html");
                    foreach (IMellaTorHTMLElement oHTML in htmls)
                    {
                        result = GetElementByXPath(oHTML, theElementXPath);
                        if (result != null)
                        {
                            docContainingElement = frame;
                            return result;
                        }
                    }
                }
            }

            docContainingElement = null;
            return null;
        }

        /// <summary>
        /// Resolves the form first, then runs the whole relative path beneath it; the leading ..
        /// token is never compared, because the ancestor walk stops before the first token. Null
        /// comes back when either the form or the element is not found.
        /// </summary>
        public IMellaTorHTMLElement GetElementByRelativeXPath(IMellaTorHTMLDocument theHTMLDoc, string theFormElementXPath, string theElementXPath)
        {
            IMellaTorHTMLElement elementForm = GetElementFormByXPath(theHTMLDoc, theFormElementXPath);
            if (elementForm != null)
            {
                IMellaTorHTMLElement element = GetElementByXPath(elementForm, theElementXPath);
                if (element != null)
                {
                    return element;
                }
            }
            return null;
        }

        /// <summary>
        /// Determines if a given string is a relative or absolute XPath.  Nothing else validates the XPath, it's assumed other
        /// code will consume the XPath information with exceptions thrown on failure.  We just need to handle whether
        /// the xPath is relative or absolute
        /// </summary>
        /// <param name="theXPath">xPath under analysis</param>
        /// <returns>true if it is an XPath, false if it is an attribute</returns>
        public bool IsXPath(string theXPath)
        {
            if (string.IsNullOrEmpty(theXPath))
                return false;

            // Only the leading characters are tested: \ marks an absolute path and ..\ a
            // form-relative one; anything else, such as a plain attribute name, gives false.
            if (theXPath.StartsWith("\\") || theXPath.StartsWith("..\\"))
                return true;

            return false;
        }

        /// <summary>
        /// With ShortenXPath the built path goes through GetShortenedRelativeXPath, which returns
        /// an empty string for any path not starting with ..\, so a shortened result is non-empty
        /// only when bFormRelative is true and the element sits inside a form.
        /// </summary>
        public string GetXPathFromElement(IMellaTorHTMLElement e, bool bFormRelative, bool ShortenXPath) {
            String retVal = GetXPathFromElement(e, bFormRelative);
            return ShortenXPath ? GetShortenedRelativeXPath(retVal) : retVal;
        }

        public string GetXPathFromElement(IMellaTorHTMLElement e)
        {
            return GetXPathFromElement(e, false);
        }

        public string GetShortenedRelativeXPath(string theFormRelativeXPath)
        {
            return GetShortenedRelativeXPathUtil(theFormRelativeXPath);
        }

        public string GetXPathFromElement(IMellaTorHTMLElement e, bool bFormRelative)
        {
            string html_xPath = "";
            string form_xPath = "";
            bool bDone = false;
            bool bHasAttributes = false;
            bool formSet = false;
            // True only while e itself is processed, so position tokens for TD, DIV and SPAN are
            // written for the starting element and never for its ancestors.
            bool isLeafElement = true;
            IMellaTorHTMLElement theElement = e;
            // The loop also stops if a parent is null before HTML is reached; without a form, the
            // returns below still put \HTML in front.
            while (!bDone && theElement != null)
            {
                if (theElement.TagName.ToLower() != "html")
                {
                    // Until the first form is met, each element's token is prepended to the
                    // form-relative part.
                    if (theElement.TagName.ToLower() != "form" && !formSet)
                    {
                        form_xPath = PreparePathAttributes(theElement, out bHasAttributes, isLeafElement) + form_xPath;
                        theElement = theElement.ParentElement;
                        bHasAttributes = false;
                    }
                    else
                    {
                        // Only the first FORM met is recorded as the form; outer FORM ancestors
                        // are later written by PreparePathAttributes like any other element.
                        if (!formSet && theElement.TagName.ToLower() == "form")
                        {
                            formSet = true;
                            // A value that isn't a string becomes null here and counts as absent.
                            string id = theElement.GetAttribute("id", 0) as string;
                            string name = theElement.GetAttribute("name", 0) as string;
                            // id is preferred to name, and a form with neither becomes a bare FORM
                            // token, which lookups then match by tag alone.
                            if (!string.IsNullOrEmpty(id))
                            {
                                form_xPath = "\\FORM[@id='" + id + "']" + form_xPath;
                            }
                            else if ((!String.IsNullOrEmpty(name)) && (String.IsNullOrEmpty(id)))
                            {
                                form_xPath = "\\FORM[@name='" + name + "']" + form_xPath;
                            }
                            else
                            {
                                form_xPath = "\\FORM" + form_xPath;
                            }
                            
                            // html_xPath is still empty whenever the first form is reached, so the
                            // absolute part starts as the form token plus the steps below it.
                            if (html_xPath == "")
                            {
                                html_xPath = form_xPath;
                            }

                            // The .. prefix marks the path as form-relative; IsXPath,
                            // GetElementByXPath and the shortening test for ..\ at the start.
                            form_xPath = ".." + form_xPath;
                            // The form's parent is written by the lines below in this same pass,
                            // so a FORM step moves the walk up two elements in one iteration.
                            theElement = theElement.ParentElement;
                        }

                        html_xPath = PreparePathAttributes(theElement, out bHasAttributes, isLeafElement) + html_xPath;
                        theElement = theElement.ParentElement;
                        bHasAttributes = false;
                    }
                    isLeafElement = false;
                }
                else
                {
                    // Reaching HTML closes the absolute path; the HTML element gets a bare token
                    // with no conditions.
                    html_xPath = "\\HTML" + html_xPath;
                    bDone = true;
                }
            }

            // Asking for a relative path when there is no enclosing form falls through and returns
            // the absolute path.
            if (bFormRelative)
            {
                // Relative with a form returns the ..\FORM path; relative without a form falls to
                // the last return and gives an absolute path.
                if (formSet)
                {
                    return form_xPath;
                }
            }
            else
            {
                // Without a form every token went to form_xPath, so the absolute path is rebuilt
                // from it.
                if (!formSet)
                {
                    html_xPath = "\\HTML" + form_xPath;

                }
                return html_xPath;
            }
            return "\\HTML" + form_xPath;
        }

        /// <summary>
        /// Creates a frame diver of the type the document names, passing the document to its
        /// constructor, and returns the frame documents it reports. An argument that isn't an
        /// IMellaTorHTMLDocument leaves theDocument null, so reading DocumentFrameDiverType throws
        /// NullReferenceException.
        /// </summary>
        public List<IMellaTorHTMLDocument> GetFramesList(object theHtmlDoc)
        {
            IMellaTorHTMLDocument theDocument = theHtmlDoc as IMellaTorHTMLDocument;
            IMellaTorHTMLFrameDiver frameDiver = (IMellaTorHTMLFrameDiver) Activator.CreateInstance(theDocument.DocumentFrameDiverType, theHtmlDoc);
            return frameDiver.GetDocumentFrames();
        }

        public List<IMellaTorHTMLElement> GetElementsByNode(IMellaTorHTMLElement currentElement, string Node)
        {
            string strElementType = string.Empty;
            string strAttributes = string.Empty;
            List<IMellaTorHTMLElement> returnedList = null;
            try
            {
                if (Node.IndexOf("[") == -1)
                {
                    strElementType = Node;
                }
                else
                {
                    strElementType = Node.Substring(0, Node.IndexOf("["));
                    // Malformed brackets that make Substring throw end in a null result through
                    // the catch.
                    strAttributes = Node.Substring(Node.IndexOf("["), Node.IndexOf("]") - Node.IndexOf("[") + 1).Trim();
                }
            }
            catch
            {
                return null;
            }

            if (strElementType != "")
            {
                IMellaTorHTMLElementCollection elements = currentElement.GetElementsByTagName(strElementType);
                if (elements != null && elements.length > 0)
                {
                    returnedList = new List<IMellaTorHTMLElement>();
                    foreach (IMellaTorHTMLElement element in elements)
                    {
                        // VerifyElement rejects hidden elements, so they never become candidates.
                        if (VerifyElement(element, Node))
                            returnedList.Add(element);
                    }
                }
            }
            return returnedList;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Constructs the absolute xPath to the given form<br/>
        /// Example: 
        /// <blockquote>//html[@href='URL']\\form[@name='login'] which is the form relative to the URL, plugged together with<br/>
        /// ..\\TABLE[2]\\TBODY[1]\\TR[5]\\TD[2]\\DIV[1]\\INPUT[@type='button'] which is relative to the form results in<br/>
        /// </blockquote>
        /// </summary>
        /// <param name="absFormElementXPath"></param>
        /// <param name="relElementXPath"></param>
        /// <returns></returns>
        private static string BuildAbsolutePathToForm(string absFormElementXPath, string relElementXPath)
        {
            // Takes the first occurrence of form in any letter case.
            int i = absFormElementXPath.ToLower().IndexOf("form");
            if (i < 0)
                return string.Empty;

            var absFormXpath = absFormElementXPath.Substring(0, i).Trim();
            // Substring(3) drops the leading ..\; the relative path carries its own FORM token,
            // which replaces the one cut off. Example: \HTML\BODY\FORM[@id='f'] with
            // ..\FORM[@id='f']\INPUT gives \HTML\BODY\FORM[@id='f']\INPUT.
            return absFormXpath + relElementXPath.Substring(3);
        }

        /// <summary>
        /// Gets an HTML element based on an absolute xpath
        /// </summary>
        /// <param name="theElement">root element of document</param>
        /// <param name="theXPath">absolute xpath to element desired</param>
        /// <returns>the desired element or null</returns>
        private IMellaTorHTMLElement GetElementByXPath(IMellaTorHTMLElement theElement, string theXPath)
        {
            // With more than one candidate the backward check can return a guess rather than null.
            return CheckBrokenHTMLBackward(theElement, theXPath);
        }

        private bool CompareXPath(IMellaTorHTMLElement element, string xPath)
        {
            if (xPath.StartsWith("..\\"))
            {
                return GetXPathFromElement(element, true) == xPath;
            }
            else
            {
                return GetXPathFromElement(element) == xPath;
            }
        }

        private IMellaTorHTMLElement CheckBrokenHTML(List<IMellaTorHTMLElement> arr, string Node)
        {
            string strElementType = string.Empty;
            string strAttributes = string.Empty;
            IMellaTorHTMLElement returnedElement = null;
            #region parse xPath
            try
            {
                if (Node.IndexOf("[") == -1)
                {
                    strElementType = Node;
                }
                else
                {
                    strElementType = Node.Substring(0, Node.IndexOf("["));

                    strAttributes = Node.Substring(Node.IndexOf("["), Node.IndexOf("]") - Node.IndexOf("[") + 1).Trim();
                }
            }
            catch
            {
                return null;
            }
            #endregion
            if (strElementType != "")
            {
                for (int iPos = 0; iPos < arr.Count; iPos++)
                {
                    foreach (IMellaTorHTMLElement element in arr[iPos].GetElementsByTagName(strElementType))
                    {
                        if (strAttributes == string.Empty)
                            return element;

                        // ignore elements that are not visible - skip the onward run through checks
                        if (HtmlUtil2.IsHtmlElementHidden(element))
                            continue;

                        #region parse for ugly attributes
                        bool blnGood = false;
                        string strattr = strAttributes.Substring(1, strAttributes.Length - 2);
                        string[] attrs = GetNodeAttributes(strattr);
                        for (int j = 0; j < attrs.Length; j++)
                        {

                            if (attrs[j][0] == '@')
                            {
                                blnGood = GetAttributeMatches(element, attrs[j]);
                            }

                            if (!blnGood)
                            {
                                j = attrs.Length;
                            }
                        }
                        #endregion
                        if (blnGood)
                        {
                            returnedElement = element;
                        }
                    }
                }
            }
            return returnedElement;
        }

        /// <summary>
        /// Matches from the leaf up: collects every element under currentElement matching the last
        /// token, then compares the candidates' ancestors with the earlier tokens, one level per
        /// token. The single survivor is returned as soon as only one is left, and null only when
        /// nothing matches the last token at all.
        /// </summary>
        private IMellaTorHTMLElement CheckBrokenHTMLBackward(IMellaTorHTMLElement currentElement, string theXPath)
        {
            IMellaTorHTMLElement defaultElement = null;
            // The first token is empty for an absolute path, which starts with \, and .. for a
            // relative one; the loop below stops before reaching it.
            string[] xpathArr = theXPath.Split('\\');

            string lastXPath = xpathArr[xpathArr.Length - 1];
            // Candidates come from anywhere under currentElement, not from one position in the
            // tree, which is why the ancestor walk is needed.
            List<IMellaTorHTMLElement> arr = GetElementsByNode(currentElement, lastXPath);

            //no elements match xpath
            if (arr == null || arr.Count == 0) return null;
            
            //the simplest case where last created matches
            if (arr.Count == 1) return arr[0];

            //choose defaultElement if we're not able to disambiguate any other way
            defaultElement = arr[0];

            //stores each match with a reference for the element corresponding to the next lower level in the xpath tokens
            var lastToParent = new Dictionary<IMellaTorHTMLElement, IMellaTorHTMLElement>();
            // Each candidate starts pointing at its parent; the pointer climbs one level for each
            // verified token and becomes null once the candidate is ruled out.
            arr.ForEach(x => lastToParent.Add(x, x.ParentElement));

            List<IMellaTorHTMLElement> remainingMatches = new List<IMellaTorHTMLElement>();

            //keep going up the xpath until we're left with 1 result
            for (int i = xpathArr.Length - 2; i > 0; i--)
            {
                // Each pass compares token i with the ancestor each candidate points at and
                // rebuilds the list of candidates still alive.
                remainingMatches.Clear();

                //match current level - i need to check each parent for a single result for the previous level
                foreach (IMellaTorHTMLElement lastResult in arr)
                {
                    //Check to see if we have hit the top of the document.
                    //If so, then don't check to see if the next step in the 
                    //xpath exists.
                    IMellaTorHTMLElement parentElement = lastToParent[lastResult]; 
                    // Candidates already ruled out, or whose pointer passed the top of the tree,
                    // are skipped and never rejoin the list.
                    if (parentElement == null) { continue; }

                    // Example: for \HTML\BODY\DIV[@id='a']\INPUT[@type='text'] with text inputs in
                    // DIV a and DIV b, token DIV[@id='a'] passes the first input's parent and
                    // fails the second's, so one candidate is left and returned.
                    if (VerifyElement(parentElement, xpathArr[i]))
                    {
                        // If the verified ancestor has no parent, the pointer becomes null and the
                        // candidate drops out even though it matched.
                        lastToParent[lastResult] = parentElement.ParentElement;
                    }
                    else
                    {
                        // A FORM token that fails against the direct ancestor does not rule the
                        // candidate out when an element matching it exists under that ancestor's
                        // parent; the pointer then stays put, so the next token is compared with
                        // the same ancestor.
                        if (xpathArr[i].ToUpper().StartsWith("FORM"))
                        {
                            // When the ancestor has no parent, the pointer is left unchanged and
                            // the candidate stays.
                            if (parentElement.ParentElement != null)
                            {
                                //also test to see if main document matches the FORM conditions

                                //This fix addresses a condition where the xpath in subsequent levels doesn't match, but the the 
                                //document level (i.e. IFRAME) does
                                List<IMellaTorHTMLElement> formParents = GetElementsByNode(parentElement.ParentElement, xpathArr[i]);
                                if (formParents == null || formParents.Count == 0) { lastToParent[lastResult] = null; }
                            }
                        }
                        else
                        {
                            lastToParent[lastResult] = null;
                        }
                    }

                    if (lastToParent[lastResult] != null)
                        remainingMatches.Add(lastResult);
                }

                // Every candidate ruled out: the path can't tell them apart, so the walk stops and
                // the fallback below decides.
                if (remainingMatches.Count == 0)
                    break;
                if (remainingMatches.Count == 1)
                    return remainingMatches[0];
            }

            //## if we are here, we need to go back to an original match that has certain level of detail
            // find more detailed xpath nodes - have IDs/names/etc
            // and loop them in reverse order looking for the first one, then return that element's xpath match for
            //the original xpath
            string[] findableNodes = Array.FindAll<string>(xpathArr, x => x.IndexOf("[@") > 0 && !x.Equals(lastXPath));

            // Fallback: tokens other than the last that carry an attribute condition ([@ after a
            // tag) are tried from the deepest upward. The first one matching exactly one element
            // under currentElement, under which the last token also matches exactly one element,
            // gives the result.
            for (int j = findableNodes.Length - 1; j >= 0; j--)
            {
                List<IMellaTorHTMLElement> elementsByNode = GetElementsByNode(currentElement, findableNodes[j]);
                if (elementsByNode != null && elementsByNode.Count == 1)
                {
                    // The leaf is searched only inside the uniquely matched element, so it must be
                    // unique there, not across the whole tree.
                    elementsByNode = GetElementsByNode(elementsByNode[0], lastXPath);
                    if (elementsByNode != null && elementsByNode.Count == 1)
                    {
                        return elementsByNode[0];
                    }
                }
            }

            //finally return our guess if nothing else
            return defaultElement;
        }

        /// <summary>
        /// Checks a single element against a single token. The tag comparison ignores case, and
        /// hidden elements never match. Attribute entries separated by "|" must all match, and a
        /// positional entry by the element's index among its parent's children, as
        /// GetXPathFromElement writes it. A null element or an empty tag gives false.
        /// </summary>
        private bool VerifyElement(IMellaTorHTMLElement currentElement, string Node)
        {
            string strElementType = string.Empty;
            string strAttributes = string.Empty;
            bool blnGood = false;

            #region parse xpath
            try
            {
                if (Node.IndexOf("[") == -1)
                {
                    strElementType = Node;
                }
                else
                {
                    strElementType = Node.Substring(0, Node.IndexOf("["));

                    // LastIndexOf keeps everything up to the final ], so the condition list is
                    // taken whole.
                    strAttributes = Node.Substring(Node.IndexOf("["), Node.LastIndexOf("]") - Node.IndexOf("[") + 1).Trim();
                }
            }
            catch
            {
                return false;
            }
            #endregion
            //if the currntElement or strElementType is null, just return false
            if (currentElement != null && !strElementType.Equals(string.Empty))
            {
                // Example: token input[@name='q'] passes the tag test for an element whose TagName
                // is INPUT.
                if (!currentElement.TagName.ToUpper().Equals(strElementType.ToUpper()))
                {
                    return false;
                }

                if( HtmlUtil2.IsHtmlElementHidden(currentElement) )
                    return false;

                #region parse for ugly attributes
                if (strAttributes == string.Empty)
                {
                    blnGood = true;
                }
                else
                {
                    // Strips the outer brackets and splits on |, so [@name='q'|@type='text'] gives
                    // @name='q' and @type='text'.
                    string strattr = strAttributes.Substring(1, strAttributes.Length - 2);
                    string[] attrs = GetNodeAttributes(strattr);

                    for (int j = 0; j < attrs.Length; j++)
                    {
                        // Entries starting with @ are attribute tests; any other entry, such as
                        // TD='2', is a position test against the element's zero-based index among
                        // its parent's children.
                        if (attrs[j][0] == '@')
                        {
                            blnGood = GetAttributeMatches(currentElement, attrs[j]);
                        }
                        else
                        {
                            blnGood = GetNodeMatches(currentElement, attrs[j], GetLeafElementIndex(currentElement));
                        }

                        if (!blnGood)
                        {
                            // Moving j past the end stops at the first failing entry, leaving
                            // blnGood false.
                            j = attrs.Length;
                        }
                    }
                }
                #endregion
            }

            return blnGood;
        }

        /// <summary>
        /// Gets the current element's path in XPath format
        /// </summary>
        /// <param name="e">current element being processed</param>
        /// <param name="hasAttributes">flag to determine if the current element results in a match against its parent</param>
        /// <returns>formatted xPath for the current element</returns>
        private string PreparePathAttributes(IMellaTorHTMLElement e, out bool hasAttributes, bool IsLeafElement)
        {
            IMellaTorHTMLElement currentElement = e;
            string thisPath = "\\" + currentElement.TagName;
            string elemOuterHTML = currentElement.OuterHTML.ToLower();
            string id = currentElement.GetAttribute("id", 0) as string;
            id = id ?? "";

            string name = currentElement.GetAttribute("name", 0) as string;
            name = name ?? "";

            string src = currentElement.GetAttribute("src", 0) as string;
            src = src ?? "";

            string type = currentElement.GetAttribute("type", 1) as string;
            type = type ?? "";

            string href = currentElement.GetAttribute("href", 0) as string;
            href = href ?? "";

            hasAttributes = false;
            // name wins over id and only one of them is written; an element with name q and id x
            // gives \INPUT[@name='q'.
            if (name != "")
            {
                thisPath += "[@name='" + name + "'";
                hasAttributes = true;
            }
            else if (id != "" && name == "")
            {
                thisPath += "[@id='" + id + "'";
                hasAttributes = true;
            }
            else
            {
                // With neither name nor id, a starting element that is a TD, DIV or SPAN gets its
                // zero-based position among its parent's children; the third cell of a row gives
                // \TD[TD='2'.
                if (currentElement.TagName.ToLower() == "td" && (IsLeafElement != false))
                {
                    int idx = GetLeafElementIndex(e);
                    thisPath += "[TD='" + idx + "'";
                    hasAttributes = true;
                }
                else if (currentElement.TagName.ToLower() == "div" && (IsLeafElement != false))
                {
                    int idx = GetLeafElementIndex(e);
                    thisPath += "[DIV='" + idx + "'";
                    hasAttributes = true;
                }
                else if (currentElement.TagName.ToLower() == "span")
                {
                    if (IsLeafElement)
                    {
                        int idx = GetLeafElementIndex(e);
                        thisPath += "[SPAN='" + idx + "'";
                        hasAttributes = true;
                    }
                }
            }

            // type is added only when the lowercased outer HTML contains the text " type"; later
            // conditions join with |, as in \INPUT[@name='q'|@type='text'].
            if (type != "" && elemOuterHTML.IndexOf(" type") != -1)
            {
                if (hasAttributes)
                {
                    thisPath += "|@type='" + type + "'";
                }
                else
                {
                    hasAttributes = true;
                    thisPath += "[@type='" + type + "'";
                }
            }
            // href and src are written only for elements with neither id nor name, so a link with
            // just an href gives \A[@href='/home'].
            if (string.IsNullOrEmpty(id) && string.IsNullOrEmpty(name))
            {
                if (href != "")
                {
                    if (hasAttributes)
                    {
                        thisPath += "|@href='" + href + "'";
                    }
                    else
                    {
                        hasAttributes = true;
                        thisPath += "[@href='" + href + "'";
                    }
                }
                if (src != "")
                {
                    if (hasAttributes)
                    {
                        thisPath += "|@src='" + src + "'";
                    }
                    else
                    {
                        hasAttributes = true;
                        thisPath += "[@src='" + src + "'";
                    }
                }
            }
            // The bracket opened by whichever condition came first is closed once; an element with
            // no conditions stays a bare \TAG.
            if (hasAttributes)
                thisPath += "]";

            return thisPath;
        }

        /// <summary>
        /// Finds e's zero-based position among its parent's Children by comparing SourceIndex; if
        /// no child matches, the result equals the number of children. PreparePathAttributes writes
        /// position tokens with this and VerifyElement checks them with it, so both sides count the
        /// same way.
        /// </summary>
        private int GetLeafElementIndex(IMellaTorHTMLElement e)
        {
            IMellaTorHTMLElement parentElement = e.ParentElement;
            IMellaTorHTMLElementCollection elemCol = parentElement.Children as IMellaTorHTMLElementCollection;

            int index = 0;
            foreach (IMellaTorHTMLElement element in elemCol)
            {
                if (e.SourceIndex == element.SourceIndex)
                {
                    break;
                }
                index++;
            }

            return index;
        }

        private string GetCurrentXPath(string[] path, int pos)
        {
            string currentXPath = "";
            for (int i = 0; i < path.Length; i++)
            {
                if (pos != i)
                {
                    if (i == 0)
                    {
                        currentXPath = path[i];
                    }
                    else
                    {
                        currentXPath = currentXPath + "\\" + path[i];
                    }
                }
                else
                {
                    return currentXPath;
                }
            }
            return currentXPath;
        }

        private IMellaTorHTMLElement GetElementFormByXPath(IMellaTorHTMLDocument theHTMLDoc, string theElementXPath)
        {
            IMellaTorHTMLElement elementForm = null;
            string xpath;
            // The FORM search is case-sensitive; a path with no uppercase FORM is looked up whole,
            // so a path that already ends at the form also works.
            if (theElementXPath.IndexOf("FORM") != -1)
            {
                xpath = theElementXPath.Substring(0, theElementXPath.IndexOf("FORM"));
                string subxpath = theElementXPath.Substring(theElementXPath.IndexOf("FORM"), theElementXPath.Length - theElementXPath.IndexOf("FORM"));

                // A backslash after the first ] means the form token's conditions end before the
                // next step, so everything through ] is kept.
                if (subxpath.IndexOf('\\') > subxpath.IndexOf(']'))
                {
                    xpath += subxpath.Substring(0, subxpath.IndexOf(']') + 1);
                }
                else if (subxpath.IndexOf(']') < subxpath.IndexOf('\\'))
                {
                    xpath += subxpath.Substring(0, subxpath.IndexOf(']') + 1);
                }
                else if (subxpath.IndexOf('\\') == -1)
                {
                    // With no later step, a bracketed FORM[ token is kept through its ] and a bare
                    // FORM stays bare.
                    if (subxpath.ToUpper().IndexOf("FORM[") != -1)
                    {
                        xpath += subxpath.Substring(0, subxpath.IndexOf(']') + 1);
                    }
                    else
                    {
                        xpath += "FORM";
                    }
                }
                else
                {
                    // The remaining case is a next step that comes before any ], so the form token
                    // has no conditions and a bare FORM is used.
                    xpath += "FORM";
                }

                // A prefix starting with .. means the path was relative; no lookup is made and
                // null is returned.
                if (!xpath.StartsWith(".."))
                {
                    elementForm = GetElementByAbsoluteXPath(theHTMLDoc, xpath);
                }
            }
            else
            {
                elementForm = GetElementByAbsoluteXPath(theHTMLDoc, theElementXPath);
            }


            return elementForm;
        }

        private static bool CheckFoundObjectAgainstFinalPath(IMellaTorHTMLElement elementHtml, string finalPath)
        {
            string strAttributes = "";
            if (finalPath.IndexOf("[") != -1)
            {
                strAttributes = finalPath.Substring(finalPath.IndexOf("["), finalPath.IndexOf("]") - finalPath.IndexOf("[") + 1).Trim();
                strAttributes = strAttributes.Substring(1, strAttributes.Length - 2);
            }

            #region parse attributes of element
            bool blnGood = false;
            if (strAttributes != "")
            {
                string[] attrs = GetNodeAttributes(strAttributes);
                for (int j = 0; j < attrs.Length; j++)
                {
                    if (attrs[j][0] == '@')
                    {
                        blnGood = GetAttributeMatches(elementHtml, attrs[j]);
                    }
                    else
                    {
                        if (attrs[j].IndexOf("{%}") == -1)
                        {
                            blnGood = GetNodeMatches(elementHtml, attrs[j], -2);
                        }
                        else
                        {
                            blnGood = GetNodeMatches(elementHtml, attrs[j], -1);
                        }
                    }
                    if (!blnGood)
                    {
                        j = attrs.Length;
                    }
                }
            }
            else
            {
                if (elementHtml.TagName.ToLower() == finalPath.ToLower())
                {
                    blnGood = true;

                    if (elementHtml.TagName.ToLower() == "form")
                    {
                        var id = elementHtml.GetAttribute("id", 0) as string;
                        if (!string.IsNullOrEmpty(id))
                            blnGood = false;

                        var name = elementHtml.GetAttribute("name", 0) as string;
                        if (!string.IsNullOrEmpty(name))
                            blnGood = false;
                    }
                }
            }
            #endregion
            return blnGood;
        }

        private static List<IMellaTorHTMLElement> GetXPathMatches(List<IMellaTorHTMLElement> ElementArray, string NodePath, string Node)
        {
            string strElementType = "";
            string strAttributes = "";
            int matchIndex = 0;
            List<IMellaTorHTMLElement> returnedList = new List<IMellaTorHTMLElement>();
            #region parse xpath
            try
            {
                if (Node.IndexOf("[") == -1)
                {
                    strElementType = Node;
                }
                else
                {
                    strElementType = Node.Substring(0, Node.IndexOf("["));

                    strAttributes = Node.Substring(Node.IndexOf("["), Node.IndexOf("]") - Node.IndexOf("[") + 1).Trim();
                }
            }
            catch
            {
                return returnedList;
            }
            #endregion
            IMellaTorHTMLElement startElement = null;
            IMellaTorHTMLElementCollection results = null;
            for (int i = 0; i < ElementArray.Count; i++)
            {
                startElement = ElementArray[i];
                results = startElement.GetElementsByTagName(strElementType);
                foreach (IMellaTorHTMLElement thisElement in results)
                {
                    if (strAttributes == "")
                    {
                        if (ValidateNodePath(NodePath, thisElement))
                            returnedList.Add(thisElement);
                    }
                    else
                    {
                        #region parse for ugly attributes
                        bool blnGood = false;
                        string strattr = strAttributes.Substring(1, strAttributes.Length - 2);
                        string[] attrs = GetNodeAttributes(strattr);
                        for (int j = 0; j < attrs.Length; j++)
                        {

                            if (attrs[j][0] == '@')
                            {
                                blnGood = GetAttributeMatches(thisElement, attrs[j]);
                            }
                            else
                            {
                                blnGood = GetNodeMatches(thisElement, attrs[j], matchIndex);
                            }

                            if (!blnGood)
                            {
                                j = attrs.Length;
                            }
                        }
                        if (blnGood)
                        {
                            if (ValidateNodePath(NodePath, thisElement))
                                returnedList.Add(thisElement);
                        }
                        #endregion
                    }
                    matchIndex++;
                }
            }

            if (returnedList.Count == 0)
            {
                return ElementArray;
            }
            else
            {
                return returnedList;
            }
        }

        /// <summary>
        /// Splits a bracket's contents on |, the separator PreparePathAttributes writes between
        /// conditions.
        /// </summary>
        private static string[] GetNodeAttributes(string theAttributeString)
        {
            return theAttributeString.Split('|');
        }

        private static bool GetAttributeMatches(IMellaTorHTMLElement elementMatch, string Node)
        {
            string strAttribute = string.Empty;
            string strreplacement = string.Empty;
            try
            {
                // An entry without = makes Substring throw, which gives false.
                strAttribute = Node.Substring(0, Node.IndexOf("="));

                strreplacement = Node.Substring(Node.IndexOf("="), Node.Length - Node.IndexOf("="));
                strreplacement = strreplacement.Replace("'", "").Trim();
                strreplacement = strreplacement.Substring(1, strreplacement.Length - 1);

                strAttribute = strAttribute.Replace("@", "");
            }
            catch
            {
                return false;
            }
            // __events and __optional entries match any element, so they never narrow a search.
            if (strAttribute.ToLower() == "__events")
            {
                return true;
            }
            if (strAttribute.ToLower() == "__optional")
            {
                return true;
            }
            // Without the {%} marker the whole attribute value must match.
            if (strreplacement.ToLower().IndexOf("{%}") == -1)
            {
                string atmatch = elementMatch.GetAttribute(strAttribute, 0) as string;
                if (atmatch != null)
                {
                    // Quotes are removed from the element's value as well, since the stored value
                    // lost its quotes above.
                    atmatch = atmatch.Replace("'", "");
                    if (atmatch.ToLower() == strreplacement.ToLower())
                    {
                        return true;
                    }
                    //Trying to match the non-fully-qualified URL paths
                    if (strAttribute == "href" || strAttribute == "src")
                    {
                        // For href and src, with the attribute name compared case-sensitively, a
                        // failed exact match is retried on the path alone. A //host value gets
                        // http: in front, an http or https URL is cut to the part from the first /
                        // after the host, and leading slashes are trimmed on both sides, so an
                        // absolute URL whose path is /login/ matches a stored login/ or /login/.
                        string domelem = atmatch.ToLower();
                        string xpath = strreplacement.ToLower();
                        //The case where the domelem is exactly == to the xpath
                        if (domelem == xpath) return true;

                        //The case where the domelem is ref'd with http:// and xpath is not
                        if (domelem.StartsWith("//"))
                        {
                            domelem = "http:" + domelem;
                        }
                        if (xpath.StartsWith("//"))
                        {
                            xpath = "http:" + xpath;
                        }
                        if (domelem.StartsWith("http://") || domelem.StartsWith("https://"))
                        {
                            // A URL with no / after the host is left whole.
                            int idx = domelem.IndexOf('/', domelem.IndexOf("://") + 3);
                            if (idx > 0)
                            {
                                domelem = domelem.Substring(idx);
                            }
                        }
                        if (xpath.StartsWith("http://") || xpath.StartsWith("https://"))
                        {
                            int idx = xpath.IndexOf('/', xpath.IndexOf("://") + 3);
                            if (idx > 0)
                            {
                                xpath = xpath.Substring(idx);
                            }
                        }
                        domelem = domelem.TrimStart('/');
                        xpath = xpath.TrimStart('/');
                        if (domelem == xpath) return true;
                    }
                }
            }
            else
            {
                // With {%}, every marker is removed and the rest need only appear inside the
                // attribute value, ignoring case, so @class='{%}btn{%}' matches any class
                // containing btn.
                string strNewAttOut = strreplacement.ToLower().Replace("{%}", "");

                string atmatch = elementMatch.GetAttribute(strAttribute, 0) as string;
                // A missing or non-string attribute never matches.
                if (atmatch != null)
                {
                    atmatch = atmatch.Replace("'", "");
                    if (atmatch.ToLower().IndexOf(strNewAttOut) != -1)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool ValidateNodePath(string NodePath, IMellaTorHTMLElement match)
        {
            string[] path = NodePath.Split('\\');
            IMellaTorHTMLElement parent = match.ParentElement;

            bool done = false;
            int matchPos = 0;
            while (!done)
            {
                if ((path.Length - 1 - matchPos > 0) && (!path[path.Length - 1 - matchPos].ToLower().StartsWith(parent.TagName.ToLower())))
                {
                    return false;
                }

                matchPos++;
                parent = parent.ParentElement;

                if (parent == null || matchPos >= path.Length)
                {
                    done = true;
                }
            }

            return true;
        }

        /// <summary>
        /// Tests a position entry such as TD='2' against matchIndex, or, when the value has {%},
        /// tests the element's text instead.
        /// </summary>
        private static bool GetNodeMatches(IMellaTorHTMLElement match, string NodePath, int matchIndex)
        {
            if (matchIndex == -2) //then can't cacluate index, skip it
            {
                return true;
            }

            // The value after = is extracted as in GetAttributeMatches: quotes removed, trimmed,
            // leading = dropped.
            string strreplacement = NodePath.Substring(NodePath.IndexOf("="), NodePath.Length - NodePath.IndexOf("="));
            strreplacement = strreplacement.Replace("'", "").Trim();
            strreplacement = strreplacement.Substring(1, strreplacement.Length - 1);
            int nodeval = -1;
            Int32.TryParse(strreplacement, out nodeval);
            if (strreplacement.ToLower().IndexOf("{%}") == -1)
            {
                // Example: TD='2' matches only when matchIndex is 2.
                if (matchIndex == nodeval)
                {
                    return true;
                }
            }
            else
            {
                // With {%} the position is ignored and the marker-free value must appear in the
                // element's InnerText, ignoring case, so TD='{%}Total' matches a cell whose text
                // contains total; a null InnerText gives false.
                string strNewAttOut = strreplacement.ToLower().Replace("{%}", "");
                string atmatch = match.InnerText;
                if (atmatch != null && atmatch.ToLower().IndexOf(strNewAttOut) != -1)
                {
                    return true;
                }
            }

            return false;
        }
        #endregion
    }
}
