using System;

namespace MellaTor.CommonDotNET.WebClientServices
{
    /// <summary>
    /// The parameters of a logging message. Each value stands at the ordinal of its ParameterType,
    /// so the order here is part of the protocol.
    /// </summary>
    public enum ParameterType
    {
        Payload,
        TokenMessageId,
        MachineId,
        ClientRestarted,
        ProductActivity,
        ProductName,
        ReferenceID,
        TokenExpirationDate,
        SoftwareVersion,
        TokenDescription,
        PartnerNumber,
        ProductType,
        EnterpriseFlag,
        TNCount,
        NonTNCount,
        CreditCardCount,
        Message,
        PartnerTrackingCode,
        ScanAccountCount,
        DatabaseId,
        DatabaseVersion,
        WebSite,
        WebSiteDomain,
        EventType,
        OsVersion,
        BrowserVersion,
        DotNetVersion,
        EventTime,
        CreditCardUsageFillType,
        ProductionFeature,
        UpgradeOrRenewPathSource,
        DisplayedProductMessageDestination,
        LogLevel,
        Details,
        FraudWarning,
        FraudErrorInfo,
        DestinationToken,
        TransactionMessageId,
        Category,
        UserAnswer,
        InAWT,
        PSREventCode,
        AdditionalInfo,
        DnssecOn,
        DnssecActionSource,
        DnssecActionCause,
        DnsServerIpsFromWindows,
        DnsServerIpActual,
        DnsServerDomainActual,
        GatewayIpAddressesFromWindows
    }

    public enum LogLevelType
    {
        Silent,
        Debug,
        Info,
        Error
    }

    public enum LogEventType
    {
        SoftwareVersion,
        CC_FORM
    }

    [Serializable]
    public class LoggingParametersBag : EncryptedPropertyBag
    {
        public LoggingParametersBag()
            : base(typeof(ParameterType))
        {
        }

        /// <summary>
        /// The values indexed by the ParameterType ordinal; null where a parameter is not set.
        /// </summary>
        public string[] BagParams
        {
            get { return Values; }
            set { Values = value; }
        }

        public string this[ParameterType item]
        {
            get { return Values[(int)item]; }
            set { Values[(int)item] = value; }
        }
    }
}
