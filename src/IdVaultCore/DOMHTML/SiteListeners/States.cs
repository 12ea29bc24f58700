namespace MellaTor.IdVaultCore.DOMHTML.SiteListeners
{
    /// <summary>
    /// The steps of a SiteListener's recording of one form.
    /// </summary>
    internal enum States
    {
        NotStarted,
        Initialized,
        EventFired,
        Captured,
        Validated
    }
}
