namespace MellaTor.CommonDotNET.CreditCard
{
    /// <summary>
    /// The brand of a credit card. The vault keeps it as its int value.
    /// </summary>
    public enum CardType
    {
        Unknown,
        AmericanExpress,
        DinersClub,
        Discover,
        JCB,
        MasterCard,
        Visa
    }
}
