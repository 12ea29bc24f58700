/*
 * Fills the credit card fields of an HTML page from stored card data, one PICreditCardMatch record
 * per field kind held in CardElementMatches. GetInputElementCandidates first runs
 * GetReferenceLabels, which finds the card-type anchor field and, for each record, a nearby label
 * element. It then gathers candidate inputs for each record by tag, type and distance from that
 * label. SelectFinalMatches cuts each list to at most one element, preferring a keyword hit on the
 * element's name or id over the nearest element by position. Fill acts on whatever each record's
 * ElementList holds, so it gives page-based results only after those two steps have run with
 * CurrentDocument set. The static keyword-match methods classify a single element from its name
 * and id attributes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using MellaTor.CommonDotNET.Utils;
using MellaTor.IdVaultCore.DOMHTML;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

namespace MellaTor.IdVaultCore.PersonalInfoManager
{
    /// <summary>
    /// Per-page search state lives in AnchorElement, _anchorElementType, CurrentDocument, the
    /// scratch ElementList and the records in CardElementMatches, which GetReferenceLabels,
    /// GetInputElementCandidates and SelectFinalMatches mutate in turn.
    /// </summary>
    public class PICreditCardMatchContainer : Control
    {
        /// <summary>
        /// Distance limit in the summed offset units that GetElementClientOrigin produces.
        /// FindClosestElement accepts a label at exactly 900 because it compares with &lt;=, while
        /// GetInputElementCandidates keeps a candidate only below 900 because it compares with
        /// &lt;, so a candidate at distance 900 is dropped.
        /// </summary>
        private const int PROXIMITY = 900;

        /// <summary>
        /// Compares one option of a card-type select with one lowercased type keyword from
        /// FillData. FillCardTypeMatchList tries the two instances below in a fixed order.
        /// </summary>
        private delegate bool CardtypeOptionMatchDelegate(IMellaTorHTMLElement element, string value);
        /// <summary>
        /// Each value keys one filler in _formFillerDelegateList and is compared with
        /// PICreditCardMatch.SearchType. The numbering starts at 0 with CARD_NUMBER_MATCH_LIST and
        /// counts up in declaration order.
        /// </summary>
        public enum MatchContainerType
        {
            CARD_NUMBER_MATCH_LIST = 0,
            CARD_MEMBER_FULLNAME_MATCH_LIST,
            CARD_MEMBER_FIRSTNAME_MATCH_LIST,
            CARD_MEMBER_MIDDLENAME_MATCH_LIST,
            CARD_MEMBER_LASTNAME_MATCH_LIST,
            CARD_EXP_MONTH_MATCH_LIST,
            CARD_EXP_YEAR_MATCH_LIST,
            CARD_TYPE_MATCH_LIST,
            CARD_CODE_MATCH_LIST
        }

        /// <summary>
        /// Exact pass: the option's trimmed text must begin with the keyword, ignoring case. For
        /// example, option text "  Gold Card " and keyword "gold" match, but "My Gold Card" does
        /// not.
        /// </summary>
        private static CardtypeOptionMatchDelegate _exactCardTypeMatchDelegate = delegate(IMellaTorHTMLElement element, string value)
        {
            return element.InnerText.Trim().StartsWith(value, StringComparison.InvariantCultureIgnoreCase);
        };

        /// <summary>
        /// Keyword pass, used only after the exact pass has failed on every option.
        /// </summary>
        private static CardtypeOptionMatchDelegate _kewordCardTypeMatchDelegate = delegate(IMellaTorHTMLElement element, string value)
        {
            bool isMatch = false;
            string elementText = element.InnerText.Trim();
            // Whole-text equality ignoring case, or containment for keywords longer than two
            // characters. The caller has already lowercased the keyword, so the lowercased text is
            // compared with lowercase. For example, "ab" matches only an option whose whole text
            // is "ab", while "abc" also matches "xx abc yy".
            isMatch = elementText.Equals(value, StringComparison.InvariantCultureIgnoreCase) || (value.Length > 2 && elementText.ToLower().Contains(value));
            return isMatch;
        };

        /// <summary>
        /// The card-type field used as the reference point for label proximity. GetReferenceLabels
        /// fills it only while it is null, so a value set by the caller is kept and reused.
        /// </summary>
        public IMellaTorHTMLElement AnchorElement
        {
            get;
            set;
        }

        /// <summary>
        /// Searched by GetInputElementCandidates. Its BrowserType picks the branch in every filler
        /// that sets selects or radios. The constructor sets it to null, so it must be assigned
        /// before those methods run.
        /// </summary>
        public IMellaTorHTMLDocument CurrentDocument
        {
            get;
            set;
        }

        /// <summary>
        /// Scratch buffer. FilterUnwantedElements appends to it, and GetInputElementCandidates
        /// clears it after each record so that candidates never carry over from one record to the
        /// next.
        /// </summary>
        public List<IMellaTorHTMLElement> ElementList
        {
            get;
            set;
        }

        /// <summary>
        /// One record per field kind. GetMatchContainerObject throws when SelectFinalMatches asks
        /// for the full-name record and it is absent.
        /// </summary>
        public List<PICreditCardMatch> CardElementMatches
        {
            get;
            set;
        }

        /// <summary>
        /// Field kind of the anchor, overwritten through the out parameter of
        /// GetAnchorSourceElement. Records of this kind are skipped during candidate search and
        /// final selection, and their list holds only the anchor.
        /// </summary>
        private MatchContainerType _anchorElementType = MatchContainerType.CARD_TYPE_MATCH_LIST;
        /// <summary>
        /// Maps each field kind to the filler that writes its data. Fill looks entries up by a
        /// record's SearchType.
        /// </summary>
        private readonly Dictionary<MatchContainerType, FormFiller> _formFillerDelegateList = new Dictionary<MatchContainerType, FormFiller>();

        /// <summary>
        /// Registers one filler per enum value. Dictionary.Add throws on a repeated key, so each
        /// value can be registered only once.
        /// </summary>
        public PICreditCardMatchContainer()
        {
            AnchorElement = null;
            CardElementMatches = new List<PICreditCardMatch>();
            ElementList = new List<IMellaTorHTMLElement>();
            CurrentDocument = null;

            _formFillerDelegateList.Add(MatchContainerType.CARD_TYPE_MATCH_LIST, new FormFiller(FillCardTypeMatchList));
            _formFillerDelegateList.Add(MatchContainerType.CARD_NUMBER_MATCH_LIST, new FormFiller(FillCardNumberMatchList));
            _formFillerDelegateList.Add(MatchContainerType.CARD_MEMBER_FULLNAME_MATCH_LIST, new FormFiller(FillCardMemberFullNameMatchList));
            _formFillerDelegateList.Add(MatchContainerType.CARD_MEMBER_FIRSTNAME_MATCH_LIST, new FormFiller(FillCardFirstNameMatchList));
            _formFillerDelegateList.Add(MatchContainerType.CARD_MEMBER_LASTNAME_MATCH_LIST, new FormFiller(FillCardLastNameMatchList));
            _formFillerDelegateList.Add(MatchContainerType.CARD_MEMBER_MIDDLENAME_MATCH_LIST, new FormFiller(FillCardMiddleNameMatchList));
            _formFillerDelegateList.Add(MatchContainerType.CARD_CODE_MATCH_LIST, new FormFiller(FillCardCodeMatchList));
            _formFillerDelegateList.Add(MatchContainerType.CARD_EXP_MONTH_MATCH_LIST, new FormFiller(FillExpMonthMatchList));
            _formFillerDelegateList.Add(MatchContainerType.CARD_EXP_YEAR_MATCH_LIST, new FormFiller(FillCardExpYearMatchList));
        }

        /// <summary>
        /// Writes the data of every record whose list is non-empty. A record that
        /// SelectFinalMatches cleared is skipped, so its page field is left as it is.
        /// </summary>
        public void Fill()
        {
            FormFiller ff = null;
            foreach (PICreditCardMatch match in CardElementMatches)
            {
                if (match.ElementList.Count > 0)
                {
                    // Lookup by the record's field kind. The constructor registers all nine kinds.
                    _formFillerDelegateList.TryGetValue(match.SearchType, out ff);
                    ff(match);
                }
            }
        }

        /// <summary>
        /// Writes FillData into the value attribute unless the current value already starts with
        /// it. StartsWith here is case-sensitive and culture-aware. For example, an existing "1234
        /// 5" with FillData "1234" is left alone, while an existing "99" is overwritten.
        /// </summary>
        private void FillCardNumberMatchList(PICreditCardMatch ccMatch)
        {
            foreach (IMellaTorHTMLElement element in ccMatch.ElementList)
            {
                string existingValue = element.GetAttribute("value") as string;
                if (String.IsNullOrEmpty(existingValue) || !existingValue.StartsWith(ccMatch.FillData))
                {
                    element.SetAttribute("value", ccMatch.FillData);
                }
            }
        }

        /// <summary>
        /// Sets the card type, working only from the first element of the record's list. A select
        /// gets one option chosen by text. Any other tag is handled as a radio group, where the
        /// first radio whose attributes fit a type keyword gets checked.
        /// </summary>
        private void FillCardTypeMatchList(PICreditCardMatch ccMatch)
        {
            IMellaTorHTMLElement matchElement = ccMatch.ElementList[0];
            if (matchElement.TagName.ToLower() == "select")
            {
                // The select's children are treated as its options.
                IMellaTorHTMLElementCollection optionList = (IMellaTorHTMLElementCollection)matchElement.Children;

                // perform an exact search, then search based on keyword match
                foreach(CardtypeOptionMatchDelegate matchDel in new CardtypeOptionMatchDelegate[] {_exactCardTypeMatchDelegate, _kewordCardTypeMatchDelegate})
                {
                   // The whole exact pass runs over every option before the keyword pass starts.
                   // An option that starts with a type therefore wins over an earlier option that
                   // only contains it.
                   foreach (IMellaTorHTMLElement option in optionList)
                   {
                        if (!String.IsNullOrEmpty(option.InnerText))
                        {
                            // FillData may list several names for the type, separated by commas.
                            // The pieces are lowercased but not trimmed, so "a, b" gives "a" and "
                            // b".
                            string[] types = ccMatch.FillData.Trim().ToLower().Split(",".ToCharArray());
                            foreach (string type in types)
                            {
                                if (matchDel(option, type))
                                {
                                    // The first hit selects the option and leaves the method, so
                                    // at most one option is chosen.
                                    SelectAComboBoxItem(matchElement, option, type);
                                    return;
                                }
                            }
                        }
                    }

                } //#foreach

            }//#if tagname=select
            else
            {

                // Radio button, ccType list has more than one match, so select the radio in the group that also matches a cardtype
                IMellaTorHTMLElement element = matchElement;
                // Stays null when no grouping ancestor is found. The loop below then falls back to
                // the record's own list.
                List<IMellaTorHTMLElement> elements = null;

                // Walks up from the matched element to the first node whose descendants include
                // more than one element of the same tag. That node is taken as the radio group's
                // container.
                while (element != null)
                {
                    if (element.GetElementsByTagName(matchElement.TagName).length > 1)
                    {
                        break;
                    }
                    element = element.ParentElement;
                }

                // The group is read from the container's parent, one level higher, so a container
                // with no parent leaves elements null. Only inputs whose type attribute is
                // "radio", ignoring case, are collected.
                if (element != null && element.ParentElement != null)
                {
                    elements = new List<IMellaTorHTMLElement>();

                    foreach (IMellaTorHTMLElement tagElement in element.ParentElement.GetElementsByTagName(matchElement.TagName))
                    {
                        string type = tagElement.GetAttribute("type") as string;
                        if (!String.IsNullOrEmpty(type) && type.Equals("radio", StringComparison.InvariantCultureIgnoreCase))
                        {
                            (elements as List<IMellaTorHTMLElement>).Add(tagElement);
                        }
                    }
                }

                // Tries each radio against each type keyword. The first radio that fits and can be
                // set ends the method.
                foreach (IMellaTorHTMLElement radioButton in elements ?? ccMatch.ElementList)
                {
                    string value = radioButton.GetAttribute("value") as string;
                    string alt = radioButton.GetAttribute("alt") as string;
                    string id = radioButton.Id;

                    // The keyword list is rebuilt for every radio, with the same split rules as
                    // the select branch.
                    string[] types = ccMatch.FillData.Trim().ToLower().Split(",".ToCharArray());
                    foreach (string type in types)
                    {
                        // A radio fits when its value or alt equals the keyword ignoring case, or
                        // when its id contains a keyword longer than two characters. For example,
                        // id "payTypeGold" fits keyword "gold".
                        bool isMatch = (!String.IsNullOrEmpty(value) && value.Equals(type, StringComparison.InvariantCultureIgnoreCase)) ||
                                            (!String.IsNullOrEmpty(alt) && alt.Equals(type, StringComparison.InvariantCultureIgnoreCase)) ||
                                                              (!String.IsNullOrEmpty(id) && type.Length > 2 && id.ToLower().Contains(type.ToLower()));

                        // Fallback for radios with numeric-style values: a keyword containing one
                        // of the four names in the chain below fits a value containing that
                        // branch's digit, 1 to 4. The chain stops at the first keyword name found,
                        // so for a given keyword only one digit is tested.
                        if (!isMatch && !string.IsNullOrEmpty(value))
                        {
                            if (type.Contains("visa") && value.Contains("1"))
                            {
                                isMatch = true;
                            }
                            else if (type.Contains("mastercard") && value.Contains("2"))
                            {
                                isMatch = true;
                            }
                            else if (type.Contains("discover") && value.Contains("3"))
                            {
                                isMatch = true;
                            }
                            else if (type.Contains("amex") && value.Contains("4"))
                            {
                               isMatch = true;
                            }
                        }


                        // Radios with no value attribute are also accepted when their lowercased
                        // OuterHTML contains the trimmed keyword.
                        if (isMatch ||(string.IsNullOrEmpty(value) && radioButton.OuterHTML.ToLower().IndexOf(type.Trim())!=-1))
                        {
                            // INTERNETEXPLORER sets the checked attribute and returns. FIREFOX and
                            // CHROME set Selected through IMellaTorHTMLInputElement and return
                            // only when that cast succeeds; otherwise the search goes on. Any
                            // other browser type sets nothing, and the loop continues.
                            if (CurrentDocument.BrowserType == Browser.MellaTorBrowserType.INTERNETEXPLORER)
                            {
                                radioButton.SetAttribute("checked", "true");
                            return;
                            }
                            else if (CurrentDocument.BrowserType == Browser.MellaTorBrowserType.FIREFOX)
                            {
                                IMellaTorHTMLInputElement inputElement = radioButton as IMellaTorHTMLInputElement;
                            if (inputElement != null)
                                {
                                    inputElement.Selected = true;
                                    return;
                                }
                            }
							else if (CurrentDocument.BrowserType == Browser.MellaTorBrowserType.CHROME)
                            {
                                IMellaTorHTMLInputElement inputElement = radioButton as IMellaTorHTMLInputElement;
                                if (inputElement != null)
                                {
                                    inputElement.Selected = true;
                                    return;
                                }
                            }
                        }
                    }
                }
            }//#else its a radio button
        }
        /// <summary>
        /// Selects the matched option. INTERNETEXPLORER sets the option's Selected attribute. Other
        /// browsers assign the select's Value, using the lowercased keyword that matched rather
        /// than the option's own text or value. A null option does nothing.
        /// </summary>
        private void SelectAComboBoxItem(IMellaTorHTMLElement comboBoxElement, IMellaTorHTMLElement optionElementMatch, string optionSelected)
        {
            if (optionElementMatch != null)
            {
                if (CurrentDocument.BrowserType == Browser.MellaTorBrowserType.INTERNETEXPLORER)
                {
                    optionElementMatch.SetAttribute("Selected", "true");
                    return;
                }

                IMellaTorHTMLSelectElement select = (comboBoxElement as IMellaTorHTMLSelectElement);
                if (select != null)
                {
                    select.Value = optionSelected;
                }
            }
        }
        /// <summary>
        /// Full-name filler, with the same keep-if-prefix rule as the card number filler. After
        /// SelectFinalMatches the list holds at most one element, unless the first-name step has
        /// cleared it, in which case nothing is written.
        /// </summary>
        private void FillCardMemberFullNameMatchList(PICreditCardMatch ccMatch)
        {
            foreach (IMellaTorHTMLElement element in ccMatch.ElementList)
            {
                string existingValue = element.GetAttribute("value") as string;
                if (String.IsNullOrEmpty(existingValue) || !existingValue.StartsWith(ccMatch.FillData))
                {
                    element.SetAttribute("value", ccMatch.FillData);
                }
            }
        }

        /// <summary>
        /// First-name filler. It overwrites the value unless the value already begins with
        /// FillData, so a field holding "ABC" is kept for FillData "AB".
        /// </summary>
        private void FillCardFirstNameMatchList(PICreditCardMatch ccMatch)
        {
            foreach (IMellaTorHTMLElement element in ccMatch.ElementList)
            {
                string existingValue = element.GetAttribute("value") as string;
                if (String.IsNullOrEmpty(existingValue) || !existingValue.StartsWith(ccMatch.FillData))
                {
                    element.SetAttribute("value", ccMatch.FillData);
                }
            }
        }

        /// <summary>
        /// Last-name filler, with the same rule: the value attribute is set only when it is empty
        /// or does not start with FillData.
        /// </summary>
        private void FillCardLastNameMatchList(PICreditCardMatch ccMatch)
        {
            foreach (IMellaTorHTMLElement element in ccMatch.ElementList)
            {
                string existingValue = element.GetAttribute("value") as string;
                if (String.IsNullOrEmpty(existingValue) || !existingValue.StartsWith(ccMatch.FillData))
                {
                    element.SetAttribute("value", ccMatch.FillData);
                }
            }
        }

        /// <summary>
        /// Middle-name filler with the same prefix rule. Every element left in the record's list is
        /// written.
        /// </summary>
        private void FillCardMiddleNameMatchList(PICreditCardMatch ccMatch)
        {
            foreach (IMellaTorHTMLElement element in ccMatch.ElementList)
            {
                string existingValue = element.GetAttribute("value") as string;
                if (String.IsNullOrEmpty(existingValue) || !existingValue.StartsWith(ccMatch.FillData))
                {
                    element.SetAttribute("value", ccMatch.FillData);
                }
            }
        }


        /// <summary>
        /// Security-code filler with the same prefix rule on the value attribute.
        /// </summary>
        private void FillCardCodeMatchList(PICreditCardMatch ccMatch)
        {
            foreach(IMellaTorHTMLElement element in ccMatch.ElementList)
            {
                string existingValue = element.GetAttribute("value") as string;
                if(String.IsNullOrEmpty(existingValue) || !existingValue.StartsWith(ccMatch.FillData))
                {
                    element.SetAttribute("value", ccMatch.FillData);
                }
            }
        }

        /// <summary>
        /// Chooses the expiry month. For select tags it uses browser-specific matching of the
        /// numeric month forms in FillData against option text. Other tags get the raw FillData
        /// written into their value.
        /// </summary>
        private void FillExpMonthMatchList(PICreditCardMatch ccMatch)
        {
            // Indexed by month number minus one. "may" appears in both arrays.
            string[] months = {"january", "february", "march", "april", "may", "june", "july", "august", "september", "october", "november", "december"};
            string[] monthsabbrev = {"jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"};

            foreach(IMellaTorHTMLElement element in ccMatch.ElementList)
            {
                // Unlike the text fillers, the already-filled test reads the "text" attribute, not
                // "value".
                string existingValue = element.GetAttribute("text") as string;
                if(String.IsNullOrEmpty(existingValue) || !existingValue.StartsWith(ccMatch.FillData))
                {
                    if (element.TagName.ToLower() == "select")
                    {
                        if (CurrentDocument.BrowserType == Browser.MellaTorBrowserType.INTERNETEXPLORER)
                        {
                            // select tag and match on the VALUE
                            IMellaTorHTMLElementCollection optionList = element.Children as IMellaTorHTMLElementCollection;
                            // Every option is compared with every numeric form, with no early
                            // exit, so each option that fits any form gets the Selected attribute
                            // set.
                            if (optionList != null)
                            {
                                foreach (IMellaTorHTMLElement option in optionList)
                                {
                                    if (!String.IsNullOrEmpty(option.InnerText))
                                    {
                                        string optionText = option.InnerText.Trim().ToLower();
                                        // is month not already selected? multiple values come delimited by ","
                                        // e.g. 01,1,January
                                        string[] monthValues = ccMatch.FillData.Trim().ToLower().Split(",".ToCharArray());
                                        foreach (string value in monthValues)
                                        {
                                            // Strips one leading zero, so "01" also compares as
                                            // "1". Only values that parse as integers are used.
                                            // With FillData "01,1,January", the entry "january"
                                            // does not parse and is skipped, while "01" and "1"
                                            // both give month 1.
                                            string valueWithoutZero = (value.StartsWith("0")) ? value.Substring(1) : value;

                                            int monthOrdinal;
                                            if (Int32.TryParse(value, out monthOrdinal))
                                            {
                                                // An option fits on its whole text, or when its text
                                                // contains the full month name or the three-letter
                                                // form. With month 1, options "1", "January 2024"
                                                // and "jan" all fit.
                                                if (optionText == value || optionText == valueWithoutZero)
                                                {
                                                    option.SetAttribute("Selected", "true");
                                                }
                                                else if (optionText.IndexOf(months[monthOrdinal - 1]) != -1)
                                                {
                                                    option.SetAttribute("Selected", "true");
                                                }
                                                else if (optionText.IndexOf(monthsabbrev[monthOrdinal - 1]) != -1)
                                                {
                                                    option.SetAttribute("Selected", "true");
                                                }
                                            }
                                        } //foreach value
                                    }//#innertext not empty
                                }// foreach optionList
                            }//#optionList not empty
                        } // IE Browser
                        else if (CurrentDocument.BrowserType == Browser.MellaTorBrowserType.FIREFOX)
                        {
                            // select tag and match on both the VALUE and the INNERTEXT
                            IMellaTorHTMLSelectElement selectElement = element as IMellaTorHTMLSelectElement;
                            // The select's option strings are searched for the month name or
                            // abbreviation for each numeric form. There is no break, so each
                            // numeric form assigns Value again and the last one decides the
                            // result.
                            if (selectElement != null)
                            {
                                string innerText = selectElement.InnerText.Trim().ToLower();

                                string[] optionValues = selectElement.Options;

                                // month not already selected?
                                string[] months1 = ccMatch.FillData.Trim().ToLower().Split(",".ToCharArray());
                                foreach (string value in months1)
                                {
                                    // locate the option matching the value
                                    Predicate<string> optionValueMatch = null;
                                    // For example, FillData "01,1" with options "01" to "12" and
                                    // no month names gives no Array.Find hit. Value is set to "01"
                                    // and then to "1", so "1" is the final assignment.
                                    int digit;
                                    if (Int32.TryParse(value, out digit))
                                    {
                                        optionValueMatch = delegate (string x)
                                        {
                                            string option = x.ToLower();

                                            return (option.Contains(months[digit - 1]) ||
                                                         option.Contains(monthsabbrev[digit - 1]));
                                        };

                                        // Array.Find returns the first option string containing
                                        // the full or short month name, or null when none does.
                                        string optionMatch = Array.Find(optionValues, optionValueMatch);
                                        if (!String.IsNullOrEmpty(optionMatch))
                                        {
                                            selectElement.Value = optionMatch;
                                        }
                                        else
                                        {
                                            // no match. Just insert the value in the select text field
                                            selectElement.Value = value;
                                        }
                                    }

                                }//#foreach
                            }//#if selectElement is not null

                        }//#if Firefox
							else if (CurrentDocument.BrowserType == Browser.MellaTorBrowserType.CHROME)
                        {
                            // select tag and match on both the VALUE and the INNERTEXT
                            IMellaTorHTMLSelectElement selectElement = element as IMellaTorHTMLSelectElement;
                            // Same logic as the FIREFOX branch: a named option is preferred,
                            // otherwise the raw numeric form is assigned, and the last numeric
                            // form wins.
                            if (selectElement != null)
                            {
                                string innerText = selectElement.InnerText.Trim().ToLower();

                                string[] optionValues = selectElement.Options;

                                // month not already selected?
                                string[] months1 = ccMatch.FillData.Trim().ToLower().Split(",".ToCharArray());
                                foreach (string value in months1)
                                {
                                    // locate the option matching the value
                                    Predicate<string> optionValueMatch = null;
                                    int digit;
                                    if (Int32.TryParse(value, out digit))
                                    {
                                        optionValueMatch = delegate (string x)
                                        {
                                            string option = x.ToLower();

                                            return (option.Contains(months[digit - 1]) ||
                                                         option.Contains(monthsabbrev[digit - 1]));
                                        };

                                        // The first option string holding the month name or
                                        // abbreviation wins. Otherwise the else branch assigns the
                                        // raw form.
                                        string optionMatch = Array.Find(optionValues, optionValueMatch);
                                        if (!String.IsNullOrEmpty(optionMatch))
                                        {
                                            selectElement.Value = optionMatch;
                                        }
                                        else
                                        {
                                            // no match. Just insert the value in the select text field
                                            selectElement.Value = value;
                                        }
                                    }

                                }//#foreach
                            }//#if selectElement is not null

                        }
                    } // select tag
                    else
                    {
                        // Non-select fields receive FillData unsplit, so a multi-form value such
                        // as "01,1" is written with its commas.
                        element.SetAttribute("value", ccMatch.FillData);
                    } // not a select tag
                } // text doesn't start with correct data
            } // foreach element
        }

        private void FillCardExpYearMatchList(PICreditCardMatch ccMatch)
        {
            // Fill data may hold several year forms. Each value is tried on the select in turn, and
            // the first value that an option accepts is kept.
            string[] values = ccMatch.FillData.Trim().ToLower().Split(",".ToCharArray());
            // Each element is handled on its own, and the already-filled test uses the "text"
            // attribute.
            foreach (IMellaTorHTMLElement element in ccMatch.ElementList)
            {
                string existingValue = element.GetAttribute("text") as string;
                if(String.IsNullOrEmpty(existingValue) || !existingValue.StartsWith(ccMatch.FillData))
                {
                    if (element.TagName.ToLower() == "select")
                    {
                        if (CurrentDocument.BrowserType == Browser.MellaTorBrowserType.INTERNETEXPLORER)
                        {
                            // #1 if the data to fill comes in different formats,eg 02,2,02
                            IMellaTorHTMLElementCollection optionList = element.Children as IMellaTorHTMLElementCollection;
                            // Every option whose trimmed, lowercased text equals any of the forms
                            // gets Selected. There is no break, so several options may receive the
                            // attribute.
                            if (optionList != null)
                            {
                                foreach (IMellaTorHTMLElement option in optionList)
                                {
                                    if (!String.IsNullOrEmpty(option.InnerText))
                                    {
                                        string optionText = option.InnerText.Trim().ToLower();
                                        foreach (string value in values)
                                        {
                                            if (optionText == value)
                                            {
                                                option.SetAttribute("Selected", "true");
                                            }
                                        }
                                    }//#if not empty
                                }//#foreach option
                            }//#if optionList is not null
                        }
                        else if (CurrentDocument.BrowserType == Browser.MellaTorBrowserType.FIREFOX)
                        {
                            IMellaTorHTMLSelectElement selectElement = element as IMellaTorHTMLSelectElement;
                            if (selectElement != null)
                            {
                                //#1 if the data to fill comes in different formats,eg 02,2,02
                                foreach (string value in values)
                                {
                                    // Each form is assigned and then read back. The first form
                                    // that reads back unchanged ends the loop. If none reads back,
                                    // every form is tried in turn.
                                    selectElement.Value = value;
                                    if (selectElement.Value == value)
                                        break;
                                }
                            }
                        }
                        else if (CurrentDocument.BrowserType == Browser.MellaTorBrowserType.CHROME)
                        {
                            IMellaTorHTMLSelectElement selectElement = element as IMellaTorHTMLSelectElement;
                            if (selectElement != null)
                            {
                                //#1 if the data to fill comes in different formats,eg 02,2,02
                                foreach (string value in values)
                                {
                                    // Same assign-and-read-back search as the FIREFOX branch.
                                    selectElement.Value = value;
                                    if (selectElement.Value == value)
                                        break;
                                }
                            }
                        }
                    }//#if its a select tag
                    else
                    {
                        // Only the first form is written into a non-select field.
                        element.SetAttribute("value", values[0]);
                    }
                }
                else if (!String.IsNullOrEmpty(existingValue) && element.TagName.Equals("input",StringComparison.InvariantCultureIgnoreCase))
                {
                    // Reached only for inputs whose text attribute already starts with the full
                    // FillData. The first form is appended to the current value attribute, so a
                    // value of "05/" with first form "27" becomes "05/27".
                    existingValue = element.GetAttribute("value") as string;
                    string newValue = existingValue + values[0];
                    element.SetAttribute("value", newValue);
                }
            }
        }

        /// <summary>
        /// Reports whether an element looks like a card-type field. An id containing a default
        /// keyword, or equal to an exact id, is tested first. Then the name attribute is tested by
        /// containment against one list and by equality against another. All comparisons ignore
        /// case.
        /// </summary>
        public static bool CardTypeElementKeywordMatch(IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("element", element);

            string[] defaults = {"cctype","cardbrand"};
            string[] exactMatchDefaults = { "creditcard", "pick-payment-method-cc" };
            string[] keywordMatchAttr = {"cardtype", "payment_type", "newcreditcardissuer", "cardbrand"};
            string[] exactMatches = {"paytype", "issuer", "ccard_type", "ccpayment", "rdopaymentmethod", "r1", "s_typecarte", "pay_method", "payment", "newcreditcard.type", "payment_method", "billing_cctype_id", "ccdummytype", "radioPmtType"};

            // id match
            if (MatchElementID(element, defaults) || MatchExactElementID(element, exactMatchDefaults))
            {
                return true;
            }

            // attribute match
            if (MatchElementAttribute(element, "name", keywordMatchAttr) || MatchExactElementAttribute(element, "name", exactMatches))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Security-code test that uses only the name attribute. Mixed-case entries such as
        /// "cardVerifyNum" still match, because both sides are lowercased before containment and
        /// equality ignores case.
        /// </summary>
        public static bool SecurityCodeElementKeywordMatch(IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("element", element);

            string[] keywordMatchAttr = { "securitycode", "securecode", "cwcode", "cidnumber", "creditcardcvv", "ccnip", "cardverificationid", "ccvid", "cardVerifyNum", "_cc_cv" };
            string[] exactMatches = { "cvv", "csc", "cv_number", "cid", "cvv2_number", "mv_credit_card_cvv2", "card_cvv_code", "txtCardValidationCode", "CCSECVALUE", "CCCID" };
            
            // attribute match
            if (MatchElementAttribute(element, "name", keywordMatchAttr) || MatchExactElementAttribute(element, "name", exactMatches))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Card-number test. An exact id match returns true without applying the exclusion list.
        /// </summary>
        public static bool CardNumberElementKeywordMatch(IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("element", element);

            string[] keywordMatchAttr = { "paynumber", "newcreditcardnumber", "ccnumber", "r_creditcard", "cardnumber", "temp_cardNumber", "creditcardnumber", "card_no", "card number", "paymentnumber", "VisaRadioButton" };
            string[] exactMatchDefaults = { "card-number", "mv_credit_card_number", "_ctl2_txtCCNum" };
            string[] exactMatch = { "strnumber", "paytype", "issuer", "ccard_type", "ccpayment", "rdopaymentmethod", "billing_card_number", "ccn", "i_numcarte", "account_num", "form(creditCardForm).creditCard.CCMaskDisplay", "card_num", "CCNumber", "cc_num", "ccard_z_number", "ccnum", "card_number", "new_cc_number", "cc_number", "PaymentAcctNumber0", "str_cCard", "cc" };
            string[] excludes = { "gift", "librarycard", "rewardcard" };

            if (MatchExactElementID(element, exactMatchDefaults))
            {
                return true;
            }

            // Name matches are rejected when the name also contains an excluded word. For example,
            // "giftcardnumber" contains "cardnumber" but also "gift", so the method returns false.
            if (MatchElementAttribute(element, "name", keywordMatchAttr) ||
                MatchExactElementAttribute(element, "name", exactMatch))
            {
                if (!MatchElementAttribute(element, "name", excludes))
                {
                    return true;
                }
            }
            

            return false;
        }

        /// <summary>
        /// First-name test on the name attribute alone. For example,
        /// "billing.creditCard.person.firstName" passes because it contains
        /// ".creditCard.person.firstName" ignoring case.
        /// </summary>
        public static bool FirstNameElementKeywordMatch(IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("element", element);

            string[] keywordMatchAttr = { "first_name", ".creditCard.person.firstName", "tbCCFName", "textboxfirstName", "holderfirstname", ".value.firstName" };
            string[] exactMatches = { "f1", "firstname", "fname", "b_fname", "billnamefirst", "CC_FIRSTNAME", "guestFirstName" };

            // attribute match
            if (MatchElementAttribute(element, "name", keywordMatchAttr) ||
                MatchExactElementAttribute(element, "name", exactMatches))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Last-name test on the name attribute alone, by containment and exact lists.
        /// </summary>
        public static bool LastNameElementKeywordMatch(IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("element", element);

            string[] keywordMatchAttr = { "last_name", "lastnameoncard", ".creditCard.person.lastName", "holderlastname", ".value.lastName" };
            string[] exactMatches = { "l1", "lastname", "lname", "b_lname", "billnamelast", "CC_LASTNAME", "guestLastName" };

            // attribute match
            if (MatchElementAttribute(element, "name", keywordMatchAttr) ||
                MatchExactElementAttribute(element, "name", exactMatches))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Full-name test. The exact id "cardHolderName" is checked first. For name matches, a name
        /// that also contains "zip" is rejected, so "card_name_zip" fails while "name" passes on
        /// the exact list.
        /// </summary>
        public static bool FullNameElementKeywordMatch(IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("element", element);

            string[] keywordMatchAttr = {"card_name","holdername","ccname"};
            string[] exactMatches = {"r_cardname","txtnameoncard","cardname","cardaddresseditor:cardholder","nameoncard","billname","txtCreditCardName","cc_holder","BillingName", "name"};
            string[] excludes = {"zip"};
            string[] defaults = {"cardHolderName"};

            if (MatchExactElementID(element, defaults))
            {
                return true;
            }

            // attribute match
            if (MatchElementAttribute(element, "name", keywordMatchAttr) ||
                MatchExactElementAttribute(element, "name", exactMatches))
            {
                if (!MatchElementAttribute(element, "name", excludes))
                {
                    return true;
                }
            }
            

            return false;
        }

        /// <summary>
        /// Expiry-month test on the name attribute. "x3" is also on the year list, so an element
        /// with that name passes both tests.
        /// </summary>
        public static bool ExpirationMonthElementKeywordMatch(IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("element", element);
         
            string[] keywordMatchAttr = {"expirationmonth","card expiration month","cardmonth","m_month"};
            string[] exactMatches = {"x3", "expmon", "ccm", "s_datecarte", "exp_month", "crmonth", "mv_credit_card_exp_month", "selCreditCardExpMonth", "cc_exp_m", "new_cc_expmonth", "cCardMM", "expmonth", "PaymentExpMonth0" };

            // attribute match
            if (MatchElementAttribute(element, "name", keywordMatchAttr) ||
                MatchExactElementAttribute(element, "name", exactMatches))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Expiry-year test on the name attribute. Its exact list shares "x3" and
        /// "mv_credit_card_exp_month" with the month test.
        /// </summary>
        public static bool ExpirationYearElementKeywordMatch(IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("element", element);

            string[] keywordMatchAttr = {"expirationyear", "card expiration year", "cardyear", "cardexpiryyear"};
            string[] exactMatches = {"x3", "ccy", "s_anneecarte", "exp_year", "cryear", "mv_credit_card_exp_month", "selCreditCardExpYear", "cc_exp_y", "ExpYY", "new_cc_expyear", "expyear", "PaymentExpYear0"};

            // attribute match
            if (MatchElementAttribute(element, "name", keywordMatchAttr) ||
                MatchExactElementAttribute(element, "name", exactMatches))
            {
                return true;
            }

            return false;
        }

         /// <summary>
         /// Case-insensitive containment: both the attribute value and each keyword are lowercased.
         /// A missing, empty or non-string attribute gives false.
         /// </summary>
         static bool MatchElementAttribute(IMellaTorHTMLElement element, string attr, IEnumerable<string> keywordMatches)
        {
            ArgumentHelper.CheckNotNull("element", element);

            string attribValue = element.GetAttribute(attr) as string;
            if(!String.IsNullOrEmpty(attribValue))
            {
                string lower = attribValue.ToLower();
                foreach(string attrib in keywordMatches)
                {
                    if(lower.Contains(attrib.ToLower()))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

         /// <summary>
         /// Whole-value equality ignoring case. An attribute that is missing, empty or not a string
         /// gives false.
         /// </summary>
         static bool MatchExactElementAttribute(IMellaTorHTMLElement element, string attr, IEnumerable<string> keywordMatches)
         {
             ArgumentHelper.CheckNotNull("element", element);

             string attribValue = element.GetAttribute(attr) as string;
             if (!String.IsNullOrEmpty(attribValue))
             {
                 foreach (string attrib in keywordMatches)
                 {
                     if (attribValue.Equals(attrib, StringComparison.InvariantCultureIgnoreCase))
                     {
                         return true;
                     }
                 }
             }

             return false;
         }

        /// <summary>
        /// Case-insensitive containment test on the element's id. An empty id gives false.
        /// </summary>
        static bool MatchElementID(IMellaTorHTMLElement element, IEnumerable<string> idMatches)
        {
            ArgumentHelper.CheckNotNull("element", element);

            if (!String.IsNullOrEmpty(element.Id))
            {
                string lower = element.Id.ToLower();
                foreach (string id in idMatches)
                {
                    if (lower.Contains(id.ToLower()))
                    {
                        return true;
                    }
                }
            }
           
            return false;
        }

        /// <summary>
        /// Whole-id equality ignoring case. An empty id gives false.
        /// </summary>
        static bool MatchExactElementID(IMellaTorHTMLElement element, IEnumerable<string> idMatches)
        {
            ArgumentHelper.CheckNotNull("element", element);

            if (!String.IsNullOrEmpty(element.Id))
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
        /// Sums OffsetLeft and OffsetTop up the OffsetParent chain to get the element's position
        /// from the top of that chain. For example, an element at offset (10,20) inside a parent at
        /// (100,50) that has no OffsetParent gives (110,70).
        /// </summary>
        void GetElementClientOrigin(IMellaTorHTMLElement el, out int left, out int top)
        {
            left = 0;
            top = 0;
            for (IMellaTorHTMLElement e = el; e != null; e = e.OffsetParent)
            {
                left += e.OffsetLeft;
                top += e.OffsetTop;
            }
        }

        /// <summary>
        /// add the elements of the collection that are suitable for filling credit card data
        /// (visible, input type is not hidden etc) to ElementList
        /// </summary>
        public void FilterUnwantedElements(IMellaTorHTMLElementCollection collection)
        {
            foreach (IMellaTorHTMLElement element in collection)
            {
                if (IsUnWantedElement(element) == false)
                {
                    // Appends with no duplicate check. GetInputElementCandidates calls this once
                    // per tag, so the buffer collects all tags for one record.
                    ElementList.Add(element);
                }
            }
        }
        /// <summary>
        /// An element is unwanted when its type is one of the five listed, when it is not a select
        /// and its text contains "gift", when its tag is a page or table container or "checkbox",
        /// or when HtmlUtil.IsElementHidden says so. A select is spared the text test because its
        /// InnerText includes the text of all its options.
        /// </summary>
        public static bool IsUnWantedElement(IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("element", element);

            try
            {
                string type = element.GetAttribute("type") as string;
                bool bIsHiddenElement = false;
                if (!String.IsNullOrEmpty(type))
                {
                    type = type.ToLower();
                    bIsHiddenElement =
                           type == "hidden"
                        || type == "submit"
                        || type == "button"
                        || type == "checkbox" 
                        || type == "image";
                }

                bool bismatchingElement = false;
                if (!String.IsNullOrEmpty(element.InnerText) && !element.TagName.Equals("select", StringComparison.InvariantCultureIgnoreCase))
                {
                    bismatchingElement = element.InnerText.ToLower().Contains("gift");
                }

                if (!(bIsHiddenElement
                    || bismatchingElement
                    || element.TagName.Equals("html", StringComparison.InvariantCultureIgnoreCase)
                    || element.TagName.Equals("body", StringComparison.InvariantCultureIgnoreCase)
                    || element.TagName.Equals("tbody", StringComparison.InvariantCultureIgnoreCase)
                    || element.TagName.Equals("table", StringComparison.InvariantCultureIgnoreCase)
                    || element.TagName.Equals("checkbox", StringComparison.InvariantCultureIgnoreCase)
                    || element.TagName.Equals("tr", StringComparison.InvariantCultureIgnoreCase)
                    || HtmlUtil.IsElementHidden(element)))
                {
                    return false;
                }
                
                return true;
            }
            catch
            {
                // Any exception during the checks counts the element as wanted, so it is kept.
                return false;
            }
        }
        /// <summary>
        /// Prepares each record for candidate search. Anchor-kind records get a list holding only
        /// the anchor. Other records collect elements whose text fits their label strings. A record
        /// that asks for it also gets as LabelMatchElement the nearest such element within
        /// PROXIMITY of the anchor.
        /// </summary>
        public void GetReferenceLabels(IMellaTorHTMLDocument theDoc)
        {
            // optimization: get text of all elements in advance so that they don't have to
            // be retrieved repeatedly
            List<KeyValuePair<IMellaTorHTMLElement, string>> textElements = GetInnerTextElementCollection(theDoc);

            if (AnchorElement == null)
            {
                // CreditCardPageFiller.GetCardTypeField supplies both the element and its field
                // kind, and the kind is stored in _anchorElementType.
                AnchorElement = GetAnchorSourceElement(theDoc, "select,input", out _anchorElementType); 
            } 

            foreach (PICreditCardMatch match in CardElementMatches)
            {
                if (match.SearchType == _anchorElementType)
                {
                    match.ElementList.Clear();
                    // anchor element always exists in element list
                    // if it doesn't exist, it's added by IsMatchingElement as the default
                    match.ElementList.Add(AnchorElement); 
                    continue;
                }

                // label match
                List<IMellaTorHTMLElement> foundElements = null;
                // The search strings are the distinct, lowercased, sorted label texts taken from
                // the record's LabelSearchString.
                List<string> uniqueSearchStrings = GetNonRepeatedSearchStrings(match.LabelSearchString);
                foreach (string searchString in uniqueSearchStrings)
                {
                    // The first result list becomes the accumulator and later results are appended
                    // to it. An element found by two strings therefore appears twice.
                    if (foundElements == null)
                    {
                        foundElements = FindElementByTextContent(textElements, searchString);
                    }
                    else
                    {
                        foundElements.AddRange(FindElementByTextContent(textElements, searchString));
                    }
                } // #foreach

                // Records that do not request proximity matching keep whatever LabelMatchElement
                // they already had.
                if (match.PerformCardTypeProximityLabelMatch)
                {
                    if (AnchorElement != null)
                    {
                        // FindClosestElement returns null when no found element lies within
                        // PROXIMITY of the anchor.
                        match.LabelMatchElement = FindClosestElement(foundElements, AnchorElement);
                    }
                }
            } //#foreach match
        }

        /// <summary>
        /// Builds each non-anchor record's candidate list. Document elements with the record's tags
        /// are filtered for unwanted ones, then narrowed by tag and input type. When a label
        /// element exists, only those closer than PROXIMITY to it are kept.
        /// </summary>
        public void GetInputElementCandidates()
        {
            IMellaTorHTMLDocument theDoc = CurrentDocument;

            GetReferenceLabels(theDoc);

            foreach (PICreditCardMatch match in CardElementMatches)
            {
                if (match.SearchType == _anchorElementType)
                {
                    continue;
                }
            

                // be more selective about the elements included in the initial list
                // quicker to filter out others than process them through multiple filters
                string[] tags = match.TagNameSearchList.Split(',');
                // Tag names are trimmed and lowercased before the document lookup.
                foreach (string tag in tags)
                {
                    IMellaTorHTMLElementCollection collection = theDoc.GetElementsByTagName(tag.Trim().ToLower());
                    if (collection != null)
                    {
                        // be more selective about the elements included in the initial list
                        // quicker to filter out others than process them through multiple filters
                        FilterUnwantedElements(collection);
                    }
                }
                
                // search is based on Tags. we could also use other attributes like class etc
                List<IMellaTorHTMLElement> filteredElements = FilterElementsBasedOnTagName(match.TagNameSearchList, ElementList, match.InputTargetElementTypes);
                // Without a label the filtered list itself becomes the candidate list. It is a
                // separate list, so clearing ElementList afterwards does not empty it.
                if (match.LabelMatchElement == null)
                {
                    match.ElementList = filteredElements;
                    ElementList.Clear();
                }
                else
                {
                    // determine proximity and add to Elementlist if individual element is within range
                    match.ElementList.Clear();
                    foreach (IMellaTorHTMLElement element in filteredElements)
                    {
                        // Straight-line distance between the label's origin and the element's
                        // origin. Elements with Left or Top of -1 get double.MaxValue and are
                        // dropped.
                        double elementDistance = GetElementDistanceFromReference(match.LabelMatchElement, element);
                        if (elementDistance < PROXIMITY)
                        {
                            match.ElementList.Add(element);
                        }
                    } // #foreach
                    ElementList.Clear();
                } //#else
            } //#foreach match
        }

        /// <summary>
        /// Reduces each record's list to at most one element. Records are handled in
        /// CardElementMatches order, and an element chosen for an earlier record is normally barred
        /// from later ones. A keyword hit wins at once; otherwise the nearest element to the label
        /// wins.
        /// </summary>
        public void SelectFinalMatches()
        {
            // Elements already chosen, collected in record order, so earlier records get first
            // claim on shared elements.
            List<IMellaTorHTMLElement> elementsToSkipIfOnAnotherPage = new List<IMellaTorHTMLElement>();
            foreach (PICreditCardMatch match in CardElementMatches)
            {
                if (match.SearchType == _anchorElementType)
                {
                    continue;
                }

                // When the anchor is not the card-type field, the card-type record is skipped and
                // keeps its full candidate list from GetInputElementCandidates.
                if ((match.SearchType == MatchContainerType.CARD_TYPE_MATCH_LIST) && (_anchorElementType != MatchContainerType.CARD_TYPE_MATCH_LIST))
                {
                    continue;
                }

                // A record with neither a label element nor a keyword predicate cannot choose, so
                // its list is emptied and Fill skips it.
                if (match.LabelMatchElement == null && match.ElementKeywordMatch == null)
                {
                    match.ElementList.Clear();
                    continue;
                }

                double smallWidth = double.MaxValue;
                IMellaTorHTMLElement closestMatchingElement = null;

                foreach (IMellaTorHTMLElement currentElement in match.ElementList)
                {
                    // The label element itself is never chosen. Identity is compared by
                    // SourceIndex.
                    if (match.LabelMatchElement == null || currentElement.SourceIndex != match.LabelMatchElement.SourceIndex)
                    {
                        // An element counts as already claimed when its SourceIndex matches, or
                        // when its Left, Top, Width and Height all equal those of a claimed
                        // element.
                        int elementIndexOfElementsToSkip = elementsToSkipIfOnAnotherPage.FindIndex(elementToCompare => (elementToCompare.SourceIndex == currentElement.SourceIndex) || (elementToCompare.Left == currentElement.Left && elementToCompare.Top == currentElement.Top && elementToCompare.Width == currentElement.Width && elementToCompare.Height == currentElement.Height));

						if ((elementsToSkipIfOnAnotherPage.Count > 0) && (elementIndexOfElementsToSkip >= 0))
						{
                            // Only the first-name record may take a claimed element. It does so
                            // only when that element is the full-name record's chosen element,
                            // full name was found by proximity, and the element passes the
                            // first-name keyword test. The full-name list is then emptied, so Fill
                            // writes no full name.
                            if (match.SearchType != MatchContainerType.CARD_MEMBER_FIRSTNAME_MATCH_LIST)
                                continue;

                            IMellaTorHTMLElement elementToCompareWithfullName = elementsToSkipIfOnAnotherPage[elementIndexOfElementsToSkip];
                            PICreditCardMatch matchFullNamePref = GetMatchContainerObject(MatchContainerType.CARD_MEMBER_FULLNAME_MATCH_LIST);
                            if (matchFullNamePref.ElementList.Count > 0
                                && matchFullNamePref.ElementList[0].SourceIndex == elementToCompareWithfullName.SourceIndex  //elementtocompare with fullname is not on an overlap in the same page
                                && matchFullNamePref.FoundUsingProximity
                                && match.ElementKeywordMatch.Invoke(currentElement)) // the current identified element is a firstname element 
                            {
                                matchFullNamePref.ElementList.Clear(); //clear the fullname list, because a first/last match is observed
                                // and then continue to fill the firstname element
                            }
                            else
                                continue; //if they are not met, skip the current element					 
						} // #if elementsToSkipIfOnAnotherPage

                        // A keyword hit ends the scan at once and marks the record as not found by
                        // proximity.
                        if (match.ElementKeywordMatch != null && match.ElementKeywordMatch.Invoke(currentElement))
                        {
                            // for performance, stop processing if an exact match is found
                            closestMatchingElement = currentElement;
                            match.FoundUsingProximity = false;
                            break;
                        }
                        else
                        {
                            // closest one wins
                            if (match.LabelMatchElement != null)
                            {
                                // Distance from the label to this candidate. A later candidate at
                                // a distance equal to the current best replaces it, because the
                                // test is <=.
                                double elementDistance = 0;
                                bool fmatch = GetProximityDistance(match.LabelMatchElement, currentElement, out elementDistance);
                                if (fmatch && elementDistance <= smallWidth)
                                {
                                    // we found a set of indicative keywords to further narrow the search
                                    // e.g. for credit number, we could use this to search for a bank name before deciding if the number is a match
                                    if (match.NarrowMatch != "")
                                    {
                                        // e.g. "visa, mastercard, amex"
                                        string[] narrowTerms = match.NarrowMatch.Split(",".ToCharArray());

                                        // With narrowing terms set, a candidate is taken only if
                                        // its lowercased OuterHTML contains one of the
                                        // comma-separated terms. The terms are lowercased but not
                                        // trimmed.
                                        if (!String.IsNullOrEmpty(currentElement.OuterHTML))
                                        {
                                            foreach (string term in narrowTerms)
                                            {
                                                if (currentElement.OuterHTML.ToLower().IndexOf(term.ToLower()) != -1)
                                                {
                                                    smallWidth = elementDistance;
                                                    closestMatchingElement = currentElement;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        smallWidth = elementDistance;
                                        closestMatchingElement = currentElement;
                                    }
                                }
                            }
                        } //#else
                    } //#if match.LabelMatchElement.SourceIndex
                } //#foreach 

                // The list ends with the single winner, or empty. The winner is also recorded as
                // claimed for later records.
                match.ElementList.Clear();
                if (closestMatchingElement != null)
                {
                    elementsToSkipIfOnAnotherPage.Add(closestMatchingElement);
                    match.ElementList.Add(closestMatchingElement);
                }
            } // #foreach match 
        }

        /// <summary>
        /// Computes two distances and returns the smaller. The first runs from the reference's
        /// top-right corner to the candidate's top-left. The second runs between points half the
        /// narrower width in from each left edge. For example, a reference at (0,0) of width 100
        /// and a candidate at (120,0) give 20 and 120, so 20 is returned. It always returns true.
        /// </summary>
        private bool GetProximityDistance(IMellaTorHTMLElement reference, IMellaTorHTMLElement htmlElement, out double elementDistance)
        {
            int referenceX, referenceY;
            GetElementClientOrigin(reference, out referenceX, out referenceY);

            int elementX, elementY;
            GetElementClientOrigin(htmlElement, out elementX, out elementY);

            // consider candidates on the right only
            // get the distance of both ends
            double SrightSide = referenceX + reference.Width;
            double Stop = referenceY;
            double Sleft = elementX;
            double Sbottom = elementY;
            double Sx = Sleft - SrightSide;
            double Sy = Sbottom - Stop;
            double SsqX = Sx * Sx;
            double SsqY = Sy * Sy;
            double AdisR = Math.Sqrt(SsqX + SsqY);

            double minWidth = Math.Min(reference.Width, htmlElement.Width) / 2;

            double xPointR = referenceX + minWidth;
            double yPointR = referenceY;
            double xPointL = elementX + minWidth;
            double yPointL = elementY;

            double x = xPointL - xPointR;
            double y = yPointL - yPointR;

            double xsq = x * x;
            double ysq = y * y;

            double distance = Math.Sqrt(xsq + ysq);

            elementDistance = Math.Min(AdisR, distance);
            return true;
        }

        /// <summary>
        /// Keeps elements whose tag equals any listed tag ignoring case. For tag "input" with a
        /// type list given, the element's type must be in that list, though an input with no type
        /// attribute passes. Tag names are not trimmed here, and an element is added once per
        /// listed tag it equals.
        /// </summary>
        private List<IMellaTorHTMLElement> FilterElementsBasedOnTagName(string commaSepTagNames, List<IMellaTorHTMLElement> originalElements, string[] optionalTargetTypes)
        {
            List<IMellaTorHTMLElement> foundElements = new List<IMellaTorHTMLElement>();

            string[] split = commaSepTagNames.Split(new char[] {','});

            foreach (IMellaTorHTMLElement element in originalElements)
            {
                foreach (string tagName in split)
                {
                    bool targetTypeAccept = false;
                    if (optionalTargetTypes != null && String.Compare(tagName, "input", true) == 0)
                    {
                        string type = element.GetAttribute("type") as string;
                        if (!String.IsNullOrEmpty(type))
                        {
                            foreach(string targetType in optionalTargetTypes)
                            {
                                if (targetType.Equals(type, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    targetTypeAccept = true;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            targetTypeAccept = true;
                        }
                    }
                    else
                    {
                        // is not an input and type elements are not processed so let it pass
                        targetTypeAccept = true;
                    }

                    if (String.Compare(element.TagName, tagName, true) == 0)
                    {
                        if (targetTypeAccept)
                        {
                            foundElements.Add(element);
                        }
                    }
                } // inner foreach
            } //#foreach

            return foundElements;
        }

        private List<IMellaTorHTMLElement> FindElementByTextContent(List<KeyValuePair<IMellaTorHTMLElement, string>> elements, string textToSearch)
        {
            ArgumentHelper.CheckNotNull("elements", elements);

            // additional text permitted beyond search string length
            int maxAdditionalTextLength = textToSearch.Length;
            // multiplier to avoid reading paragraphs
            int MAX_LENGTH_MULTIPLIER = 5;
            // Text qualifies if it starts with the search string, or contains it and is shorter
            // than five times its length. For example, the search "card number" (11 characters)
            // allows up to 54 characters for a containment hit, while longer text must start with
            // it.
            int MAX_ADDITIONAL_TEXT_LENGTH = maxAdditionalTextLength * MAX_LENGTH_MULTIPLIER;

            string searchText = textToSearch.ToLower();

            List<IMellaTorHTMLElement> foundElements = new List<IMellaTorHTMLElement>();

            foreach (KeyValuePair<IMellaTorHTMLElement, string> keyValuePair in elements)
            {
                int length = keyValuePair.Value.Length;

                // startswith or contains
                string currentText = keyValuePair.Value.ToLower(); 
                if ((currentText.Contains(searchText) && length < MAX_ADDITIONAL_TEXT_LENGTH) || (currentText.StartsWith(searchText)))
                {
                    foundElements.Add(keyValuePair.Key);
                }
            }

            return foundElements;
        }

        /// <summary>
        /// Straight-line distance between the two summed-offset origins, or double.MaxValue when
        /// the element's Left or Top is -1.
        /// </summary>
        private double GetElementDistanceFromReference(IMellaTorHTMLElement reference, IMellaTorHTMLElement element)
        {
            ArgumentHelper.CheckNotNull("reference", reference);
            ArgumentHelper.CheckNotNull("element", element);

            int referenceX, referenceY;
            GetElementClientOrigin(reference, out referenceX, out referenceY);

            int elementX, elementY;
            GetElementClientOrigin(element, out elementX, out elementY);

            double elementDistance = double.MaxValue;

            // make sure element is visible first. rapidshare had a hidden paypal input that caused issues
            // ignore invisible element
            if (element.Left != -1 && element.Top != -1)
            {
                double xx = elementX - referenceX;
                double yy = elementY - referenceY;

                double xSq = xx * xx;
                double ySq = yy * yy;

                elementDistance = Math.Sqrt(xSq + ySq);
            }

            return elementDistance;
        }

        /// <summary>
        /// Returns the visible candidate nearest the reference within PROXIMITY, where a later
        /// candidate at an equal distance replaces an earlier one. Returns null when none is in
        /// range or the list is empty.
        /// </summary>
        private IMellaTorHTMLElement FindClosestElement(List<IMellaTorHTMLElement> candidates, IMellaTorHTMLElement referenceElement)
        {
            ArgumentHelper.CheckNotNull("candidates", candidates);
            ArgumentHelper.CheckNotNull("referenceElement", referenceElement);

            IMellaTorHTMLElement closestElement = null;

            // initialize to out of range proximity
            double smallestDistance = double.Parse(PROXIMITY.ToString());

            foreach (IMellaTorHTMLElement element in candidates)
            {
                // make sure element is visible first. rapidshare had a hidden paypal input that caused issues
                // ignore invisible element
                if (element.Left != -1 && element.Top != -1)
                {
                    // Because the first limit is PROXIMITY itself, an element exactly 900 away can
                    // still be chosen.
                    double distance = GetElementDistanceFromReference(referenceElement, element);
                    if (distance <= smallestDistance)
                    {
                        closestElement = element;
                        smallestDistance = distance;
                    }
                }
            }
            return closestElement;
        }


        // input list may contain duplicates and must be reduced to a unique set
        private List<string> GetNonRepeatedSearchStrings(string labelSearchString)
        {
            // Entries are comma-separated and each must contain '|'. The text after the first '|'
            // is kept; an entry without one makes index [1] throw IndexOutOfRangeException. For
            // example, "a|Card Type,b|card type,c|Type" gives the sorted list "card type", "type".
            List<string> list = new List<string>();

            string[] inputStrings = labelSearchString.Split(new char[]{','});

            foreach (string inputString in inputStrings)
            {
                string stringValue = inputString.Split(new char[]{'|'})[1].ToLower();

                // is the string already in the new list? if so skip
                bool alreadyExists = false;
                foreach (string listString in list)
                {
                    if (StringComparer.InvariantCultureIgnoreCase.Compare(listString, stringValue) == 0)
                    {
                        alreadyExists = true;
                        break; // exit inner foreach
                    }
                }

                // add new element if it doesn't exist
                if (!alreadyExists)
                {
                    list.Add(stringValue);
                }
            }

            list.Sort();
            return list;
        }

        private List<KeyValuePair<IMellaTorHTMLElement, string>> GetInnerTextElementCollection(IMellaTorHTMLDocument theDoc)
        {
            List<KeyValuePair<IMellaTorHTMLElement, string>> pairList = new List<KeyValuePair<IMellaTorHTMLElement, string>>();

            // Snapshot of the text of every wanted element in the document, taken once, so label
            // searches do not read InnerText again. Elements with null InnerText are left out, and
            // empty text is kept.
            foreach (IMellaTorHTMLElement element in theDoc.All)
            {
                // add if element is not unwanted and is not null
                if (!IsUnWantedElement(element))
                {
                    // save inner text and HTML for all elements
                    if (element.InnerText != null)
                    {
                        KeyValuePair<IMellaTorHTMLElement, string> textElement = new KeyValuePair<IMellaTorHTMLElement, string>(element, element.InnerText);
                        pairList.Add(textElement);
                    }
                }
            }

            return pairList;
        }

        /// <summary>
        /// Defers to CreditCardPageFiller.GetCardTypeField, which supplies both the anchor element
        /// and its field kind. The tag string argument is not used.
        /// </summary>
        private IMellaTorHTMLElement GetAnchorSourceElement(IMellaTorHTMLDocument theDoc, string tagSearchString, out MatchContainerType foundElementType)
        {
            IMellaTorHTMLElement cardTypeElement = CreditCardPageFiller.GetCardTypeField(theDoc, out foundElementType);

            return cardTypeElement;
        }

        /// <summary>
        /// Returns the first record of the given kind. If no record has that kind it throws
        /// InvalidOperationException.
        /// </summary>
        private PICreditCardMatch GetMatchContainerObject(MatchContainerType matchType)
        {
            foreach (PICreditCardMatch containerObject in CardElementMatches)
            {
                if (matchType == containerObject.SearchType)
                {
                    return containerObject;
                }
            }

            throw new InvalidOperationException("GetMatchObject: a match object must exist");
        }
    }
}
