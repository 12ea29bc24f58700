/*
 * Holds one stored credit card: its id is fixed at construction, and all other card and holder
 * fields are freely settable.
 */
using System;
using MellaTor.CommonDotNET.CreditCard;

namespace MellaTor.IdVaultCore.PersonalInfoManager
{
    /// <summary>
    /// A credit card the vault keeps, under its id.
    /// </summary>
    [Serializable]
    public class PICreditCard
    {
        public PICreditCard(int id)
        {
            Id = id;
        }

        /// <summary>
        /// Copies all ten properties, the read-only Id included, so the copy refers to the same
        /// stored card.
        /// </summary>
        public PICreditCard(PICreditCard other)
        {
            Id = other.Id;
            AddressId = other.AddressId;
            TypeOfCard = other.TypeOfCard;
            FirstName = other.FirstName;
            MiddleName = other.MiddleName;
            LastName = other.LastName;
            CardNumber = other.CardNumber;
            ExpiryMonth = other.ExpiryMonth;
            ExpiryYear = other.ExpiryYear;
            SecurityCode = other.SecurityCode;
        }

        public int Id { get; private set; }
        public int AddressId { get; set; }
        public CardType TypeOfCard { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string CardNumber { get; set; }
        /// <summary>
        /// Month and year are kept as numbers: a byte for the month and a ushort for the year,
        /// which caps it at 65535.
        /// </summary>
        public byte ExpiryMonth { get; set; }
        public ushort ExpiryYear { get; set; }
        public string SecurityCode { get; set; }
    }
}
