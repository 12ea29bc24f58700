/*
 * Defines the records sent to tracking. Each tracker implements ITracker with its own
 * TrackingCategoryId, from 1 to 21 with none repeated, and holds public TrackingColumn fields
 * bound to column ids from TrackingColumnIds. One column id serves several trackers, so the same
 * kind of value lands in the same column whichever tracker sends it. HeaderTracker,
 * DebugMessageTracker and PsrDataTracker fill their columns in a constructor; the others have
 * none, and their columns are set through the public fields.
 */
using System;
using MellaTor.PluginCore.Tracking;

namespace MellaTor.IdVaultCore.Tracking.Trackers
{
    /// <summary>
    /// The ids the tracking service gives its columns. SoftwareVersion is the
    /// TrackingSoftwareVersionCategoryId setting: only the header sends it.
    /// </summary>
    internal static class TrackingColumnIds
    {
        /// <summary>
        /// Column 1 is bound by HeaderTracker, DebugMessageTracker, PsrDataTracker,
        /// TokenInsertTracker and SoftwareVersionTracker.
        /// </summary>
        public const int SoftwareVersion = 1;
        /// <summary>
        /// MachineGuid (2) and MachineInfo (3) are bound only by HeaderTracker.
        /// </summary>
        public const int MachineGuid = 2;
        public const int MachineInfo = 3;
        /// <summary>
        /// The ids are not continuous: nothing here uses 4 to 9 or 25 to 29. A new id must not
        /// repeat one already taken, or two different values would be bound to the same column.
        /// </summary>
        public const int LogLevel = 10;
        public const int Category = 11;
        /// <summary>
        /// Message (12) and Details (13) are bound by DebugMessageTracker and PsrDataTracker;
        /// Details is also bound by FraudEventTracker.
        /// </summary>
        public const int Message = 12;
        public const int Details = 13;
        /// <summary>
        /// Typed int? in DebugMessageTracker, FraudEventTracker and PsrDataTracker, though
        /// PsrDataTracker's constructor accepts only a plain int.
        /// </summary>
        public const int DatabaseId = 14;
        public const int DatabaseVersion = 15;
        /// <summary>
        /// Also backs DebugMessageTracker's MessageIdShownToUser field, a Guid like
        /// PsrDataTracker's TransactionMessageId.
        /// </summary>
        public const int TransactionMessageId = 16;
        /// <summary>
        /// A plain DateTime in both DebugMessageTracker and PsrDataTracker, so it can't be null.
        /// </summary>
        public const int EventTime = 17;
        public const int EnterpriseFlag = 18;
        public const int OsVersion = 19;
        public const int BrowserVersion = 20;
        /// <summary>
        /// Bound by PsrDataTracker.Url, AnonymousOpenEventTracker.Url and
        /// DisplayedProductMessageTracker.MessageUrl.
        /// </summary>
        public const int Url = 21;
        public const int ErrorInfo = 22;
        public const int AdditionalInfo = 23;
        /// <summary>
        /// Bound only by PsrDataTracker, as a bool.
        /// </summary>
        public const int InAWT = 24;
        /// <summary>
        /// Ids 30 to 32 are count columns shared by TokenInsertTracker and TokenActionTracker;
        /// ScanAccountsTracker takes only the first two.
        /// </summary>
        public const int TnCount = 30;
        public const int NonTnCount = 31;
        public const int CreditCardCount = 32;
        public const int ScanAccounts = 33;
        public const int Hash = 34;
        public const int TokenDescription = 35;
        public const int TokenPartner = 36;
        public const int ProductType = 37;
        public const int UtcExpirationDate = 38;
        public const int TokenCode = 39;
        /// <summary>
        /// From here on, each id is bound by only one tracker: 53 to 55 by DnsSecActionTracker, and
        /// 56 to 59 by DnsServerInfoTracker.
        /// </summary>
        public const int WasClientRestarted = 40;
        public const int ServiceName = 41;
        public const int ServiceState = 42;
        public const int ReferenceId = 43;
        public const int AccountId = 44;
        public const int Domain = 45;
        public const int FillType = 46;
        public const int ProductFeature = 47;
        public const int UpgradeOrRenewPathSource = 48;
        public const int MessageDestination = 49;
        public const int FraudType = 50;
        public const int WarningMessage = 51;
        public const int DestinationToken = 52;
        public const int IsDnsSecOn = 53;
        public const int Source = 54;
        public const int Cause = 55;
        public const int DnsServerIpsFromWindows = 56;
        public const int ActualDnsServerIps = 57;
        public const int ActualDomain = 58;
        public const int GatewayIpsFromWindows = 59;
    }

