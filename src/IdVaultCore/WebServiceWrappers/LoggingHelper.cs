/*
 * Builds logging records as LoggingParametersBag objects keyed by ParameterType and hands them to
 * one file-backed HTTP message queue held in static state. Most Log* methods fill a fresh bag and
 * pass it to EnqueueHTTPQueueItem with a LoggingService value that picks the destination.
 * EnqueueHTTPQueueItem does nothing until queueFilePath has been set by a successful
 * HttpMessageQueue call, so that call must happen first or records are silently dropped. Some
 * methods flush the queue right after enqueuing, PSR data travels by a foreground thread or the
 * tracking service, and uninstall logging issues a direct HTTP GET.
 */
using System;
using System.Reflection;
using System.IO;
using MellaTor.CommonDotNET.WebClientServices;
using System.Threading;
using TokenManager = MellaTor.IdVaultCore.TokenModel.TokenManager;
using MellaTor.IdVaultCore.IPC;
using MellaTor.IdVaultCore.MessageQueue.PlainHTTP;
using MellaTor.IdVaultCore.MessageQueue;
using MellaTor.IdVaultCore.Utils;
using MellaTor.IdVaultCore.Browser;
using MellaTor.IdVaultCore.FavoriteInfoNS;
using MellaTor.IdVaultCore.Tracking;
using MellaTor.IdVaultCore.Tracking.Trackers;
using System.Diagnostics;
using MellaTor.CommonDotNET;
using System.Net;

namespace MellaTor.IdVaultCore.WebServiceWrappers {
	public class LoggingHelper {
		/// <summary>
		/// The single shared queue for the process, created by the first HttpMessageQueue call that
		/// succeeds; creation is serialized by locking on the LoggingHelper type.
		/// </summary>
		protected static PlainHTTPClientMessageQueue httpMessageQueue;
		/// <summary>
		/// The path the shared queue was created from. It stays null until CreateInstance returns a
		/// queue, and EnqueueHTTPQueueItem and the flush steps treat null as "queue not ready" and
		/// skip their work.
		/// </summary>
		private static string queueFilePath = null;

		/// <summary>
		/// Enum that LogDebugMessage uses to help define what category Log message belongs to.  
		/// </summary>
		public enum LogDebugMessageCategory {
			ApplicationCrash,
			SubscriptionFailure,
			TokenCommandHandlerFailure,
			OutOfMemoryException,
			SignInFailure,
			SignInSuccess,
			SignInPreviewFailure,
			SignInPreviewSuccess,
			ProductMessagingFailure,
			IPCChannelFailure,
			SoftwareUpdateFailure,
			/// <summary>
			/// PSRFailure is pinned to 13, while the members above it take 0 through 10 implicitly,
			/// so no member has 11 or 12, and later members continue from 14
			/// (ServiceCommunicationFailure) to 22 (VaultCorrupted). SendPSR sends this enum's name
			/// text through ToString, not the number.
			/// </summary>
			PSRFailure = 13,
			ServiceCommunicationFailure,
			PINStoreProblem,
			AddAccountWizardFeedback,
			TokenNotSignedIn,
			ApplicationWorkflow,
			SecurityIssue,
			PartnerPluginManager,
			SeriousFailureSwallowed,
			VaultCorrupted
		}

		public enum ProductActivity {
			/// <summary>
			/// LogPINActivity writes PINCreate.ToString(), so the receiver gets the member name
			/// "PINCreate" rather than its numeric value.
			/// </summary>
			PINCreate,                      // PIN is created
			IDGEnroll,                      // Enroll for IDG
			NSSInstall,                     // Launch IDG install
			SBSInstall,                     // Launch SBS install
			DralevoBillPayAccountAdd,       // Add SBS account
			NSSLearnMore,                   // SBS Learn More - clicked on system tray bubble
			IDGLearnMore,                   // Learn more users create IDG PIN
			SBSLearnMore,                   // Learn More users create SBS pin
			IsActive,                       // User has an active IDG/SBS entitlements.  
			NotActive,                      // User does not have active entitlements.
			XTBInstall,						// Launch XTB install
			XTBLearnMore                    // User learned more about this feature.
		}

		public enum ProductFeature {
			ControlCenter,
			AccountScan,
			DralevoToolbar,
			CallavioToolbar,
			DralevoGameToolbar
		}

		public enum UpgradeOrRenewPathSource {
			Menu,
			ProductMessagingStickyMenu,
			ControlCenter,
			UpgradeDialogNotNow,
			UpgradeDialogUpgradeNow
		}

