/*
 * Three encrypted property bags for web-service requests, each naming its values by its own
 * BagItems enum. The base class sizes the value array from the enum's names. Each indexer reads or
 * writes the slot at the member's ordinal, so the enum order fixes both the slot and the order of
 * pairs in the encrypted text.
 */
using System;

namespace MellaTor.CommonDotNET.WebClientServices
{
    [Serializable]
    public class SubscriptionDataBag : EncryptedPropertyBag
    {
        public enum BagItems
        {
            TokenId,
            TokenSerialNumber,
            SubscriptionCode,
            SubscriberID,
            AuthTokenID
        }

        public SubscriptionDataBag()
            : base(typeof(BagItems))
        {
        }

        /// <summary>
        /// For example, setting AuthTokenID writes slot 4. Slots left null are skipped by
        /// GetEncryptedData.
        /// </summary>
        public string this[BagItems item]
        {
            get { return Values[(int)item]; }
            set { Values[(int)item] = value; }
        }
    }

    [Serializable]
    public class ConfigFetcherBag : EncryptedPropertyBag
    {
        public enum BagItems
        {
            PartnerID,
            TokenID,
            AuthTokenID
        }

        public ConfigFetcherBag()
            : base(typeof(BagItems))
        {
        }

        public string this[BagItems item]
        {
            get { return Values[(int)item]; }
            set { Values[(int)item] = value; }
        }
    }

    [Serializable]
    public class CGPSConfigFetcherBag : EncryptedPropertyBag
    {
        public enum BagItems
        {
            PartnerID,
            AuthTokenID
        }

        public CGPSConfigFetcherBag()
            : base(typeof(BagItems))
        {
        }

        public string this[BagItems item]
        {
            get { return Values[(int)item]; }
            set { Values[(int)item] = value; }
        }
    }
}
