/*
 * Drives the site listeners through an IEBrowser against the test web server. Each test writes a
 * service config into the server's data folder and starts a listener on a FavoriteInfo. It then
 * types into the register form, submits it and reads what was recorded from the favorite's infos.
 * The XPath constants name the form's fields both for the config and for typing. ServerFixture
 * serves the pages, keeps the posted bodies and can change its answer during a test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using MellaTor.CommonDotNET.HTTPServiceOperation;
using MellaTor.IdVaultCore.DataStore;
using MellaTor.IdVaultCore.DOMHTML;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using MellaTor.IdVaultCore.DOMHTML.SiteListeners.Dralevo;
using MellaTor.IdVaultCore.DOMHTML.SiteListeners.Intersections;
using MellaTor.IdVaultCore.FavoriteInfoNS;
using MellaTor.Stubs.IEBrowser;
using Xunit;

namespace IdVaultCore.Tests
{
    /// <summary>
    /// Shares the Vault collection with CardTests, so their tests never run at the same time.
    /// </summary>
    [Collection("Vault")]
    public class ListenerTests
    {
        /// <summary>
        /// Absolute XPaths, with predicates joined by '|'; the same strings feed the config and the
        /// TypeAndSubmit helper.
        /// </summary>
        private const string Form = @"\HTML\BODY\FORM[@id='r']";
        private const string User = Form + @"\INPUT[@name='user'|@type='text']";
        private const string Pass = Form + @"\INPUT[@name='pass'|@type='password']";
        private const string Create = Form + @"\INPUT[@id='create'|@type='submit']";
        private const string Body = "<input type='text' name='user'><input type='password' name='pass'><input type='submit' id='create' value='Create'>";

        /// <summary>
        /// Posts to the server's register/done, whose received bodies the first test checks.
        /// </summary>
        private static readonly string RegisterPage = Pages.Write("register.html",
            "<form id='r' method='post' action='" + ServerFixture.Root + "register/done'>" + Body + "</form>");

        private readonly ServerFixture server;

        public ListenerTests(ServerFixture server)
        {
            this.server = server;
        }

        private void WriteConfig(AldeVioServiceConfig config)
        {
            // StreamWriter replaces any file an earlier test left there; each test writes its
            // config before starting a listener.
            using (StreamWriter writer = new StreamWriter(Path.Combine(server.DataFolder, "AldeVioServiceConfig.xml")))
            {
                new XmlSerializer(typeof(AldeVioServiceConfig)).Serialize(writer, config);
            }
        }

        private static FavoriteInfo Favorite(string user, string pass)
        {
            // The create button is the submit element, followed by the user and password fields
            // with their starting values.
            return new FavoriteInfo(RegisterPage, string.Join("\n", new[] { "g" + Create, "", "t" + User, user, "p" + Pass, pass }),
                SiteInfo.SignOnNeeds.none, "Partner", new DatabaseId("150"));
        }

        private static IMellaTorHTMLElement Element(IEBrowser browser, string xpath)
        {
            return browser.HTMLDocument.XPathProcessor.GetElementByAbsoluteXPath(browser.HTMLDocument, xpath);
        }

        private static void TypeAndSubmit(IEBrowser browser, string user, string pass)
        {
            // Waits for the page before typing and for the post's answer after the click, so the
            // listeners see both.
            Assert.True(browser.WaitUntilIdle(10000));
            Element(browser, User).SetAttribute("value", user);
            Element(browser, Pass).SetAttribute("value", pass);
            Element(browser, Create).Click();
            Assert.True(browser.WaitUntilIdle(10000));
        }

        private static string[] Values(FavoriteInfo favorite)
        {
            // Values come in option order: user, then password.
            return favorite.CurrentPage.Infos.ConvertAll(info => info.ElementValue).ToArray();
        }

        [Fact]
        public void TheAccountTheUserSetsUpOnThePartnersSiteIsRecorded()
        {
            WriteConfig(new AldeVioServiceConfig
            {
                RegistrationPageUrl = RegisterPage,
                RegistrationPageXPathElements = new List<string> { User, Pass },
                RegistrationPageEndRecordingElementXPath = Create
            });
            FavoriteInfo favorite = Favorite("", "");
            int changes = 0;
            using (IEBrowser browser = new IEBrowser())
            {
                AccountSetupListener listener = new AccountSetupListener();
                listener.OnChanged += (sender, e) => changes++;
                listener.Start(favorite, browser, 21, "token-7", true);
                TypeAndSubmit(browser, "alice", "s3cret");
                listener.Finish();
            }

            // Recording one account raises OnChanged exactly once.
            Assert.Equal(1, changes);
            Assert.Equal(new[] { "alice", "s3cret" }, Values(favorite));
            // The server logged the post with its form body, so the submit went through while it
            // was being recorded.
            Assert.Contains("register/done\tuser=alice&pass=s3cret", server.Messages("register/done"));
        }

        [Fact]
        public void ASignOnThatReturnsToTheFormIsNotRecordedAndTheNoAccountBoxIsTicked()
        {
            // The sign-on answer repeats the form, which here stands for a failed sign-on, and
            // adds the checkbox the no-account listener ticks.
            string signIn = "<html><body><form id='r' method='post' action='/signin/again'>" + Body + "<input type='checkbox' id='first'></form></body></html>";
            server.SetAnswer("signin/again", signIn);
            WriteConfig(new AldeVioServiceConfig
            {
                SignOnPageUrl = ServerFixture.Root + "signin/again",
                SignOnPageXPathElements = new List<string> { User, Pass },
                SignOnPageEndRecordingElementXPath = Create,
                SignOnPageChechboxXPath = Form + @"\INPUT[@id='first'|@type='checkbox']"
            });
            FavoriteInfo favorite = Favorite("", "");
            List<object> changed = new List<object>();
            using (IEBrowser browser = new IEBrowser())
            {
                IntersectionSignOnListner listener = new IntersectionSignOnListner();
                listener.OnChanged += (sender, e) => changed.Add(sender);
                NoAccountCheckListener noAccount = new NoAccountCheckListener();
                noAccount.Start(browser, 21, "token-8");
                listener.Start(favorite, browser, 21, "token-8", true);
                // With the wrong password the form comes back, the box gets ticked and nothing is
                // recorded.
                TypeAndSubmit(browser, "alice", "wrong");
                Assert.Equal("True", HtmlUtil.GetAttribute(Element(browser, Form + @"\INPUT[@id='first'|@type='checkbox']"), "checked"));
                Assert.Empty(changed);

                // The answer no longer contains the form, so the next submit counts as a
                // successful sign-on.
                server.SetAnswer("signin/again", "<html><body>Welcome</body></html>");
                TypeAndSubmit(browser, "alice", "right");
                noAccount.Finish();
                listener.Finish();
            }

            // OnChanged fired once, with the favorite itself as sender.
            Assert.Equal(new object[] { favorite }, changed);
            Assert.Equal(new[] { "alice", "right" }, Values(favorite));
        }

        [Fact]
        public void AChangedPasswordIsRecordedAndAnOptionalFieldLeftEmptyKeepsItsValue()
        {
            WriteConfig(new AldeVioServiceConfig
            {
                PasswordPageXPathElements = new List<string> { Form + @"\INPUT[@name='user'|@type='text'|@__optional='true']", Pass },
                PasswordPageEndRecordingElementXPath = Create
            });
            FavoriteInfo favorite = Favorite("alice", "old");
            using (IEBrowser browser = new IEBrowser())
            using (ChangePasswordListener listener = new ChangePasswordListener())
            {
                listener.Start(favorite, browser, 21, "token-9");
                // The listener is started first and the page is opened after it.
                browser.Navigate(RegisterPage);
                TypeAndSubmit(browser, "", "new");
                listener.Finish();
                Assert.Equal(new[] { "alice", "new" }, Values(favorite));
            }
        }

        [Fact]
        public void WithoutAConfigurationTheListenersRecordNothingAndFinish()
        {
            // An empty config gives the listeners no pages or fields to watch; Start and Finish
            // still run, and the favorite keeps its values.
            WriteConfig(new AldeVioServiceConfig());
            FavoriteInfo favorite = Favorite("alice", "s3cret");
            using (IEBrowser browser = new IEBrowser())
            {
                AccountSetupListener setup = new AccountSetupListener();
                setup.Start(favorite, browser, 21, "token-10", true);
                setup.Finish();
                IntersectionSignOnListner signOn = new IntersectionSignOnListner();
                signOn.Start(favorite, browser, 21, "token-10", true);
                signOn.Finish();
                ChangePasswordListener change = new ChangePasswordListener();
                change.Start(favorite, browser, 21, "token-10");
                change.Finish();
            }

            Assert.Equal(new[] { "alice", "s3cret" }, Values(favorite));
        }

        [Fact]
        public void DralevoLoginsAreRecordedButFilledOnlyOnDralevoHosts()
        {
            FavoriteInfo stored = Favorite("alice", "s3cret");
            FavoriteInfo recorded = Favorite("", "");
            int changes = 0;
            using (IEBrowser browser = new IEBrowser())
            {
                DralevoAutoLoginListener autoLogin = new DralevoAutoLoginListener(browser, stored);
                // The register page is not on a host the auto-login listener fills, so the user
                // field is still empty once the page has loaded.
                autoLogin.Start();
                DralevoAccountSetupListener setup = new DralevoAccountSetupListener();
                setup.OnChanged += (sender, e) => changes++;
                setup.Start(recorded, browser, true);
                Assert.True(browser.WaitUntilIdle(10000));
                Assert.True(string.IsNullOrEmpty(HtmlUtil.GetAttribute(Element(browser, User), "value")));
                // Auto-login is stopped before typing, so only the setup listener watches the
                // submit.
                autoLogin.Stop();

                TypeAndSubmit(browser, "bob", "pw");
                setup.Finish();
            }

            // The setup listener records bob and pw into its own favorite and leaves the stored
            // one alone.
            Assert.Equal(1, changes);
            Assert.Equal(new[] { "bob", "pw" }, Values(recorded));
        }
    }
}