    /// <summary>
    /// Sent with every tracker: which software on which machine tracked it.
    /// </summary>
    public class HeaderTracker : ITracker
    {
        /// <summary>
        /// Category 1; the other trackers take 2 to 21.
        /// </summary>
        public int TrackingCategoryId { get { return 1; } }
        public TrackingColumn<string> SoftwareVersion = new TrackingColumn<string>(TrackingColumnIds.SoftwareVersion);
        public TrackingColumn<string> MachineGuid = new TrackingColumn<string>(TrackingColumnIds.MachineGuid);
        public TrackingColumn<string> MachineInfo = new TrackingColumn<string>(TrackingColumnIds.MachineInfo);

        /// <summary>
        /// Copies the three strings into their columns unchanged.
        /// </summary>
        public HeaderTracker(string softwareVersion, string machineGuid, string machineInfo)
        {
            SoftwareVersion.Value = softwareVersion;
            MachineGuid.Value = machineGuid;
            MachineInfo.Value = machineInfo;
        }
    }

    /// <summary>
    /// A log message: category 2, with twelve columns, all set by its constructor.
    /// </summary>
    public class DebugMessageTracker : ITracker
    {
        public int TrackingCategoryId { get { return 2; } }
        public TrackingColumn<string> LogLevelType = new TrackingColumn<string>(TrackingColumnIds.LogLevel);
        public TrackingColumn<string> Category = new TrackingColumn<string>(TrackingColumnIds.Category);
        public TrackingColumn<string> Message = new TrackingColumn<string>(TrackingColumnIds.Message);
        public TrackingColumn<string> Details = new TrackingColumn<string>(TrackingColumnIds.Details);
        public TrackingColumn<int?> DatabaseId = new TrackingColumn<int?>(TrackingColumnIds.DatabaseId);
        /// <summary>
        /// The field name differs from its column, TransactionMessageId (16).
        /// </summary>
        public TrackingColumn<Guid> MessageIdShownToUser = new TrackingColumn<Guid>(TrackingColumnIds.TransactionMessageId);
        public TrackingColumn<DateTime> EventTime = new TrackingColumn<DateTime>(TrackingColumnIds.EventTime);
        public TrackingColumn<string> SoftwareVersion = new TrackingColumn<string>(TrackingColumnIds.SoftwareVersion);
        public TrackingColumn<string> EnterpriseFlag = new TrackingColumn<string>(TrackingColumnIds.EnterpriseFlag);
        public TrackingColumn<string> OsVersion = new TrackingColumn<string>(TrackingColumnIds.OsVersion);
        public TrackingColumn<string> BrowserVersion = new TrackingColumn<string>(TrackingColumnIds.BrowserVersion);
        public TrackingColumn<int?> DatabaseVersion = new TrackingColumn<int?>(TrackingColumnIds.DatabaseVersion);

        /// <summary>
        /// The parameters come in a different order from the fields; each goes to the field it
        /// names, except logLevel, which goes to LogLevelType.
        /// </summary>
        public DebugMessageTracker(string logLevel, string category, string message, string details, int? databaseId,
            Guid messageIdShownToUser, DateTime eventTime, string softwareVersion, string enterpriseFlag, string osVersion,
            string browserVersion, int? databaseVersion)
        {
            LogLevelType.Value = logLevel;
            Category.Value = category;
            Message.Value = message;
            Details.Value = details;
            // databaseId and databaseVersion may be null here.
            DatabaseId.Value = databaseId;
            MessageIdShownToUser.Value = messageIdShownToUser;
            EventTime.Value = eventTime;
            // The software version is sent with each message, as well as in HeaderTracker.
            SoftwareVersion.Value = softwareVersion;
            EnterpriseFlag.Value = enterpriseFlag;
            OsVersion.Value = osVersion;
            BrowserVersion.Value = browserVersion;
            DatabaseVersion.Value = databaseVersion;
        }
    }

