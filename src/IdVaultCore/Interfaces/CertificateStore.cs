namespace MellaTor.IdVaultCore.Interfaces
{
    /// <summary>
    /// The certificate stores a vault certificate may be created in.
    /// </summary>
    public enum CertificateStoreName
    {
        MY,
        TrustedPeople
    }

    public enum CertificateStoreLocation
    {
        CurrentUser,
        LocalMachine
    }
}
