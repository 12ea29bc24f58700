/*
 * Loads a shared login page into IEBrowser and checks the HTML layer over it; the page has a form,
 * a table, a div box and a frame. The three XPath creators must make and resolve the same paths.
 * The IE wrappers must expose typed elements. DocumentCompleteAction must run its callback after a
 * load, and CookieData must read and remove a cookie. The page is written once for the class, and
 * each test opens its own browser on it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using MellaTor.IdVaultCore.Browser;
using MellaTor.IdVaultCore.DOMHTML;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using MellaTor.IdVaultCore.DOMHTML.MSIEHTML;
using MellaTor.IdVaultCore.DOMHTML.XPath;
using MellaTor.IdVaultCore.DOMHTML.XPath.Chrome;
using MellaTor.IdVaultCore.DOMHTML.XPath.Firefox;
using MellaTor.IdVaultCore.DOMHTML.XPath.MSIE;
using MellaTor.IdVaultCore.Utils;
using MellaTor.Stubs.IEBrowser;
using MellaTor.Web;
using Xunit;

namespace IdVaultCore.Tests
{
    public class PageTests
    {
        /// <summary>
        /// The frame page is written first, as an argument to the outer Write, so its URL can go
        /// into the iframe src. The form holds four controls: a text input, a password field inside
        /// a table, a select and a button.
        /// </summary>
        private static readonly string LoginPage = Pages.Write("login.html",
            "<form id='login' action='done.html'><input type='text' id='user' name='user'>" +
            "<table><tr><td><input type='password' name='pass'></td></tr></table>" +
            "<select name='state'><option value='ca'>California</option><option value='ny'>New York</option></select>" +
            "<img src='logo.png' alt='Logo'><a href='help.html'>Help</a><button type='submit'>Go</button></form>" +
            "<div id='box'><span>a</span><div>b</div><div>c</div></div>" +
            "<iframe src='" + Pages.Write("frame.html", "<form name='inner'><input name='code'></form>") + "'></iframe>");

        [Fact]
        public void EachXPathCreatorMakesAndFollowsPathsInFormsTablesAndFrames()
        {
            IMellaTorHTMLDocument doc = Pages.Show(LoginPage).HTMLDocument;
            IMellaTorHTMLElement user = Pages.ByName(doc, "user");
            IMellaTorHTMLElement pass = Pages.ByName(doc, "pass");

            // The same assertions run for each creator, so all three must agree on path format and
            // lookups.
            foreach (IXPath xpath in new[] { MSIEXPathCreator.Create(), ChromeXPathCreator.Create(), FirefoxXPathCreator.Create() })
            {
                string absolute = xpath.GetXPathFromElement(pass);
                // Absolute paths start at HTML, use backslashes and name the form by its id.
                Assert.StartsWith(@"\HTML\BODY\FORM[@id='login']", absolute);
                Assert.Contains(@"\TABLE\TBODY\TR\TD", absolute);
                // Elements are compared by SourceIndex, their position in document order, rather
                // than by reference.
                Assert.Equal(pass.SourceIndex, xpath.GetElementByAbsoluteXPath(doc, absolute).SourceIndex);

                string formPath = xpath.GetXPathFromElement(doc.GetElementsByTagName("form").item(0, 0) as IMellaTorHTMLElement);
                // Passing true gives a path relative to the form that starts with "..\FORM[...]".
                // GetElementByXPath resolves it against the form's absolute path.
                string relative = xpath.GetXPathFromElement(user, true);
                Assert.StartsWith(@"..\FORM[@id='login']", relative);
                Assert.Equal(user.SourceIndex, xpath.GetElementByXPath(doc, formPath, relative).SourceIndex);
                Assert.True(xpath.IsXPath(relative));
                // The shortened relative path of the password field splits into three
                // backslash-separated parts.
                Assert.Equal(3, xpath.GetShortenedRelativeXPath(xpath.GetXPathFromElement(pass, true)).Split('\\').Length);

                IMellaTorHTMLDocument frame;
                // The path is written from the frame document's own root, and the out parameter
                // returns that document, whose URL ends in frame.html.
                IMellaTorHTMLElement code = xpath.GetElementByAbsoluteXPathWithContainingDocument(doc, @"\HTML\BODY\FORM[@name='inner']\INPUT[@name='code']", out frame);
                Assert.NotNull(code);
                Assert.EndsWith("frame.html", frame.Url.ToString());
                // A path that matches nothing yields null.
                Assert.Null(xpath.GetElementByAbsoluteXPath(doc, @"\HTML\BODY\FORM[@id='gone']\INPUT[@name='nobody']"));

                // A leaf DIV outside any form: its position among the box's children, and no form.
                IMellaTorHTMLElement leaf = doc.GetElementsByTagName("div").item(2, 2) as IMellaTorHTMLElement;
                string leafPath = xpath.GetXPathFromElement(leaf);
                // The document's third DIV is "c", which is the box's third child and its second
                // DIV. The path names the box by its id and ends with 2 for this element.
                Assert.EndsWith(@"\DIV[@id='box']\DIV[DIV='2']", leafPath);
                // With no form for the path to be relative to, the relative path equals the
                // absolute one.
                Assert.Equal(leafPath, xpath.GetXPathFromElement(leaf, true));
                Assert.Equal(leaf.SourceIndex, xpath.GetElementByAbsoluteXPath(doc, leafPath).SourceIndex);
            }
        }

        [Fact]
        public void TheIEWrappersMapEachElementToItsTypedWrapper()
        {
            IMellaTorHTMLDocument doc = Pages.Show(LoginPage).HTMLDocument;

            Assert.Equal(MellaTorBrowserType.INTERNETEXPLORER, doc.BrowserType);
            Assert.IsAssignableFrom<IMellaTorHTMLInputElement>(Pages.ByName(doc, "user"));
            IMellaTorHTMLSelectElement state = Assert.IsAssignableFrom<IMellaTorHTMLSelectElement>(Pages.ByName(doc, "state"));
            Assert.Equal(new[] { "California", "New York" }, state.Options);
            // Setting Value to "ny" is expected to show up in the element's value attribute.
            state.Value = "ny";
            Assert.Equal("ny", HtmlUtil.GetAttribute(state, "value"));
            Assert.Equal("Logo", Assert.IsAssignableFrom<IMellaTorHTMLImgElement>(doc.GetElementsByTagName("img").item(0, 0)).alt);
            Assert.IsAssignableFrom<IMellaTorHTMLAnchorElement>(doc.GetElementsByTagName("a").item(0, 0));
            Assert.IsAssignableFrom<IMellaTorHTMLButtonElement>(doc.GetElementsByTagName("button").item(0, 0));
            IMellaTorHTMLFormElement form = Assert.IsAssignableFrom<IMellaTorHTMLFormElement>(doc.Forms.item(0, 0));
            // The img and the link are not among the form's elements, which leaves four.
            Assert.Equal(4, ((IMellaTorHTMLElementCollection)form.Elements).length);
            Assert.Single(new MSIEHTMLFrameDiver(doc).GetDocumentFrames());

            IMellaTorHTMLElement user = Pages.ByName(doc, "user");
            Assert.Equal("INPUT", user.TagName);
            Assert.Equal(form.SourceIndex, HtmlUtil2.GetElementForm(user, doc).SourceIndex);
            // An element with no click handler reports DBNull.Value.
            Assert.Equal(DBNull.Value, user.OnClick);
            MSIEHTMLElement.SetBackgroundForSignOnElement(user, "yellow");
            Assert.Equal("yellow", MSIEHTMLElement.GetBackgroundForSignOnElement(user));
            Assert.False(HtmlUtil.IsElementHidden(user));
        }

        [Fact]
        public void ADocumentCompleteActionRunsOnceAfterThePageLoads()
        {
            IEBrowser browser = new IEBrowser();
            int runs = 0;
            var ran = new ManualResetEvent(false);
            // With the flags true and false, the callback is expected to run only once. The second
            // navigation below completes without a second run.
            var action = new DocumentCompleteAction(new MellaTorWebControl(browser), (s, e) => { runs++; ran.Set(); }, true, false);

            browser.Navigate(LoginPage);
            Assert.True(ran.WaitOne(5000));
            browser.Navigate(LoginPage);
            Assert.True(browser.WaitUntilIdle(5000));
            Assert.Equal(1, runs);
            action.Dispose();

            var polled = new ManualResetEvent(false);
            object polledUrl = null;
            string slowPage = Pages.Write("slow.html", "<p>Slow</p>");
            // From here on, each navigation pauses for a second in BeforeNavigate. The action
            // created just after Navigate is expected to report the slow page's URL.
            browser.BeforeNavigate += (s, e) => Thread.Sleep(1000);
            browser.Navigate(slowPage);
            new DocumentCompleteAction(new MellaTorWebControl(browser), (s, e) => { polledUrl = browser.HTMLDocument.Url; polled.Set(); });
            Assert.True(polled.WaitOne(5000));
            Assert.Equal(slowPage, polledUrl);
        }

        [Fact]
        public void CookieDataReadsTheCookieTheBrowserHoldsAndRemovesIt()
        {
            Uri site = new Uri(new MellaTor.CommonDotNET.WebsiteURISettingProvider().ServiceURIRootPath);
            // The cookie value is the "CCDATA" prefix followed by an id, and the cookie is added
            // for the service root before Initialize runs.
            LocalProfileLibrary.Cookies.Add(site, new Cookie("CCDATA", "CCDATA6f1c2b9e-0000-4000-8000-000000000001", "/"));
            CookieData.Initialize();

            // GetCookieData returns the value with the "CCDATA" prefix removed, here
            // "6f1c2b9e-0000-4000-8000-000000000001". The plugin event gives the same answer.
            Assert.Equal("6f1c2b9e-0000-4000-8000-000000000001", CookieData.GetCookieData());
            Assert.Equal("6f1c2b9e-0000-4000-8000-000000000001", MellaTor.PluginCore.EventDelegates.Utils.CookieData.FireGet());

            CookieData.RemoveCookies();
            // After RemoveCookies, the data reads as an empty string.
            Assert.Equal(string.Empty, CookieData.GetCookieData());
        }
    }
}
