/*
 * Fills a credit card into a checkout page. FilloutPage builds one PICreditCardMatch rule for each
 * card field, holding its tag names, input types, keyword test and fill value, and adds them all
 * to a PICreditCardMatchContainer bound to the document. It then has the container gather
 * candidates, choose final matches and fill, in that order. PageHasMyFields and GetCardTypeField
 * do a cheaper scan of their own: they look for a card-type field and fall back to a card-number
 * field.
 */
using MellaTor.CommonDotNET.CreditCard;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using MellaTor.IdVaultCore.FormFillManager;
using MellaTor.IdVaultCore.Utils;

namespace MellaTor.IdVaultCore.PersonalInfoManager
{
    public delegate void FormFiller(PICreditCardMatch ccMatch);

    /// <summary>
    /// Fills a card into a checkout page: a PICreditCardMatch rule for each card field is run
    /// through PICreditCardMatchContainer, which finds each field by its name, id and labels.
    /// </summary>
    public class CreditCardPageFiller : IPageFiller<CreditCardData>
    {
        /// <summary>
        /// A page has card fields when it has the field a card form is found by.
        /// </summary>
        public bool PageHasMyFields(IMellaTorHTMLDocument htmlDoc)
        {
            // The out value is required by GetCardTypeField but ignored here; only whether any
            // field was found matters.
            PICreditCardMatchContainer.MatchContainerType foundElementType;
            return GetCardTypeField(htmlDoc, out foundElementType) != null;
        }

        public void FilloutPage(IMellaTorHTMLDocument htmlDoc, CreditCardData data)
        {
            // The month is padded to two digits, so " 3 " becomes "03" and "12" stays "12"; the
            // padded value also feeds the expiry-year options. Every string field of data is
            // trimmed, so none of them may be null.
            string month = data.ExpiryMonth.Trim().PadLeft(2, '0');

            PICreditCardMatchContainer container = new PICreditCardMatchContainer();
            container.CurrentDocument = htmlDoc;
            // Card number: only text inputs are considered.
            AddMatch(container, PICreditCardMatchContainer.MatchContainerType.CARD_NUMBER_MATCH_LIST, "input", new[] { "text" },
                PICreditCardMatchContainer.CardNumberElementKeywordMatch, data.CardNumber.Trim());
            AddMatch(container, PICreditCardMatchContainer.MatchContainerType.CARD_MEMBER_FULLNAME_MATCH_LIST, "input", new[] { "text" },
                PICreditCardMatchContainer.FullNameElementKeywordMatch, Misc.GetFullName(data.FirstName, data.MiddleName, data.LastName));
            AddMatch(container, PICreditCardMatchContainer.MatchContainerType.CARD_MEMBER_FIRSTNAME_MATCH_LIST, "input", new[] { "text" },
                PICreditCardMatchContainer.FirstNameElementKeywordMatch, data.FirstName.Trim());
            AddMatch(container, PICreditCardMatchContainer.MatchContainerType.CARD_MEMBER_MIDDLENAME_MATCH_LIST, "input", new[] { "text" },
                null, data.MiddleName.Trim());
            AddMatch(container, PICreditCardMatchContainer.MatchContainerType.CARD_MEMBER_LASTNAME_MATCH_LIST, "input", new[] { "text" },
                PICreditCardMatchContainer.LastNameElementKeywordMatch, data.LastName.Trim());
            // Tag names are a comma-separated list in the same form FindField splits, so the
            // expiry month may be a select or a text input.
            AddMatch(container, PICreditCardMatchContainer.MatchContainerType.CARD_EXP_MONTH_MATCH_LIST, "select,input", new[] { "text" },
                PICreditCardMatchContainer.ExpirationMonthElementKeywordMatch, month);
            // The year's fill value is built from both the trimmed year and the padded month.
            AddMatch(container, PICreditCardMatchContainer.MatchContainerType.CARD_EXP_YEAR_MATCH_LIST, "select,input", new[] { "text" },
                PICreditCardMatchContainer.ExpirationYearElementKeywordMatch, CCardFillerByKeyword.GetExpiryYearOptions(data.ExpiryYear.Trim(), month));
            // The card type may be a select or a group of radio inputs.
            AddMatch(container, PICreditCardMatchContainer.MatchContainerType.CARD_TYPE_MATCH_LIST, "select,input", new[] { "radio" },
                PICreditCardMatchContainer.CardTypeElementKeywordMatch, CCardFillerByKeyword.GetCardTypeOptions(data.TypeOfCard.ToString()));
            // The security code is also accepted in password-type inputs.
            AddMatch(container, PICreditCardMatchContainer.MatchContainerType.CARD_CODE_MATCH_LIST, "input", new[] { "text", "password" },
                PICreditCardMatchContainer.SecurityCodeElementKeywordMatch, data.SecurityCode.Trim());

            // All rules are added before the container runs; the three calls go in this order:
            // gather candidates, choose final matches, fill.
            container.GetInputElementCandidates();
            container.SelectFinalMatches();
            container.Fill();
        }

        /// <summary>
        /// The field a card form is found by: its card-type field, or else its card-number field.
        /// Null when the page has neither.
        /// </summary>
        public static IMellaTorHTMLElement GetCardTypeField(IMellaTorHTMLDocument htmlDoc, out PICreditCardMatchContainer.MatchContainerType foundElementType)
        {
            // Card type is tried first; only when no such field exists is the card-number field
            // searched, and the out value reports which one was found.
            foundElementType = PICreditCardMatchContainer.MatchContainerType.CARD_TYPE_MATCH_LIST;
            IMellaTorHTMLElement element = FindField(htmlDoc, "select,input", PICreditCardMatchContainer.CardTypeElementKeywordMatch);
            if (element == null)
            {
                foundElementType = PICreditCardMatchContainer.MatchContainerType.CARD_NUMBER_MATCH_LIST;
                element = FindField(htmlDoc, "input", PICreditCardMatchContainer.CardNumberElementKeywordMatch);
            }
            return element;
        }

        private static IMellaTorHTMLElement FindField(IMellaTorHTMLDocument htmlDoc, string tagNames, PICreditCardMatch.ElementKeywordMatchDelegate keywordMatch)
        {
            // Tag names are split on commas with no trimming, so the list must not contain spaces.
            foreach (string tagName in tagNames.Split(','))
            {
                IMellaTorHTMLElementCollection elements = htmlDoc.GetElementsByTagName(tagName);
                // A null collection for one tag is skipped, and the next tag is tried.
                if (elements == null)
                    continue;

                foreach (IMellaTorHTMLElement element in elements)
                {
                    // Returns the first wanted element that passes the keyword test, going tag by
                    // tag in list order, so a matching select wins over a matching input.
                    if (!PICreditCardMatchContainer.IsUnWantedElement(element) && keywordMatch(element))
                        return element;
                }
            }
            return null;
        }

        private static void AddMatch(PICreditCardMatchContainer container, PICreditCardMatchContainer.MatchContainerType searchType, string tagNames,
                                     string[] inputTypes, PICreditCardMatch.ElementKeywordMatchDelegate keywordMatch, string fillData)
        {
            PICreditCardMatch match = new PICreditCardMatch();
            match.SearchType = searchType;
            match.TagNameSearchList = tagNames;
            match.InputTargetElementTypes = inputTypes;
            match.ElementKeywordMatch = keywordMatch;
            // Label-proximity matching is switched on for every rule.
            match.PerformCardTypeProximityLabelMatch = true;
            match.FillData = fillData;
            container.CardElementMatches.Add(match);
        }
    }
}
