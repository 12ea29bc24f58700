/*
 * Converts a PICreditCard to and from the byte record stored on a token as an idCreditCard data
 * item. The byte-array constructor reads a record through ParseCardInfo, and the other
 * constructors fill _card from values. DataAsBytes, called by the base ToTokenDataItem, writes the
 * same layout back. That layout is a version byte, three Int32 values, length-prefixed ASCII
 * strings, an expiry month byte and a 2-byte year, so DataAsBytes and ParseCardInfo must change
 * together.
 */
using System;
using System.Text;
using System.IO;

using MellaTor.CommonDotNET.CreditCard;
using MellaTor.IdVaultCore.TokenModel.Devices;
using MellaTor.IdVaultCore.Utils;
using MellaTor.IdVaultCore.PersonalInfoManager;

namespace MellaTor.IdVaultCore.TokenModel.TokenDataFormatter
{
    public class CreditCardDataItem : IDVaultDataItem
    {
        /// <summary>
        /// Written as the first byte of every record, and the only value ParseCardInfo accepts
        /// there.
        /// </summary>
        const int CURRENT_FORMAT_VERSION = 1;

        PICreditCard _card;
        /// <summary>
        /// Set from the parsed record's first byte; the value-based constructors leave it at 0.
        /// </summary>
        byte formatVersion;

        public CreditCardDataItem(byte[] data) : base(TokenDataType.idCreditCard)
        {
            ParseCardInfo(data);
        }

        /// <summary>
        /// Builds an empty card: ids and expiry are 0, the type is CardType.Unknown and all strings
        /// are null, which DataAsBytes writes as zero-length strings.
        /// </summary>
        public CreditCardDataItem() : this(0, 0, CardType.Unknown, null, null, null, null, 0, 0, null) {}

        public CreditCardDataItem(int cardId, PICreditCard cardInfo)
            : this(cardId, cardInfo.AddressId, cardInfo.TypeOfCard, 
                    cardInfo.FirstName, cardInfo.MiddleName, cardInfo.LastName, 
                    cardInfo.CardNumber, cardInfo.ExpiryMonth, cardInfo.ExpiryYear, cardInfo.SecurityCode)
        {
        }

        public CreditCardDataItem(int cardId, int addrId, CardType cardType,
                                    string firstName, string middleName, string lastName,
                                    string cardNumber, byte expiryMonth, ushort expiryYear, string securityCode)
            : base(TokenDataType.idCreditCard)
        {
            _card = new PICreditCard(cardId);
            _card.AddressId = addrId;
            _card.TypeOfCard = cardType;
            _card.FirstName = firstName;
            _card.MiddleName = middleName;
            _card.LastName = lastName;
            _card.CardNumber = cardNumber;
            _card.ExpiryMonth = expiryMonth;
            _card.ExpiryYear = expiryYear;
            _card.SecurityCode = securityCode;
        }

        public PICreditCard ToPICreditCard()
        {
            return new PICreditCard(_card);
        }

        public override string ToString()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        protected override bool IsSecure
        {
            // Marks this item as secure for ToTokenDataItem; the features, init info and token
            // name items return false.
            get { return true; }
        }
        protected override string SearchAttribute
        {
            // The card id as decimal text becomes the token search attribute, e.g. id 42 gives
            // "42".
            get { return _card.Id.ToString(); }
        }

