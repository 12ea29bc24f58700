/*
 * Writes HTML pages into a temp folder, made once per run, and opens them in an IEBrowser, waiting
 * until it goes idle. The lookup helpers return either the first element with a given name or the
 * first element in the document whose Id matches, and null when nothing matches.
 */
using System;
using System.IO;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using MellaTor.Stubs.IEBrowser;
using Xunit;

namespace IdVaultCore.Tests
{
    /// <summary>
    /// Writes test pages into a folder of their own and shows them in the IE stand-in.
    /// </summary>
    public static class Pages
    {
        /// <summary>
        /// All pages share this folder, so relative links such as done.html or logo.png resolve to
        /// files beside them.
        /// </summary>
        private static readonly string folder = CreateFolder();

        private static string CreateFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "pages-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string Write(string name, string body)
        {
            string file = Path.Combine(folder, name);
            File.WriteAllText(file, "<html><head><title>" + name + "</title></head><body>" + body + "</body></html>");
            // Returns a file URI, which is the form Navigate is given.
            return new Uri(file).AbsoluteUri;
        }

        public static IMellaTorHTMLElement ByName(IMellaTorHTMLDocument doc, string name)
        {
            foreach (IMellaTorHTMLElement element in doc.GetElementsByName(name))
                return element;
            return null;
        }

        public static IMellaTorHTMLElement ById(IMellaTorHTMLDocument doc, string id)
        {
            foreach (IMellaTorHTMLElement element in doc.All)
                if (element.Id == id)
                    return element;
            return null;
        }

        public static IEBrowser Show(string url)
        {
            IEBrowser browser = new IEBrowser();
            browser.Navigate(url);
            Assert.True(browser.WaitUntilIdle(10000));
            return browser;
        }
    }
}
