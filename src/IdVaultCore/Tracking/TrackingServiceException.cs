using System;

namespace MellaTor.IdVaultCore.Tracking
{
    /// <summary>
    /// A tracker the tracking service cannot read or send.
    /// </summary>
    public class TrackingServiceException : ApplicationException
    {
        public TrackingServiceException(string msg) : base(msg) { }
        public TrackingServiceException(string msg, Exception innerException) : base(msg, innerException) { }
    }

    /// <summary>
    /// The tracking categories the original tracking service sends through LoggingHelper; each is
    /// the name of its tracker type without the "Tracker" suffix.
    /// </summary>
    public enum OriginalTrackingCategory
    {
        ServicePanelActivity,
        NortonToolbarPrompt,
        ClientRestart,
        PinActivity,
        ServiceState,
        RegisterEmail,
        TokenInsert,
        TokenAction,
        TokenPartner,
        ScanAccounts,
        OpenEvent,
        AnonymousOpenEvent,
        SoftwareVersion,
        CreditCardUsage,
        ProductFeatureUsage,
        RenewOrUpgradePathSource,
        DisplayedProductMessage,
        FraudEvent,
        BackupEvent,
        DebugMessage,
        PsrData,
        Uninstall,
        DnsSecAction,
        DnsServerInfo
    }
}
