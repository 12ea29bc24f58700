// Stand-in for Internet Explorer the browser, which the vault drives through IMellaTorBrowser. It
// shows file: pages and pages of http://127.0.0.1 in the IE DOM stand-in (mshtml.cs). Like IE it
// navigates on its own thread, one page at a time, and raises BeforeNavigate, DocumentCompleted
// and PostDocumentCompletedPollingDone in that order; a submitted form navigates to its action
// with its fields (GET in the query, POST in the body), and the cookies the pages set are kept in
// LocalProfileLibrary's jar.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using MellaTor.IdVaultCore.Browser;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using MellaTor.IdVaultCore.DOMHTML.MSIEHTML;
using MellaTor.IdVaultCore.Utils;
using mshtml;

namespace MellaTor.Stubs.IEBrowser
{
    public class IEBrowser : IMellaTorBrowser, IDisposable
    {
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HTMLDocumentClass document;
        private readonly MSIEHTMLDocument htmlDocument;
        private readonly Thread browserThread;
        private int pending;

        public event BrowserNavigationEventHandler<IMellaTorBrowserNavigation, BeforeNavigateEventArgs> BeforeNavigate;
        public event BrowserNavigationEventHandler<IMellaTorBrowserNavigation, DocumentCompletedEventArgs> DocumentCompleted;
        public event BrowserNavigationEventHandler<IMellaTorBrowserNavigation, PostDocumentCompletedPollingEventArgs> PostDocumentCompletedPollingDone;
        public event BrowserNavigationEventHandler<IMellaTorBrowserNavigation, NavigationErrorEventArgs> NavigationError;
        /// <summary>
        /// Never raised here, since nothing opens a new window; Internet Explorer raises its
        /// new-window event when a page or link asks for one.
        /// </summary>
        public event BrowserNavigationEventHandler<IMellaTorBrowserNavigation, NavigationNewWindowEventArgs> NavigationNewWindow;

        public IEBrowser()
        {
            document = new HTMLDocumentClass(null);
            document.Loader = uri => Fetch(uri, "GET", null);
            document.Navigate = StartNavigation;
            document.Load("about:blank", "<html><body></body></html>");
            htmlDocument = new MSIEHTMLDocument(document);
            browserThread = new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    finally
                    {
                        Interlocked.Decrement(ref pending);
                    }
                }
            });
            browserThread.IsBackground = true;
            browserThread.Start();
        }

        public IMellaTorHTMLDocument HTMLDocument
        {
            get { return htmlDocument; }
        }

        public MellaTorBrowserType BrowserType
        {
            get { return MellaTorBrowserType.IE; }
        }

        /// <summary>
        /// Always 0, because no window is created; Internet Explorer reports the handle of its
        /// browser window.
        /// </summary>
        public int HWND
        {
            get { return 0; }
        }

        public bool Visible { get; set; }

        public object GetBrowserProperty(string name)
        {
            object value;
            return properties.TryGetValue(name, out value) ? value : null;
        }

        public void SetBrowserProperty(string name, object value)
        {
            properties[name] = value;
        }

        public void DeleteCookies(string url)
        {
            LocalProfileLibrary.DeleteCookiesFromAllBrowsers(url);
        }

        public void Navigate(string url)
        {
            StartNavigation(url, "GET", null);
        }

        /// <summary>
        /// Waits until every navigation asked for, and every one they caused, has finished.
        /// </summary>
        public bool WaitUntilIdle(int millisecondsTimeout)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(millisecondsTimeout);
            while (Volatile.Read(ref pending) > 0)
            {
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            work.CompleteAdding();
        }

        private void Enqueue(Action action)
        {
            Interlocked.Increment(ref pending);
            work.Add(action);
        }

        /// <summary>
        /// The document is loading, as in IE, from the moment a navigation or a form's submit starts.
        /// </summary>
        private void StartNavigation(string url, string method, string data)
        {
            document.readyState = "loading";
            Enqueue(() => Load(url, method, data));
        }

        private void Load(string url, string method, string data)
        {
            string target = method == "GET" && !string.IsNullOrEmpty(data) ? url.Split('?')[0] + "?" + data : url;
            BeforeNavigateEventArgs before = new BeforeNavigateEventArgs(target);
            Raise(BeforeNavigate, before);
            if (before.Cancel)
            {
                document.readyState = "complete";
                return;
            }

            string content;
            try
            {
                content = Fetch(new Uri(target), method, method == "POST" ? data : null);
            }
            catch (Exception ex)
            {
                document.readyState = "complete";
                Raise(NavigationError, new NavigationErrorEventArgs(target, ex is WebException ? 404 : 0));
                Raise(DocumentCompleted, new DocumentCompletedEventArgs(target, DocumentCompletedResult.FAILURE, ex));
                return;
            }

            // The page is parsed, but none of its scripts run, unlike in Internet Explorer.
            document.Load(target, content);
            Raise(DocumentCompleted, new DocumentCompletedEventArgs(target, DocumentCompletedResult.SUCCESS, null));
            Raise(PostDocumentCompletedPollingDone, new PostDocumentCompletedPollingEventArgs(target));
        }

        private static string Fetch(Uri uri, string method, string data)
        {
            if (uri.IsFile)
                return File.ReadAllText(uri.LocalPath);
            // Only file: addresses and plain http to a loopback IP address are loaded, and
            // anything else throws, which Load turns into a failed navigation; Internet Explorer
            // fetches any http or https address.
            if (uri.Scheme != Uri.UriSchemeHttp || !IPAddress.IsLoopback(IPAddress.Parse(uri.Host)))
                throw new WebException("This browser shows only file: pages and pages of this machine: " + uri);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.CookieContainer = LocalProfileLibrary.Cookies;
            if (data != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(data);
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        private void Raise<TArgs>(BrowserNavigationEventHandler<IMellaTorBrowserNavigation, TArgs> handler, TArgs args)
        {
            if (handler != null)
                handler(this, args);
        }
    }
}
