/*
 * Describes one search for a credit-card form field: which built-in label keyword list to use,
 * plus the state a search carries (candidate elements, fill value, matched label element, a
 * keyword predicate). Setting SearchType is what picks the keyword list. It overwrites
 * LabelSearchString, so a custom LabelSearchString has to be assigned after SearchType, not
 * before. The class only holds data; the matching itself is done elsewhere.
 */
using System.Collections.Generic;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

namespace MellaTor.IdVaultCore.PersonalInfoManager
{
  public class PICreditCardMatch
  {
    /// <summary>
    /// Each list is one comma-separated string. Each entry has the form prefix|phrase, with prefix
    /// s, e or i followed by a lower-case label phrase, for example "s|card type" or "i|cvv2". What
    /// each prefix means is up to the code that parses the list.
    /// </summary>
    const string STD_LABEL_CARD_TYPE_MATCH_LIST = "s|type of card,s|card type,s|payment type,s|payment method," +
                                                  "e|type:,e|type:*,i|card type,i|new card,i|type of credit card,i|credit card,i|type";

    const string STD_LABEL_CARD_NUMBER_MATCH_LIST = "s|credit card number,s|card number,s|account number,e|card number,e|number:," +
                                                    "e|credit card #,i|credit card no,i|card number,i|card #,i|card#,i|payment method number,i|credit card name,i|credit card company,i|select a credit card";

    const string STD_LABEL_CARD_CODE_MATCH_LIST = "s|card id number,s|cid,s|card id no,s|verification,s|verification code, s|card identification number," +
                                                  "s|card identification no,s|cvv,s|security code,e|cid,e|card id number, e|security code,e|id#:,e|id#:," +
                                                  "i|security id no,i|cid,i|cid code,i|verification, i|security code,i|cvv,i|card id,i|cid number,i|cvv2,i|cvc,i|cvn,i|csv,i|credit card security digit,i|secure code,i|security number,i|card security id";

    const string STD_LABEL_CARD_MEMBER_FULLNAME_MATCH_LIST = "s|name on,s|name as,i|cardholder,i|fullname,i|card holder's name,i|card holder name,i|cardholder's name,i|as it appears on credit card," +
                                                             "i|name as it appears on card,i|name as it appears on your credit card,i|credit card owner,i|full name";

    const string STD_LABEL_CARD_MEMBER_FIRSTNAME_MATCH_LIST = "s|first name,e|first name,i|first name";
    const string STD_LABEL_CARD_MEMBER_MIDDLENAME_MATCH_LIST = "s|middle name,e|middle initial,e|middle name,e|mi:,i|middle initial, i|middle name";
    const string STD_LABEL_CARD_MEMBER_LASTNAME_MATCH_LIST = "s|last name,e|last name,i|last name";

    /// <summary>
    /// The month and year lists share entries such as "expiration date" and "exp. date". A single
    /// combined date label can therefore match both the month search and the year search.
    /// </summary>
    const string STD_LABEL_CARD_EXP_MONTH_MATCH_LIST = "s|expiration month,s|expiration date,s|exp. date,s|exp date,s|expire date,s|exp. month,s|expires,e|exp. month,e|expiration date," +
                                                       "i|exp. date,i|expiration,i|expire date,i|exp month";

    const string STD_LABEL_CARD_EXP_YEAR_MATCH_LIST = "s|expiration year,s|expiration date,s|expire date,s|exp. date,s|exp date,s|exp. year,s|expires,e|exp. year,e|expiration date," +
                                                      "i|exp. date,i|expiration,i|expire date,i|exp year";

    /// <summary>
    /// Backing field for SearchType. It is kept separately because the setter also rewrites
    /// LabelSearchString.
    /// </summary>
    PICreditCardMatchContainer.MatchContainerType _theSearchType;