        protected override byte[] DataAsBytes()
        {
           // this data must match up with the ParseCardInfo() parsing code below

            MemoryStream stream = new MemoryStream();
            // Byte 0 is the version; bytes 1-12 are id, address id and card type as Int32 in the
            // machine's byte order via BitConverter. With every string empty the record is 21
            // bytes: 13 header bytes, four length bytes, the month, the 2-byte year and the
            // security-code length byte.
            stream.WriteByte(CURRENT_FORMAT_VERSION);

            byte[] bytes = BitConverter.GetBytes(_card.Id);
            stream.Write(bytes, 0, bytes.Length);
            bytes = BitConverter.GetBytes(_card.AddressId);
            stream.Write(bytes, 0, bytes.Length);
            bytes = BitConverter.GetBytes((int)_card.TypeOfCard);
            stream.Write(bytes, 0, bytes.Length);

            // Each string is one length byte followed by its ASCII bytes. Null is written as
            // empty, so it reads back as an empty string, not null, and only lengths up to 255 fit
            // the single length byte.
            bytes = System.Text.Encoding.ASCII.GetBytes(_card.FirstName ?? string.Empty);
            stream.WriteByte((byte)bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
            
            bytes = System.Text.Encoding.ASCII.GetBytes(_card.MiddleName ?? string.Empty);
            stream.WriteByte((byte)bytes.Length);
            stream.Write(bytes, 0, bytes.Length);

            bytes = System.Text.Encoding.ASCII.GetBytes(_card.LastName ?? string.Empty);
            stream.WriteByte((byte)bytes.Length);
            stream.Write(bytes, 0, bytes.Length);

            bytes = System.Text.Encoding.ASCII.GetBytes(_card.CardNumber ?? string.Empty);
            stream.WriteByte((byte)bytes.Length);
            stream.Write(bytes, 0, bytes.Length);

            stream.WriteByte(_card.ExpiryMonth);
            // ExpiryYear is a ushort, so GetBytes yields 2 bytes, matching ToUInt16 in the parser.
            bytes = BitConverter.GetBytes(_card.ExpiryYear);
            stream.Write(bytes, 0, bytes.Length);

            bytes = System.Text.Encoding.ASCII.GetBytes(_card.SecurityCode ?? string.Empty);
            stream.WriteByte((byte)bytes.Length);
            stream.Write(bytes, 0, bytes.Length);

            byte[] result = stream.ToArray();
            stream.Close();
            stream.Dispose();
            return result;
        }

        protected void ParseCardInfo(byte[] data)
        {
            // This check runs before the try, so an empty or null array fails here with the
            // runtime's own exception rather than FormatException.
            if (data[0] != CURRENT_FORMAT_VERSION)
            {
                throw new DataItemIncompatibleFormatException("Unsupported credit card data version");
            }

            try
            {
                formatVersion = data[0];
                int offset = 1;

                //Get the card ID item
                int int32Val = BitConverter.ToInt32(data, offset);
                offset += 4;
                _card = new PICreditCard(int32Val);
                _card.AddressId = BitConverter.ToInt32(data, offset);
                offset += 4;
                int32Val = BitConverter.ToInt32(data, offset);
                offset += 4;
                _card.TypeOfCard = (CardType)int32Val;

                //first name
                int32Val = data[offset];
                offset++;
                // From here offsets depend on the data: a first name "Ann" has its length byte 3
                // at offset 13, its text at 14-16, and the middle-name length byte follows at 17.
                _card.FirstName = System.Text.Encoding.ASCII.GetString(data, offset, int32Val);
                offset += int32Val;
                //middle name
                int32Val = data[offset];
                offset++;
                _card.MiddleName = System.Text.Encoding.ASCII.GetString(data, offset, int32Val);
                offset += int32Val;
                //last name
                int32Val = data[offset];
                offset++;
                _card.LastName = System.Text.Encoding.ASCII.GetString(data, offset, int32Val);
                offset += int32Val;
                //card number
                int32Val = data[offset];
                offset++;
                _card.CardNumber = System.Text.Encoding.ASCII.GetString(data, offset, int32Val);
                offset += int32Val;

                _card.ExpiryMonth = data[offset];
                offset++;
                _card.ExpiryYear = BitConverter.ToUInt16(data, offset);
                offset += 2;

                //security code
                int32Val = data[offset];
                offset++;
                _card.SecurityCode = System.Text.Encoding.ASCII.GetString(data, offset, int32Val);
            }
            catch (Exception e)
            {
                // Any read past the end of a truncated record surfaces as FormatException, with
                // the original as the inner exception.
                throw new FormatException("An error occurred parsing credit card information", e);
            }
        }
    }
}
