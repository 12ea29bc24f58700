/*
 * Checks that logging calls and trackers reach the test server fixture, which records each message
 * as the service path, a tab, then a query string. LoggingHelper events are read back by service
 * path and field name. IPC logging is checked against the vault program's own record. Trackers are
 * followed through a category filter, heartbeats and the switch back to the original tracking
 * service. The class is in the "Vault" collection, so xUnit runs it one test at a time alongside
 * the collection's other classes and passes in the shared server and vault fixtures.
 */
using System;
using System.Threading;
using System.Web;
using MellaTor.CommonDotNET.WebClientServices;
using MellaTor.IdVaultCore.IPC;
using MellaTor.IdVaultCore.Tracking;
using MellaTor.IdVaultCore.Tracking.Trackers;
using MellaTor.IdVaultCore.Utils;
using MellaTor.IdVaultCore.WebServiceWrappers;
using Xunit;
using TrackingEvents = MellaTor.PluginCore.EventDelegates.Utils.Tracking;

namespace IdVaultCore.Tests
{
    [Collection("Vault")]
    public class LoggingTrackingTests
    {
        private readonly ServerFixture server;
        private readonly VaultFixture vault;

        public LoggingTrackingTests(ServerFixture server, VaultFixture vault)
        {
            this.server = server;
            this.vault = vault;
        }

        /// <summary>
        /// Reads one field of a captured message by parsing everything after the first tab as a
        /// query string. For "Logging/AccountEvent\tMessage=first" and name "Message" it returns
        /// "first". A missing field gives null, and a message with no tab is parsed whole, because
        /// IndexOf's -1 plus one is zero.
        /// </summary>
        private static string Value(string message, string name)
        {
            return HttpUtility.ParseQueryString(message.Substring(message.IndexOf('\t') + 1))[name];
        }

        [Fact]
        public void LoggingHelperSendsItsEventsThroughTheQueueAndTheVaultProgram()
        {
            LoggingHelper.LogSoftwareVersionEvent("7.7.7");
            LoggingHelper.LogClientRestart(vault.TokenGuid, true);
            LoggingHelper.LogUninstallIDVault("machine-1", "token-1");

            // The server's message log is shared with other tests, so the version message is
            // picked by its value rather than by its position.
            string version = Array.Find(server.WaitForMessages("Logging/SoftwareVersion", 1), m => Value(m, "SoftwareVersion") == "7.7.7");
            Assert.Equal(TrackingIDs.GetMachineGUID(), Value(version, "MachineId"));
            Assert.Equal(Versions.GetOSVersion(), Value(version, "OsVersion"));
            string restart = Assert.Single(server.WaitForMessages("Logging/ClientRestarts", 1));
            Assert.Equal(vault.TokenGuid.ToString(), Value(restart, "TokenMessageId"));
            Assert.Equal("True", Value(restart, "ClientRestarted"));
            Assert.Contains(server.Messages("mqweb_ips_1_0/loginstall.aspx"), m => m.Contains("id=machine-1"));

            IdVaultIPC vaultProgram = new IdVaultIPC(vault.Token);
            LoggingParametersBag bag = new LoggingParametersBag();
            bag[ParameterType.Message] = "through the vault";
            LoggingHelper.SendLoggingPropertyBagIPC(vaultProgram, bag);
            // Assert.Same shows that the bag reaches the vault program's LoggedMessages as the
            // very same object.
            Assert.Same(bag, Assert.Single(vaultProgram.LoggedMessages));
        }

        [Fact]
        public void TrackersGoToTheTrackingServiceUnlessTheirCategoryIsRefused()
        {
            TrackingService.Initialize();
            // This filter refuses only the ScanAccounts category, so the ScanAccountsTracker fired
            // below should be held back while the debug message goes through.
            MellaTor.PluginCore.EventDelegates.Delegates.Func<string, bool> allowed = name => name != "ScanAccounts";
            TrackingEvents.CheckWhetherTrackingCategoryIsAllowed += allowed;
            try
            {
                TrackingEvents.FireSubmit(new ScanAccountsTracker());
                TrackingService.Current.Submit(new DebugMessageTracker("Info", "Test", "tracked message", "details", 1768,
                    Guid.NewGuid(), DateTime.UtcNow, "1.0", "0", "os", "browser", null));
                // Only one Tracking/Submit message is expected at this point, and its Payload
                // field holds the XML that the next lines search.
                string entity = Value(Assert.Single(server.WaitForMessages("Tracking/Submit", 1)), "Payload");
                Assert.Contains("<CategoryId>2</CategoryId>", entity);
                Assert.Contains("<TrackValue>tracked message</TrackValue>", entity);
                Assert.Contains("<CategoryId>1</CategoryId>", entity);
                Assert.Contains("<DeviceKey>" + vault.TokenGuid + "</DeviceKey>", entity);

                TrackingService.Current.StartTrackingHeartbeats(null);
                // The heartbeat is the second Tracking/Submit message, and its device key is the
                // machine GUID rather than the vault token's GUID.
                string heartbeat = Value(server.WaitForMessages("Tracking/Submit", 2)[1], "Payload");
                Assert.Contains("<DeviceKey>" + TrackingIDs.GetMachineGUID() + "</DeviceKey>", heartbeat);
                Assert.DoesNotContain("<CategoryId>2</CategoryId>", heartbeat);

                TrackingEvents.FireSetToUseOriginalTrackingService();
                TrackingService.Current.Submit(new SoftwareVersionTracker { SoftwareVersion = { Value = "8.8.8" } });
                Assert.Contains(server.WaitForMessages("Logging/SoftwareVersion", 2), m => Value(m, "SoftwareVersion") == "8.8.8");
                // The pause gives any stray Tracking/Submit post time to arrive. The count staying
                // at two then shows that the software version went only to the Logging service
                // after the switch.
                Thread.Sleep(300);
                Assert.Equal(2, server.Messages("Tracking/Submit").Length);
            }
            finally
            {
                // Removing the filter stops it from refusing categories in later tests of the
                // collection.
                TrackingEvents.CheckWhetherTrackingCategoryIsAllowed -= allowed;
            }
        }
    }
}