		/// <summary>
		/// Returns the shared queue and creates it from the given path on the first call; later
		/// calls ignore their argument and return the existing instance, even for a different path.
		/// If CreateInstance returns null, both fields stay null and the next call tries again.
		/// Because there is one static queue, only the first path that succeeds takes effect for
		/// the life of the process.
		/// </summary>
		public static PlainHTTPClientMessageQueue HttpMessageQueue (string pathOfSerializedMsgQueueFile) {
			lock (typeof (LoggingHelper)) {
				if (httpMessageQueue == null) {
					httpMessageQueue = PlainHTTPClientMessageQueue.CreateInstance (pathOfSerializedMsgQueueFile);
					if (httpMessageQueue != null) {
						queueFilePath = pathOfSerializedMsgQueueFile;
					}
				}

				return httpMessageQueue;
			}
		}

		/// <summary>
		/// Sends the bag through the given IPC proxy instead of the HTTP queue; any exception,
		/// including the NullReferenceException from a null proxy, is discarded.
		/// </summary>
		public static void SendLoggingPropertyBagIPC (IdVaultIPC ipcProxy, LoggingParametersBag bag) {
			try {
				ipcProxy.LogMessage (bag);
			} catch (Exception) {} // Swallow this exception. 
		}

		/// <summary>
		/// Values are explicit: Install 0, Upgrade 1, NormalUsage 2. LogDnssecAction takes plain
		/// ints and writes their decimal text, so Upgrade passed there becomes "1".
		/// </summary>
		public enum ActionSource : int {
			Install = 0,
			Upgrade = Install + 1,
			NormalUsage = Upgrade + 1,
		}

		/// <summary>
		/// PromptedByApp 0, AutomaticChangeByApp 1, ManualChangeInGui 2; when passed to
		/// LogDnssecAction as an int, ManualChangeInGui is stored as "2".
		/// </summary>
		public enum ActionCause : int {
			PromptedByApp = 0,
			AutomaticChangeByApp = PromptedByApp + 1,
			ManualChangeInGui = AutomaticChangeByApp + 1,

		}

		public static void LogClientRestart (Guid token, bool bClientRestarted) {
			try {
				LoggingParametersBag bag = new LoggingParametersBag ();
				bag[ParameterType.TokenMessageId] = token.ToString ();
				bag[ParameterType.MachineId] = TrackingIDs.GetMachineGUID ();
				// bool.ToString gives "True" or "False", so the flag is sent in that form rather
				// than as "1"/"0".
				bag[ParameterType.ClientRestarted] = bClientRestarted.ToString ();

				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.ClientRestart);
			} catch {
				;
			}
		}

