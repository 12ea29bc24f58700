/*
 * A queue item that sends one logging event over HTTP. Each delivery attempt builds the URL by
 * joining the logging host with a per-service path from settings. It then caps the payload length
 * and hands the request to the base class for packing and sending. Both the service kind and the
 * parameter bag are serialized with the item.
 */
using System;
using System.Net;
using MellaTor.CommonDotNET;
using MellaTor.CommonDotNET.Utils;
using MellaTor.CommonDotNET.WebClientServices;
using System.Xml.Serialization;
using MellaTor.ValbeNor.MessageQueue.PlainHTTP;

namespace MellaTor.IdVaultCore.MessageQueue.PlainHTTP
{
    [Serializable]
    public class PlainHTTPLogMessageQueueItem : PlainHTTPClientMessageQueueItem
    {

        /// <summary>
        /// The first four members are set explicitly to 0–3 and the rest continue implicitly from
        /// 4; binary serialization stores these numeric values, so reordering the members would
        /// change what saved items mean.
        /// </summary>
        public enum LoggingService
        {
            SoftwareVersion = 0,
            TokenActivation = 1,
            TokenInsert = 2,
            AccountEvent = 3,
            DebugMessage,
            CreditCardUsage,
            FraudEvent,
            BackupEvent,
            AnonymousOpen,
            RegisterEmail,
            TokenData,
            ScanAccounts,
            PartnerTracking,
            ProductFeatureUsage,
            RenewUpgradePath,
            UninstallInfo,
            DisplayedProductMessage,
            ClientRestart,
            PINActivity,
            ServicePanelActivity,
            NortonToolbarDisabling,
            DnssecAction,
            DnsServerInfo
        }

        private readonly LoggingService serviceName;
        private readonly LoggingParametersBag bag;

        public PlainHTTPLogMessageQueueItem(LoggingParametersBag bag, LoggingService serviceName)
        {
            this.bag = bag;
            this.serviceName = serviceName;
        }

        public LoggingParametersBag Bag
        {
            get { return bag; }
        }

        public LoggingService ServiceName
        {
            get { return serviceName; }
        }

        /// <summary>
        /// The URL is resolved from settings on each attempt, so a changed setting applies on the
        /// next retry; the base class returns any failure as an exception.
        /// </summary>
        public override Exception DeliverMessage()
        {
            HttpWebRequest req = GetHTTPRequest(GetServiceUrl(serviceName));
            PackParameters(req, bag);
            return DeliverMessageInternal(req);
        }

        protected override void PackParameters(HttpWebRequest request, EncryptedPropertyBag encryptedBag)
        {
            
            // The cast throws for any other bag type; DeliverMessage always passes the bag field,
            // which is a LoggingParametersBag.
            LoggingParametersBag loggingBag = (LoggingParametersBag)encryptedBag;

            // Truncation changes the stored bag itself; for example, a 6500-character payload
            // becomes 6000 characters plus the 12-character suffix, 6012 in all, and a retry
            // truncates it again to the same result.
            if (loggingBag[ParameterType.Payload] != null && loggingBag[ParameterType.Payload].Length > 6000)
            {
               // Truncate to 6000 chars
               loggingBag[ParameterType.Payload] = loggingBag[ParameterType.Payload].Substring(0, 6000);
                loggingBag[ParameterType.Payload] += " [TRUNCATED]";
            }

            base.PackParameters(request, encryptedBag);
        }

        /// <summary>
        /// Host and path are joined with no separator added, so any slash must already be in one of
        /// the two settings.
        /// </summary>
        static private string GetServiceUrl(LoggingService service)
        {
            WebsiteURISettingProvider uriProvider = new WebsiteURISettingProvider();
            // Logging uri.
            string hostUri = uriProvider.GetLoggingHostUrl();
            string serviceUri = string.Empty;

            switch (service)
            {
                case LoggingService.AccountEvent:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogAccountEventServiceUrl;
                    break;
                case LoggingService.SoftwareVersion:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogSoftwareVersionServiceUrl;
                    break;
                case LoggingService.TokenActivation:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogIdVaultActivationServiceUrl;
                    break;
                case LoggingService.TokenInsert:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogTokenInsertEventServiceUrl;
                    break;
                case LoggingService.TokenData:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogTokenDataEventServiceUrl;
                    break;
                case LoggingService.DebugMessage:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogDebugMessageServiceUrl;
                    break;
                case LoggingService.CreditCardUsage:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogCreditCardUsageServiceUrl;
                    break;
                case LoggingService.FraudEvent:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogFraudEventServiceUrl;
                    break;
                case LoggingService.BackupEvent:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogBackupEventServiceUrl;
                    break;
                case LoggingService.AnonymousOpen:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogAnonymousOpeEventServiceUrl;
                    break;
                case LoggingService.RegisterEmail:
                    serviceUri = Properties.Settings.Default.PlainHTTPRegisterClientEmailServiceUrl;
                    break;
                case LoggingService.ScanAccounts:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogScanAccountsServiceUrl;
                    break;
                case LoggingService.PartnerTracking:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogTokenPartnerTrackingServiceUrl;
                    break;
                case LoggingService.ProductFeatureUsage:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogProductFeatureUsageServiceUrl;
                    break;
                case LoggingService.RenewUpgradePath:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogAccountRenewUpgradePathDetailsServiceUrl;
                    break;
                case LoggingService.UninstallInfo:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogUninstallInfoServiceUrl;
                    break;
                case LoggingService.DisplayedProductMessage:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogDisplayedProductMessageServiceUrl;
                    break;
                case LoggingService.ClientRestart:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogClientRestartsServiceUrl;
                    break;
                case LoggingService.PINActivity:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogClientPINActivityServiceUrl;
                    break;
                case LoggingService.ServicePanelActivity:
                    serviceUri = Properties.Settings.Default.PlainHTTPLogClientServicePanelActivityServiceUrl;
                    break;
                case LoggingService.NortonToolbarDisabling:
                    serviceUri = Properties.Settings.Default.PlainHttpNortonDisablingPromptServiceUrl;
                    break;
                case LoggingService.DnssecAction:
                    serviceUri = Properties.Settings.Default.PlainHttpLogDnssecActionServiceUrl;
                    break;
                case LoggingService.DnsServerInfo:
                    serviceUri = Properties.Settings.Default.PlainHttpLogDnsServerInfoServiceUrl;
                    break;
                // Reached by values outside the enum, for example an integer cast to
                // LoggingService.
                default:
                    throw new InvalidOperationException("Invalid LoggingService");
            }

            return string.Format("{0}{1}", hostUri, serviceUri);
        }
    }
}
