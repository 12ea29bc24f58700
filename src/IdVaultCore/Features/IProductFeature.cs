namespace MellaTor.IdVaultCore.Features
{
    /// <summary>
    /// An optional product feature whose state travels in the token's feature data.
    /// </summary>
    public interface IProductFeature
    {
        bool Enabled { get; }
        byte[] FeatureData { get; set; }
        void SetDefaults();
        string Name { get; }
    }

    /// <summary>
    /// The features of the product, each one bit of FeatureManager.FeatureBits.
    /// </summary>
    public enum IdVaultProductFeature : ulong
    {
        TrustedNetworkSubscription = 0x1
    }
}
