/*
 * Maps each recognised CardType brand to a fixed key string; any other value gets a generic key.
 */
using System.Xml.Serialization;

using MellaTor.CommonDotNET.CreditCard;

namespace MellaTor.Utils {
    internal class CreditCard {

        /// <summary>
        /// The result is always one of seven fixed strings and is never null; any CardType value
        /// not listed, including an undefined value cast from an integer, yields CardGeneric.
        /// </summary>
        internal static string GetCreditCardBrushString(CardType cardType)
        {
            switch (cardType)
            {
                case CardType.AmericanExpress:
                    return "CardAmericanExpress";
                case CardType.DinersClub:
                    return "CardDinersClub";
                case CardType.Discover:
                    return "CardDiscover";
                case CardType.JCB:
                    return "CardJCB";
                case CardType.MasterCard:
                    return "CardMasterCard";
                case CardType.Visa:
                    return "CardVisa";
                default:
                    return "CardGeneric";
            }
        }
    }
}
