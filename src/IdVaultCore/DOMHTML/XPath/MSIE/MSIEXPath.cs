/*
 * Converts HTML elements to backslash-separated path strings and resolves such strings back to
 * elements in a document and its frames. An absolute path starts with "\HTML" and a form-relative
 * one with "..\FORM". Each step is a tag name, optionally followed by bracketed tests joined by
 * "|", as in [@id='x'|@type='text']. GetXPathFromElement builds a path by walking up from an
 * element. GetElementByXPath tries an id lookup, then a name lookup, then a step-by-step descent,
 * and confirms id and name finds by regenerating their paths.
 */
namespace MellaTor.IdVaultCore.DOMHTML.XPath.MSIE {
    using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
	using MellaTor.IdVaultCore.DOMHTML.MSIEHTML;
	using mshtml;
    using System;
    using System.Collections.Generic;
    using System.Text;


	internal class MSIEXPath: IXPath
	{
		public MSIEXPath()
		{
            _sbCurrPath = new StringBuilder(256);
            _sbElementPath = new StringBuilder(256);
            _sbXFormPath = new StringBuilder(2048);
		}
        public static string GetShortenedRelativeXPathUtil(string theFormRelativeXPath)
        {
            string shortenedRelativeXPath = "";
            if (!theFormRelativeXPath.StartsWith(@"..\"))
            {
                return "";
            }

            string[] strArray = theFormRelativeXPath.Split(@"\".ToCharArray());
            if (strArray.Length > 3)
            {
                shortenedRelativeXPath = strArray[0] + @"\" + strArray[1] + @"\" + strArray[strArray.Length - 1];

                return shortenedRelativeXPath;
            }
            else
            {
                return theFormRelativeXPath;
            }
        }

        /// <summary>
        /// A relative path is first resolved inside the form found from absFormElementXPath. If
        /// that finds nothing, the form path's prefix is spliced onto the relative path and the
        /// result is looked up as an absolute path. A path not starting with "..\" is treated as
        /// absolute, and the form path is then ignored.
        /// </summary>
        public IMellaTorHTMLElement GetElementByXPath(IMellaTorHTMLDocument theHTMLDoc, string absFormElementXPath, string absOrRelElementXPath)
        {
            if (absOrRelElementXPath.StartsWith(@"..\"))
            {
                if (!string.IsNullOrEmpty(absFormElementXPath))
                {
                    IMellaTorHTMLElement element = GetElementByRelativeXPath(theHTMLDoc, absFormElementXPath, absOrRelElementXPath);
                    if (element == null)
                    {
                        //try to construct an absolute path then

                        string absFormEltXPath = BuildAbsolutePathToForm(absFormElementXPath, absOrRelElementXPath);
                        if (absFormEltXPath != string.Empty)
                        {
                            element = GetElementByAbsoluteXPath(theHTMLDoc, absFormEltXPath);
                        }
                    }

                    return element;
                }
                else
                {
                    // A relative path cannot be anchored without the form path, so a null or empty
                    // form path raises an error instead of returning null.
                    throw new Exception ("Form element xpath not supplied; relative (..\\) xPath element not found");
                }
            }
            return GetElementByAbsoluteXPath(theHTMLDoc, absOrRelElementXPath);
        }

        private static string BuildAbsolutePathToForm(string absFormElementXPath, string relElementXPath)
        {
            int formNodePosition = absFormElementXPath.ToLower().IndexOf("form");
            if (formNodePosition < 0)
            {
                return string.Empty;
            }
            return absFormElementXPath.Substring(0, formNodePosition).Trim() + relElementXPath.Substring(3);
        }

		public IMellaTorHTMLElement GetElementByAbsoluteXPath(IMellaTorHTMLDocument theHTMLDoc, string theElementXPath)
		{
		    IMellaTorHTMLDocument docs;

            return GetElementByAbsoluteXPathWithContainingDocument(theHTMLDoc, theElementXPath, out docs);
        }

        /// <summary>
        /// Searches the top document's html elements first. It then takes each frame in turn,
        /// checking that frame's child frames before the frame itself, so a match in a child frame
        /// wins. Frames nested below that second level are not searched. The out parameter names
        /// the document that held the match, or null when nothing matched.
        /// </summary>
        public IMellaTorHTMLElement GetElementByAbsoluteXPathWithContainingDocument(IMellaTorHTMLDocument theHTMLDoc, string theElementXPath, out IMellaTorHTMLDocument docContainingElement)
        {
            IMellaTorHTMLElement element = null;
            IMellaTorHTMLElementCollection elems = theHTMLDoc.GetElementsByTagName("html");

            // HTML tag in document
            foreach (IMellaTorHTMLElement HTMLelement in elems)
            {
                element = GetElementByXPath(HTMLelement, theElementXPath);
                if (element != null)
                {
                    docContainingElement = theHTMLDoc;
                    return element;
                }
            }
            // Check for the frames
            List<IMellaTorHTMLDocument> Frames = GetFramesList(theHTMLDoc);
            List<IMellaTorHTMLDocument> childFrames = null;

            if (Frames.Count > 0)
            {
                // HTML tag in Frame and Child Frames
                foreach (IMellaTorHTMLDocument curFrame in Frames)
                {
                    childFrames = GetFramesList(curFrame);
                    if (childFrames.Count > 0)
                    {
                        foreach (IMellaTorHTMLDocument doc in childFrames)
                        {
                            element = null;
                            elems = doc.GetElementsByTagName("html");
                            foreach (IMellaTorHTMLElement HTMLelement in elems)
                            {
                                element = GetElementByXPath(HTMLelement, theElementXPath);
                                if (element != null)
                                {
                                    docContainingElement = doc;
                                    return element;
                                }
                            }
                        }
                    }

                    element = null;
                    elems = curFrame.GetElementsByTagName("html");
                    foreach (IMellaTorHTMLElement HTMLelement in elems)
                    {
                        element = GetElementByXPath(HTMLelement, theElementXPath);
                        if (element != null)
                        {
                            docContainingElement = curFrame;
                            return element;
                        }
                    }
                }
            }

            docContainingElement = null;
            return null;
        }

		/// <summary>
		/// Resolves the form first and then descends from it along the relative path. A form path
		/// that is itself relative yields no form, and so null.
		/// </summary>
		public IMellaTorHTMLElement GetElementByRelativeXPath(IMellaTorHTMLDocument theHTMLDoc, string theFormElementXPath, string theElementXPath)
		{
			IMellaTorHTMLElement formElement = GetElementFormByXPath(theHTMLDoc, theFormElementXPath);

			if (formElement != null)
			{
                IMellaTorHTMLElement element = GetElementByXPath(formElement, theElementXPath);
				if (element != null)
				{
					return element;
				}
			}

			return null;
		}

		/// <summary>
		/// Only a leading "\" or "..\" is checked; the rest of the string is not validated.
		/// </summary>
		public bool IsXPath(string theXPath) 
		{
			return (!string.IsNullOrEmpty(theXPath) && (theXPath.StartsWith(@"\") || theXPath.StartsWith(@"..\")));
		}

        /// <summary>
        /// Shortening keeps only paths starting with "..\". An absolute request, or a form-relative
        /// one for an element with no form ancestor, therefore comes back as an empty string.
        /// </summary>
        public string GetXPathFromElement(IMellaTorHTMLElement e, bool bFormRelative, bool ShortenXPath)
        {
            string xPath = GetXPathFromElement(e, bFormRelative);
            if (ShortenXPath)
            {
                return GetShortenedRelativeXPath(xPath);
            }
            else
            {
                return xPath;
            }
        }

        public string GetXPathFromElement(IMellaTorHTMLElement e)
		{
			return GetXPathFromElement(e, false);
		}

        public string GetShortenedRelativeXPath(string theFormRelativeXPath)
        {
            return GetShortenedRelativeXPathUtil(theFormRelativeXPath);
        }

        /// <summary>
        /// Given an HTML element, this will generate an XPath based
        /// on the assumption that HTML looks like this
        /// HTML \ HEAD / BODY \ FORM ( CHILD NODES )
        /// i.e. this assumes that all nodes are contained withing
        /// the HTML FORM tags. As part of this operational assumption,
        /// all intressing elements are assumed to be nested withing
        /// nodes that themselves are enclosed by the HTML FORM tags. 
        /// </summary>
        /// <param name="e">HTML Element</param>
        /// <param name="bFormRelative">Whether to generate from HTML_ROOT or from FORM_ROOT</param>
        /// <returns>Absolute or FORM relative XPath</returns>
        public string GetXPathFromElement(IMellaTorHTMLElement e, bool bFormRelative)
		{
            // strRetVal collects the absolute path once the form is reached, while _sbXFormPath
            // collects the steps from the element up to the form. Both are built by inserting each
            // ancestor's step at the front.
            string strRetVal = "";
			bool bDone = false;
			bool bFormFound = false;
			// Only the starting element counts as a leaf, so positional TD, DIV and SPAN tests are
			// written for it alone.
			bool bIsLeafElement = true;
            IMellaTorHTMLElement currentElement = e;

            _sbXFormPath.Length = 0;

            while (bDone == false && currentElement != null)
			{
                bool hasAttributes = false;
   
				if (currentElement.TagName.ToLower() != "html")
				{
                    // Below the form, each step goes into _sbXFormPath. If no form is ever found,
                    // every ancestor up to html lands here, so _sbXFormPath holds the whole path
                    // minus "\HTML".
                    if (currentElement.TagName.ToLower() != "form" && bFormFound == false)
					{
                        string step = PreparePathAttributes(currentElement, out hasAttributes, bIsLeafElement);
                        _sbXFormPath.Insert(0, step);

                        currentElement = currentElement.ParentElement;
					}
					else
					{
                        // The form step uses the id first, then the name, and otherwise a bare
                        // FORM. This matches CheckFoundObjectAgainstFinalPath, which rejects a
                        // form with an id or name when the step is a bare FORM.
                        if (bFormFound == false && currentElement.TagName.ToLower() == "form")
                        {
                            bFormFound = true;

                            string formId = currentElement.GetAttribute("id", 0) as string;
                            string formName = currentElement.GetAttribute("name", 0) as string;
                            if (!string.IsNullOrEmpty(formId))
                            {
                                _sbXFormPath.Insert(0, "\\FORM[@id='" + formId + "']");
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(formName) && string.IsNullOrEmpty(formId))
                                {
                                    _sbXFormPath.Insert(0, "\\FORM[@name='" + formName + "']");
                                }
                                else
                                {
                                    _sbXFormPath.Insert(0, "\\FORM");
                                }
                            }

                            if (strRetVal == "")
                            {
                                strRetVal = _sbXFormPath.ToString();
                            }

                            _sbXFormPath.Insert(0, "..");
                            // Only executes when the current element is the form element
                            currentElement = currentElement.ParentElement;
                        }

                        // Steps above the form go only into strRetVal. That covers the form's
                        // parent on this pass and every later ancestor, because once bFormFound is
                        // set the branch above is skipped.
                        string formStep = PreparePathAttributes(currentElement, out hasAttributes, bIsLeafElement);

                        strRetVal = formStep + strRetVal;

                        currentElement = currentElement.ParentElement;
					}

					bIsLeafElement = false;
				}
				else
				{
					strRetVal = @"\HTML" + strRetVal;
					bDone = true;
				}
			}

			// If no form was found, a form-relative request falls through and returns the absolute
			// path.
			if (bFormRelative)
			{
				// Example, assuming TagName returns upper-case names: an INPUT with id "q" and no
				// type in its markup sits in an attribute-less DIV, inside a FORM named "login",
				// inside an attribute-less BODY and HTML. Form-relative mode returns
				// "..\FORM[@name='login']\DIV\INPUT[@id='q']". Absolute mode returns
				// "\HTML\BODY\FORM[@name='login']\DIV\INPUT[@id='q']".
				if (bFormFound)
				{
                    return _sbXFormPath.ToString();
				}
			}
			else
			{
				if (!bFormFound)
				{
                    strRetVal = _sbXFormPath.Insert(0, @"\HTML").ToString();
				}

				return strRetVal;
			}

			return _sbXFormPath.Insert(0, @"\HTML").ToString();
		}

		public List<IMellaTorHTMLDocument> GetFramesList(object theHtmlDoc)
		{
			IMellaTorHTMLDocument doc = theHtmlDoc as IMellaTorHTMLDocument;
			// The frame diver type comes from the document, so each document implementation
			// chooses how its frames are listed. theHtmlDoc must be an IMellaTorHTMLDocument, or
			// the cast gives null and the next member access throws.
			IMellaTorHTMLFrameDiver frameDiver = (IMellaTorHTMLFrameDiver)Activator.CreateInstance(doc.DocumentFrameDiverType, new object[] { theHtmlDoc });
			return frameDiver.GetDocumentFrames();
		}

		public List<IMellaTorHTMLElement> GetElementsByNode(IMellaTorHTMLElement currentElement, string Node)
		{
			string nodeType = string.Empty;
			string attributes = string.Empty;
			List<IMellaTorHTMLElement> retVal = null;

			try
			{
				int pos = Node.IndexOf("[");
				if (pos == -1)
				{
					nodeType = Node;
				}
				else
				{
					nodeType = Node.Substring(0, Node.IndexOf("["));
					attributes = Node.Substring(Node.IndexOf("["), Node.IndexOf("]") - Node.IndexOf("[") + 1).Trim();
				}
			}
			catch
			{
				return null;
			}

            
            if (nodeType != "")
			{
				IMellaTorHTMLElementCollection col;
				col = currentElement.GetElementsByTagName(nodeType);

				if (col != null && col.length > 0)
				{
					retVal = new List<IMellaTorHTMLElement>();
					foreach (IMellaTorHTMLElement element in col)
					{
						if (HtmlUtil2.IsHtmlElementHidden(element))
							continue;

						bool bMatch = false;
						if (attributes == string.Empty)
						{
							bMatch = true;
						}
						else
						{
							string matchString = attributes.Substring(1, attributes.Length - 2);
							string[] matchNodes = GetNodeAttributes(matchString);
							for (int i = 0; i < matchNodes.Length; i++)
							{
								// A part not starting with @ is not tested; bMatch keeps the
								// previous part's result, so such a part placed first rejects the
								// element.
								if (matchNodes[i][0] == '@')
								{
									bMatch = GetAttributeMatches(element, matchNodes[i]);
								}	

								if (!bMatch)
								{
									i = matchNodes.Length; //break out of the loop
								}
							}
						}

						if (bMatch)
						{
							retVal.Add(element);
						}
					}
				}
			}

			return retVal;
		}

		#region Private Functions

        /// <summary>
        /// Looks up an element by the final step's id across the whole document, then by its name.
        /// Either find is accepted only if it regenerates exactly theXPath. Failing both, it
        /// descends from theElement step by step, and the result must pass the final step's tests.
        /// </summary>
        private IMellaTorHTMLElement GetElementByXPath(IMellaTorHTMLElement theElement, string theXPath)
		{
			string[] strArray;
			int pos = 0;
			string matchString = "@id='";

            strArray = theXPath.Split(@"\".ToCharArray());
            
            // Try a direct lookup by the id in the final path step.
			if ((pos = strArray[strArray.Length - 1].IndexOf(matchString)) != -1)
			{
				pos += matchString.Length;
				// Takes the text after "@id='" up to the next quote, so
				// "INPUT[@id='q'|@type='text']" yields "q".
				string idString = strArray[strArray.Length - 1].Substring(pos, (strArray[strArray.Length - 1].IndexOf("'", pos)) - pos);

                MSIEHTMLDocument doc = (MSIEHTMLDocument)theElement.Document;
                IHTMLDocument3 nativeDoc = doc.HTMLNativeObject2 as IHTMLDocument3;
                if (nativeDoc != null)
                {
                    IHTMLElement matchingElement = nativeDoc.getElementById(idString);
                    if (matchingElement != null)
                    {
                        IMellaTorHTMLElement matchedIMellaTorHTMLElement = MSIEHTMLElement.GetMappedHTMLElement(matchingElement);
                        // getElementById is not limited to theElement's subtree, so the
                        // regenerated path confirms the element sits where theXPath places it.
                        if (CompareXPath(matchedIMellaTorHTMLElement, theXPath))
                        {
                            return matchedIMellaTorHTMLElement;
                        }
                    }
                }
            }

            // Try a lookup by the name in the final path step.
            pos = 0;
            string matchStringName = "@name='";

            if ((pos = strArray[strArray.Length - 1].IndexOf(matchStringName)) != -1)
            {
                pos += matchStringName.Length;
                string nameString = strArray[strArray.Length - 1].Substring(pos, (strArray[strArray.Length - 1].IndexOf("'", pos)) - pos);

                IMellaTorHTMLDocument doc = (IMellaTorHTMLDocument)theElement.Document;

                IMellaTorHTMLElementCollection potentialFindings = doc.GetElementsByName(nameString);
                // Once we've specifically located the element, no additional matches required
                foreach (IMellaTorHTMLElement elm in potentialFindings)
                {
                    if (CompareXPath(elm, theXPath))
                    {
                        return elm;
                    }
                }
            }

			List<IMellaTorHTMLElement> arr = new List<IMellaTorHTMLElement>();
			arr.Add(theElement);
			
			// Index 0 holds "" or "..", and index 1 the starting element's own step, so the
			// descent starts at index 2. For "\HTML\BODY\INPUT", pass 2 looks for BODY under the
			// prefix "\HTML" and pass 3 looks for INPUT under "\HTML\BODY".
			for (int i = 2; i < strArray.Length; i++)
			{
				string strCurrPath = GetCurrentXPath(strArray, i);
				arr = GetXPathMatches(arr, strCurrPath, strArray[i]);
			}

			// Edge case with broken HTML
			if (arr.Count > 0)
			{
                // A step that matches nothing leaves arr unchanged, so arr can hold elements from
                // an earlier step. Only the first three candidates are tested against the final
                // step before the fallback.
                if (CheckFoundObjectAgainstFinalPath(arr[0], strArray[strArray.Length - 1]))
				{
					return arr[0];
				}

				if (arr.Count > 1 && CheckFoundObjectAgainstFinalPath(arr[1], strArray[strArray.Length - 1]))
				{
					return arr[1];
				}

				if (arr.Count > 2 && CheckFoundObjectAgainstFinalPath(arr[2], strArray[strArray.Length - 1]))
				{
					return arr[2];
				}

				// The fallback searches for the final step's tag below every candidate and below
				// theElement, ignoring the intermediate steps. Its result must still pass the
				// final-step check.
				arr.Add(theElement);
                theElement = CheckBrokenHTML(arr, strArray[strArray.Length - 1]);
                if (theElement != null && CheckFoundObjectAgainstFinalPath(theElement, strArray[strArray.Length - 1]))
				{
					return theElement;
				}
			}

			return null;
        }

        /// <summary>
        /// Regenerates the path in the mode it was written in: form-relative for "..\", absolute
        /// otherwise. An exact string comparison then decides the match.
        /// </summary>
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

        /// <summary>
        /// Looks for the step's tag below each element of arr in order. Without brackets it returns
        /// the first element found, hidden or not. With brackets it skips hidden elements and keeps
        /// the last element across all collections that passes every @ test.
        /// </summary>
        private IMellaTorHTMLElement CheckBrokenHTML(List<IMellaTorHTMLElement> arr, string Node)
		{
			string nodeType = string.Empty;
			string attributes = string.Empty;
			IMellaTorHTMLElement retVal = null;

			try
			{
				int pos = Node.IndexOf("[");
				if (pos == -1)
				{
					nodeType = Node;
				}
				else
				{
					nodeType = Node.Substring(0, Node.IndexOf("["));
					attributes = Node.Substring(Node.IndexOf("["), Node.IndexOf("]") - Node.IndexOf("[") + 1).Trim();
				}
			}
			catch
			{
				return null;
			}

			if (nodeType != "")
			{
				for (int j = 0; j < arr.Count; j++)
				{
					IMellaTorHTMLElementCollection col;
					col = arr[j].GetElementsByTagName(nodeType);

					foreach (IMellaTorHTMLElement element in col)
					{
						if (attributes == string.Empty)
						{
							return element;
						}

						if (HtmlUtil2.IsHtmlElementHidden(element))
							continue;

						bool bMatch = false;
						string matchString = attributes.Substring(1, attributes.Length - 2);
						string[] matchNodes = GetNodeAttributes(matchString);
						for (int i = 0; i < matchNodes.Length; i++)
						{
							if (matchNodes[i][0] == '@')
							{
								bMatch = GetAttributeMatches(element, matchNodes[i]);
							}	

							if (!bMatch)
							{
								i = matchNodes.Length; //break out of the loop
							}
						}

						if (bMatch)
						{
							retVal = element;
						}
					}
				}
			}

			return retVal;	
		}

		/// <summary>
		/// Prepare string for the XPath HTML path
		/// </summary>
		/// <param name="e">HTML element to describe as a path step</param>
        private string PreparePathAttributes(IMellaTorHTMLElement e, out bool hasAttributes, bool IsLeafElement)
		{
            // Builds one step such as "\INPUT[@id='q'|@type='text']" in the shared _sbElementPath,
            // which is cleared first. The first test opens the bracket, and later tests are joined
            // with "|" so that GetNodeAttributes can split them.
            _sbElementPath.Length = 0;

            _sbElementPath.Append(@"\");
            _sbElementPath.Append(e.TagName);

            string strOuterHTMLLower = e.OuterHTML.ToLower();
            string strId = e.GetAttribute("id", 0) as string;
            strId = strId ?? "";
            string strName = e.GetAttribute("name", 0) as string;
            strName = strName ?? "";
            string strSrc = e.GetAttribute("src", 0) as string;
            strSrc = strSrc ?? "";
            string strType = e.GetAttribute("type", 1) as string;
            strType = strType ?? "";
            string strHref = e.GetAttribute("href", 0) as string;
            strHref = strHref ?? "";

			hasAttributes = false;
			// Only one identifying test is written: the id if present, else the name. Failing
			// both, a leaf TD, DIV or SPAN gets its zero-based position among its parent's
			// children, written as TD='2'.
			if (strId != "")
			{
				_sbElementPath.AppendFormat("[@id='{0}'", strId);
				hasAttributes = true;
			}
			else
				if (strName != "" && strId == "")
				{
					_sbElementPath.AppendFormat("[@name='{0}'", strName);
					hasAttributes = true;
				}
				else
					if (e.TagName.ToLower() == "td" && IsLeafElement != false)
					{
						int leafElementIndex = GetLeafElementIndex(e);
						_sbElementPath.AppendFormat("[TD='{0}'", leafElementIndex);
						hasAttributes = true;
					}
					else
						if (e.TagName.ToLower() == "div" && IsLeafElement != false)
						{
							int leafElementIndex = GetLeafElementIndex(e);
							_sbElementPath.AppendFormat("[DIV='{0}'", leafElementIndex);
							hasAttributes = true;
						}
						else
							if (e.TagName.ToLower() == "span")
							{
								if (IsLeafElement)
								{
									int leafElementIndex = GetLeafElementIndex(e);
									_sbElementPath.AppendFormat("[SPAN='{0}'", leafElementIndex);
									hasAttributes = true;
								}
							}

			// The type is added only when the lower-cased outer HTML contains " type", so a type
			// value absent from the markup text is left out.
			if ((strType != "") && (strOuterHTMLLower.IndexOf(" type") != -1))
			{
				if (hasAttributes)
				{
					_sbElementPath.AppendFormat("|@type='{0}'", strType);
				}
				else
				{
					hasAttributes = true;
					_sbElementPath.AppendFormat("[@type='{0}'", strType);
				}
			}

            // Leave href and src out for elements with id or name, since those two are sufficient to uniquely
            // identify an element
            if (string.IsNullOrEmpty(strId) && string.IsNullOrEmpty(strName))
            {
                if ((strHref != ""))
                {
                    if (hasAttributes)
                    {
                        _sbElementPath.AppendFormat("|@href='{0}'", strHref);
                    }
                    else
                    {
                        hasAttributes = true;
                        _sbElementPath.AppendFormat("[@href='{0}'", strHref);
                    }
                }

                if ((strSrc != ""))
                {
                    if (hasAttributes)
                    {
                        _sbElementPath.AppendFormat("|@src='{0}'", strSrc);
                    }
                    else
                    {
                        hasAttributes = true;
                        _sbElementPath.AppendFormat("[@src='{0}'", strSrc);
                    }
                }
            }

            if (hasAttributes)
            {
                _sbElementPath.Append("]");
            }

            return _sbElementPath.ToString();
		}

		/// <summary>
		/// Counts the parent's children that come before the one with the same SourceIndex, giving
		/// a zero-based position. If no child matches, the result equals the number of children.
		/// </summary>
		private static int GetLeafElementIndex(IMellaTorHTMLElement e)
		{
			int retVal = 0;
			IMellaTorHTMLElement parentElement = e.ParentElement;
			IMellaTorHTMLElementCollection col = parentElement.Children as IMellaTorHTMLElementCollection;

			foreach (IMellaTorHTMLElement ele in col)
			{
				if (e.SourceIndex == ele.SourceIndex)
				{
					break;
				}

				retVal++;
			}

			return retVal;
		}

		/// <summary>
		/// Joins path[0] through path[pos-1] with "\", leaving out the step at pos. ["", "HTML",
		/// "BODY", "INPUT"] with pos 3 gives "\HTML\BODY".
		/// </summary>
		private string GetCurrentXPath(string[] path, int pos)
		{
			if (pos == 0 || path.Length == 0)
			{
				return "";
			}

            _sbCurrPath.Length = 0;
            if (_sbCurrPath.Capacity < path.Length*8)
            {
                // do a ballpark allocation for the maximum data length
                _sbCurrPath.Capacity = path.Length*8;
            }

			_sbCurrPath.Append(path[0]);
			for (int i = 1; i < pos && i < path.Length; i++)
			{
				_sbCurrPath.Append(@"\");
				_sbCurrPath.Append(path[i]);
			}

			return _sbCurrPath.ToString();
		}

        private IMellaTorHTMLElement GetElementFormByXPath(IMellaTorHTMLDocument theHTMLDoc, string theElementXPath)
		{
            IMellaTorHTMLElement formElement = null;
			if (theElementXPath.IndexOf("FORM") != -1)
			{
				string snippet = theElementXPath.Substring(0, theElementXPath.IndexOf("FORM"));
				string RepeatingFormValue = theElementXPath.Substring(theElementXPath.IndexOf("FORM"), theElementXPath.Length - theElementXPath.IndexOf("FORM"));
				if (RepeatingFormValue.IndexOf(@"\") > RepeatingFormValue.IndexOf("]"))
				{
					snippet = snippet
								+ RepeatingFormValue.Substring(0, RepeatingFormValue.IndexOf("]") + 1);
				}
				else
					if (RepeatingFormValue.IndexOf("]") < RepeatingFormValue.IndexOf(@"\"))
					{
						snippet = snippet
									+ RepeatingFormValue.Substring(0, RepeatingFormValue.IndexOf("]") + 1);
					}
					else
						if (RepeatingFormValue.IndexOf(@"\") == -1)
						{

							if (RepeatingFormValue.ToUpper().IndexOf("FORM[") != -1)
							{
								snippet = snippet
											+ RepeatingFormValue.Substring(0, RepeatingFormValue.IndexOf("]") + 1);
							}
							else
							{
								snippet = snippet
											+ "FORM";
							}
						}
						else
						{
							snippet = snippet
										+ "FORM";
						}

				// A relative form path cannot be resolved from the document, so formElement stays
				// null.
				if (!snippet.StartsWith(".."))
				{
					formElement = GetElementByAbsoluteXPath(theHTMLDoc, snippet);
				}
			}
			else
			{
				formElement = GetElementByAbsoluteXPath(theHTMLDoc, theElementXPath);
			}

			return formElement;
		}

        /// <summary>
        /// With brackets, every @ test must pass and any {%} part must appear in InnerText.
        /// Positional parts such as TD='2' are accepted without a check, and the tag name is not
        /// compared. Without brackets, the tag name must equal the step, ignoring case.
        /// </summary>
        private static bool CheckFoundObjectAgainstFinalPath(IMellaTorHTMLElement elementHtml, string finalPath)
		{
			string attributes = "";
			if (finalPath.IndexOf("[") != -1)
			{
				attributes = finalPath.Substring(finalPath.IndexOf("["), finalPath.IndexOf("]") - finalPath.IndexOf("[") + 1).Trim();
				attributes = attributes.Substring(1, attributes.Length - 2);
			}

			bool bMatch = false;
			if (attributes != "")
			{
				string[] matchNodes = GetNodeAttributes(attributes);
				for (int i = 0; i < matchNodes.Length; i++)
				{
					if (matchNodes[i][0] == '@')
					{
						bMatch = GetAttributeMatches(elementHtml, matchNodes[i]);
					}
					else
					{
						if (matchNodes[i].IndexOf("{%}") == -1)
						{
							bMatch = GetNodeMatches(elementHtml, matchNodes[i], -2);
						}
						else
						{
							bMatch = GetNodeMatches(elementHtml, matchNodes[i], -1);
						}
					}

					if (!bMatch)
					{
						i = matchNodes.Length; //break out of the loop
					}
				}
			}
			else
                if (elementHtml.TagName.ToLower() == finalPath.ToLower())
				{
					bMatch = true;

                    // A bare FORM step is written only for a form with neither an id nor a name,
                    // so a form carrying either is rejected.
                    if (elementHtml.TagName.ToLower() == "form")
                    {
                        string strId = elementHtml.GetAttribute("id", 0) as string;
                        if (!string.IsNullOrEmpty(strId))
                        {
                            bMatch = false;
                        }

                        string strName = elementHtml.GetAttribute("name", 0) as string;
                        if (!string.IsNullOrEmpty(strName))
                        {
                            bMatch = false;
                        }
                    }
				}

			return bMatch;
		}

        /// <summary>
        /// Keeps the elements of the step's tag, found from each element of ElementArray, that pass
        /// every bracket test and whose ancestors fit NodePath. Non-@ tests compare the element's
        /// position among its parent's children or, with {%}, its inner text.
        /// </summary>
        private static List<IMellaTorHTMLElement> GetXPathMatches(List<IMellaTorHTMLElement> ElementArray, string NodePath, string Node)
		{
			string nodeType = "";
			string attributes = "";

            List<IMellaTorHTMLElement> retVal = new List<IMellaTorHTMLElement>();

			try
			{
				int pos = Node.IndexOf("[");
				if (pos == -1)
				{
					nodeType = Node;
				}
				else
				{
					nodeType = Node.Substring(0, Node.IndexOf("["));
					attributes = Node.Substring(Node.IndexOf("["), Node.IndexOf("]") - Node.IndexOf("[") + 1).Trim();
				}
			}
			catch
			{
				// When Substring throws, as for a "[" with no "]", this empty list is passed
				// straight through by every later step. The lookup then returns null.
				return retVal;
			}

            foreach (IMellaTorHTMLElement element in ElementArray)
            {
                IMellaTorHTMLElementCollection col = element.GetElementsByTagName(nodeType);

                foreach (IMellaTorHTMLElement match in col)
                {
                    if (attributes == "")
                    {
                        if (ValidateNodePath(NodePath, match))
                        {
                            retVal.Add(match);
                        }
                    }
                    else
                    {
                        bool bMatch = false;
                        string matchString = attributes.Substring(1, attributes.Length - 2);
                        string[] matchNodes = GetNodeAttributes(matchString);
                        for (int i = 0; i < matchNodes.Length; i++)
                        {
                            if (matchNodes[i][0] == '@')
                            {
                                bMatch = GetAttributeMatches(match, matchNodes[i]);
                            }
                            else
                            {
                                // A TD='n' test compares the element's index among its parent's
                                // children, as GetXPathFromElement writes it.
                                bMatch = GetNodeMatches(match, matchNodes[i], GetLeafElementIndex(match));
                            }

                            if (!bMatch)
                            {
                                break;
                            }
                        }

                        if (bMatch && ValidateNodePath(NodePath, match))
                        {
                            retVal.Add(match);
                        }
                    }
                }
            }

            // When nothing matches, the previous set is kept, so a step that fits nothing is
            // skipped instead of ending the search.
            if (retVal.Count == 0)
			{
				return ElementArray;
			}
			else
			{
				return retVal;
			}
		}

		private static string[] GetNodeAttributes(string theAttributeString)
		{
			return theAttributeString.Split(("|").ToCharArray());
		}

        private static bool GetAttributeMatches(IMellaTorHTMLElement elementMatch, string Node)
		{
			string attribute = string.Empty;
			string value = string.Empty;

			try
			{
				attribute = Node.Substring(0, Node.IndexOf("="));
				value = Node.Substring(Node.IndexOf("="), Node.Length - Node.IndexOf("="));
				value = value.Replace("'", "").Trim();
				// strip the "="
				value = value.Substring(1, value.Length - 1);

                //strip the "@"
                attribute = attribute.Replace("@", "");
			}
			catch
			{
				return false;
			}
			
            // __events and __optional pass for every element, so they never narrow a match.
            if (attribute.ToLower() == "__events")
            {
                return true;
            }

            if (attribute.ToLower() == "__optional")
            {
                return true;
            }

			if (value.ToLower().IndexOf("{%}") == -1)
			{
				string strData = elementMatch.GetAttribute(attribute, 0) as string;
                if (strData != null)
				{
					strData = strData.Replace("'", "");

					if (strData.ToLower() == value.ToLower())
					{
						return true;
					}

                    // last chance - strip leading http:// for urls and check again 
                    if (attribute == "href" || attribute=="src")
                    {                        
                        string strDataLower = strData.ToLower();
                        string valueLower = value.ToLower();

                        if (strDataLower == valueLower)
                        {
                            return true;
                        }


                        // A protocol-relative value starting with "//" gets an "http:" scheme so
                        // that the host cut below applies to it too.
                        if (strDataLower.StartsWith("//"))
                            strDataLower = "http:" + strDataLower; // http:// or https://
                        if (valueLower.StartsWith("//"))
                            valueLower = "http:" + valueLower;
                        
                        
                        
                        
                        
                        // Both sides are cut to the part starting at the first "/" after "://",
                        // and leading slashes are then removed. A relative "/login" and a full
                        // address on any host with the path "/login" both become "login".
                        if (strDataLower.StartsWith("http://") || strDataLower.StartsWith("https://"))
                        {
                            int slashInd = strDataLower.IndexOf('/', strDataLower.IndexOf("://") + 3);
                            if (slashInd > 0)
                            {
                                strDataLower = strDataLower.Substring(slashInd);
                            }
                        }

                        if (valueLower.StartsWith("http://") || valueLower.StartsWith("https://"))
                        {
                            int slashInd = valueLower.IndexOf('/', valueLower.IndexOf("://") + 3);
                            if (slashInd > 0)
                            {
                                valueLower = valueLower.Substring(slashInd);
                            }
                        }
                        strDataLower = strDataLower.TrimStart('/');
                        valueLower = valueLower.TrimStart('/');
                        if (strDataLower == valueLower)
                        {
                            return true;
                        }
                    }
				}
			}
			else
			{
				// The placeholder is removed and the rest must occur anywhere in the attribute,
				// ignoring case. "log{%}" matches any value containing "log".
				string fragment = value.ToLower().Replace("{%}", "");
				string strData = elementMatch.GetAttribute(attribute, 0) as string;
                if (strData != null)
				{
					strData = strData.Replace("'", "");
					if (strData.ToLower().IndexOf(fragment) != -1)
					{
						return true;
					}
				}
			}
			return false;
		}

        /// <summary>
        /// Compares match's ancestors with NodePath from its last step backwards: the parent with
        /// the last step, the grandparent with the one before, and so on. Each step must start with
        /// the ancestor's tag name, ignoring case, so ancestor bracket tests are not compared.
        /// Index 0 ("" or "..") is not checked.
        /// </summary>
        private static bool ValidateNodePath(string NodePath, IMellaTorHTMLElement match)
		{
			string[] path = NodePath.Split(@"\".ToCharArray());
			IMellaTorHTMLElement currentElement = match.ParentElement;
			bool bFinished = false;
			int count = 0;

			while (bFinished == false)
			{
				int pathIndex = path.Length - 1 - count;
				string curPath = path[pathIndex];
				if ((pathIndex > 0) && (curPath.ToLower().StartsWith(currentElement.TagName.ToLower())  == false))
				{
					return false;
				}
				count++;
				currentElement = currentElement.ParentElement;
				if ((currentElement == null) || (count >= path.Length))
				{
					bFinished = true;
				}
			}

			return true;
		}

        /// <summary>
        /// A matchIndex of -2 accepts anything. Otherwise "TD='2'" passes when matchIndex is 2, and
        /// with {%} the remaining text must occur in InnerText. int.TryParse leaves 0 for a
        /// non-numeric value, which then matches index 0.
        /// </summary>
        private static bool GetNodeMatches(IMellaTorHTMLElement match, string NodePath, int matchIndex)
		{
			string attribute = string.Empty;
			string value = string.Empty;

			if (matchIndex == -2)
			{
				return true;
			}

			attribute = NodePath.Substring(0, NodePath.IndexOf("="));
			value = NodePath.Substring(NodePath.IndexOf("="), NodePath.Length - NodePath.IndexOf("="));
			value = value.Replace("'", "").Trim();
			// strip the "="
			value = value.Substring(1, value.Length - 1);

			int iValue = -1;
			int.TryParse(value, out iValue);

			if (value.ToLower().IndexOf("{%}") == -1)
			{
				if (matchIndex == iValue)
				{
					return true;
				}
			}
			else
			{
				string fragment = value.ToLower().Replace("{%}", "");
				string strData = match.InnerText;
				if (strData != null && strData.ToLower().IndexOf(fragment) != -1)
				{
					return true;
				}
			}

			return false;
		}

		#endregion
        
        #region Private Members

        /// <summary>
        /// Scratch buffers shared by all calls on this instance: _sbXFormPath holds the
        /// element-to-form path, _sbElementPath a single step, and _sbCurrPath the ancestor prefix.
        /// Each is cleared when its use starts, so one instance must not serve overlapping calls.
        /// </summary>
        private StringBuilder _sbXFormPath;
        private StringBuilder _sbElementPath;
        private StringBuilder _sbCurrPath;

		#endregion
	}
}
