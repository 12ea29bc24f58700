using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using MellaTor.CommonDotNET.ClientServerComponents;
using MellaTor.CommonDotNET.HTTPServiceOperation;
using MellaTor.IdVaultCore.HTTPServiceOperation;
using MellaTor.IdVaultCore.Properties;
using MellaTor.ValbeNor.HTTPServiceOperation;
using Xunit;

namespace IdVaultCore.Tests
{
    [Collection("Vault")]
    public class WebServicesTests
    {
        private readonly ServerFixture server;

        public WebServicesTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void PartnerConfigurationIsServedFromTheDataFolder()
        {
            // The config is serialised into the data folder under the name the server serves it
            // from; the operation must return it field for field.
            var config = new AldeVioServiceConfig { SignOnPageUrl = "http://127.0.0.1:8731/signon.html" };
            config.SignOnPageXPathElements = new System.Collections.Generic.List<string> { "//INPUT[@id='user']", "//INPUT[@id='pass']" };
            using (var writer = new StreamWriter(Path.Combine(server.DataFolder, "AldeVioServiceConfig.xml")))
            {
                new XmlSerializer(typeof(AldeVioServiceConfig)).Serialize(writer, config);
            }

            AldeVioServiceConfig served = new HTTPServiceOperationAldeVioConfig(21, "token-1").GetConfig();

            Assert.Equal("http://127.0.0.1:8731/signon.html", served.SignOnPageUrl);
            Assert.Equal("//INPUT[@id='pass']", served.SignOnPageXPathElements[1]);
            // The request posts form fields: PartnerID 21 and the token id given to the operation.
            Assert.Contains("Configuration/ConfigFetcher\tPartnerID=21&TokenID=token-1", server.Messages("Configuration/ConfigFetcher"));
        }

        [Fact]
        public void CgpsAndDnssecConfigurationsAreServedOnlyWhenTheirFilesExist()
        {
            // Before its file exists the operation returns null rather than an empty config.
            Assert.Null(new HTTPServiceOperationCGPSConfig(21, "token-2").GetConfig());

            File.WriteAllText(Path.Combine(server.DataFolder, "CGPSConfig.xml"), "<CGPSConfig />");
            File.WriteAllText(Path.Combine(server.DataFolder, "DnssecInfoResults.xml"), "<DnssecInfoResults />");

            Assert.NotNull(new HTTPServiceOperationCGPSConfig(21, "token-2").GetConfig());
            Assert.NotNull(new HTTPServiceOperationGetDNSSecData(21).GetDNSSecData());
            // The DNSSEC request carries an empty AuthTokenID, the operation being built from the
            // partner id alone.
            Assert.Contains("Configuration/DnssecData\tPartnerID=21&AuthTokenID=", server.Messages("Configuration/DnssecData"));
        }

        [Fact]
        public void SubscriptionQuestionsAreAnsweredUnpaidUntilTheTestSetsAnAnswer()
        {
            Assert.Equal(AldeVioServiceConfig.SubscriptionStatus.NoAcct, new HTTPServiceOperationAldeVioSubscriptionStatus("token-3").Status);
            Assert.Equal(IDServiceProductType.NONE, new HTTPServiceOperationGetIDServiceProductType("token-3").IDServiceProductType);
            Assert.False(new HTTPServiceOperationGetSubscriberCodeUsage("code-3").WasSubscriberIDUsedBefore);
            Assert.False(new HTTPServiceOperationUpdateSubscription("serial-3", "code-3").UpdateSubscription());

            // The server answers with raw words; the client maps "Active" to Active, "Success" to
            // true and "IDGP" to Complete, which TranslateProductType shows as "Premier".
            server.SetAnswer("Subscription/SubscriptionStatus", "Active");
            server.SetAnswer("Subscription/UpdateSubscription", "Success");
            server.SetAnswer("Subscription/IDServiceProductType", "IDGP");
            try
            {
                Assert.Equal(AldeVioServiceConfig.SubscriptionStatus.Active, new HTTPServiceOperationAldeVioSubscriptionStatus("token-3").Status);
                Assert.True(new HTTPServiceOperationUpdateSubscription("serial-3", "code-3").UpdateSubscription());
                IDServiceProductType? productType = new HTTPServiceOperationGetIDServiceProductType("token-3").IDServiceProductType;
                Assert.Equal(IDServiceProductType.Complete, productType);
                Assert.Equal("Premier", HTTPServiceOperationGetIDServiceProductType.TranslateProductType(productType.Value));
            }
            finally
            {
                // Restored in finally so a failed assertion cannot leave later tests seeing a paid
                // account.
                server.SetAnswer("Subscription/SubscriptionStatus", "NOACCT");
                server.SetAnswer("Subscription/UpdateSubscription", "Failed");
                server.SetAnswer("Subscription/IDServiceProductType", "NONE");
            }
            // Checked after restoring, since the log keeps earlier requests; TokenSerialNumber and
            // SubscriptionCode are the posted fields.
            Assert.Contains("Subscription/UpdateSubscription\tTokenSerialNumber=serial-3&SubscriptionCode=code-3", server.Messages("Subscription/UpdateSubscription"));
        }

        [Fact]
        public void ADeadServerGivesEachOperationsFailureResult()
        {
            // No server is expected to answer here, so each operation gives its failure value: a
            // null config, None status rather than NoAcct, and false for both questions.
            Settings.Default["ServiceURIRootPath"] = "http://127.0.0.1:9/";
            try
            {
                Assert.Null(new HTTPServiceOperationAldeVioConfig(21, "token-4").GetConfig());
                Assert.Equal(AldeVioServiceConfig.SubscriptionStatus.None, new HTTPServiceOperationAldeVioSubscriptionStatus("token-4").Status);
                Assert.False(new HTTPServiceOperationGetSubscriberCodeUsage("code-4").WasSubscriberIDUsedBefore);
                Assert.False(new HTTPServiceOperationUpdateSubscription("serial-4", "code-4").UpdateSubscription());

                // A server that takes the connection and never answers: the product type query
                // gives up after its time limit.
                TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
                silent.Start();
                try
                {
                    // Port 0 let the system pick a free port; the listener is started but never
                    // accepts or reads, so the request connects and then waits.
                    Settings.Default["ServiceURIRootPath"] = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/";
                    Stopwatch watch = Stopwatch.StartNew();
                    Assert.Null(new HTTPServiceOperationGetIDServiceProductType("token-4").IDServiceProductType);
                    // The 20-second bound fails the test if the query does not give up on its own
                    // time limit.
                    Assert.InRange(watch.Elapsed.TotalSeconds, 0, 20);
                }
                finally
                {
                    silent.Stop();
                }
            }
            finally
            {
                // The setting is process-wide, so it must return to the fixture root for every
                // other test using the server.
                Settings.Default["ServiceURIRootPath"] = ServerFixture.Root;
            }
        }
    }
}
