using System;
using System.ComponentModel;
using System.Threading;
using MellaTor.IdVaultCore.DataStore;
using MellaTor.IdVaultCore.FavoriteInfoNS;
using MellaTor.IdVaultCore.SignOn;
using MellaTor.Stubs.IEBrowser;
using Xunit;

namespace IdVaultCore.Tests
{
    [Collection("Vault")]
    public class SignOnTests
    {
        /// <summary>
        /// Form is rooted at the document, while User and Pass are relative to the form, each
        /// element picked out by attribute tests joined with '|'.
        /// </summary>
        private const string Form = @"\HTML\BODY\FORM[@id='f']";
        private const string User = @"..\FORM[@id='f']\INPUT[@name='user'|@type='text']";
        private const string Pass = @"..\FORM[@id='f']\INPUT[@name='pass'|@type='password']";

        /// <summary>
        /// The login page posts its user field to signon/step1; the answer a test sets for that
        /// path becomes the second page.
        /// </summary>
        private static readonly string LoginPage = Pages.Write("login.html",
            "<form id='f' method='post' action='" + ServerFixture.Root + "signon/step1'><input type='text' name='user'>" +
            "<input type='submit' id='go' value='Next'></form>");

        private readonly ServerFixture server;

        public SignOnTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Runs one sign-on to completion and returns the worker's error, or null; the completed
        /// handler sets the event, and the ten-second wait fails the test instead of hanging if
        /// sign-on never finishes.
        /// </summary>
        private static Exception SignOn(FavoriteInfo favorite)
        {
            Exception error = null;
            using (ManualResetEvent done = new ManualResetEvent(false))
            using (IEBrowser browser = new IEBrowser())
            {
                RunWorkerCompletedEventHandler completed = (sender, e) => { error = e.Error; done.Set(); };
                new SiteSignOn(favorite).StartSignOnInBrowser(completed, true, browser);
                Assert.True(done.WaitOne(10000));
            }
            return error;
        }

        [Fact]
        public void SignsOnThroughEachPageOfTheSite()
        {
            server.SetAnswer("signon/step1", "<html><body><form id='f' method='post' action='/signon/done'>" +
                "<input type='password' name='pass'></form></body></html>");
            // Steps go in page order: the first two pairs act on the login page and the last two
            // on the page step1 answers with, each pair being a path line then its value line,
            // empty after the form and submit paths.
            string options = string.Join("\n", new[]
            {
                "g" + Form + @"\INPUT[@id='go'|@type='submit']", "", "t" + User, "alice",
                "g" + Form, "", "p" + Pass, "s3cret"
            });

            Assert.Null(SignOn(new FavoriteInfo(LoginPage, options, SiteInfo.SignOnNeeds.none, "Bank", new DatabaseId("150"))));
            // Messages is enough here without waiting, because the second page could only have
            // posted to done after step1 had been answered.
            Assert.Contains("signon/step1\tuser=alice", server.Messages("signon/step1"));
            Assert.Equal(new[] { "signon/done\tpass=s3cret" }, server.WaitForMessages("signon/done", 1));
        }

        [Fact]
        public void AFieldTheSiteLacksFaultsTheSignOnAndADeclinedValueCancelsIt()
        {
            using (IEBrowser browser = Pages.Show(LoginPage))
            {
                // The login page has no password input, so the Pass step faults the pass with
                // SignOnOptionNotOnFormException.
                FavoriteInfo missing = new FavoriteInfo(LoginPage, "g" + Form + "\n\nt" + Pass + "\nx\n", SiteInfo.SignOnNeeds.none, "Bank", new DatabaseId("150"));
                SiteSignOn.SecureViewLogonSubmit(browser.HTMLDocument, missing, null);
                Assert.IsType<SignOnOptionNotOnFormException>(SiteSignOn.SignOnException);
                Assert.True(SiteSignOn.m_bSignOnFaulted);

                // A pass that stops early without a fault does not keep the earlier pass's fault.
                FavoriteInfo optional = new FavoriteInfo(LoginPage, "g" + Form + @"\INPUT[@id='go'|@type='submit'|@__optional='true']" + "\n\nt" + User + "\nalice\n", SiteInfo.SignOnNeeds.none, "Bank", new DatabaseId("150"));
                SiteSignOn.SecureViewLogonSubmit(browser.HTMLDocument, optional, null);
                Assert.Null(SiteSignOn.SignOnException);
                Assert.False(SiteSignOn.m_bSignOnFaulted);

                // With an empty form path and the submit info removed, the pass finds nothing to
                // act on and is still faulted as not on the form.
                FavoriteInfo nothing = new FavoriteInfo(LoginPage, "g\n\n", SiteInfo.SignOnNeeds.none, "Bank", new DatabaseId("150"));
                nothing.CurrentPage.SubmitFormInfo = null;
                SiteSignOn.SecureViewLogonSubmit(browser.HTMLDocument, nothing, null);
                Assert.IsType<SignOnOptionNotOnFormException>(SiteSignOn.SignOnException);
                Assert.True(SiteSignOn.m_bSignOnFaulted);

                // A text step whose value is empty gives SignOnOptionNeededException in this
                // direct call.
                FavoriteInfo needed = new FavoriteInfo(LoginPage, "g" + Form + "\n\nt" + User + "\n\n", SiteInfo.SignOnNeeds.none, "Bank", new DatabaseId("150"));
                SiteSignOn.SecureViewLogonSubmit(browser.HTMLDocument, needed, null);
                Assert.IsType<SignOnOptionNeededException>(SiteSignOn.SignOnException);

                // An empty form path with a real field step reports the form itself as missing.
                FavoriteInfo noForm = new FavoriteInfo(LoginPage, "g\n\nt" + User + "\nalice\n", SiteInfo.SignOnNeeds.none, "Bank", new DatabaseId("150"));
                SiteSignOn.SecureViewLogonSubmit(browser.HTMLDocument, noForm, null);
                Assert.IsType<MissingSignOnFormException>(SiteSignOn.SignOnException);
            }

            Assert.IsType<SignOnOptionNotOnFormException>(SignOn(new FavoriteInfo(LoginPage, "g" + Form + "\n\nt" + Pass + "\nx\n", SiteInfo.SignOnNeeds.none, "Bank", new DatabaseId("150"))));

            FavoriteInfo declined = new FavoriteInfo(LoginPage, "g" + Form + "\n\nt" + User + "\n\n", SiteInfo.SignOnNeeds.none, "Bank", new DatabaseId("150"));
            // A prompt callback returning null stands for the user declining; the count taken
            // first lets the test show nothing more was posted to step1.
            declined.RemoteElementUI = (type, owner, favorite, prompt) => null;
            int posted = server.Messages("signon/step1").Length;
            Assert.IsType<UserCancelException>(SignOn(declined));
            Assert.Equal(posted, server.Messages("signon/step1").Length);
        }
    }
}
