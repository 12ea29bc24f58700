namespace MellaTor.IdVaultCore.TokenModel.TokenManager
{
    /// <summary>
    /// Why TokenManager could not set up the vault, as TokenInitializationFailedEvent reports it.
    /// </summary>
    public enum TokenFailedReason
    {
        unexpected,
        CertificateCorruptException,
        CertificateCreationFailedException
    }
}