    /// <summary>
    /// A problem-site report: a sign-on that failed on a page.
    /// </summary>
    public class PsrDataTracker : ITracker
    {
        /// <summary>
        /// Category 3, with sixteen columns, all set by its constructor.
        /// </summary>
        public int TrackingCategoryId { get { return 3; } }
        public TrackingColumn<string> SoftwareVersion = new TrackingColumn<string>(TrackingColumnIds.SoftwareVersion);
        public TrackingColumn<string> LogLevelType = new TrackingColumn<string>(TrackingColumnIds.LogLevel);
        public TrackingColumn<Guid> TransactionMessageId = new TrackingColumn<Guid>(TrackingColumnIds.TransactionMessageId);
        public TrackingColumn<DateTime> EventTime = new TrackingColumn<DateTime>(TrackingColumnIds.EventTime);
        public TrackingColumn<string> Message = new TrackingColumn<string>(TrackingColumnIds.Message);
        public TrackingColumn<string> Details = new TrackingColumn<string>(TrackingColumnIds.Details);
        public TrackingColumn<string> Category = new TrackingColumn<string>(TrackingColumnIds.Category);
        public TrackingColumn<string> EnterpriseFlag = new TrackingColumn<string>(TrackingColumnIds.EnterpriseFlag);
        public TrackingColumn<string> OsVersion = new TrackingColumn<string>(TrackingColumnIds.OsVersion);
        public TrackingColumn<int?> DatabaseId = new TrackingColumn<int?>(TrackingColumnIds.DatabaseId);
        public TrackingColumn<int?> DatabaseVersion = new TrackingColumn<int?>(TrackingColumnIds.DatabaseVersion);
        public TrackingColumn<bool> InAWT = new TrackingColumn<bool>(TrackingColumnIds.InAWT);
        public TrackingColumn<string> BrowserVersion = new TrackingColumn<string>(TrackingColumnIds.BrowserVersion);
        public TrackingColumn<string> Url = new TrackingColumn<string>(TrackingColumnIds.Url);
        public TrackingColumn<string> ErrorInfo = new TrackingColumn<string>(TrackingColumnIds.ErrorInfo);
        public TrackingColumn<string> AdditionalInfo = new TrackingColumn<string>(TrackingColumnIds.AdditionalInfo);

        /// <summary>
        /// databaseId is a plain int stored into an int? column, so this tracker never leaves it
        /// null; messageDetail fills the Details column.
        /// </summary>
        public PsrDataTracker(string softwareVersion, string logLevel, Guid transactionMessageId, DateTime eventTime,
            string message, string messageDetail, string category, string enterpriseFlag, string osVersion, int databaseId,
            int? databaseVersion, bool inAWT, string browserVersion, string url, string errorInfo, string additionalInfo)
        {
            SoftwareVersion.Value = softwareVersion;
            LogLevelType.Value = logLevel;
            TransactionMessageId.Value = transactionMessageId;
            EventTime.Value = eventTime;
            Message.Value = message;
            Details.Value = messageDetail;
            Category.Value = category;
            EnterpriseFlag.Value = enterpriseFlag;
            OsVersion.Value = osVersion;
            DatabaseId.Value = databaseId;
            DatabaseVersion.Value = databaseVersion;
            InAWT.Value = inAWT;
            BrowserVersion.Value = browserVersion;
            Url.Value = url;
            ErrorInfo.Value = errorInfo;
            AdditionalInfo.Value = additionalInfo;
        }
    }

    /// <summary>
    /// Category 4: one flag, set through the field after construction.
    /// </summary>
    public class ClientRestartTracker : ITracker
    {
        public int TrackingCategoryId { get { return 4; } }
        public TrackingColumn<bool> WasClientRestarted = new TrackingColumn<bool>(TrackingColumnIds.WasClientRestarted);
    }

    /// <summary>
    /// Category 5: a service's name and state as two strings.
    /// </summary>
    public class ServiceStateTracker : ITracker
    {
        public int TrackingCategoryId { get { return 5; } }
        public TrackingColumn<string> ServiceName = new TrackingColumn<string>(TrackingColumnIds.ServiceName);
        public TrackingColumn<string> ServiceState = new TrackingColumn<string>(TrackingColumnIds.ServiceState);
    }

