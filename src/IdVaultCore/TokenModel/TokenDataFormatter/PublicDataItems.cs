/*
 * Holds the data items parsed from a token's public data: one slot per item type plus a list for
 * features items. TokenHelper.GetPublicDataItems fills it, assigning each slot as items arrive, so
 * a later item of the same type replaces an earlier one.
 */
using System.Collections.Generic;

namespace MellaTor.IdVaultCore.TokenModel.TokenDataFormatter
{
    public class PublicDataItems
    {
        private TokenNameDataItem tokenNameDataItem;
        private TriadsDataItem triadsDataItem;
        private PhishProtectionDataItem phishProtectionDataItem;
        private PersonalInfoCacheDataItem personalInfoCacheDataItem;
        private TokenInfoDataItem tokenInfoDataItem;
        private InitInfoDataItem initInfoDataItem;
        /// <summary>
        /// Created with the instance and never reassigned, so the list is never null. It may hold
        /// several features items, such as records under keys "A" and "B".
        /// </summary>
        private List<FeaturesDataItem> featuresDataItemList = new List<FeaturesDataItem>();

        public TokenNameDataItem TokenNameDataItem    { get { return tokenNameDataItem; } set { tokenNameDataItem = value; } }
        public TriadsDataItem TriadsDataItem          { get { return triadsDataItem; } set { triadsDataItem = value; } }
        public PhishProtectionDataItem PhishProtectionDataItem { get { return phishProtectionDataItem; } set { phishProtectionDataItem = value; } }
        public PersonalInfoCacheDataItem PersonalInfoCacheDataItem { get { return personalInfoCacheDataItem; } set { personalInfoCacheDataItem = value; } }
		public TokenInfoDataItem TokenInfoDataItem    { get { return tokenInfoDataItem; } set { tokenInfoDataItem = value; } }
        public InitInfoDataItem InitInfoDataItem      { get { return initInfoDataItem; } set { initInfoDataItem = value; } }
        public List<FeaturesDataItem> FeaturesDataItemList { get { return featuresDataItemList; } }
        public void AddFeaturesDataItem(FeaturesDataItem fdi)
        {
            // Appends without checking for a duplicate key.
            featuresDataItemList.Add(fdi);
        }
    }
}
