namespace MellaTor.IdVaultCore.TokenModel.Devices
{
    /// <summary>
    /// The kinds of data a token keeps. Each value is the 1-based place of its name in
    /// CryptoTokenSimulator.TokenDataTypeHelper, which writes the names into the vault file.
    /// </summary>
    public enum TokenDataType
    {
        idDisplayNameTriads = 1,
        idSiteElements = 2,
        idTokenName = 3,
        idSOPIN = 4,
        idPhishingProtection = 5,
        idInitInfo = 6,
        idPermData = 7,
        idTokenInfo = 8,
        idPersonalInfoCache = 9,
        idCreditCard = 10,
        idAddress = 11,
        idFeatures = 12
    }

    /// <summary>
    /// When a signed-in token signs out again by itself.
    /// </summary>
    public enum TimeoutPolicyType
    {
        Immediate,
        ExplicitLogout,
        Duration
    }

    /// <summary>
    /// The long token operations whose progress is reported.
    /// </summary>
    public enum Operation
    {
        GetAllDataObject,
        CreateDataObject
    }
}
