/*
 * Fills the credit-card fields of a web page from a card record read over IPC, finding the fields
 * through per-domain tables of element ids and names. Nine static FormFillMatch objects, one per
 * CCardFieldType, hold each field's target elements and fill text; the static constructor builds
 * them once and every instance shares them. RequestDataToFillForm creates a named event and passes
 * its name to ShowCreditCards, and FilloutForm reads the selected card over the same channel.
 * FilloutForm then parses the card, resets the match objects, sets each one's fill text, collects
 * matching elements by id and then by name, and hands each non-empty match to a handler chosen by
 * its field type. The handlers for select lists, radio groups and text inputs branch on the
 * browser type saved from the document.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MellaTor.IdVaultCore.DomainName;
using MellaTor.IdVaultCore.DOMHTML;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using MellaTor.CommonDotNET.CreditCard;
using MellaTor.IdVaultCore.Browser;
using MellaTor.IdVaultCore.DataStore;
using MellaTor.IdVaultCore.DOMHTML.MSIEHTML;
using MellaTor.IdVaultCore.PersonalInfoManager;
using MellaTor.IdVaultCore.Utils;
using System.Threading;
using MellaTor.IdVaultCore.IPC;

namespace MellaTor.IdVaultCore.FormFillManager
{
    /// <summary>
    /// Implements IFormFiller for credit cards. Every lookup, both per element and per document,
    /// goes through the two domain tables below, so only pages whose domain has a key there can
    /// produce matches.
    /// </summary>
    class CCardFillerByKeyword : IFormFiller
    {
        /// <summary>
        /// Each member's integer value is used in three places: as the index into _matchObjects, as
        /// the row index in every per-domain table, and as the key in _formFillerDelegateList.
        /// Reordering or inserting members shifts all three mappings, and the tables must be
        /// shifted to match.
        /// </summary>
        public enum CCardFieldType
        {
            CardType,                       //!< safely correlates to FormFillMatch MatchObjects.
            CardNumber,                     //!< safely correlates to FormFillMatch MatchObjects.
            CardHolderFullname,             //!< safely correlates to FormFillMatch MatchObjects.
            CardHolderFirstname,            //!< safely correlates to FormFillMatch MatchObjects.
            CardHolderMiddlename,           //!< safely correlates to FormFillMatch MatchObjects.
            CardHolderLastname,             //!< safely correlates to FormFillMatch MatchObjects.
            CardExpMonth,                   //!< safely correlates to FormFillMatch MatchObjects.
            CardExpYear,                    //!< safely correlates to FormFillMatch MatchObjects.
            CardSecurityCode                //!< safely correlates to FormFillMatch MatchObjects.
        }

        /// <summary>
        /// Per-instance map from a field type's integer value to the handler that writes that
        /// field. Fill looks up each match object's DataPropertyId here, so every field type needs
        /// an entry.
        /// </summary>
        private readonly Dictionary<int, FormFiller> _formFillerDelegateList = new Dictionary<int, FormFiller>();

        /// <summary>
        /// This field is static but is assigned in each constructor, so all instances share the
        /// channel passed to the most recently created one.
        /// </summary>
        private static IdVaultIPC _idvaultIpc;
        /// <summary>
        /// Holds the parsed card last read by AcquireDataToFillForm. It is replaced on each read
        /// and shared across instances.
        /// </summary>
        private static CreditCardData _ccData = new CreditCardData();
        private static FormFillMatch _cardTypeMatch;
        private static FormFillMatch _cardCodeMatch;        
        private static FormFillMatch _cardNumberMatch;           
        private static FormFillMatch _firstNameMatch;
        private static FormFillMatch _middleNameMatch;
        private static FormFillMatch _lastNameMatch;
        private static FormFillMatch _fullNameMatch;            
        private static FormFillMatch _expMonthMatch;
        private static FormFillMatch _expYearMatch;
        /// <summary>
        /// Holds the nine match objects, each at the index of its field type.
        /// InitializeMatchObjectsArray fills it and MatchObjects exposes it.
        /// </summary>
        private static FormFillMatch[] _matchObjects;
    	/// <summary>
    	/// Guards the lazy build of the excluded-sites list.
    	/// </summary>
    	private static readonly Object synchLock = new Object();
    	private static List<string> _creditcardExcludedSitesList;
        /// <summary>
        /// Rows follow CCardFieldType order, from row 0 for CardType to row 8 for CardSecurityCode,
        /// and each row lists candidate name attributes for that field. The search code indexes
        /// rows directly by field value, so a table needs one row per enum member.
        /// </summary>
        private static readonly string [][] AmazonElementNames = {
                  new []{"cardTypeElemName"}, new []{"CardNumberElemName"}, new []{"FullElemName"}, 
                        new []{"FirstElemName"}, new []{"MiddleElemName"}, new []{"LastElemName"}, 
                        new []{"ExpMonthElemName"}, new []{"ExpYearElemName"}, new []{"SecCodeElemName"}
                  };

        /// <summary>
        /// Id counterpart of the name table, with the same layout. LookForMatchById compares ids
        /// with case-sensitive string equality.
        /// </summary>
        private static readonly string [][] AmazonElementIds = {
                  new []{"cardTypeId"}, new []{"CardNumberId"}, new []{"FullId"}, 
                        new []{"FirstId"}, new []{"MiddleId"}, new []{"LastId"}, 
                        new []{"ExpMonthId"}, new []{"ExpYearId"}, new []{"SecCodeId"}
                  };

        /// <summary>
        /// Keyed by the string that DomainName.GetDomainName returns for the page URL. The
        /// dictionary holds a single domain key, so pages of any other domain find no fields by
        /// name.
        /// </summary>
        private static IDictionary<String, string[][]> _elementNamesFromDomain = new Dictionary<string, string[][]>
                              {
                                    {"amazon.com", AmazonElementNames}
                              };

        /// <summary>
        /// Same keying as the name dictionary. A domain missing here gets no id matches, and
        /// FindMatchesForDocument skips its id probe.
        /// </summary>
        private static IDictionary<String, string[][]> _elementIdsFromDomain = new Dictionary<string, string[][]>
                              {
                                    {"amazon.com", AmazonElementIds}
                              };


        public static List<string> CreditCardExcludedSitesList
        {
            get
            {
                // Built on first use. Later reads return the same list without taking the lock.
                if (_creditcardExcludedSitesList == null)
                {
                    lock (synchLock)
                    {
                    	_creditcardExcludedSitesList = new List<string>();
                        // The setting is a comma-separated list. Each entry is parsed as a Uri and
                        // stored in SiteHash string form, the same form IsCandidateForFormFill
                        // builds from the page URI, so exclusion compares those strings rather
                        // than raw URLs.
                        String[] sitelist = Properties.Settings.Default.CreditCardPromptExceptionSiteList.Split(',');
                        foreach (string s in sitelist)
                        {
                            _creditcardExcludedSitesList.Add(new SiteHash(new Uri(s)).ToString());
                        }
                    }
                }
                return _creditcardExcludedSitesList;
            }
        }

        /// <summary>
        /// Signature shared by all four fill handlers. Each handler receives the match object whose
        /// ElementList and DataForFillingForm it works from.
        /// </summary>
        public delegate void FormFiller(FormFillMatch ccMatch);

        public List<IMellaTorHTMLElement> ElementList { get; set; }

        public CCardFillerByKeyword(IdVaultIPC idVaultIpc)
        {
            _idvaultIpc = idVaultIpc;

            // Six fields, the number, the three name parts, the full name and the security code,
            // share the plain value setter. Card type, expiry month and expiry year get handlers
            // that deal with select lists and radio buttons.
            _formFillerDelegateList.Add((int)CCardFieldType.CardType, FillCardTypeMatchList);
            _formFillerDelegateList.Add((int)CCardFieldType.CardNumber, FillGenericTextInputMatch);
            _formFillerDelegateList.Add((int)CCardFieldType.CardHolderFullname, FillGenericTextInputMatch);
            _formFillerDelegateList.Add((int)CCardFieldType.CardHolderFirstname, FillGenericTextInputMatch);
            _formFillerDelegateList.Add((int)CCardFieldType.CardHolderLastname, FillGenericTextInputMatch);
            _formFillerDelegateList.Add((int)CCardFieldType.CardHolderMiddlename, FillGenericTextInputMatch);
            _formFillerDelegateList.Add((int)CCardFieldType.CardSecurityCode, FillGenericTextInputMatch);
            _formFillerDelegateList.Add((int)CCardFieldType.CardExpMonth, FillExpMonthMatchList);
            _formFillerDelegateList.Add((int)CCardFieldType.CardExpYear, FillCardExpYearMatchList);
            

        }

        static CCardFillerByKeyword()
        {
            // The order matters: the array step copies references to the match objects, so running
            // it first would leave every slot null.
            InitializeMatchObjects();
            InitializeMatchObjectsArray();
        }

        private static void InitializeMatchObjects()
        {
            _cardTypeMatch= new FormFillMatch();
            _cardCodeMatch = new FormFillMatch();
            _cardNumberMatch = new FormFillMatch();
            _firstNameMatch = new FormFillMatch();
            _middleNameMatch = new FormFillMatch();
            _lastNameMatch = new FormFillMatch();
            _fullNameMatch = new FormFillMatch();
            _expMonthMatch = new FormFillMatch();
            _expYearMatch = new FormFillMatch();

            
            _cardTypeMatch.DataPropertyId = (int)CCardFieldType.CardType;
            _cardTypeMatch.IsSignatureDataProperty = true;
            // Adding select to the TagNamesearchList based on our requirement
            _cardTypeMatch.TagNameSearchList.Insert(0, "select");
            // Assigning a new list discards whatever InputTargetElementTypes held before. The
            // security-code line below appends password to its existing list instead.
            _cardTypeMatch.InputTargetElementTypes = new List<string> {"radio"};
            _cardNumberMatch.DataPropertyId = (int)CCardFieldType.CardNumber;
            _cardNumberMatch.IsSignatureDataProperty = true;
            _cardCodeMatch.DataPropertyId = (int)CCardFieldType.CardSecurityCode;
 
            _cardCodeMatch.InputTargetElementTypes.Add("password");

            _fullNameMatch.DataPropertyId = (int)CCardFieldType.CardHolderFullname;
            _firstNameMatch.DataPropertyId = (int)CCardFieldType.CardHolderFirstname;
            _middleNameMatch.DataPropertyId = (int)CCardFieldType.CardHolderMiddlename;
            _lastNameMatch.DataPropertyId = (int)CCardFieldType.CardHolderLastname;
            _expMonthMatch.DataPropertyId = (int)CCardFieldType.CardExpMonth;
            // Adding select to the TagNamesearchList based on our requirement
            _expMonthMatch.TagNameSearchList.Insert(0, "select");
            _expYearMatch.DataPropertyId = (int)CCardFieldType.CardExpYear;
            // Adding select to the TagNamesearchList based on our requirement
            _expYearMatch.TagNameSearchList.Insert(0, "select");

        }

        private static void InitializeMatchObjectsArray()
        {
            // GetUpperBound(0) of the values array is the count minus one, so nine members give 9.
            // Adding a member grows the array but also needs an assignment below; otherwise its
            // slot stays null and Fill fails when it reads that slot's ElementList.
            int countCCardFieldType = 1 + System.Enum.GetValues(typeof(CCardFieldType)).GetUpperBound(0);

            _matchObjects = new FormFillMatch[countCCardFieldType];

            _matchObjects[(int)CCardFieldType.CardNumber] = _cardNumberMatch;
            _matchObjects[(int)CCardFieldType.CardHolderFullname] = _fullNameMatch;
            _matchObjects[(int)CCardFieldType.CardHolderFirstname] = _firstNameMatch;
            _matchObjects[(int)CCardFieldType.CardHolderMiddlename] = _middleNameMatch;
            _matchObjects[(int)CCardFieldType.CardHolderLastname] = _lastNameMatch;
            _matchObjects[(int)CCardFieldType.CardExpMonth] = _expMonthMatch;
            _matchObjects[(int)CCardFieldType.CardExpYear] = _expYearMatch;
            _matchObjects[(int)CCardFieldType.CardType] = _cardTypeMatch;
            _matchObjects[(int)CCardFieldType.CardSecurityCode] = _cardCodeMatch;

        }

        /// <summary>
        /// Clears the elements and fill text left over from the previous fill. This must run before
        /// the search methods, because they append to ElementList; without it, elements from an
        /// earlier page would be filled again.
        /// </summary>
        private static void ResetMatchObjects()
        {
            _cardTypeMatch.ElementList = new List<IMellaTorHTMLElement>();
            _cardTypeMatch.DataForFillingForm = null;
            
            _cardNumberMatch.ElementList = new List<IMellaTorHTMLElement>();
            _cardNumberMatch.DataForFillingForm = null;
            
            _cardCodeMatch.ElementList = new List<IMellaTorHTMLElement>();
            _cardCodeMatch.DataForFillingForm = null;

            _fullNameMatch.ElementList = new List<IMellaTorHTMLElement>();
            _fullNameMatch.DataForFillingForm = null;

            _firstNameMatch.ElementList = new List<IMellaTorHTMLElement>();
            _firstNameMatch.DataForFillingForm = null;

            _middleNameMatch.ElementList = new List<IMellaTorHTMLElement>();
            _middleNameMatch.DataForFillingForm = null;

            _lastNameMatch.ElementList = new List<IMellaTorHTMLElement>();
            _lastNameMatch.DataForFillingForm = null;

            _expMonthMatch.ElementList = new List<IMellaTorHTMLElement>();
            _expMonthMatch.DataForFillingForm = null;

            _expYearMatch.ElementList = new List<IMellaTorHTMLElement>();
            _expYearMatch.DataForFillingForm = null;
        }

        public Type FillDataType
        {
            get { return typeof(PICreditCard); }
        }

        /// <summary>
        /// Note that the ccName match is considered out of scope in the current version.
        /// </summary>
        /// <param name="uri"> The url to check</param>
        /// <returns>whether the host of the url is a site candidate for cc handling in the context of fill opertion</returns>
        public bool IsCandidateForFormFill(Uri uri)
        {
            // Only https pages qualify. Comparing with Uri.UriSchemeHttps works because Uri.Scheme
            // is returned in lower case.
            if (!uri.Scheme.Equals(Uri.UriSchemeHttps))
            {
                return false;
            }
            // The page URI is reduced to the same SiteHash string form used when the excluded list
            // was built.
            if (CreditCardExcludedSitesList.Contains(new SiteHash(uri).ToString()))
            {
                return false; 
            }
            return true;
        }

        /// <summary>
        /// Note that the ccName FillMatch is considered out of scope in the current version.
        /// </summary>
        /// 
        /// <param name="htmlElement"> The element to be checked against credit card input fields</param>
        /// 
        /// <returns>whether the id or name attribute of the input element is 
        /// matching with id or name attributes ofcredit card input fields</returns>
        /// 
        public FormFillMatch FindMatchForElement(IMellaTorHTMLElement htmlElement)
        {
            // The id lookup takes priority over the name lookup, and both key on the domain of the
            // element's own document. The returned object is one of the shared static match
            // objects, not a copy.
            String elemId = htmlElement.Id;
            String elemName = htmlElement.GetAttribute("name", 0) as string;

            IMellaTorHTMLDocument htmlDoc = htmlElement.Document as IMellaTorHTMLDocument;

            // An element whose Document is not an IMellaTorHTMLDocument cannot be tied to a
            // domain, so it gets no match.
            if (htmlDoc == null)
            {
                return null;
            }

            string docUrl = htmlDoc.Url.ToString();
            string docDomain = DomainName.DomainName.GetDomainName(docUrl);

            FormFillMatch matchObjById = LookForMatchById(elemId, docDomain);

            if (matchObjById != null)
            {
                return matchObjById;
            }
            else
            {
                FormFillMatch matchObjByName = LookForMatchByName(docDomain, elemName);
                if (matchObjByName != null)
                {
                    return matchObjByName;
                }
            }

            return null;
        }

        public bool FindMatchesForDocument(IMellaTorHTMLDocument htmlDocument)
        {
            // Only MSIE documents are checked here, because the check uses native mshtml
            // getElementById and getElementsByName. Every other document reports false.
            MSIEHTMLDocument htmlDoc = htmlDocument as MSIEHTMLDocument;
            if (htmlDoc == null)
            {
                return false;
            }

            string docUrl = htmlDoc.Url.ToString();
            string strDomain = DomainName.DomainName.GetDomainName(docUrl);

            mshtml.IHTMLDocument3 nativeDoc = htmlDoc.HTMLNativeObject2 as mshtml.IHTMLDocument3;
            if (nativeDoc != null)
            {
                // Search for card input element by element ids
                string[][] elementIdsFromDomain;
                _elementIdsFromDomain.TryGetValue(strDomain, out elementIdsFromDomain);
                if (elementIdsFromDomain != null)
                {
                    // Only rows 0 and 1 of each domain table, the CardType and CardNumber rows,
                    // are probed. One hit in either row is enough to report the page as holding
                    // card fields.
                    string[] cardElementIds = elementIdsFromDomain[0];

                    // for some domains we dont have element id
                    foreach (string element in cardElementIds)
                    {
                        mshtml.IHTMLElement nativeCurrElem = nativeDoc.getElementById(element);
                        if (nativeCurrElem != null)
                        {
                            return true;                                
                        }
                    }

                    string[] cardExtElementIds = elementIdsFromDomain[1];

                    // for some domains we dont have element id
                    foreach (string element in cardExtElementIds)
                    {
                        mshtml.IHTMLElement nativeCurrElem = nativeDoc.getElementById(element);
                        if (nativeCurrElem != null)
                        {
                            return true;
                        }
                    }                    
                }

                // Search for card input element by element names
                string[][] elementNamesFromDomain;
                _elementNamesFromDomain.TryGetValue(strDomain, out elementNamesFromDomain);
                if (elementNamesFromDomain != null)
                {
                    string[] cardElementNames = elementNamesFromDomain[0];

                    foreach (string element in cardElementNames)
                    {
                        mshtml.IHTMLElementCollection nativeElem = nativeDoc.getElementsByName(element);
                        // getElementsByName returns a collection, so a field is present only when
                        // the collection is non-null and has a non-zero length.
                        if (nativeElem != null && nativeElem.length > 0)
                        {
                            return true;                                
                        }
                    }

                    string[] cardExtElementNames = elementNamesFromDomain[1];

                    foreach (string element in cardExtElementNames)
                    {
                        mshtml.IHTMLElementCollection nativeElem = nativeDoc.getElementsByName(element);
                        if (nativeElem != null && nativeElem.length > 0)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Creates or opens a named manual-reset event, initially unsignalled, and passes the same
        /// name to ShowCreditCards, whose return is the wait limit in seconds. A result of 0
        /// becomes -1 and returns false while still handing back the event. Any exception yields a
        /// null handle, -1 and false.
        /// </summary>
        public bool RequestDataToFillForm(string systemEventName, out EventWaitHandle ewhDataReady, out int nMaxSecondsToWait)
        {
            try
            {
                ewhDataReady = new EventWaitHandle(false, EventResetMode.ManualReset, systemEventName);
                nMaxSecondsToWait = _idvaultIpc.ShowCreditCards(systemEventName);
                if (nMaxSecondsToWait == 0)
                {
                    nMaxSecondsToWait = -1;
                    return false;
                }
                return true;
            }
            catch
            {
                ewhDataReady = null;
                nMaxSecondsToWait = -1;
                return false;
            }
        }

        private static bool AcquireDataToFillForm()
        {
            try
            {
                String creditcardInfo = _idvaultIpc.GetSelectedCreditCard();
                if (String.IsNullOrEmpty(creditcardInfo))
                    return (false);
                //The credit card fields are labelled on separate lines as name:value.
                //To extract the actual data we
                //1. Break the info into n different lines
                //2. Break a line into its fields: Name:Value
                //3. Pick up the value from index 1
                String[] ccInfoArray = creditcardInfo.Split("\n".ToCharArray());
                _ccData = new CreditCardData
                             {
                                 CardNumber = ccInfoArray[1].Split(":".ToCharArray())[1],
                                 TypeOfCard = (CardType)Enum.Parse(typeof(CardType), ccInfoArray[2].Split(":".ToCharArray())[1]),
                             };
                // For example, an expiry line of Expiry: 7 2025 splits on the colon to " 7 2025",
                // trims to "7 2025", then splits on the space into month 7 and year 2025. A line
                // with no space leaves one part, and indexing [1] throws into the catch.
                String[] arrExpData = ccInfoArray[3].Split(":".ToCharArray())[1].Trim().Split(" ".ToCharArray());
                _ccData.ExpiryMonth = arrExpData[0];
                _ccData.ExpiryYear = arrExpData[1];

                _ccData.SecurityCode = ccInfoArray[4].Split(":".ToCharArray())[1];
                _ccData.FirstName = ccInfoArray[5].Split(":".ToCharArray())[1];
                _ccData.MiddleName = ccInfoArray[6].Split(":".ToCharArray())[1];
                _ccData.LastName = ccInfoArray[7].Split(":".ToCharArray())[1];
                return (true);
            }
            catch (Exception ex)
            {
                // Any parse failure is logged with the exception message and reported as false, so
                // FilloutForm returns without touching the page.
                Trace.TraceError("AcquireDataToFillForm failed with exception: " + ex.Message);
                return (false);
            }
        }

        /// <summary>
        /// The steps must run in this order. The match objects are reset before new fill text is
        /// set and before elements are collected, because collection appends to ElementList.
        /// CurrentBrowserType is set before Fill because every handler branches on it.
        /// </summary>
        public void FilloutForm(IMellaTorHTMLDocument htmlDocument, ref FormFillMatch[] matchesFilledSoFar)
        {
            if (!AcquireDataToFillForm())
            {
                return;
            }

            ResetMatchObjects();

            // The card-type enum name is lowercased and expanded into a comma-separated synonym
            // list for FillCardTypeMatchList.
            _cardTypeMatch.DataForFillingForm = GetCardTypeOptions(_ccData.TypeOfCard.ToString().ToLower());
            _cardCodeMatch.DataForFillingForm = _ccData.SecurityCode.Trim();
            _cardNumberMatch.DataForFillingForm = _ccData.CardNumber.Trim();
            _fullNameMatch.DataForFillingForm = Misc.GetFullName(_ccData.FirstName, _ccData.MiddleName, _ccData.LastName);
            _firstNameMatch.DataForFillingForm = _ccData.FirstName.Trim();
            _middleNameMatch.DataForFillingForm = _ccData.MiddleName.Trim();
            _lastNameMatch.DataForFillingForm = _ccData.LastName.Trim();
            
            string expmonth = _ccData.ExpiryMonth;
            // A one-digit month is zero-padded, so 7 becomes 07. Both the month handler and the
            // year candidate list below then use the two-digit form.
            if (expmonth.Length==1)
            {
                expmonth="0" + expmonth;
            }
            _expMonthMatch.DataForFillingForm = expmonth;
            // This call sits outside the try in AcquireDataToFillForm, so a year that is not a
            // valid unsigned 16-bit number throws out of FilloutForm.
            _expYearMatch.DataForFillingForm = GetExpiryYearOptions(_ccData.ExpiryYear, expmonth);
            
            //Save away browser type for browser-specific filling
            CurrentBrowserType= htmlDocument.BrowserType;
            
            FindMatchingHtmlElements(htmlDocument);
            Fill();
        }

        public void LearnDataElement(IMellaTorHTMLElement htmlElement, string propertyName)
        {
            throw new NotImplementedException();
        }

        protected MellaTorBrowserType CurrentBrowserType
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the shared static array itself, so callers see the same objects that FilloutForm
        /// resets and refills.
        /// </summary>
        public FormFillMatch[] MatchObjects
        {
            get
            {
                return _matchObjects;
            }
        }

        /// <summary>
        /// Walks field types in enum order. For each row within the table's bounds, it compares the
        /// element id for exact, case-sensitive equality with every candidate, and the first field
        /// whose row holds the id wins. An empty id, a null id or an unknown domain yields null.
        /// </summary>
        private FormFillMatch LookForMatchById(String strElementIdIn, String strDomain)
        {
            if (!String.IsNullOrEmpty(strElementIdIn))
            {
                string[][] elementIdsFromDomain;
                _elementIdsFromDomain.TryGetValue(strDomain, out elementIdsFromDomain);
                if (elementIdsFromDomain != null)
                {
                    foreach (int iCardElementType in Enum.GetValues(typeof(CCardFieldType)))
                    {                    
                        if (iCardElementType <= elementIdsFromDomain.GetUpperBound(0))
                        {
                            string[] cardElementIds = elementIdsFromDomain[iCardElementType];

                            for (int index = 0; index <= cardElementIds.GetUpperBound(0); index++)
                            {
                                string currElementId = cardElementIds[index];
                                if (strElementIdIn.Equals(currElementId))
                                {
                                    return MatchObjects[iCardElementType];
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same scan as LookForMatchById, but over the name table. The parameters come in
        /// domain-then-name order, which is the reverse of the id variant.
        /// </summary>
        private FormFillMatch LookForMatchByName(String strDomain, String strElementName)
        {
            if (!String.IsNullOrEmpty(strElementName))
            {
                string[][] elementNamesFromDomain;
                _elementNamesFromDomain.TryGetValue(strDomain, out elementNamesFromDomain);
                if (elementNamesFromDomain != null)
                {
                    foreach (int iCardElementType in Enum.GetValues(typeof(CCardFieldType)))
                    {                    
                        if (iCardElementType <= elementNamesFromDomain.GetUpperBound(0))
                        {
                            string[] cardElementNames = elementNamesFromDomain[iCardElementType];

                            for (int index = 0; index <= cardElementNames.GetUpperBound(0); index++)
                            {
                                string currElementName = cardElementNames[index];
                                if (currElementName.Equals(strElementName))
                                {
                                    return MatchObjects[iCardElementType];
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Ids are searched before names. Both passes append to the shared ElementList of each
        /// match object without checking for elements already added.
        /// </summary>
        private static void FindMatchingHtmlElements(IMellaTorHTMLDocument htmlDoc)
        {
            string currUrl = htmlDoc.Url.ToString();
            string strDomain = DomainName.DomainName.GetDomainName(currUrl);
            
            // First lets cycle thru ids to find matching html elements
            FindMatchingHtmlElementsById(htmlDoc, strDomain);
            
            // Next lets cycle thru names to find matching html elements
            FindMatchingHtmlElementsByName(htmlDoc, strDomain);
        }

        /// <summary>
        /// Only MSIE documents are searched by id, through native getElementById. For each field
        /// type, only the first id found in the page is mapped to a wrapper element and added, so
        /// this pass adds at most one element per field.
        /// </summary>
        private static void FindMatchingHtmlElementsById(IMellaTorHTMLDocument htmlDoc, String strDomain)
        {
            MSIEHTMLDocument document = htmlDoc as MSIEHTMLDocument;
            if (document != null)
            {
                mshtml.IHTMLDocument3 nativeDoc = document.HTMLNativeObject2 as mshtml.IHTMLDocument3;
                
                if (nativeDoc != null)
                {
                    string[][] elementIdsFromDomain;
                    _elementIdsFromDomain.TryGetValue(strDomain, out elementIdsFromDomain);

                    if (elementIdsFromDomain != null)
                    {
                        foreach (int iCardElementType in Enum.GetValues(typeof(CCardFieldType)))
                        {
                            // Rows are indexed without a bounds check, so each domain table needs
                            // a row for every enum member. A null or empty row stops the whole
                            // loop, so all later field types are skipped in this pass.
                            string[] cardElementIds = elementIdsFromDomain[iCardElementType];
                            if (cardElementIds == null || cardElementIds.GetLength(0) == 0)
                            {
                                break;
                            }

                            foreach (string currElementId in cardElementIds)
                            {
                                mshtml.IHTMLElement nativeCurrElem = nativeDoc.getElementById(currElementId);

                                if (nativeCurrElem != null)
                                {
                                    IMellaTorHTMLElement candidateElement =
                                        MSIEHTMLElement.GetMappedHTMLElement(nativeCurrElem);

                                    _matchObjects[iCardElementType].ElementList.Add(candidateElement);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Uses the wrapper's GetElementsByName, so unlike the id pass it runs for any document
        /// type. It adds every element returned for every candidate name rather than stopping at
        /// the first.
        /// </summary>
        private static void FindMatchingHtmlElementsByName(IMellaTorHTMLDocument htmlDoc, String strDomain)
        {
            string[][] elementNamesFromDomain;
            _elementNamesFromDomain.TryGetValue(strDomain, out elementNamesFromDomain);

            if (elementNamesFromDomain != null)
            {
                foreach (int iCardElementType in Enum.GetValues(typeof(CCardFieldType)))
                {                    
                    string[] cardElementNames = elementNamesFromDomain[iCardElementType];
                    // As in the id pass, a null or empty row ends the scan for all later field
                    // types, not just this one.
                    if (cardElementNames == null || cardElementNames.GetLength(0) == 0)
                    {
                        break;
                    }

                    foreach (string currElementName in cardElementNames)
                    {   
                        IMellaTorHTMLElementCollection elements = htmlDoc.GetElementsByName(currElementName);

                        if (elements != null)
                        {
                            foreach (IMellaTorHTMLElement candidateElement in elements)
                            {   
                                _matchObjects[iCardElementType].ElementList.Add(candidateElement);                                    
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expands a card-type name into comma-separated synonyms, in the order
        /// FillCardTypeMatchList tries them; for example, visa gives visa,v. A type not listed
        /// comes back lowercased as a single entry.
        /// </summary>
        internal static string GetCardTypeOptions(string cardtype)
        {
            cardtype = cardtype.ToLower();
            string ret = cardtype;
            switch (cardtype)
            {
                case "visa":
                    ret = "visa,v";
                    break;
                case "mastercard":
                    ret = "mastercard,master card,mc,master,m";
                    break;
                case "americanexpress":
                    ret = "amex,americanexpress,american express, american exp,ax,a";
                    break;
                case "discover":
                    ret = "discover,discover network,ds,d";
                    break;
                case "dinersclub":
                    ret = "dinersclub,diners club,dc";
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Builds the year candidates: the year, then month/year, then the last two digits for
        /// years above 2000. For example, 2025 with month 07 gives 2025,07/2025,25. A year of 2000
        /// or less, such as 25, gives 25,07/25, whose trailing comma produces an empty entry when
        /// split.
        /// </summary>
        internal static string GetExpiryYearOptions(string expiryYear, string expmonth)
        {
            String expdataExtended = expiryYear + "," + expmonth + "/" + expiryYear + ",";
            if (UInt16.Parse(expiryYear) > 2000)
            {
                expdataExtended += expiryYear.Substring(2);
            }
            return expdataExtended;
        }

        /// <summary>
        /// Visits match objects in array order, from CardType to CardSecurityCode. It calls the
        /// handler registered for each object's DataPropertyId only when the search found at least
        /// one element.
        /// </summary>
        private void Fill()
        {
            foreach (var ccMatch in MatchObjects)
            {
                if (ccMatch.ElementList.Count > 0)
                {
                    FormFiller formFillHandler = null;
                    _formFillerDelegateList.TryGetValue(ccMatch.DataPropertyId, out formFillHandler);
                    formFillHandler(ccMatch);
                }
            }            
        }
        
        /// <summary>
        /// Writes the fill text into the value attribute of every matched element, except one whose
        /// current value already starts with that text. For example, with fill text Sam, an empty
        /// field or one holding Tom is overwritten, while one holding Samuel is left as it is.
        /// </summary>
        private static void FillGenericTextInputMatch(FormFillMatch ccMatch)
        {
            foreach (var element in ccMatch.ElementList)
            {
                var htmlAttValue = element.GetAttribute("value", 0) as string;
                if (String.IsNullOrEmpty(htmlAttValue) || !htmlAttValue.StartsWith(ccMatch.DataForFillingForm))
                {
                    element.SetAttribute("value", ccMatch.DataForFillingForm, 0);
                }
            }
        }

        /// <summary>
        /// Predicate that tests one option element against one synonym from the card-type list.
        /// </summary>
        private delegate bool CardtypeOptionMatchDelegate(IMellaTorHTMLElement element, string value);

        /// <summary>
        /// Works only from the first matched element. If it is a select, one of its child options
        /// is chosen; otherwise the radio group around it is located and one radio is checked. Each
        /// path stops at its first hit.
        /// </summary>
        private void FillCardTypeMatchList(FormFillMatch ccMatch)
        {            
            IMellaTorHTMLElement firstMatchedElement = ccMatch.ElementList[0];
            
            if (firstMatchedElement.TagName.ToLower() == "select")
            {
                IMellaTorHTMLElementCollection options = (IMellaTorHTMLElementCollection)firstMatchedElement.Children;

                // Find all the select options and see if the value of the select drop-down is close to the ccdata
                // First look for options that start exactly with the ccdata e.g Visa
                CardtypeOptionMatchDelegate startsWithCardType = (element, value) =>
                {
                    string elemvalue = element.InnerText.Trim();
                    return elemvalue.StartsWith(value, StringComparison.InvariantCultureIgnoreCase);
                };

                // Then look for options that start approximately with the ccdata e.g American Express
                CardtypeOptionMatchDelegate containsCardType = (element, value) =>
                {
                    string elemvalue = element.InnerText.Trim();
                    // Equality ignores case for a synonym of any length, but substring search is
                    // limited to synonyms longer than two characters. So short codes such as v or
                    // mc match only a whole option text in this pass.
                    return elemvalue.Equals(value, StringComparison.InvariantCultureIgnoreCase) || ((value.Length>2) && (elemvalue.ToLower().Contains(value)));
                };

                // Then we look for our value in a specific order of match type
                CardtypeOptionMatchDelegate[] CardTypeMatchers = { startsWithCardType, containsCardType };

                // The loops nest as pass, then option, then synonym, so the starts-with pass
                // covers every option before any contains test runs. Within a pass, the first
                // option in document order that fits any synonym wins; for example, with visa,v an
                // option Visa Card is taken in the first pass.
                foreach (var matchCand in CardTypeMatchers)
                {
                    foreach (IMellaTorHTMLElement domElement in options)
                    {
                        if (String.IsNullOrEmpty(domElement.InnerText))
                        {
                            continue;
                        }
                        foreach (var value in ccMatch.DataForFillingForm.Trim().ToLower().Split(','))
                        {
                            if (matchCand.Invoke(domElement, value))
                            {
                                SelectAComboBoxItem(firstMatchedElement, domElement, value);
                                return;
                            }
                        }
                    }
                }
            }
            else
            {
                var firstMatchedElementRef = firstMatchedElement;
                List<IMellaTorHTMLElement> otherCardTypeMatches = null;
                // Climbs from the first match to the nearest element that holds more than one
                // descendant with the same tag name, which is taken as the element enclosing the
                // group.
                while (firstMatchedElementRef != null)
                {
                    if (firstMatchedElementRef.GetElementsByTagName(firstMatchedElement.TagName).length > 1)
                        break;
                    firstMatchedElementRef = firstMatchedElementRef.ParentElement;
                }

                // Radios are gathered from that ancestor's parent, keeping only elements whose
                // type attribute is radio in any case. If the ancestor has no parent, the list
                // stays null and the matched elements themselves are tested instead.
                if (firstMatchedElementRef.ParentElement != null)
                {
                    otherCardTypeMatches = new List<IMellaTorHTMLElement>();

                    foreach (IMellaTorHTMLElement x in firstMatchedElementRef.ParentElement.GetElementsByTagName(firstMatchedElement.TagName))
                    {
                        string cardType = x.GetAttribute("type", 0) as string;
                        if (!String.IsNullOrEmpty(cardType))
                        {
                            if (cardType.Equals("radio", StringComparison.InvariantCultureIgnoreCase))
                            {
                                otherCardTypeMatches.Add(x);    
                            }
                        }                        
                    }                        
                }

                // Find all other card input and see if the value attribute is close to the ccdata
                foreach (IMellaTorHTMLElement element in otherCardTypeMatches ?? ccMatch.ElementList)
                {
                    // Each candidate radio is tested against every synonym, in list order.
                    var htmlAttValue = element.GetAttribute("value", 0) as string;
                    var htmlAttAlt = element.GetAttribute("alt", 0) as string;
                    var htmlElemId = element.Id;
                    foreach (var value in ccMatch.DataForFillingForm.Trim().ToLower().Split(','))
                    {
                        // Because && binds tighter than ||, a radio qualifies when its value
                        // equals the synonym, when its alt equals it, or when its id contains a
                        // synonym longer than two characters, all ignoring case. IE gets the
                        // checked attribute, Firefox and Chrome get the Selected property, and
                        // other browser types fall through without a selection.
                        if (!String.IsNullOrEmpty(htmlAttValue) &&
                            htmlAttValue.Equals(value, StringComparison.InvariantCultureIgnoreCase)
                            || (!String.IsNullOrEmpty(htmlAttAlt) && htmlAttAlt.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                            || (!String.IsNullOrEmpty(htmlElemId)
                            && value.Length > 2 && htmlElemId.ToLower().Contains(value.ToLower())))                            
                        {
                            if (CurrentBrowserType == MellaTorBrowserType.IE)
                            {
                                element.SetAttribute("checked", "true", 0);
                                return;
                            }
                            else if (CurrentBrowserType == MellaTorBrowserType.FIREFOX || CurrentBrowserType == MellaTorBrowserType.CHROME)
                            {
                                var inputRadio = element as IMellaTorHTMLInputElement;
                                if (inputRadio != null)
                                {
                                    inputRadio.Selected = true;
                                    return;
                                }
                            }
                        }
                        else if (String.IsNullOrEmpty(htmlAttValue) &&
                              element.OuterHTML.ToLower().IndexOf(value.Trim()) != -1)
                        {
                            // Fallback for radios with no value attribute: the synonym is searched
                            // for in the lowercased outer HTML, so any attribute text that holds
                            // it can select that radio.
                            if (CurrentBrowserType == MellaTorBrowserType.IE)
                            {
                                element.SetAttribute("checked", "true", 0);
                                return;
                            }
                            else if (CurrentBrowserType == MellaTorBrowserType.FIREFOX || CurrentBrowserType == MellaTorBrowserType.CHROME)
                            {
                                var inputRadio = element as IMellaTorHTMLInputElement;
                                if (inputRadio != null)
                                {
                                    inputRadio.Selected = true;
                                    return;
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// On IE the matched option's Selected attribute is set. Other browsers set the select's
        /// Value to the matched synonym string, not to the option text that matched.
        /// </summary>
        private void SelectAComboBoxItem(IMellaTorHTMLElement comboBoxElement,
            IMellaTorHTMLElement optionElementMatch, string optionSelected)
        {
            if (optionElementMatch != null)
            {
                if (CurrentBrowserType == MellaTorBrowserType.IE)
                {
                    optionElementMatch.SetAttribute("Selected", "true", 0);
                }
                else
                {
                    var htmlSelectElement = comboBoxElement as IMellaTorHTMLSelectElement;
                    if (htmlSelectElement != null)
                    {
                        htmlSelectElement.Value = optionSelected;
                    }
                }
            }
        }

        /// <summary>
        /// The fill text here is a single two-digit month such as 07, so the comma split yields one
        /// value. Month names are looked up at the month number minus one, so the month must be 1
        /// to 12 or the array lookup throws.
        /// </summary>
        private void FillExpMonthMatchList(FormFillMatch ccMatch) 
        {
            var months = new[]{"january", "february", "march", "april", "may", "june", "july",
                 "august", "september", "october", "november", "december"};
            var monthsabbrev = new[]{"jan", "feb", "mar", "apr", "may", "jun", "jul",
                 "aug", "sep", "oct", "nov", "dec"};

            foreach (var element in ccMatch.ElementList)
            {
                // Reads the text attribute, not value, and skips elements whose text already
                // starts with the month.
                var htmlAttValue = element.GetAttribute("text", 0) as string;
                if (String.IsNullOrEmpty(htmlAttValue) || !htmlAttValue.StartsWith(ccMatch.DataForFillingForm))
                {
                    if (element.TagName.ToLower()=="select")
                    {
                        // non standard xml-dom , firefox and chrome use Value as a string instead of a 
                        // collection of options.
                        if (CurrentBrowserType == MellaTorBrowserType.IE)
                        {
                            var options = (element.Children as IMellaTorHTMLElementCollection);
                            if (options != null)
                            {
                                foreach (IMellaTorHTMLElement domElement in options)
                                {
                                    if (!String.IsNullOrEmpty(domElement.InnerText))
                                    {
                                        var optionValue = domElement.InnerText.Trim().ToLower();
                                        foreach (var value in ccMatch.DataForFillingForm.Trim().ToLower().Split(','))
                                        {
                                            //0 prefix has been stripped off, so look for a month match...
                                            var valueLessPrefix = value.StartsWith("0") ? value.Substring(1) : value;
                                            int digit;
                                            if (int.TryParse(value, out digit))
                                            {
                                                // An option matches on 07, on 7, or by containing
                                                // the month name or abbreviation; for example, 07
                                                // maps to index 6, july and jul. There is no break,
                                                // so every matching option gets the Selected
                                                // attribute.
                                                if ((optionValue == value )|| (optionValue == valueLessPrefix) || optionValue.IndexOf(months[digit - 1]) != -1 || optionValue.IndexOf(monthsabbrev[digit-1]) != -1)
                                                {
                                                    domElement.SetAttribute("Selected", "true", 0);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (CurrentBrowserType == MellaTorBrowserType.FIREFOX || CurrentBrowserType == MellaTorBrowserType.CHROME)
                        {
                            var htmlSelectElement = element as IMellaTorHTMLSelectElement;
                            if (htmlSelectElement != null)
                            {
                                var optionValue = htmlSelectElement.InnerText.Trim().ToLower();
                                var options = htmlSelectElement.Options;                               
                                foreach (var value in ccMatch.DataForFillingForm.Trim().ToLower().Split(','))
                                {
                                    int digit;
                                    if (int.TryParse(value, out digit))
                                    {
                                        // Firefox and Chrome expose the option texts as strings.
                                        // The first text containing the month name or abbreviation
                                        // becomes the Value; if none does, the numeric month
                                        // itself is assigned.
                                        var optionsMatch = Array.Find<string>(options, (x) =>
                                         {
                                             var xx = x.ToLower();
                                             return xx.Contains(months[digit - 1]) || xx.Contains(monthsabbrev[digit - 1]);
                                         });
                                        
                                        if (!String.IsNullOrEmpty(optionsMatch))
                                        {   
                                            htmlSelectElement.Value = optionsMatch;
                                        }
                                        else
                                        {
                                            htmlSelectElement.Value = value;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Non-select elements simply receive the two-digit month as their value.
                        element.SetAttribute("value", ccMatch.DataForFillingForm, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Candidates come from GetExpiryYearOptions, for example 2025, 07/2025 and 25. On IE,
        /// every option whose trimmed lowercase text equals any candidate is marked selected, and
        /// non-select elements get the first candidate, the full year.
        /// </summary>
        private void FillCardExpYearMatchList(FormFillMatch ccMatch)
        {
            var yearExtended = ccMatch.DataForFillingForm.Trim().ToLower().Split(',');   
            foreach (var element in ccMatch.ElementList)
            {
                var htmlAttValue = element.GetAttribute("text", 0) as string;
                // The skip test compares against the whole comma-joined candidate string, not a
                // single year.
                if (String.IsNullOrEmpty(htmlAttValue) || !htmlAttValue.StartsWith(ccMatch.DataForFillingForm))
                {
                    if (element.TagName.ToLower() == "select")
                    {
                        // non standard xml-dom , firefox and chrome use Value as a string instead of a 
                        // collection of options.
                        if (CurrentBrowserType == MellaTorBrowserType.IE)
                        {
                            var options = (element.Children as IMellaTorHTMLElementCollection);
                            if (options != null)
                            {
                                foreach (IMellaTorHTMLElement domElement in options)
                                {
                                    if (!String.IsNullOrEmpty(domElement.InnerText))
                                    {
                                        var optionValue = domElement.InnerText.Trim().ToLower();
                                        foreach (var value in yearExtended)
                                        {
                                            if (optionValue == value)
                                            {
                                                domElement.SetAttribute("Selected", "true", 0);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (CurrentBrowserType == MellaTorBrowserType.FIREFOX || CurrentBrowserType == MellaTorBrowserType.CHROME)
                        {
                            var htmlSelectElement = element as IMellaTorHTMLSelectElement;
                            if (htmlSelectElement != null)
                            {
                                // Each candidate is assigned in turn until the select keeps one,
                                // e.g. "2025" before "25"; a value no option has is not kept.
                                foreach (var value in yearExtended)
                                {
                                    htmlSelectElement.Value = value;                                                                  
                                    if (htmlSelectElement.Value == value)
                                        break;
                                }
                            }
                        }
                    }
                    else
                    {
                        element.SetAttribute("value", yearExtended[0], 0);
                    }
                }
                // If element already props with value try prop2 if the element is a textbox
                else if (!String.IsNullOrEmpty(htmlAttValue))
                {
                    // When the text attribute already starts with the candidate string, an input
                    // element instead has the first candidate appended to its current value. For
                    // example, a value of 07/ becomes 07/2025.
                    if (element.TagName.Equals("input",StringComparison.InvariantCultureIgnoreCase))
                    {                                         
                        htmlAttValue = element.GetAttribute("value", 0) as string;
                        var prop = htmlAttValue + Convert.ToString(yearExtended[0]);
                        element.SetAttribute("value", prop, 0);
                    }
                }
            }
            
        }
            
    }        
}