    /// <summary>
    /// SearchType is not assigned here, so LabelSearchString stays empty until SearchType is set or
    /// it is assigned directly.
    /// </summary>
    public PICreditCardMatch()
    {
      // String properties start as empty strings rather than null. InputTargetElementTypes and
      // ElementKeywordMatch are left null.
      NarrowMatch = "";
      LabelMatchElement = null;
      TagNameSearchList = "";
      PerformCardTypeProximityLabelMatch = false;
      FillData = "";
      LabelSearchString = "";
      // Starts true rather than false.
      FoundUsingProximity = true;

      // Starts as an empty list that callers can add to, rather than null.
      ElementList = new List<IMellaTorHTMLElement>();
    }

    public List<IMellaTorHTMLElement> ElementList { get; set; }
    public bool PerformCardTypeProximityLabelMatch { get; set; }
    public string FillData { get; set; }
    public string NarrowMatch { get; set; }
    public string LabelSearchString { get; set; }
    public string TagNameSearchList { get; set; }
    public IMellaTorHTMLElement LabelMatchElement { get; set; }
    public string[] InputTargetElementTypes { get; set; }
    /// <summary>
    /// Caller-supplied test that returns true when an element matches this search's keywords. It is
    /// null unless assigned.
    /// </summary>
    public ElementKeywordMatchDelegate ElementKeywordMatch { get; set; }
    public delegate bool ElementKeywordMatchDelegate(IMellaTorHTMLElement element);
    public bool FoundUsingProximity { get; set; }

    public PICreditCardMatchContainer.MatchContainerType SearchType
    {
      get { return _theSearchType; }
      set
      {
        // The field is stored before the switch, so the getter returns the new value even when the
        // switch has no case for it.
        _theSearchType = value;
        // There is no default case. An enum value not listed below leaves LabelSearchString
        // unchanged, whatever it held before. For example, after CARD_TYPE_MATCH_LIST, setting
        // such a value keeps the card-type list.
        switch (value)
        {
          case PICreditCardMatchContainer.MatchContainerType.CARD_TYPE_MATCH_LIST:
            LabelSearchString = STD_LABEL_CARD_TYPE_MATCH_LIST;
            break;

          case PICreditCardMatchContainer.MatchContainerType.CARD_NUMBER_MATCH_LIST:
            LabelSearchString = STD_LABEL_CARD_NUMBER_MATCH_LIST;
            break;

          case PICreditCardMatchContainer.MatchContainerType.CARD_MEMBER_FULLNAME_MATCH_LIST:
            LabelSearchString = STD_LABEL_CARD_MEMBER_FULLNAME_MATCH_LIST;
            break;

          case PICreditCardMatchContainer.MatchContainerType.CARD_MEMBER_FIRSTNAME_MATCH_LIST:
            LabelSearchString = STD_LABEL_CARD_MEMBER_FIRSTNAME_MATCH_LIST;
            break;

          case PICreditCardMatchContainer.MatchContainerType.CARD_MEMBER_LASTNAME_MATCH_LIST:
            LabelSearchString = STD_LABEL_CARD_MEMBER_LASTNAME_MATCH_LIST;
            break;

          case PICreditCardMatchContainer.MatchContainerType.CARD_MEMBER_MIDDLENAME_MATCH_LIST:
            LabelSearchString = STD_LABEL_CARD_MEMBER_MIDDLENAME_MATCH_LIST;
            break;

          case PICreditCardMatchContainer.MatchContainerType.CARD_EXP_MONTH_MATCH_LIST:
            LabelSearchString = STD_LABEL_CARD_EXP_MONTH_MATCH_LIST;
            break;

          case PICreditCardMatchContainer.MatchContainerType.CARD_EXP_YEAR_MATCH_LIST:
            LabelSearchString = STD_LABEL_CARD_EXP_YEAR_MATCH_LIST;
            break;

          // The security-code list is chosen last. The order of the cases does not change the
          // result, because each value maps to exactly one list.
          case PICreditCardMatchContainer.MatchContainerType.CARD_CODE_MATCH_LIST:
            LabelSearchString = STD_LABEL_CARD_CODE_MATCH_LIST;
            break;
        }
      }
    }
  }
}