    /// <summary>
    /// Category 6: a single reference id string.
    /// </summary>
    public class RegisterEmailTracker : ITracker
    {
        public int TrackingCategoryId { get { return 6; } }
        public TrackingColumn<string> ReferenceId = new TrackingColumn<string>(TrackingColumnIds.ReferenceId);
    }

    /// <summary>
    /// Category 7: the token's description, partner and product type codes, UTC expiry, software
    /// version and the three counts.
    /// </summary>
    public class TokenInsertTracker : ITracker
    {
        public int TrackingCategoryId { get { return 7; } }
        public TrackingColumn<string> TokenDescription = new TrackingColumn<string>(TrackingColumnIds.TokenDescription);
        public TrackingColumn<int> TokenPartner = new TrackingColumn<int>(TrackingColumnIds.TokenPartner);
        public TrackingColumn<int> ProductType = new TrackingColumn<int>(TrackingColumnIds.ProductType);
        public TrackingColumn<DateTime> UtcExpirationDate = new TrackingColumn<DateTime>(TrackingColumnIds.UtcExpirationDate);
        public TrackingColumn<string> SoftwareVersion = new TrackingColumn<string>(TrackingColumnIds.SoftwareVersion);
        public TrackingColumn<int> TnCount = new TrackingColumn<int>(TrackingColumnIds.TnCount);
        public TrackingColumn<int> NonTnCount = new TrackingColumn<int>(TrackingColumnIds.NonTnCount);
        public TrackingColumn<int> CreditCardCount = new TrackingColumn<int>(TrackingColumnIds.CreditCardCount);
    }

    /// <summary>
    /// Category 8: the three counts of TokenInsertTracker plus a hash string.
    /// </summary>
    public class TokenActionTracker : ITracker
    {
        public int TrackingCategoryId { get { return 8; } }
        public TrackingColumn<int> TnCount = new TrackingColumn<int>(TrackingColumnIds.TnCount);
        public TrackingColumn<int> NonTnCount = new TrackingColumn<int>(TrackingColumnIds.NonTnCount);
        public TrackingColumn<int> CreditCardCount = new TrackingColumn<int>(TrackingColumnIds.CreditCardCount);
        public TrackingColumn<string> Hash = new TrackingColumn<string>(TrackingColumnIds.Hash);
    }

    /// <summary>
    /// Category 9: one integer code.
    /// </summary>
    public class TokenPartnerTracker : ITracker
    {
        public int TrackingCategoryId { get { return 9; } }
        public TrackingColumn<int> TokenCode = new TrackingColumn<int>(TrackingColumnIds.TokenCode);
    }

    /// <summary>
    /// Category 10: two of the shared counts and the ScanAccounts number.
    /// </summary>
    public class ScanAccountsTracker : ITracker
    {
        public int TrackingCategoryId { get { return 10; } }
        public TrackingColumn<int> TnCount = new TrackingColumn<int>(TrackingColumnIds.TnCount);
        public TrackingColumn<int> NonTnCount = new TrackingColumn<int>(TrackingColumnIds.NonTnCount);
        public TrackingColumn<int> ScanAccounts = new TrackingColumn<int>(TrackingColumnIds.ScanAccounts);
    }

    /// <summary>
    /// Category 11: an account id string and a nullable database version.
    /// </summary>
    public class OpenEventTracker : ITracker
    {
        public int TrackingCategoryId { get { return 11; } }
        public TrackingColumn<string> AccountId = new TrackingColumn<string>(TrackingColumnIds.AccountId);
        public TrackingColumn<int?> DatabaseVersion = new TrackingColumn<int?>(TrackingColumnIds.DatabaseVersion);
    }

    /// <summary>
    /// Category 12: an address and a domain, with no account id, unlike OpenEventTracker.
    /// </summary>
    public class AnonymousOpenEventTracker : ITracker
    {
        public int TrackingCategoryId { get { return 12; } }
        public TrackingColumn<string> Url = new TrackingColumn<string>(TrackingColumnIds.Url);
        public TrackingColumn<string> Domain = new TrackingColumn<string>(TrackingColumnIds.Domain);
    }

    /// <summary>
    /// Category 13: only the software version, in the same column 1 as HeaderTracker.
    /// </summary>
    public class SoftwareVersionTracker : ITracker
    {
        public int TrackingCategoryId { get { return 13; } }
        public TrackingColumn<string> SoftwareVersion = new TrackingColumn<string>(TrackingColumnIds.SoftwareVersion);
    }

