/*
 * Turns a raw TokenDataItem read from a token into the matching IDVaultDataItem subclass by
 * switching on its DataType, and declares the exceptions the data item classes throw. Most types
 * parse only DataValue; site elements and features also take SearchAttribute. A type without a
 * case leaves newItem null, which becomes DataTypeNotSupportedException, so a new token data type
 * needs a case here.
 */
using System;

using MellaTor.IdVaultCore.DataStore;
using MellaTor.IdVaultCore.TokenModel.Devices;

namespace MellaTor.IdVaultCore.TokenModel.TokenDataFormatter
{
    public class IDVaultDataItemFactory
    {
        public static IDVaultDataItem CreateDataItem(TokenDataItem item)
        {
            IDVaultDataItem newItem = null;

            switch (item.DataType)
            {
                case TokenDataType.idTokenName:
                    newItem = new TokenNameDataItem(item.DataValue);
                    break;
                case TokenDataType.idSOPIN:
                    newItem = new SerialNumberDataItem(item.DataValue);
                    break;
                case TokenDataType.idSiteElements:
                    // For site elements, the search attribute holds the DatabaseId text that is
                    // passed to the item along with the data.
                    DatabaseId id = new DatabaseId(item.SearchAttribute);
                    newItem = new SiteElementDataItem(id, item.DataValue);
                    break;
                case TokenDataType.idDisplayNameTriads:
                    newItem = new TriadsDataItem(item.DataValue);
                    break;
                case TokenDataType.idPhishingProtection:
                    newItem = new PhishProtectionDataItem(item.DataValue);
                    break;
                case TokenDataType.idInitInfo:
                    newItem = new InitInfoDataItem(item.DataValue);
                    break;
                case TokenDataType.idPersonalInfoCache:
                    newItem = new PersonalInfoCacheDataItem(item.DataValue);
                    break;
                case TokenDataType.idCreditCard:
                    newItem = new CreditCardDataItem(item.DataValue);
                    break;
                case TokenDataType.idTokenInfo:
                    newItem = new TokenInfoDataItem(item.DataValue);
                    break;
                case TokenDataType.idFeatures:
                    // For features, the search attribute is the object key, which TokenHelper
                    // alternates between "A" and "B".
                    newItem = new FeaturesDataItem(item.SearchAttribute, item.DataValue);
                    break;
            }

            // Reached for any DataType without a case; TokenHelper.GetPublicDataItems catches this
            // per item and skips that item. Parse errors from the constructors pass through
            // unchanged.
            if (newItem == null)
            {
                throw new DataTypeNotSupportedException();
            }

            return newItem;
        }
    }

    public class DataTypeNotSupportedException : ApplicationException
    {
        public DataTypeNotSupportedException() {}
    }

    /// <summary>
    /// Thrown by InitInfoDataItem and FeaturesDataItem when parsed content is missing or malformed.
    /// </summary>
    public class DataItemCreationException : ApplicationException
    {
        public DataItemCreationException() { }
        public DataItemCreationException(string msg) : base(msg) { }
        public DataItemCreationException(string msg, System.Exception innerException) : base(msg, innerException) { }
    }

    /// <summary>
    /// Thrown by the parsers when a record's leading version byte is not the one they write.
    /// </summary>
    public class DataItemIncompatibleFormatException : ApplicationException
    {
        public DataItemIncompatibleFormatException() { }
        public DataItemIncompatibleFormatException(string msg) : base(msg) { }
        public DataItemIncompatibleFormatException(string msg, System.Exception innerException) : base(msg, innerException) { }
    }

    /// <summary>
    /// Wraps failures inside DataAsBytes, as the features and init info items do.
    /// </summary>
    public class DataItemToTokenItemConversionException : ApplicationException
    {
        public DataItemToTokenItemConversionException() { }
        public DataItemToTokenItemConversionException(string msg) : base(msg) { }
        public DataItemToTokenItemConversionException(string msg, System.Exception innerException) : base(msg, innerException) { }
    }
}
