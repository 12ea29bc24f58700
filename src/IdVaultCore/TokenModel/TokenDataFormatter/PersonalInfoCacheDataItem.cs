using MellaTor.IdVaultCore.TokenModel.Devices;

namespace MellaTor.IdVaultCore.TokenModel.TokenDataFormatter
{
    /// <summary>
    /// The public cache of personal information names, kept as the vault holds it.
    /// </summary>
    public class PersonalInfoCacheDataItem : IDVaultDataItem
    {
        private readonly byte[] data;

        public PersonalInfoCacheDataItem(byte[] data) : base(TokenDataType.idPersonalInfoCache)
        {
            this.data = data;
        }

        protected override bool IsSecure
        {
            get { return false; }
        }

        protected override string SearchAttribute
        {
            get { return "idPersonalInfoCache"; }
        }

        protected override byte[] DataAsBytes()
        {
            return data;
        }
    }
}
