using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using MellaTor.IdVaultCore.PersonalInfoManager;

namespace MellaTor.IdVaultCore.FormFillManager
{
    public delegate void FormFiller(CreditCardMatch ccMatch);

    /// <summary>
    /// A CreditCardMatchContainer rule: the same rule as PICreditCardMatch, typed by the
    /// container's MatchContainerType, whose values stand in the same order.
    /// </summary>
    public class CreditCardMatch : PICreditCardMatch
    {
        public new CreditCardMatchContainer.MatchContainerType SearchType
        {
            get { return (CreditCardMatchContainer.MatchContainerType)base.SearchType; }
            set { base.SearchType = (PICreditCardMatchContainer.MatchContainerType)value; }
        }
    }

    public static class CreditCardFormFiller
    {
        /// <summary>
        /// The field a card form is found by, as CreditCardPageFiller.GetCardTypeField finds it.
        /// </summary>
        public static IMellaTorHTMLElement GetCardTypeField(IMellaTorHTMLDocument htmlDoc, out CreditCardMatchContainer.MatchContainerType foundElementType)
        {
            PICreditCardMatchContainer.MatchContainerType elementType;
            IMellaTorHTMLElement element = CreditCardPageFiller.GetCardTypeField(htmlDoc, out elementType);
            foundElementType = (CreditCardMatchContainer.MatchContainerType)elementType;
            return element;
        }
    }
}