    /// <summary>
    /// Category 14: one fill type string.
    /// </summary>
    public class CreditCardUsageTracker : ITracker
    {
        public int TrackingCategoryId { get { return 14; } }
        public TrackingColumn<string> FillType = new TrackingColumn<string>(TrackingColumnIds.FillType);
    }

    /// <summary>
    /// Category 15: one product feature string.
    /// </summary>
    public class ProductFeatureUsageTracker : ITracker
    {
        public int TrackingCategoryId { get { return 15; } }
        public TrackingColumn<string> ProductFeature = new TrackingColumn<string>(TrackingColumnIds.ProductFeature);
    }

    /// <summary>
    /// Category 16: one source string.
    /// </summary>
    public class RenewOrUpgradePathSourceTracker : ITracker
    {
        public int TrackingCategoryId { get { return 16; } }
        public TrackingColumn<string> UpgradeOrRenewPathSource = new TrackingColumn<string>(TrackingColumnIds.UpgradeOrRenewPathSource);
    }

    /// <summary>
    /// Category 17: MessageUrl goes to the shared Url column (21), not to a column of its own.
    /// </summary>
    public class DisplayedProductMessageTracker : ITracker
    {
        public int TrackingCategoryId { get { return 17; } }
        public TrackingColumn<string> MessageDestination = new TrackingColumn<string>(TrackingColumnIds.MessageDestination);
        public TrackingColumn<string> MessageUrl = new TrackingColumn<string>(TrackingColumnIds.Url);
    }

    /// <summary>
    /// Category 18: the nullable DatabaseId and DatabaseVersion may stay null; Details shares
    /// column 13 with the log trackers.
    /// </summary>
    public class FraudEventTracker : ITracker
    {
        public int TrackingCategoryId { get { return 18; } }
        public TrackingColumn<string> FraudType = new TrackingColumn<string>(TrackingColumnIds.FraudType);
        public TrackingColumn<int?> DatabaseVersion = new TrackingColumn<int?>(TrackingColumnIds.DatabaseVersion);
        public TrackingColumn<int?> DatabaseId = new TrackingColumn<int?>(TrackingColumnIds.DatabaseId);
        public TrackingColumn<string> Details = new TrackingColumn<string>(TrackingColumnIds.Details);
        public TrackingColumn<string> WarningMessage = new TrackingColumn<string>(TrackingColumnIds.WarningMessage);
    }

    /// <summary>
    /// Category 19: the only Guid? column in this file, which may be left null.
    /// </summary>
    public class BackupEventTracker : ITracker
    {
        public int TrackingCategoryId { get { return 19; } }
        public TrackingColumn<Guid?> DestinationToken = new TrackingColumn<Guid?>(TrackingColumnIds.DestinationToken);
    }

    /// <summary>
    /// Category 20: a flag and two integers whose values are not defined in this file.
    /// </summary>
    public class DnsSecActionTracker : ITracker
    {
        public int TrackingCategoryId { get { return 20; } }
        public TrackingColumn<bool> IsDnsSecOn = new TrackingColumn<bool>(TrackingColumnIds.IsDnsSecOn);
        public TrackingColumn<int> Source = new TrackingColumn<int>(TrackingColumnIds.Source);
        public TrackingColumn<int> Cause = new TrackingColumn<int>(TrackingColumnIds.Cause);
    }

    /// <summary>
    /// Category 21: four strings, each in its own column from 56 to 59.
    /// </summary>
    public class DnsServerInfoTracker : ITracker
    {
        public int TrackingCategoryId { get { return 21; } }
        public TrackingColumn<string> DnsServerIpsFromWindows = new TrackingColumn<string>(TrackingColumnIds.DnsServerIpsFromWindows);
        public TrackingColumn<string> ActualDnsServerIps = new TrackingColumn<string>(TrackingColumnIds.ActualDnsServerIps);
        public TrackingColumn<string> ActualDomain = new TrackingColumn<string>(TrackingColumnIds.ActualDomain);
        public TrackingColumn<string> GatewayIpsFromWindows = new TrackingColumn<string>(TrackingColumnIds.GatewayIpsFromWindows);
    }
}
