namespace MellaTor.CommonDotNET.ClientServerComponents
{
    /// <summary>
    /// The vault product a token holds, kept in its PermData as an int.
    /// </summary>
    public enum ProductType
    {
        Unknown = 0,
        IDVaultPlus = 1,
        IDVaultPremium = 2
    }

    /// <summary>
    /// The identity service a subscription includes, as the service names it. None and Complete
    /// are the names the vault's own checks use: no service, and the premier one.
    /// </summary>
    public enum IDServiceProductType
    {
        NONE = 0,
        IDG1 = 1,
        LOCKBOX = 2,
        IDGEP = 3,
        IDGP = 4,
        None = NONE,
        Complete = IDGP
    }
}
