namespace MellaTor.CommonDotNET.CreditCard
{
    /// <summary>
    /// A card as the card picker hands it over, ready to be filled into a page. Expiry month and
    /// year are the picker's text, e.g. "03" and "2027".
    /// </summary>
    public class CreditCardData
    {
        public CardType TypeOfCard { get; set; }
        public string CardNumber { get; set; }
        public string ExpiryMonth { get; set; }
        public string ExpiryYear { get; set; }
        public string SecurityCode { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
    }
}