		public static void LogPINActivity (Guid token) {
			try {
				LoggingParametersBag bag = new LoggingParametersBag ();
				bag[ParameterType.TokenMessageId] = token.ToString ();
				bag[ParameterType.MachineId] = TrackingIDs.GetMachineGUID ();
				bag[ParameterType.ProductActivity] = ProductActivity.PINCreate.ToString ();

				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.PINActivity);

			} catch {
				;
			}
		}

		public static void LogServicePanelActivity (Guid token, string serviceName, string activityToLog) {
			try {
				// Logs only when the current vault token's partner number is 21 and returns
				// otherwise. If the TokenManager instance or its token is null, the dereference
				// throws, the catch drops it, and nothing is logged.
				if (TokenManager.TokenManager.Instance.IDVaultToken.PartnerNumber != 21)
					return;
				LoggingParametersBag bag = new LoggingParametersBag ();
				bag[ParameterType.TokenMessageId] = token.ToString ();
				bag[ParameterType.MachineId] = TrackingIDs.GetMachineGUID ();
				bag[ParameterType.ProductName] = serviceName;
				bag[ParameterType.ProductActivity] = activityToLog;
				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.ServicePanelActivity);
			} catch {

			}
		}

		/// <summary>
		/// Uses the same ServicePanelActivity service and slots as LogServicePanelActivity, with
		/// the state text in the ProductActivity slot, but has no partner-number check, so it logs
		/// for every partner.
		/// </summary>
		public static void LogServiceState (Guid token, string serviceName, string state) {
			try {
				LoggingParametersBag bag = new LoggingParametersBag ();
				bag[ParameterType.TokenMessageId] = token.ToString ();
				bag[ParameterType.MachineId] = TrackingIDs.GetMachineGUID ();
				bag[ParameterType.ProductName] = serviceName;
				bag[ParameterType.ProductActivity] = state;

				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.ServicePanelActivity);

			} catch {

			}
		}

		/// <summary>
		/// Carries only the token and reference id; unlike most records here, no machine id is
		/// added.
		/// </summary>
		public static void LogRegisterEmail (Guid token, string referenceID) {
			try {
				LoggingParametersBag bag = new LoggingParametersBag ();
				bag[ParameterType.TokenMessageId] = token.ToString ();
				bag[ParameterType.ReferenceID] = referenceID;

				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.RegisterEmail);

			} catch {
				;
			}
		}

		public static void LogTokenInsertMessage (Guid token, string tokenDescription, int tokenPartner, int productType, DateTime utcExpirationDate, string swVersion, int TNCount, int NonTNCount, int CreditCardCount) {
			try {
				LoggingParametersBag bag = new LoggingParametersBag ();

				bag[ParameterType.TokenMessageId] = token.ToString ();
				// The expiry date is turned into text by Misc.FormatDateTime, and all counts below
				// become decimal strings; EnterpriseFlag is always "0".
				bag[ParameterType.TokenExpirationDate] = Misc.FormatDateTime (utcExpirationDate);
				bag[ParameterType.MachineId] = TrackingIDs.GetMachineGUID ();
				bag[ParameterType.SoftwareVersion] = swVersion;
				bag[ParameterType.TokenDescription] = tokenDescription;
				bag[ParameterType.PartnerNumber] = tokenPartner.ToString ();
				bag[ParameterType.ProductType] = productType.ToString ();
				bag[ParameterType.EnterpriseFlag] = "0";

				// Tokenized data counts:
				bag[ParameterType.TNCount] = TNCount.ToString ();
				bag[ParameterType.NonTNCount] = NonTNCount.ToString ();
				bag[ParameterType.CreditCardCount] = CreditCardCount.ToString ();

				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.TokenInsert);
			} catch {
				;
			}
		}

		/// <summary>
		/// The token arrives already as a string and goes in unchanged; the hash is carried in the
		/// Message slot.
		/// </summary>
		public static void LogTokenAction (string token, int TNCount, int NonTNCount, int CreditCardCount, string hash) {
			try
			{
			LoggingParametersBag bag = new LoggingParametersBag ();
			bag[ParameterType.TokenMessageId] = token;


			// Tokenized data counts:
			bag[ParameterType.TNCount] = TNCount.ToString ();
			bag[ParameterType.NonTNCount] = NonTNCount.ToString ();
			bag[ParameterType.CreditCardCount] = CreditCardCount.ToString ();
			bag[ParameterType.Message] = hash;

			EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.TokenData);

			// After enqueuing, the queue is flushed with its own file path. The step is skipped
			// while the queue has not been created, since HttpMessageQueue would otherwise try to
			// create one from a null path.
			if (LoggingHelper.queueFilePath != null) {
				PlainHTTPClientMessageQueue messageQueue = LoggingHelper.HttpMessageQueue (LoggingHelper.queueFilePath);
				messageQueue.Flush (LoggingHelper.queueFilePath);
			}
		} catch {
				;
			}
		}

		// VAP-14193: Partner Tracking.
		public static void LogTokenPartnerTracking (string token, int Code) {
			try
			{
			LoggingParametersBag bag = new LoggingParametersBag ();
			bag[ParameterType.TokenMessageId] = token;
			// The partner tracking code is sent as its decimal text, e.g. 7 becomes "7".
			bag[ParameterType.PartnerTrackingCode] = Code.ToString ();

			EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.PartnerTracking);

			if (LoggingHelper.queueFilePath != null) {
				PlainHTTPClientMessageQueue messageQueue =
					LoggingHelper.HttpMessageQueue (LoggingHelper.queueFilePath);
				messageQueue.Flush (LoggingHelper.queueFilePath);
			}
		} catch {
				;
			}
		}

		/// <summary>
		/// /Logs the Scan Account counts
		/// </summary>
		/// <param name="token"></param>
		public static void LogScanAccounts (string token, int TNCount, int NonTNCount, int scanAccounts)
		{
			try
			{
			LoggingParametersBag bag = new LoggingParametersBag ();
			bag[ParameterType.TokenMessageId] = token;

			// Tokenized data counts:
			bag[ParameterType.TNCount] = TNCount.ToString ();
			bag[ParameterType.NonTNCount] = NonTNCount.ToString ();
			bag[ParameterType.ScanAccountCount] = scanAccounts.ToString ();

			EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.ScanAccounts);

			// Same enqueue-then-flush sequence as LogTokenAction.
			if (LoggingHelper.queueFilePath != null) {
				PlainHTTPClientMessageQueue messageQueue =
					LoggingHelper.HttpMessageQueue (LoggingHelper.queueFilePath);
				messageQueue.Flush (LoggingHelper.queueFilePath);
			}
		} catch {
				;
			}
		}


		public static void LogOpenEvent (Guid token, string accountID, int? databaseVersion) {
			try {
				LoggingParametersBag bag = new LoggingParametersBag ();
				// The account id is stored in the DatabaseId slot. A database version is added
				// only when one is supplied, and Nullable<int>.ToString gives the plain number.
				bag[ParameterType.DatabaseId] = accountID;
				if (databaseVersion.HasValue) {
					bag[ParameterType.DatabaseVersion] = databaseVersion.ToString ();
				}
				bag[ParameterType.TokenMessageId] = token.ToString ();
				// GetEntryAssembly returns null when there is no managed entry assembly; the
				// dereference then throws, the catch drops it, and the event is not logged.
				bag[ParameterType.SoftwareVersion] = System.Reflection.Assembly.GetEntryAssembly ().GetName ().Version.ToString ();
				bag[ParameterType.MachineId] = TrackingIDs.GetMachineGUID ();

				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.AccountEvent);
			} catch {
				;
			}
		}

		/// <summary>
		/// Carries only the URL and domain, with no token or machine id.
		/// </summary>
		public static void LogAnonymousOpenEvent (string url, string domain) {
			try {
				LoggingParametersBag bag = new LoggingParametersBag ();
				bag[ParameterType.WebSite] = url;
				bag[ParameterType.WebSiteDomain] = domain;

				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.AnonymousOpen);
			} catch {
				;
			}
		}

		public static void LogSoftwareVersionEvent (string swVersion) {
			try {
				LoggingParametersBag bag = new LoggingParametersBag ();

				// EventType is the LogEventType member name as text, which tells this record apart
				// from other events.
				bag[ParameterType.EventType] = LogEventType.SoftwareVersion.ToString ();
				bag[ParameterType.MachineId] = TrackingIDs.GetMachineGUID ();
				bag[ParameterType.SoftwareVersion] = swVersion;
				bag[ParameterType.EnterpriseFlag] = "0";
				bag[ParameterType.OsVersion] = Versions.GetOSVersion ();
				bag[ParameterType.BrowserVersion] = BrowserLauncher.GetBrowserVersion ();
				bag[ParameterType.DotNetVersion] = Versions.GetDotNetVersion ();
				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.SoftwareVersion);

			} catch {
				;
			}
		}

		public static void LogCreditCardUsage (Guid tokenGuid, string FillType) {
			try {
				LoggingParametersBag bag = new LoggingParametersBag ();
				bag[ParameterType.TokenMessageId] = tokenGuid.ToString ();
				// The event time is the UTC time when the bag is built, not when the queue later
				// sends it.
				bag[ParameterType.EventTime] = Misc.FormatDateTime (DateTime.UtcNow);
				bag[ParameterType.MachineId] = TrackingIDs.GetMachineGUID ();
				bag[ParameterType.CreditCardUsageFillType] = FillType;


				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.CreditCardUsage);
			} catch {
				;
			}
		}

		public static void LogProductFeatureUsage (Guid tokenGuid, string productFeature) {
			try {
				// This workflow runs in two contexts: the IDVault application itself, and a separate web page window. So, it doesn't always have
				// an IDVault application token data cached in memory. Double-check here if that's the case and only log PSR details if we have
				// IDVault app data.  
				if (tokenGuid == Guid.Empty) { // If there is no IDVault app token cached in memory, don't log PSR details. 
					return;
				}

				LoggingParametersBag bag = new LoggingParametersBag ();
				bag[ParameterType.TokenMessageId] = tokenGuid.ToString ();
				bag[ParameterType.EventTime] = Misc.FormatDateTime (DateTime.UtcNow);
				bag[ParameterType.ProductionFeature] = productFeature;

				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.ProductFeatureUsage);
			} catch {
				;
			}
		}

		public static void LogRenewOrUpgradePathSource (string upgradeOrRenewPathSource) {
			try {
				// This workflow runs in two contexts: the IDVault application itself, and a separate web page window. So, it doesn't always have
				// an IDVault application token data cached in memory. Double-check here if that's the case and only log PSR details if we have
				// IDVault app data.  
				if (TokenManager.TokenManager.Instance == null
					|| TokenManager.TokenManager.Instance.IDVaultToken == null) { // If there is no IDVault app token cached in memory, don't log PSR details. 
					return;
				}

				LoggingParametersBag bag = new LoggingParametersBag ();
				// The token id comes from the TokenManager instance, and the product type from its
				// vault token; the guard above means both exist at this point.
				bag[ParameterType.TokenMessageId] = TokenManager.TokenManager.Instance.TokenGuid.ToString ();
				bag[ParameterType.EventTime] = Misc.FormatDateTime (DateTime.UtcNow);
				bag[ParameterType.UpgradeOrRenewPathSource] = upgradeOrRenewPathSource;
				bag[ParameterType.ProductType] = TokenManager.TokenManager.Instance.IDVaultToken.ProductType.ToString ();
				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.RenewUpgradePath);
			} catch {
				;
			}
		}

		public static void LogDisplayedProductMessage (Guid tokenGuid, string messageDestination, string productMessageURL) {
			try {
				LoggingParametersBag bag = new LoggingParametersBag ();
				bag[ParameterType.TokenMessageId] = tokenGuid.ToString ();
				bag[ParameterType.EventTime] = Misc.FormatDateTime (DateTime.UtcNow);
				bag[ParameterType.DisplayedProductMessageDestination] = messageDestination;
				bag[ParameterType.WebSite] = productMessageURL;

				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.DisplayedProductMessage);

			} catch {
				;
			}
		}

		public static void LogFraudEvent (string fraudType, int? dbVersion, int? databaseId, string details, string warningMsg) {
			try {
				LoggingParametersBag bag = new LoggingParametersBag ();
				// The fraud type is carried in the LogLevel slot, and the details string is
				// written twice, under Details and under FraudErrorInfo.
				bag[ParameterType.LogLevel] = fraudType;
				// Version and id are added only when they have values, so a record without them
				// simply lacks those slots.
				if (dbVersion.HasValue) {
					bag[ParameterType.DatabaseVersion] = dbVersion.ToString ();
				}
				if (databaseId.HasValue) {
					bag[ParameterType.DatabaseId] = databaseId.ToString ();
				}

				bag[ParameterType.MachineId] = TrackingIDs.GetMachineGUID ();
				bag[ParameterType.Details] = details;
				bag[ParameterType.FraudWarning] = warningMsg;
				bag[ParameterType.FraudErrorInfo] = details;

				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.FraudEvent);
			} catch {
				;
			}
		}

		public static void LogBackupEvent (Guid sourceToken, Guid? destinationToken) {
			try {
				LoggingParametersBag bag = new LoggingParametersBag ();
				bag[ParameterType.MachineId] = TrackingIDs.GetMachineGUID ();
				bag[ParameterType.TokenMessageId] = sourceToken.ToString ();
				// The destination token is optional and is added only when the caller supplies
				// one.
				if (destinationToken.HasValue) {
					bag[ParameterType.DestinationToken] = destinationToken.Value.ToString ();
				}

				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.BackupEvent);
			} catch {
				;
			}
		}

		/// <summary>
		/// Returns the caller's transactionMessageId unchanged whether or not logging succeeds, so
		/// the caller can match it with the record. A null level or category makes ToString throw,
		/// the catch drops it, and nothing is logged.
		/// </summary>
		public static Guid LogDebugMessage (string level, string category, string message, string details, int? datbaseID, Guid transactionMessageId) {
			try {
				LoggingParametersBag bag = new LoggingParametersBag ();
				bag[ParameterType.SoftwareVersion] = System.Reflection.Assembly.GetEntryAssembly ().GetName ().Version.ToString ();
				bag[ParameterType.LogLevel] = level.ToString ();
				bag[ParameterType.TransactionMessageId] = transactionMessageId.ToString ();
				bag[ParameterType.MachineId] = TrackingIDs.GetMachineGUID ();
				DateTime dtEventTime = DateTime.UtcNow;
				bag[ParameterType.EventTime] = Misc.FormatDateTime (dtEventTime);
				bag[ParameterType.Message] = message;
				bag[ParameterType.Details] = details;
				bag[ParameterType.Category] = category.ToString ();
				bag[ParameterType.EnterpriseFlag] = "0";
				bag[ParameterType.OsVersion] = Versions.GetOSVersion ();
				bag[ParameterType.BrowserVersion] = BrowserLauncher.GetBrowserVersion ();
				// DatabaseId is always present: the number as text, or an empty string when none
				// is given. DatabaseVersion is always empty.
				if (datbaseID.HasValue) {
					bag[ParameterType.DatabaseId] = datbaseID.ToString ();
				} else {
					bag[ParameterType.DatabaseId] = "";
				}
				bag[ParameterType.DatabaseVersion] = "";
				TokenManager.TokenManager tokenManager = TokenManager.TokenManager.Instance;

				// The token id is added only when a TokenManager instance exists; otherwise the
				// record goes out without it.
				if (tokenManager != null) {
					bag[ParameterType.TokenMessageId] = tokenManager.TokenGuid.ToString ();
				}

				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.DebugMessage);
			} catch {
				;
			}

			return transactionMessageId;
		}

		/// <summary>
		/// VAP-10611: We want to log every answer to the NortonToolbarDisabler dialog.  This 
		/// is a good mechanism for tracking user cleaning performance.  
		/// </summary>
		/// <param name="answer"></param>
		/// <returns></returns>
		public static Guid LogNortonToolbarPrompt (bool answer) {
			// A new id is made before logging and returned whether or not the enqueue works.
			Guid msgId = System.Guid.NewGuid ();
			try {
				LoggingParametersBag bag = new LoggingParametersBag ();
				// The user's answer is stored as "1" for true and "0" for false.
				bag[ParameterType.UserAnswer] = (answer) ? "1" : "0";
				TokenManager.TokenManager tokenManager = TokenManager.TokenManager.Instance;

				if (tokenManager != null) {
					bag[ParameterType.TokenMessageId] = tokenManager.TokenGuid.ToString ();
				}

				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.NortonToolbarDisabling);
			} catch {
				;
			}

			return msgId;
		}

		public static Guid LogPSRData (string level, string category, string message, string details, int? datbaseID, string browser, string url, string ErrorInfo, string AdditionalInfo) {
			// A fresh id is written into the bag as TransactionMessageId and also returned, so the
			// caller can refer to this report.
			Guid transactionMessageId = System.Guid.NewGuid ();
			try {
				LoggingParametersBag bag = new LoggingParametersBag ();
				bag[ParameterType.SoftwareVersion] = System.Reflection.Assembly.GetEntryAssembly ().GetName ().Version.ToString ();
				bag[ParameterType.LogLevel] = level.ToString ();
				bag[ParameterType.TransactionMessageId] = transactionMessageId.ToString ();
				bag[ParameterType.MachineId] = TrackingIDs.GetMachineGUID ();
				DateTime dtEventTime = DateTime.UtcNow;
				bag[ParameterType.EventTime] = Misc.FormatDateTime (dtEventTime);
				bag[ParameterType.Message] = message;
				bag[ParameterType.Details] = details;
				bag[ParameterType.Category] = category.ToString ();
				bag[ParameterType.EnterpriseFlag] = "0";
				bag[ParameterType.OsVersion] = Versions.GetOSVersion ();
				// Unlike LogDebugMessage, DatabaseId is left unset when no id is supplied instead
				// of being set to an empty string.
				if (datbaseID.HasValue) {
					bag[ParameterType.DatabaseId] = datbaseID.ToString ();
				}
				bag[ParameterType.DatabaseVersion] = "";
				TokenManager.TokenManager tokenManager = TokenManager.TokenManager.Instance;
				if (tokenManager != null) {
					bag[ParameterType.TokenMessageId] = tokenManager.TokenGuid.ToString ();
				}
				// InAWT is always "True" here, from bool.ToString.
				bag[ParameterType.InAWT] = true.ToString ();
				bag[ParameterType.BrowserVersion] = browser;
				bag[ParameterType.WebSite] = url;
				bag[ParameterType.PSREventCode] = ErrorInfo;
				bag[ParameterType.AdditionalInfo] = AdditionalInfo;
				// Sending happens on a new thread, so this method returns the id at once.
				// IsBackground false makes it a foreground thread, so the process does not exit
				// until the report attempt finishes.
				Thread psrDataThread = new Thread (SpawnPSRData);
				psrDataThread.Name = "SpawnPSRData";
				psrDataThread.IsBackground = false;
				psrDataThread.Start (bag);
			} catch {
				;
			}
			return transactionMessageId;
		}

		/// <summary>
		/// Runs on the thread started by LogPSRData. It asks the PSR site whether sending is
		/// allowed for the bag's database id and reports only when the returned status is
		/// non-empty, copying the bag's whole raw parameter array into the reporter's bag. An
		/// argument that is not a LoggingParametersBag becomes null through "as", the next
		/// dereference throws, and the catch drops it.
		/// </summary>
		private static void SpawnPSRData (object bag) {
			try {
				LoggingParametersBag lgBag = bag as LoggingParametersBag;
				ProblemSiteReporter.LoggingParametersBag plogbag = new ProblemSiteReporter.LoggingParametersBag ();
				ProblemSiteReporter.ProblemSite psrsite = new ProblemSiteReporter.ProblemSite ();
				WebsiteURISettingProvider provider = new WebsiteURISettingProvider ();
				// The reporter endpoint comes from WebsiteURISettingProvider, not from the HTTP
				// queue's settings.
				psrsite.Url = provider.GetPSRURL ();
				String status = psrsite.AllowSendPSR (lgBag.BagParams[(int) ParameterType.DatabaseId]);
				if (!System.String.IsNullOrEmpty (status)) {
					plogbag.LogParams = lgBag.BagParams;
					psrsite.Report (plogbag);
				}
				lgBag = null;
				plogbag = null;
			} catch {
				;
			}
		}

		/// <summary>
		/// Sends a failed sign-in report through TrackingService instead of the HTTP queue. A null
		/// fv makes the message line throw, and the empty catch drops the report.
		/// </summary>
		public static void SendPSR (string currentPageUrl, FavoriteInfo fv, string dataWithHtml, Exception ex) {
			//Seems that Log service wants as string. I do not want to log PsrData from IDVault as is done in other code in this file.  
			try {
				string message = string.Format ("PSR Data: Failed Sign In - {0} (dbid = {1})", fv.DisplayName, fv.DatabaseId.ID);
				string url = currentPageUrl;

				// Build tracker params:
				string appVersion = "IDVault Secure View";
				string details = "";
				if (ex != null) {
					// With an exception the details read: message, two newlines, "Trace :", then
					// the stack trace; without one they stay empty.
					details = ex.Message + Environment.NewLine + Environment.NewLine + "Trace :" + ex.StackTrace;
				}

				// The tracker's arguments are positional, and the trailing comments name each one.
				// The database id is cast from the favorite's id, the database version is null,
				// and inAWT is true.
				TrackingService.Current.Submit (new PsrDataTracker (
					Assembly.GetEntryAssembly ().GetName ().Version.ToString (), // swVersion
					LogLevelType.Error.ToString (),               // logLevel
					System.Guid.NewGuid (),                       // transactionMessageVersion
					System.DateTime.UtcNow,                       // eventTime 
					message,
					"",                                         // messageDetail
					LogDebugMessageCategory.PSRFailure.ToString (),       // category
					"0",                                        // enterpriseFlag
					Versions.GetOSVersion (),                   // osVersion
					(int) fv.DatabaseId.ID,                 // databaseId
					null,                                       // databaseVersion
					true,                                       // inAWT (Boolean)
					appVersion,
					url,
					details,
					dataWithHtml));
			} catch {
			}
		}

		/// <summary>
		/// Post event data to the HTTP message queue. 
		/// </summary>
		/// <param name="bag"></param>
		/// <param name="serviceName"></param>
		private static void EnqueueHTTPQueueItem (LoggingParametersBag bag, PlainHTTPLogMessageQueueItem.LoggingService serviceName) {
			// The item is built even when the queue is not ready; if queueFilePath is still null
			// it is then discarded without any signal.
			try {
				PlainHTTPLogMessageQueueItem httpItem = new PlainHTTPLogMessageQueueItem (bag, serviceName);

				if (queueFilePath != null) {
					PlainHTTPClientMessageQueue messageQueue = LoggingHelper.HttpMessageQueue (queueFilePath);
					messageQueue.Enqueue (httpItem);
				}
			} catch (QueueSizeLimitReachedException) {
				// Swallow the queue size limit exception we're about to discard the item
				// anyway.
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Sends an uninstall record straight to the service with a synchronous GET instead of
		/// through the queue. There is no catch, so network failures reach the caller.
		/// </summary>
		public static void LogUninstallIDVault (string machineID, string TokenID) {
			WebsiteURISettingProvider provider = new WebsiteURISettingProvider ();
			String URL = provider.ServiceURIRootPath;
			// The query string is built by plain concatenation of the service root, the fixed
			// path, the machine id and the token id, exactly as given.
			HttpWebRequest request = (HttpWebRequest) WebRequest.Create (URL + "mqweb_ips_1_0/loginstall.aspx?id=" + machineID + "&logdata=Uninstall App :" + TokenID);
			request.UserAgent = "Mozilla/4.0+";
			request.Method = "GET";
			// GetResponse throws WebException for error status codes. The response and its stream
			// are opened and disposed without being read, because only the request is needed.
			using (HttpWebResponse response = (HttpWebResponse) request.GetResponse ()) {
				using (Stream responseStream = response.GetResponseStream ()) {
				}

			}
		}

		public static Guid LogDnssecAction (bool turnedOn, int sourceOfAction, int whatCausedAction) {
			Guid eventId = System.Guid.NewGuid ();
			try {
				LoggingParametersBag bag = new LoggingParametersBag ();
				// The DNSSEC state becomes "1" or "0", and source and cause are stored as decimal
				// text.
				bag[ParameterType.DnssecOn] = turnedOn ? "1" : "0";
				bag[ParameterType.DnssecActionSource] = sourceOfAction.ToString ();
				bag[ParameterType.DnssecActionCause] = whatCausedAction.ToString ();
				TokenManager.TokenManager tokenManager = TokenManager.TokenManager.Instance;
				// When an instance exists but has no vault token, the PartnerNumber read throws
				// and the catch drops the whole record.
				if (tokenManager != null) {
					bag[ParameterType.PartnerNumber] = tokenManager.IDVaultToken.PartnerNumber.ToString ();
					bag[ParameterType.TokenMessageId] = tokenManager.TokenGuid.ToString ();
				}
				bag[ParameterType.SoftwareVersion] = System.Reflection.Assembly.GetEntryAssembly ().GetName ().Version.ToString ();
				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.DnssecAction);
			} catch {
				;
			}
			return eventId;
		}

		/// <summary>
		/// The DNS and gateway strings are stored exactly as given. The partner number is added
		/// only when a TokenManager instance exists, with the same throw-and-drop outcome as
		/// LogDnssecAction when it has no vault token.
		/// </summary>
		public static Guid LogDnsServerInfo (string strDnsServerIpsFromWindows, string strDnsServerIpActual, string strServerDomainActual, string strGatewayIpAddressesFromWindows) {
			Guid eventId = System.Guid.NewGuid ();
			try {
				LoggingParametersBag bag = new LoggingParametersBag ();
				bag[ParameterType.DnsServerIpsFromWindows] = strDnsServerIpsFromWindows;
				bag[ParameterType.DnsServerIpActual] = strDnsServerIpActual;
				bag[ParameterType.DnsServerDomainActual] = strServerDomainActual;
				bag[ParameterType.GatewayIpAddressesFromWindows] = strGatewayIpAddressesFromWindows;
				TokenManager.TokenManager tokenManager = TokenManager.TokenManager.Instance;
				if (tokenManager != null) {
					bag[ParameterType.PartnerNumber] = tokenManager.IDVaultToken.PartnerNumber.ToString ();
				}
				bag[ParameterType.MachineId] = TrackingIDs.GetMachineGUID ();
				bag[ParameterType.SoftwareVersion] = System.Reflection.Assembly.GetEntryAssembly ().GetName ().Version.ToString ();
				EnqueueHTTPQueueItem (bag, PlainHTTPLogMessageQueueItem.LoggingService.DnsServerInfo);
			} catch {
				;
			}
			return eventId;
		}

		/// <summary>
		/// In portable mode the queue file lives in the virtual storage folder; otherwise it lives
		/// in the app data folder. The file name is the same in both cases.
		/// </summary>
		public static String HttpMessageQueueFilePath {
			get {
				// Check if IDVault is registered as a portable application and get app data accordingly   
				if (TokenManager.TokenManager.IsPortableIDVault)
					return TokenManager.TokenManager.VirtualIDVaultStorageFolder + System.IO.Path.DirectorySeparatorChar + "PlainHTTPMessageQueueIDVault.txt";
				else
					return IO.GetIDVaultAppDataFolder () + System.IO.Path.DirectorySeparatorChar + "PlainHTTPMessageQueueIDVault.txt";
			}
		}

		/// <summary>
		/// Always under the app data folder, even in portable mode, and in a file separate from the
		/// main queue. Since only one queue exists per process, this path takes effect only if it
		/// is the first one passed to HttpMessageQueue.
		/// </summary>
		public static String HttpMessageQueueSecureViewFilePath {
			get {
				return IO.GetIDVaultAppDataFolder () + System.IO.Path.DirectorySeparatorChar + "PlainHTTPMessageQueueSecureView.txt";
			}
		}
	}
}
