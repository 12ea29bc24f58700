/*
 * Finds the credit card fields of an HTML document and fills them. The container holds one
 * CreditCardMatch per field kind. GetInputElementCandidates locates the card type field as an
 * anchor, then picks for each match a label element whose text fits its search strings and
 * collects visible elements of the wanted tags, keeping only those near that label.
 * SelectFinalMatches cuts each match down to at most one element, preferring a name or id keyword
 * hit over the element closest to the label, and does not give one element to two fields unless
 * first name takes it over from full name. Fill then sends each non-empty match to a per-type
 * filler, which handles IE and Firefox/Chrome differently for selects and radio buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MellaTor.IdVaultCore.DOMHTML;
using MellaTor.CommonDotNET.Utils;
using MellaTor.IdVaultCore.Browser;
using MellaTor.CommonDotNET;

using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

namespace MellaTor.IdVaultCore.FormFillManager
{
    public class CreditCardMatchContainer
    {
        /// <summary>
        /// Distance limit, in the offset units that GetElementClientOrigin sums. A candidate closer
        /// than this to its label is kept, and FindClosestElement uses it as its starting cutoff
        /// when choosing a label near the anchor.
        /// </summary>
        private const int PROXIMITY = 900;
        
        /// <summary>
        /// One value per field kind. Each value is the SearchType of a match and the key of its
        /// filler in the delegate dictionary.
        /// </summary>
        public enum MatchContainerType
        {
            CARD_NUMBER_MATCH_LIST,
            CARD_MEMBER_FULLNAME_MATCH_LIST,
            CARD_MEMBER_FIRSTNAME_MATCH_LIST,
            CARD_MEMBER_MIDDLENAME_MATCH_LIST,
            CARD_MEMBER_LASTNAME_MATCH_LIST,
            CARD_EXP_MONTH_MATCH_LIST,
            CARD_EXP_YEAR_MATCH_LIST,
            CARD_TYPE_MATCH_LIST,
            CARD_CODE_MATCH_LIST
        };
                                                                                    
        /// <summary>
        /// Card type field. GetReferenceLabels fills it only when it is still null. The match whose
        /// SearchType equals the anchor type gets this element as its only element and is skipped
        /// by the later selection steps.
        /// </summary>
        public IMellaTorHTMLElement AnchorElement { get; set; }
        /// <summary>
        /// Must be set before GetInputElementCandidates, which searches it by tag name. The select
        /// and radio fillers read its BrowserType.
        /// </summary>
        public IMellaTorHTMLDocument CurrentDocument { get; set; }
        /// <summary>
        /// Scratch list. FilterUnwantedElements appends to it for every tag name of one match, and
        /// GetInputElementCandidates clears it once that match has been handled.
        /// </summary>
        public List<IMellaTorHTMLElement> ElementList { get; set; }
        /// <summary>
        /// Filled by the caller. SelectFinalMatches walks it in order, so a match placed earlier
        /// claims a shared element before any later match can.
        /// </summary>
        public List<CreditCardMatch> CardElementMatches { get; set; }

        /// <summary>
        /// Field kind of AnchorElement, written through the out parameter of
        /// GetAnchorSourceElement. If the caller sets AnchorElement beforehand, this stays
        /// CARD_TYPE_MATCH_LIST.
        /// </summary>
        private MatchContainerType _anchorElementType = MatchContainerType.CARD_TYPE_MATCH_LIST;
        /// <summary>
        /// Maps each field kind to the method that writes its data into the chosen elements.
        /// </summary>
        private readonly Dictionary<MatchContainerType, FormFiller> _formFillerDelegateList = new Dictionary<MatchContainerType, FormFiller>();
        
        /// <summary>
        /// Starts with empty lists and no document or anchor, then registers a filler for each of
        /// the nine field kinds.
        /// </summary>
        public CreditCardMatchContainer()
        {
            this.AnchorElement = null;
            this.CardElementMatches = new List<CreditCardMatch>();
            this.ElementList = new List<IMellaTorHTMLElement>(); 
            this.CurrentDocument = null;

            // Dictionary.Add throws on a duplicate key, so each field kind may be registered only
            // once.
            this._formFillerDelegateList.Add(MatchContainerType.CARD_TYPE_MATCH_LIST, FillCardTypeMatchList);
            this._formFillerDelegateList.Add(MatchContainerType.CARD_NUMBER_MATCH_LIST, FillCardNumberMatchList);
            this._formFillerDelegateList.Add(MatchContainerType.CARD_MEMBER_FULLNAME_MATCH_LIST, FillCardMemberFullNameMatchList);
            this._formFillerDelegateList.Add(MatchContainerType.CARD_MEMBER_FIRSTNAME_MATCH_LIST, FillCardFirstNameMatchList);
            this._formFillerDelegateList.Add(MatchContainerType.CARD_MEMBER_LASTNAME_MATCH_LIST, FillCardLastNameMatchList);
            this._formFillerDelegateList.Add(MatchContainerType.CARD_MEMBER_MIDDLENAME_MATCH_LIST, FillCardMiddleNameMatchList);
            //The security code is filled the same way as the card number
            this._formFillerDelegateList.Add(MatchContainerType.CARD_CODE_MATCH_LIST, FillCardCodeMatchList);
            this._formFillerDelegateList.Add(MatchContainerType.CARD_EXP_MONTH_MATCH_LIST, FillExpMonthMatchList);
            this._formFillerDelegateList.Add(MatchContainerType.CARD_EXP_YEAR_MATCH_LIST, FillCardExpYearMatchList);
        }
        
        /// <summary>
        /// Meant to run after SelectFinalMatches, which leaves at most one element per match. The
        /// fillers still loop over whatever ElementList holds.
        /// </summary>
        public void Fill()
        {
            FormFiller ff = null;
            foreach (CreditCardMatch ccMatch in this.CardElementMatches)
            {
                // Matches whose list was cleared during selection write nothing.
                if (ccMatch.ElementList.Count > 0)
                {
                    // Every enum value is registered in the constructor, so the lookup finds a
                    // filler for any SearchType that is one of the nine defined values.
                    this._formFillerDelegateList.TryGetValue(ccMatch.SearchType, out ff); 
                    ff.Invoke(ccMatch);
                }
            }
        }

        /// <summary>
        /// Writes FillData into the value attribute unless the current value already begins with
        /// it. For example, a current value of "4111" does not start with "4111111111111111", so it
        /// is overwritten, while a value equal to FillData is left alone.
        /// </summary>
        private void FillCardNumberMatchList(CreditCardMatch ccMatch)
        {
            string elementAttributeValue;
            
            foreach (IMellaTorHTMLElement element in ccMatch.ElementList)
            {
                elementAttributeValue = element.GetAttribute("value") as string;
                if (string.IsNullOrEmpty(elementAttributeValue) || !elementAttributeValue.StartsWith(ccMatch.FillData))
                {
                    element.SetAttribute("value", ccMatch.FillData);
                }
            }
        }

        /*
         * Milestone 2 addition: we make sure that we are trying to fill only those select combo items that match 
         * the card type
         */
        private delegate bool CardtypeOptionMatchDelegate(IMellaTorHTMLElement element, string value);

        /// <summary>
        /// Only the first element of the match is used. A select gets one option chosen in two
        /// passes over its options. Any other tag is handled as a radio group: the method finds
        /// sibling radio inputs and checks the first one whose value, alt text, id or markup fits a
        /// token. FillData is split on commas into lowercased tokens, and the method returns as
        /// soon as one option or radio button is set.
        /// </summary>
        private void FillCardTypeMatchList(CreditCardMatch ccMatch)
        {
            IMellaTorHTMLElement element = ccMatch.ElementList[0];
            // Tag names are compared in lower case. Anything that is not a select goes to the
            // radio branch.
            if (element.TagName.ToLower() == "select")
            {
                IMellaTorHTMLElementCollection optionsList = (IMellaTorHTMLElementCollection)element.Children;
                // First pass: the trimmed option text starts with the token, ignoring case. For
                // example, the option "Visa Electron" fits the token "visa".
                CardtypeOptionMatchDelegate optionExactMatch = delegate(IMellaTorHTMLElement candidateOptionElement, string optionValue)
                {
                    string optionNodeText = candidateOptionElement.InnerText.Trim();
                    return optionNodeText.StartsWith(optionValue, StringComparison.InvariantCultureIgnoreCase);
                };
                // Second pass: the option text equals the token, or, for tokens longer than two
                // characters, the lowercased text contains it. For example, "Mastercard" fits
                // "card" here but not in the first pass.
                CardtypeOptionMatchDelegate optionPartialMatch = delegate(IMellaTorHTMLElement candidateOptionElement, string optionValue)
                {
                    string optionNodeText = candidateOptionElement.InnerText.Trim();
                    return optionNodeText.Equals(optionValue, StringComparison.InvariantCultureIgnoreCase) || (optionValue.Length > 2 && optionNodeText.ToLower().Contains(optionValue));
                };
                // Both lists are checked in this order, so every option is tried against the
                // prefix test before any option is tried against the looser test. A prefix hit
                // anywhere in the list beats an earlier option that only contains the token.
                CardtypeOptionMatchDelegate[] optionMatcherList = new CardtypeOptionMatchDelegate[2] { optionExactMatch,optionPartialMatch };
                
                foreach (CardtypeOptionMatchDelegate curMatchDelegate in optionMatcherList)
                {
                    foreach (IMellaTorHTMLElement optionElementNode in optionsList)
                    {
                        //Precondition: Don't waste time trying to match empty elements
                        if (!string.IsNullOrEmpty(optionElementNode.InnerText))
                        {
                            // The whole FillData is trimmed and lowercased before the split, but
                            // the single tokens are not trimmed. With "visa, vi", the second token
                            // keeps its leading space.
                            string fillDataTokenString = ccMatch.FillData.Trim().ToLower();
                            string[] fillDataTokens = fillDataTokenString.Split(new char[] { ',' });
                            foreach (string fillDataToken in fillDataTokens)
                            {
                                //Search for a match of this option with any token contained in the fill string data
                                if (curMatchDelegate(optionElementNode, fillDataToken))
                                {
                                    this.SelectAComboBoxItem(element, optionElementNode, fillDataToken);
                                    // Leaves the whole method, so at most one option is selected
                                    // and the radio branch is never reached.
                                    return; //once we found and selected one match, leave
                                }
                            }//foreach
                        }//if
                    }
                }
            }
            else //Radio Button
            {
                // Climbs from the element through its ancestors until one contains more than one
                // element with the same tag name. For example, a radio in a label (one input)
                // inside a div holding three inputs stops at the div.
                IMellaTorHTMLElement testElement = element;
                IEnumerable<IMellaTorHTMLElement> radioInputMatchList = null;
                
                for (; testElement != null; testElement = testElement.ParentElement)
                {
                    if (testElement.GetElementsByTagName(element.TagName).length > 1)
                    {
                        break;
                    }
                }

                // If no ancestor holds more than one such element, or the one found has no parent,
                // the list stays null and the match's own elements are searched instead.
                if (testElement != null && testElement.ParentElement != null)
                {
                    radioInputMatchList = new List<IMellaTorHTMLElement>();
                    // Searches the parent of the ancestor found above and keeps only elements
                    // whose type attribute is radio, ignoring case.
                    foreach (IMellaTorHTMLElement target in testElement.ParentElement.GetElementsByTagName(element.TagName))
                    {
                        string targetType = target.GetAttribute("type") as string;
                        if (!string.IsNullOrEmpty(targetType) && targetType.Equals("radio", StringComparison.InvariantCultureIgnoreCase))
                        {
                            ((List<IMellaTorHTMLElement>)radioInputMatchList).Add(target);
                        }
                    }
                }

                // A candidate fits a token when its value equals the token, or its alt equals the
                // token, or its id contains the token (tokens longer than two characters only),
                // or, when it has no value, its lowercased outer HTML contains the token.
                foreach (IMellaTorHTMLElement candidateElement in radioInputMatchList ?? ccMatch.ElementList)
                {
                    string elementValue = candidateElement.GetAttribute("value") as string;
                    string elementAlt = candidateElement.GetAttribute("alt") as string;
                    String elementId = candidateElement.Id;

                    string fillDataTokenString = ccMatch.FillData.Trim().ToLower();
                    string[] fillDataTokens = fillDataTokenString.Split(new char[] { ',' });
                    foreach (string fillDataToken in fillDataTokens)
                    {
                        if ((!string.IsNullOrEmpty(elementValue) && elementValue.Equals(fillDataToken, StringComparison.InvariantCultureIgnoreCase)) ||
                            (!string.IsNullOrEmpty(elementAlt) && elementAlt.Equals(fillDataToken, StringComparison.InvariantCultureIgnoreCase)) ||
                            (!string.IsNullOrEmpty(elementId) && fillDataToken.Length > 2 && elementId.ToLower().Contains(fillDataToken.ToLower())) ||
                            (string.IsNullOrEmpty(elementValue) && candidateElement.OuterHTML.ToLower().IndexOf(fillDataToken.Trim()) != -1))
                        {
                            // IE gets a checked attribute. Firefox and Chrome go through the input
                            // wrapper's Selected property. If the cast fails, or the browser is
                            // another type, nothing is set and the search goes on with the next
                            // token or candidate.
                            if (CurrentDocument.BrowserType == MellaTorBrowserType.IE)
                            {
                                candidateElement.SetAttribute("checked", "true");
                                return;
                            }
                            else if (CurrentDocument.BrowserType == MellaTorBrowserType.FIREFOX || CurrentDocument.BrowserType == MellaTorBrowserType.CHROME)
                            {
                                var candidateAsInput = candidateElement as IMellaTorHTMLInputElement;
                                if (candidateAsInput != null)
                                {
                                    candidateAsInput.Selected = true;
                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A null option does nothing. Outside IE, nothing is set either when the combo box does
        /// not cast to the select wrapper.
        /// </summary>
        private void SelectAComboBoxItem(IMellaTorHTMLElement comboBoxElement, IMellaTorHTMLElement optionElementMatch, string optionSelected)
        {
            if (optionElementMatch != null)
            {
                if (this.CurrentDocument.BrowserType == MellaTorBrowserType.IE)
                {
                    // In IE the option itself is marked. In other browsers the select's value is
                    // set to the matched option's value, or its text when it has none.
                    optionElementMatch.SetAttribute("Selected", "true");
                }
                else
                {
                    IMellaTorHTMLSelectElement domSelect = comboBoxElement as IMellaTorHTMLSelectElement;
                    if (domSelect != null)
                    {
                        string optionValue = HtmlUtil.GetAttribute(optionElementMatch, "value");
                        domSelect.Value = string.IsNullOrEmpty(optionValue) ? optionElementMatch.InnerText : optionValue;
                    }
                }
            }
        } 

        /// <summary>
        /// Uses the same rule as the card number filler: the value is written unless the field
        /// already starts with FillData.
        /// </summary>
        private void FillCardMemberFullNameMatchList(CreditCardMatch ccMatch)
        {
            string elementAttributeValue;
            
            foreach (IMellaTorHTMLElement element in ccMatch.ElementList)
            {
                elementAttributeValue = element.GetAttribute("value") as string;
                if (string.IsNullOrEmpty(elementAttributeValue) || !elementAttributeValue.StartsWith(ccMatch.FillData))
                {
                    element.SetAttribute("value", ccMatch.FillData);
                }
            }
        }

        /// <summary>
        /// Writes the first name with the same starts-with check, so a field already holding the
        /// full FillData is not touched.
        /// </summary>
        private void FillCardFirstNameMatchList(CreditCardMatch ccMatch)
        {
            string elementAttributeValue;
            
            foreach (IMellaTorHTMLElement element in ccMatch.ElementList)
            {
                elementAttributeValue = element.GetAttribute("value") as string;
                if (string.IsNullOrEmpty(elementAttributeValue) || !elementAttributeValue.StartsWith(ccMatch.FillData))
                {
                    element.SetAttribute("value", ccMatch.FillData);
                }
            }
        } 

        /// <summary>
        /// Writes the last name with the same starts-with check as the other text fillers.
        /// </summary>
        private void FillCardLastNameMatchList(CreditCardMatch ccMatch)
        {
            string elementAttributeValue;
            
            foreach (IMellaTorHTMLElement element in ccMatch.ElementList)
            {
                elementAttributeValue = element.GetAttribute("value") as string;
                if (string.IsNullOrEmpty(elementAttributeValue) || !elementAttributeValue.StartsWith(ccMatch.FillData))
                {
                    element.SetAttribute("value", ccMatch.FillData);
                }
            }
        }

        /// <summary>
        /// Writes the middle name with the same starts-with check as the other text fillers.
        /// </summary>
        private void FillCardMiddleNameMatchList(CreditCardMatch ccMatch)
        {
            string elementAttributeValue;
            foreach (IMellaTorHTMLElement element in ccMatch.ElementList)
            {
                elementAttributeValue = element.GetAttribute("value") as string;
                if (string.IsNullOrEmpty(elementAttributeValue) || !elementAttributeValue.StartsWith(ccMatch.FillData))
                {
                    element.SetAttribute("value", ccMatch.FillData);
                }
            }
        }

        /// <summary>
        /// Sets the security code with the same starts-with rule as the card number filler.
        /// </summary>
        private void FillCardCodeMatchList(CreditCardMatch ccMatch)
        {
            string elementAttributeValue;
            
            foreach (IMellaTorHTMLElement element in ccMatch.ElementList)
            {
                elementAttributeValue = element.GetAttribute("value") as string;
                if (string.IsNullOrEmpty(elementAttributeValue) || !elementAttributeValue.StartsWith(ccMatch.FillData))
                {
                    element.SetAttribute("value", ccMatch.FillData);
                }
            }
        }

        /// <summary>
        /// Decides whether to act from the element's text attribute, not its value. A select is
        /// filled from the comma-split FillData tokens, and only numeric tokens are used. Each
        /// numeric token indexes the month name arrays at token minus one, so the lookups expect
        /// values from 1 to 12. Any other element gets the whole FillData string as its value.
        /// </summary>
        private void FillExpMonthMatchList(CreditCardMatch ccMatch)
        {
            string[] months = new string[] { "january", "february", "march", "april", "may", "june", "july", "august", "september", "october", "november", "december" };
            string[] monthsabbrev = new string[] { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };
            string elementAttributeValue;
            foreach (IMellaTorHTMLElement element in ccMatch.ElementList)
            {
                elementAttributeValue = element.GetAttribute("text") as string;
                if (string.IsNullOrEmpty(elementAttributeValue) || !elementAttributeValue.StartsWith(ccMatch.FillData))
                {
                    // Select elements are filled by choosing options. Any other tag goes to the
                    // plain value write at the end of this method.
                    if (element.TagName.ToLower() == "select")
                    {
                        /*
                         * IE: It is a select element and it has child options
                        */
                        if (this.CurrentDocument.BrowserType == MellaTorBrowserType.IE)
                        {
                            var select = element.Children as IMellaTorHTMLElementCollection;
                            if(select != null)
                            {
                                foreach (IMellaTorHTMLElement optionElementNode in select)
                                {
                                    if (!string.IsNullOrEmpty(optionElementNode.InnerText))
                                    {
                                        // In IE, an option fits when its trimmed, lowercased text
                                        // equals the token, equals the token without one leading
                                        // zero, or contains the full or three-letter month name.
                                        // For the token "03", the options "03", "3", "March" and
                                        // "Mar" all fit. Every option that fits gets Selected,
                                        // with no early exit.
                                        string innerText = optionElementNode.InnerText.Trim().ToLower();
                                        foreach (string data in ccMatch.FillData.Trim().ToLower().Split(",".ToCharArray()))
                                        {
                                            string dataWithoutLeadingZero = data.StartsWith("0") ? data.Substring(1) : data;
                                            int intData = 0;
                                            // Tokens that are not numbers are skipped here.
                                            if (Int32.TryParse(data, out intData))
                                            {
                                                if (innerText == data || innerText == dataWithoutLeadingZero || innerText.IndexOf(months[intData - 1]) != -1 || innerText.IndexOf(monthsabbrev[intData - 1]) != -1)
                                                {
                                                    optionElementNode.SetAttribute("Selected", "true");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (CurrentDocument.BrowserType == MellaTorBrowserType.FIREFOX || CurrentDocument.BrowserType == MellaTorBrowserType.CHROME)
                        {
                            // Firefox and Chrome work on the wrapper's Options strings. The first
                            // option string that contains the month name or abbreviation for a
                            // numeric token becomes the select's Value. If none does, the raw
                            // token is used. Each numeric token overwrites the Value, so the last
                            // one stays.
                            var selectElement = element as IMellaTorHTMLSelectElement;
                            if (selectElement != null)
                            {
                                string innerText = selectElement.InnerText.Trim().ToLower();
                                string[] optionElementList = selectElement.Options;
                                foreach (string data in ccMatch.FillData.Trim().ToLower().Split(",".ToCharArray()))
                                {
                                    int digit;
                                    if(Int32.TryParse(data, out digit))
                                    {
                                        string optionElementMatch = Array.Find(optionElementList, x => (x.ToLower().Contains(months[digit - 1]) || x.ToLower().Contains(monthsabbrev[digit - 1])));
                                        if (!string.IsNullOrEmpty(optionElementMatch))
                                        {
                                            selectElement.Value = optionElementMatch;
                                        }
                                        else
                                        {
                                            selectElement.Value = data;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Writes FillData as it stands, commas included, because no token split
                        // happens in this branch.
                        element.SetAttribute("value", ccMatch.FillData);
                    }
                }
            }
        }

        /// <summary>
        /// Handles the expiry year from the comma-split FillData tokens, computed once for all
        /// elements. In IE, every option whose trimmed, lowercased text equals a token is marked
        /// Selected. In Firefox and Chrome, Value is set to each token in turn, so with "2027,27"
        /// it ends as "27". Any other element gets the first token. A non-select element is written
        /// only when its text attribute is empty or does not start with FillData.
        /// </summary>
        private void FillCardExpYearMatchList(CreditCardMatch ccMatch)
        {
            string[] fillTokens = ccMatch.FillData.Trim().ToLower().Split(",".ToCharArray());
            string elementAttributeValue;
            foreach (IMellaTorHTMLElement element in ccMatch.ElementList)
            {
                elementAttributeValue = element.GetAttribute("text") as string;
                if (string.IsNullOrEmpty(elementAttributeValue) || !elementAttributeValue.StartsWith(ccMatch.FillData))
                {
                    if (element.TagName.ToLower() == "select")
                    {
                        if (this.CurrentDocument.BrowserType == MellaTorBrowserType.IE)
                        {
                            var select = element.Children as IMellaTorHTMLElementCollection;
                            if (select != null)
                            {
                                foreach (IMellaTorHTMLElement optionElementNode in select)
                                {
                                    if (!string.IsNullOrEmpty(optionElementNode.InnerText))
                                    {
                                        string innerText = optionElementNode.InnerText.Trim().ToLower();
                                        foreach (string data in fillTokens)
                                        {
                                            if (innerText == data)
                                            {
                                                optionElementNode.SetAttribute("Selected", "true");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (CurrentDocument.BrowserType == MellaTorBrowserType.FIREFOX || CurrentDocument.BrowserType == MellaTorBrowserType.CHROME)
                        {
                            var selectElement = element as IMellaTorHTMLSelectElement;
                            if (selectElement != null)
                            {
                                foreach (string data in fillTokens)
                                {
                                    selectElement.Value = data;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Only the first token is written into a plain field.
                        element.SetAttribute("value", fillTokens[0]);
                    }
                }
                else if (!string.IsNullOrEmpty(elementAttributeValue) && ( element.TagName.Equals("input", StringComparison.InvariantCultureIgnoreCase) ))
                {
                    elementAttributeValue = element.GetAttribute("value") as string;
                    string tmpFillData = elementAttributeValue + fillTokens[0];
                    element.SetAttribute("value", tmpFillData);
                }
            }
        }
        
        /// <summary>
        /// Decides from the id or name alone whether an element is a card type field. It is true
        /// when the id contains "cctype" or "cardbrand", when the id equals one of two listed ids,
        /// when the name contains one of the name keywords, or when the name equals one of the
        /// exact-name entries. All checks ignore case. Its signature fits the ElementKeywordMatch
        /// calls made in SelectFinalMatches.
        /// </summary>
        public static bool CardTypeElementKeywordMatch(IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("element", element);
            
            //Define all 4 conditions possible        
            string[] badOrIDKeywordList = new string[] { "cctype", "cardbrand" };
            string[] IDKeywordList = new string[] { "creditcard", "pick-payment-method-cc" };
            string[] nameKeywordList = new string[] { "cardtype", "payment_type", "newcreditcardissuer", "cardbrand" };
            string[] badKeywordList = new string[] { "paytype", "issuer", "ccard_type", "ccpayment",
                                                    "rdopaymentmethod", "r1", "s_typecarte", "pay_method", "payment",
                                                    "newcreditcard.type", "payment_method", "billing_cctype_id", "ccdummytype", "radioPmtType"  };

            //Check ID
            if (MatchElementID(element, badOrIDKeywordList) || MatchExactElementID(element, IDKeywordList))
            {
                return true;
            }

            //Check Name
            if (MatchElementAttribute(element, "name", nameKeywordList) ||
                MatchExactElementAttribute(element, "name", badKeywordList))
            {
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Only the name attribute is looked at. A name containing a keyword such as "securitycode"
        /// matches, and so does a name equal to an entry such as "cvv". A name like "cvv2" fits
        /// neither list, so it returns false.
        /// </summary>
        public static bool SecurityCodeElementKeywordMatch(IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("element", element);
            
            //No ID for this input

            string[] NameKeywordList = new string[] { "securitycode", "securecode", "cwcode", "cidnumber", 
                                                      "creditcardcvv", "ccnip", "cardverificationid", "ccvid",
                                                      "cardVerifyNum", "_cc_cv" };
                     
            string[] badName = new string[] { "cvv", "csc", "cv_number", "cid", "cvv2_number",
                                               "mv_credit_card_cvv2", "card_cvv_code", "txtCardValidationCode",
                                               "CCSECVALUE", "CCCID"};

            
            //Check Name
            if (MatchElementAttribute(element, "name", NameKeywordList) ||
                MatchExactElementAttribute(element, "name", badName))
            {
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Returns true at once when the id exactly equals one of three entries. Otherwise the name
        /// must contain a keyword or equal an exact entry, and it is rejected if it also contains
        /// "gift", "librarycard" or "rewardcard". For example, "giftCardNumber" contains
        /// "cardnumber" but is rejected because of "gift".
        /// </summary>
        public static bool CardNumberElementKeywordMatch(IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("element", element);
            
            string[] IDKeywordList = new string[] { "paynumber", "newcreditcardnumber", "ccnumber", "r_creditcard", "cardnumber",
                                                    "temp_cardNumber", "creditcardnumber", "card_no", "card number", "paymentnumber",
                                                    "VisaRadioButton"};

            string[] nameKeywordList = new string[] { "card-number", "mv_credit_card_number", "_ctl2_txtCCNum" };

            string[] badIDAndNameKeywordList = new string[] { "strnumber", "paytype", "issuer", "ccard_type", "ccpayment",
                                                                "rdopaymentmethod", "billing_card_number", "ccn",
                                                                "i_numcarte", "account_num",
                                                                "form(creditCardForm).creditCard.CCMaskDisplay",
                                                                "card_num", "CCNumber", "cc_num", "ccard_z_number", "ccnum",
                                                                "card_number", "new_cc_number", "cc_number",
                                                                "PaymentAcctNumber0", "str_cCard",
                                                                "cc" };

            string[] badValueKeywordList = new string[] { "gift", "librarycard", "rewardcard" };
            //Check ID

            if (MatchExactElementID(element, nameKeywordList))
            {
                return true;
            }

            //Check Name
            if (MatchElementAttribute(element, "name", IDKeywordList) ||
                MatchExactElementAttribute(element, "name", badIDAndNameKeywordList))
            {
                //MAKE SURE THE NAME DOES NOT CONTAIN GIFT
                if (!MatchElementAttribute(element, "name", badValueKeywordList))
                {
                    return true;
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Name only. "billing.creditCard.person.firstName" matches by substring, and "fname"
        /// matches only as the whole name.
        /// </summary>
        public static bool FirstNameElementKeywordMatch(IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("element", element);
            
            string[] IDKeywordList = new string[] { "first_name", ".creditCard.person.firstName", "tbCCFName", "textboxfirstName",
                                                    "holderfirstname", ".value.firstName" };

            string[] badIDAndNameKeywordList = new string[] { "f1", "firstname", "fname", "b_fname", "billnamefirst",
                                                                "CC_FIRSTNAME", "guestFirstName" };
            
            //Check Name
            if (MatchElementAttribute(element, "name", IDKeywordList) ||
                MatchExactElementAttribute(element, "name", badIDAndNameKeywordList))
            {
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Name only, with the same substring-then-exact rule as the first name check.
        /// "lastNameOnCard" contains "lastnameoncard", ignoring case.
        /// </summary>
        public static bool LastNameElementKeywordMatch(IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("element", element);
            
            string[] IDKeywordList = new string[] { "last_name", "lastnameoncard", ".creditCard.person.lastName", "holderlastname", ".value.lastName" };

            string[] badIDAndNameKeywordList = new string[] { "l1", "lastname", "lname", "b_lname", "billnamelast",
                                                                "CC_LASTNAME", "guestLastName" };
            
            //Check Name
            if (MatchElementAttribute(element, "name", IDKeywordList) ||
                MatchExactElementAttribute(element, "name", badIDAndNameKeywordList))
            {
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// An id of exactly "cardHolderName", ignoring case, is enough. Otherwise the name must
        /// contain "card_name", "holdername" or "ccname", or equal an exact entry such as "name",
        /// and must not contain "zip". A name like "ccNameZip" is rejected.
        /// </summary>
        public static bool FullNameElementKeywordMatch(IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("element", element);
            
            string[] IDKeywordList = new string[] { "card_name", "holdername", "ccname" };

            string[] badIDAndNameKeywordList = new string[] { "r_cardname", "txtnameoncard", "cardname", "cardaddresseditor:cardholder",
                                                                "nameoncard", "billname", "txtCreditCardName", "cc_holder", "BillingName", "name" };

            string[] badValueKeywordList = new string[] { "zip" };

            string[] badIDKeywordList = new String[] {"cardHolderName"};
            
            if (MatchExactElementID(element, badIDKeywordList))
            {
                return true;
            }
            
            
            //Check Name
            if (MatchElementAttribute(element, "name", IDKeywordList) ||
                MatchExactElementAttribute(element, "name", badIDAndNameKeywordList))
            {
                //MAKE SURE THE NAME DOES NOT CONTAIN ZIP
                if (!MatchElementAttribute(element, "name", badValueKeywordList))
                {
                    return true;
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Name only: substring keywords such as "cardmonth", or whole names such as "expmon". The
        /// exact entry "x3" also appears in the year check, so a field named x3 satisfies both.
        /// </summary>
        public static bool ExpirationMonthElementKeywordMatch(IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("element", element);
            
            string[] IDKeywordList = new string[] { "expirationmonth", "card expiration month", "cardmonth", "m_month" };

            string[] badIDAndNameKeywordList = new string[] { "x3", "expmon", "ccm", "s_datecarte", "exp_month", "crmonth", "mv_credit_card_exp_month",
                                                                "selCreditCardExpMonth", "cc_exp_m", "new_cc_expmonth", "cCardMM", "expmonth",
                                                                "PaymentExpMonth0" };

            //Check Name
            if (MatchElementAttribute(element, "name", IDKeywordList) ||
                MatchExactElementAttribute(element, "name", badIDAndNameKeywordList))
            {
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Name only, with the same substring-then-exact rule as the month check. "ExpYY" must be
        /// the whole name, though case is ignored.
        /// </summary>
        public static bool ExpirationYearElementKeywordMatch(IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("element", element);
            
            string[] IDKeywordList = new string[] { "expirationyear", "card expiration year", "cardyear", "cardexpiryyear" };

            string[] badIDAndNameKeywordList = new string[] { "x3", "ccy", "s_anneecarte", "exp_year", "cryear", "mv_credit_card_exp_year",
                                                                "selCreditCardExpYear", "cc_exp_y", "ExpYY", "new_cc_expyear", "expyear",
                                                                "PaymentExpYear0" };
            
            //Check Name
            if (MatchElementAttribute(element, "name", IDKeywordList) ||
                MatchExactElementAttribute(element, "name", badIDAndNameKeywordList))
            {
                return true;
            }


            return false;
        }

        /// <summary>
        /// Substring test on one attribute, with both sides lowercased. A missing, empty or
        /// non-string attribute value gives false.
        /// </summary>
        private static bool MatchElementAttribute( IMellaTorHTMLElement element, string attr, System.Collections.IEnumerable keywordMatches )
        {
            ArgumentHelper.CheckNotNull("element", element);

            string attrValue = element.GetAttribute(attr) as string;
            if (!string.IsNullOrEmpty(attrValue))
            {
                string attrValueLower = attrValue.ToLower();
                foreach (string keyword in keywordMatches)
                {
                    if (attrValueLower.Contains(keyword.ToLower()))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Whole-value test on one attribute, ignoring case. A missing or empty value gives false.
        /// </summary>
        private static bool MatchExactElementAttribute(IMellaTorHTMLElement element, string attr, System.Collections.IEnumerable keywordMatches)
        {
            ArgumentHelper.CheckNotNull("element", element);

            string attrValue = element.GetAttribute(attr) as string;
            if (!string.IsNullOrEmpty(attrValue))
            {
                foreach (string keyword in keywordMatches)
                {
                    if (attrValue.Equals(keyword, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Substring test on the element id, with both sides lowercased. An empty id never matches.
        /// </summary>
        private static bool MatchElementID( IMellaTorHTMLElement element, System.Collections.IEnumerable idMatches )
        {
            ArgumentHelper.CheckNotNull("element", element);

            if ( !string.IsNullOrEmpty(element.Id))
            {
                string elId = element.Id.ToLower();
                foreach (string id in idMatches)
                {
                    if (elId.Contains(id.ToLower()))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Whole-id test ignoring case. An empty id never matches.
        /// </summary>
        private static bool MatchExactElementID(IMellaTorHTMLElement element, System.Collections.IEnumerable idMatches)
        {
            ArgumentHelper.CheckNotNull("element", element);

            if (!string.IsNullOrEmpty(element.Id))
            {
                foreach (string id in idMatches)
                {
                    if (element.Id.Equals(id, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Adds up the offsets along the offset-parent chain to get the position from the top of
        /// the page. For example, an element at offset (10,20) inside a parent at (100,200) that
        /// has no offset parent gives (110,220).
        /// </summary>
        private void GetElementClientOrigin(IMellaTorHTMLElement el, out int left, out int top)
        {
            left = 0;
            top = 0;

            for (IMellaTorHTMLElement current = el; current != null; current = current.OffsetParent)
            {
                left += current.OffsetLeft;
                top += current.OffsetTop;
            }
        } 
        
        /// <summary>
        /// Appends every wanted element from the collection to ElementList without clearing it
        /// first, so calls made for several tag names add up.
        /// </summary>
        public void FilterUnwantedElements(IMellaTorHTMLElementCollection collection)
        {
            foreach (IMellaTorHTMLElement element in collection)
            {
                if (!IsUnWantedElement(element))
                {
                    this.ElementList.Add(element);
                }
            }
        }

        /// <summary>
        /// An element is unwanted when its type is hidden, submit, button, checkbox or image; when
        /// it is not a select and its inner text contains "gift"; when its tag is html, body,
        /// tbody, table, checkbox or tr; or when the HTML helper reports it hidden. If any of these
        /// checks throws, the element is treated as wanted.
        /// </summary>
        public static bool IsUnWantedElement(IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("element", element);
            try
            {
                string elementType = element.GetAttribute("type") as string;
                bool isUnwanted = false;
                if (!string.IsNullOrEmpty(elementType))
                {
                    elementType = elementType.ToLower();
                    isUnwanted = (elementType == "hidden" ||
                                  elementType == "submit" ||
                                  elementType == "button" ||
                                  elementType == "checkbox" ||
                                  elementType == "image");
                }

                bool isGiftKeywordFound = false;
                // Selects are left out of the gift test because their inner text holds the text of
                // all their options.
                if (!string.IsNullOrEmpty(element.InnerText) && !element.TagName.Equals("select", StringComparison.InvariantCultureIgnoreCase))
                {
                    isGiftKeywordFound = element.InnerText.ToLower().Contains("gift");
                }

                if (!isUnwanted && !isGiftKeywordFound &&
                    !element.TagName.Equals("html", StringComparison.InvariantCultureIgnoreCase) &&
                    !element.TagName.Equals("body", StringComparison.InvariantCultureIgnoreCase) &&
                    !element.TagName.Equals("tbody", StringComparison.InvariantCultureIgnoreCase) &&
                    !element.TagName.Equals("table", StringComparison.InvariantCultureIgnoreCase) &&
                    !element.TagName.Equals("checkbox", StringComparison.InvariantCultureIgnoreCase) &&
                    !element.TagName.Equals("tr", StringComparison.InvariantCultureIgnoreCase) &&
                    !HtmlUtil.IsElementHidden(element))
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the text list of wanted elements, finds the anchor if there is none yet, and
        /// gives the anchor to the match of the anchor's type. For every other match, it gathers
        /// elements whose text fits any of the match's distinct label strings. When the match asks
        /// for it and an anchor exists, it sets LabelMatchElement to the gathered element nearest
        /// the anchor. Otherwise LabelMatchElement keeps whatever value it had.
        /// </summary>
        public void GetReferenceLabels(IMellaTorHTMLDocument theDoc)
        {
            List<KeyValuePair<IMellaTorHTMLElement, string>> allElementsWithText = this.GetInnerTextElementCollection(theDoc);
            if (this.AnchorElement == null)
                this.AnchorElement = this.GetAnchorSourceElement(theDoc, out _anchorElementType);

            foreach (CreditCardMatch ccMatch in this.CardElementMatches)
            {
                if (ccMatch.SearchType == this._anchorElementType)
                {
                    // The anchor's match holds only the anchor, and later steps skip this match.
                    ccMatch.ElementList.Clear();
                    ccMatch.ElementList.Add(this.AnchorElement);
                    continue;
                }

                List<IMellaTorHTMLElement> labelMatches = null;
                foreach (string nonRepeatedLabelSearchString in this.GetNonRepeatedSearchStrings(ccMatch.LabelSearchString))
                {
                    if (labelMatches == null)
                    {
                        // Hits from each search string are pooled into one list, so the nearest
                        // label is chosen across all strings together.
                        labelMatches = this.FindElementByTextContent(allElementsWithText, nonRepeatedLabelSearchString);
                    }
                    else
                    {
                        labelMatches.AddRange(this.FindElementByTextContent(allElementsWithText, nonRepeatedLabelSearchString));
                    }
                }
                
                if (ccMatch.PerformCardTypeProximityLabelMatch && this.AnchorElement != null)
                {
                    // Null when no text hit lies within PROXIMITY of the anchor. Such a match then
                    // relies on keyword matching later.
                    ccMatch.LabelMatchElement = this.FindClosestElement(labelMatches, this.AnchorElement);   
                }
            }
        }

        /// <summary>
        /// Requires CurrentDocument and runs GetReferenceLabels first. For each non-anchor match,
        /// it gathers wanted elements of every listed tag, narrows them by tag and input type, and
        /// then keeps those closer than PROXIMITY to the label element. With no label, it keeps
        /// them all.
        /// </summary>
        public void GetInputElementCandidates()
        {
            IMellaTorHTMLDocument doc = this.CurrentDocument;

            this.GetReferenceLabels(doc);

            foreach (CreditCardMatch ccMatch in this.CardElementMatches)
            {
                if (ccMatch.SearchType == this._anchorElementType)
                    continue;

                foreach (string tagName in ccMatch.TagNameSearchList.Split(new char[] { ',' }))
                {
                    // Tag names are trimmed and lowercased for the document lookup.
                    IMellaTorHTMLElementCollection knownElements = doc.GetElementsByTagName(tagName.Trim().ToLower());
                    if (knownElements != null)
                    {
                        this.FilterUnwantedElements(knownElements);
                    }
                }
                List<IMellaTorHTMLElement> filteredElements = this.FilterElementsBasedOnTagName(ccMatch.TagNameSearchList, this.ElementList, ccMatch.InputTargetElementTypes);

                if (ccMatch.LabelMatchElement != null)
                {
                    ccMatch.ElementList.Clear();
                    foreach (IMellaTorHTMLElement element in filteredElements)
                    {
                        double elementDistance = this.GetElementDistanceFromReference(ccMatch.LabelMatchElement, element);
                        // The comparison is strict. Elements whose Left or Top is -1 get the
                        // maximum distance and are dropped.
                        if (elementDistance < PROXIMITY)
                        {
                            ccMatch.ElementList.Add(element);
                        }
                    }
                    this.ElementList.Clear();
                }
                else
                {
                    // With no label to measure from, every filtered element stays a candidate, and
                    // only the keyword predicate can pick one later.
                    ccMatch.ElementList = filteredElements;
                    this.ElementList.Clear();
                }
            }
        }

        /// <summary>
        /// Reduces each match to at most one element, walking matches in list order. An element
        /// chosen once is recorded and is not handed to a later match, except in the first-name
        /// case. Within a match, the first element the keyword predicate accepts wins at once.
        /// Otherwise the element nearest the label wins, optionally only among elements whose
        /// markup contains a NarrowMatch keyword. A match with neither a label nor a predicate is
        /// emptied.
        /// </summary>
        public void SelectFinalMatches()
        {
            List<IMellaTorHTMLElement> existingMatches = new List<IMellaTorHTMLElement>();
            
            foreach (CreditCardMatch ccMatch in this.CardElementMatches)
            {
                if (ccMatch.SearchType == this._anchorElementType)
                    continue;

                // When the anchor is of another kind, the card type match is left as it is, so
                // Fill still uses whatever candidates it holds.
                if (ccMatch.SearchType == MatchContainerType.CARD_TYPE_MATCH_LIST && this._anchorElementType != MatchContainerType.CARD_TYPE_MATCH_LIST)
                    continue;

                if (ccMatch.LabelMatchElement == null && ccMatch.ElementKeywordMatch == null)
                {
                    ccMatch.ElementList.Clear();
                    continue;
                }

                double minimumProximity = Double.MaxValue;
                IMellaTorHTMLElement matchingElement = null;

                foreach (IMellaTorHTMLElement element in ccMatch.ElementList)
                {
                    // The label element itself is never picked as the input. Elements are told
                    // apart by SourceIndex.
                    if (ccMatch.LabelMatchElement == null || element.SourceIndex != ccMatch.LabelMatchElement.SourceIndex)
                    {
                        double curProximity;
                        bool gotProximity;
                        IMellaTorHTMLElement existingMatch;
                        CreditCardMatch firstNameCCMatch;

                        IMellaTorHTMLElement elementToCompare = element;
                        int existingMatchIndex = existingMatches.FindIndex(delegate(IMellaTorHTMLElement match)
                        {
                            return (match.SourceIndex == elementToCompare.SourceIndex);
                        });

                        if (existingMatches.Count > 0 && existingMatchIndex >= 0)
                        {
                            // An element claimed by an earlier match is skipped. The one exception
                            // is the first-name match: it may take over an element that the
                            // full-name match found by proximity, if the first-name predicate
                            // accepts it. The full-name list is then emptied so Fill does not
                            // write that element twice.
                            if (ccMatch.SearchType != MatchContainerType.CARD_MEMBER_FIRSTNAME_MATCH_LIST)
                            {
                                continue;
                            }
                            else
                            {
                                existingMatch = existingMatches[existingMatchIndex];
                                firstNameCCMatch = GetMatchContainerObject(MatchContainerType.CARD_MEMBER_FULLNAME_MATCH_LIST);
                                if (firstNameCCMatch.ElementList.Count > 0 &&
                                    firstNameCCMatch.ElementList[0].SourceIndex == existingMatch.SourceIndex &&
                                    firstNameCCMatch.FoundUsingProximity &&
                                    ccMatch.ElementKeywordMatch(element))
                                {
                                    firstNameCCMatch.ElementList.Clear(); // to avoid more recursion exceptions instead of comparing types 
                                }
                                else
                                {
                                    continue;
                                }
                            }
                        }

                        // A keyword hit ends the scan and replaces any element chosen by proximity
                        // so far. FoundUsingProximity is set false for this match.
                        if (ccMatch.ElementKeywordMatch != null && ccMatch.ElementKeywordMatch(element))
                        {
                            matchingElement = element;
                            ccMatch.FoundUsingProximity = false;
                            break;
                        }
                        else if (ccMatch.LabelMatchElement != null)
                        {
                            // The comparison uses less-than-or-equal, so when two elements are
                            // equally close, the later one in the list wins.
                            gotProximity = GetProximityDistance(ccMatch.LabelMatchElement, element, out curProximity);
                            if (gotProximity && (curProximity <= minimumProximity))
                            {
                                // With NarrowMatch set, for example "month,mm", an element counts
                                // only if its lowercased outer HTML contains one keyword, such as
                                // an input named "expMM".
                                if (ccMatch.NarrowMatch != "")
                                {
                                    string[] keyWords = ccMatch.NarrowMatch.Split(",".ToCharArray());
                                    if (!string.IsNullOrEmpty(element.OuterHTML))
                                    {
                                        foreach (string keyWord in keyWords)
                                        {
                                            if (element.OuterHTML.ToLower().IndexOf(keyWord.ToLower()) != -1)
                                            {
                                                minimumProximity = curProximity;
                                                matchingElement = element;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    minimumProximity = curProximity;
                                    matchingElement = element;
                                }
                            }
                        }
                    }
                }

                // Afterwards the list holds only the winner, or nothing.
                ccMatch.ElementList.Clear();

                if (matchingElement != null)
                {
                    existingMatches.Add(matchingElement);
                    ccMatch.ElementList.Add(matchingElement);
                }
            }

        }

        /// <summary>
        /// Returns the smaller of two distances between top-left page origins. The first runs from
        /// the reference's top-right corner to the element's origin. In the second, both points are
        /// shifted by the same amount, so it equals the plain origin-to-origin distance. A label at
        /// (100,50) with width 80 and an input at (190,50) give 10 and 90, so 10. An input below
        /// the label at (100,80) gives about 85.4 and 30, so 30. It always returns true.
        /// </summary>
        private bool GetProximityDistance(IMellaTorHTMLElement reference, IMellaTorHTMLElement htmlElement, out double elementDistance)
        {
            int refX, refY;
            this.GetElementClientOrigin(reference, out refX, out refY);
            
            int baseX, baseY;
            this.GetElementClientOrigin(htmlElement, out baseX, out baseY);


            double srcRightX = refX + reference.Width;
            double srcCenterY = refY;

            double dstCenterX = baseX;
            double dstCenterY = baseY;

            double xDelta = dstCenterX - srcRightX;
            double yDelta = dstCenterY - srcCenterY;

            double sqXDelta = xDelta * xDelta;
            double sqYDelta = yDelta * yDelta;

            double originDist = System.Math.Sqrt(sqXDelta + sqYDelta);

            double reduceX = System.Math.Min(reference.Width, htmlElement.Width) / 2;

            srcRightX = refX + reduceX;
            srcCenterY = refY;

            dstCenterX = baseX + reduceX;
            dstCenterY = baseY;

            xDelta = dstCenterX - srcRightX;
            yDelta = dstCenterY - srcCenterY;

            sqXDelta = xDelta * xDelta;
            sqYDelta = yDelta * yDelta;

            double centerDist = System.Math.Sqrt(sqXDelta + sqYDelta);

            elementDistance = System.Math.Min(originDist, centerDist);
           
            return true;
        }       

        /// <summary>
        /// Keeps each element whose tag equals one of the comma-separated names, ignoring case. For
        /// the name "input", when target types are given, its type attribute must be one of them,
        /// though an input with no type passes. With tags "input,select" and types text and tel, an
        /// input of type radio is dropped, while a plain input and a select are kept. A name listed
        /// twice adds the element twice.
        /// </summary>
        private List<IMellaTorHTMLElement> FilterElementsBasedOnTagName(string commaSepTagNames, List<IMellaTorHTMLElement> originalElements, string[] optionalTargetTypes)
        {
            List<IMellaTorHTMLElement> targetElements = new List<IMellaTorHTMLElement>();

            string[] tagNames = commaSepTagNames.Split(new char[] { ',' });            
            
            foreach (IMellaTorHTMLElement el in originalElements)
            {
                foreach (string tagName in tagNames)
                {
                    bool isTargetElement = false;
                    if (optionalTargetTypes != null && string.Compare(tagName, "input", true) == 0)
                    {
                        string elementType = el.GetAttribute("type") as string;
                        if (!string.IsNullOrEmpty(elementType))
                        {
                            foreach (string targetType in optionalTargetTypes)
                            {
                                if (targetType.Equals(elementType, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    isTargetElement = true;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            isTargetElement = true;
                        }
                    }
                    else
                    {
                        isTargetElement = true;
                    }

                    if (string.Compare(el.TagName, tagName, true) == 0)
                    {
                        if (isTargetElement)
                            targetElements.Add(el);
                    }
                }
            }
            return targetElements;
        }

        /// <summary>
        /// Keeps elements whose lowercased text starts with the search string, or contains it while
        /// being shorter than five times its length. For "expiration" (10 characters), "Card
        /// expiration date" (20 characters) fits, while a 200-character paragraph fits only if it
        /// starts with the word. The text is not trimmed, so leading whitespace defeats the
        /// starts-with test.
        /// </summary>
        private List<IMellaTorHTMLElement> FindElementByTextContent(List<KeyValuePair<IMellaTorHTMLElement, string>> elements, string textToSearch)
        {
            ArgumentHelper.CheckNotNull("elements", elements);
            
            int textLength = textToSearch.Length;
            
            //Search for a text shorter than 5 times the length of the search string
            int textThreshold = textLength * 5;
            string seekTextLower = textToSearch.ToLower();
            List<IMellaTorHTMLElement> resultElements = new List<IMellaTorHTMLElement>();

            foreach (KeyValuePair<IMellaTorHTMLElement, string> element in elements)
            {
                int normalizedLength = element.Value.Length;
                string normalizedInnerText = element.Value.ToLower();

                // Only those elements that either contain the search string or start with the search string are valid
                if ((normalizedInnerText.Contains(seekTextLower) && normalizedLength < textThreshold) || normalizedInnerText.StartsWith(seekTextLower))
                {
                    resultElements.Add(element.Key);
                }
            }
            return resultElements;
        }

        /// <summary>
        /// Straight-line distance between the two page origins. Returns Double.MaxValue when the
        /// element's Left or Top is -1. The reference's own position is not checked this way.
        /// </summary>
        private double GetElementDistanceFromReference(IMellaTorHTMLElement reference, IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("reference", reference);
            ArgumentHelper.CheckNotNull("element", element);

            int baseX, baseY;
            this.GetElementClientOrigin(reference, out baseX, out baseY);

            int elX, elY;
            this.GetElementClientOrigin(element, out elX, out elY);

            double curDist = Double.MaxValue;
            if (element.Left != -1 && element.Top != -1)
            {
                double xDelta = elX - baseX;
                double yDelta = elY - baseY;

                double sqXDelta = xDelta * xDelta;
                double sqYDelta = yDelta * yDelta;

                curDist = System.Math.Sqrt(sqXDelta + sqYDelta);
            }

            return curDist;
            
        }

        /// <summary>
        /// Starts from a cutoff of 900.0, so candidates farther away than PROXIMITY are never
        /// chosen. A candidate at an equal or smaller distance replaces the current best, so ties
        /// go to the later one. Returns null when no candidate is within range or every candidate's
        /// position is -1.
        /// </summary>
        private IMellaTorHTMLElement FindClosestElement(List<IMellaTorHTMLElement> candidates, IMellaTorHTMLElement referenceElement)
        {
            ArgumentHelper.CheckNotNull("candidates", candidates);
            ArgumentHelper.CheckNotNull("referenceElement", referenceElement);

            IMellaTorHTMLElement bestCandidate = null;
            double smallestDist = Double.Parse(PROXIMITY.ToString());

            foreach (IMellaTorHTMLElement el in candidates)
            {
                if (el.Left != -1 && el.Top != -1)
                {
                    double elDist = GetElementDistanceFromReference(referenceElement, el);
                    if (elDist <= smallestDist)
                    {
                        bestCandidate = el;
                        smallestDist = elDist;
                    }
                }
            }
            return bestCandidate;
        }

        /// <summary>
        /// Each comma-separated entry must contain a '|'. The text between the first and second '|'
        /// is taken and lowercased, and text after a second '|' is dropped. Duplicates are dropped
        /// ignoring case, and the result is sorted. For example, "a|Card Type,b|card type,c|Brand"
        /// gives "brand" and "card type". An entry without '|' throws an index exception.
        /// </summary>
        private List<string> GetNonRepeatedSearchStrings(string labelSearchString)
        {
            List<string> labelSearchList = new List<string>();
            string[] labelSearchArray = labelSearchString.Split(new char[] { ',' });

            foreach (string labelSearchElement in labelSearchArray)
            {
                string curLabelSearchString = labelSearchElement.Split(new char[] { '|' })[1].ToLower();
                bool shouldAdd = true;
                foreach (string filterItem in labelSearchList)
                {
                    if (System.StringComparer.InvariantCultureIgnoreCase.Compare(filterItem, curLabelSearchString) == 0)
                    {
                        shouldAdd = false;
                        break;
                    }
                }
                if (shouldAdd)
                    labelSearchList.Add(curLabelSearchString);
            }

            labelSearchList.Sort();
            return labelSearchList;
        }

        /// <summary>
        /// Pairs every wanted element of the document with its raw InnerText. Null text is skipped,
        /// but empty text is kept. Containers appear next to their children, so both can later fit
        /// a label search.
        /// </summary>
        private List<KeyValuePair<IMellaTorHTMLElement, string>> GetInnerTextElementCollection(IMellaTorHTMLDocument theDoc)
        {
            List<KeyValuePair<IMellaTorHTMLElement, string>> allElementsWithText = new List<KeyValuePair<IMellaTorHTMLElement, string>>();
            foreach (IMellaTorHTMLElement el in theDoc.All)
            {
                if (IsUnWantedElement(el))
                    continue;

                if (el.InnerText != null)
                {
                    KeyValuePair<IMellaTorHTMLElement, string> elementTextEntry = new KeyValuePair<IMellaTorHTMLElement, string>(el, el.InnerText);
                    allElementsWithText.Add(elementTextEntry);
                }
            }
            return allElementsWithText;
        }

        /// <summary>
        /// Hands the search to the card type lookup of CreditCardFormFiller, which also reports
        /// through the out parameter what kind of field it found.
        /// </summary>
        private IMellaTorHTMLElement GetAnchorSourceElement(IMellaTorHTMLDocument theDoc, out MatchContainerType foundElementType)
        {
            return CreditCardFormFiller.GetCardTypeField(theDoc, out foundElementType);
        }

        /// <summary>
        /// Returns the first match of the given kind. Throws InvalidOperationException when the
        /// list holds none, so the first-name takeover in SelectFinalMatches requires a full-name
        /// match to be present.
        /// </summary>
        private CreditCardMatch GetMatchContainerObject(MatchContainerType matchType)
        {
            foreach (CreditCardMatch ccMatch in this.CardElementMatches)
            {
                if (matchType == ccMatch.SearchType)
                    return ccMatch;
            }
            throw new System.InvalidOperationException("GetMatchObject: a match object must exist");
        }
    }
}
