/*
 * Defines how the vault drives a browser: five navigation events with their argument types, plus
 * the page, window handle, visibility, properties and cookies. The event arguments set their
 * values once in the constructor through private setters. A settable Cancel flag is the only
 * member handlers can change, and BeforeNavigate, NavigationError and NavigationNewWindow carry
 * it.
 */
using System;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

namespace MellaTor.IdVaultCore.Browser
{
    /// <summary>
    /// One generic delegate serves all five events. The handler receives the navigation source and
    /// the typed argument object.
    /// </summary>
    public delegate void BrowserNavigationEventHandler<TSender, TArgs>(TSender eventSource, TArgs eventArgs);

    /// <summary>
    /// A browser's navigation: a page is asked for (BeforeNavigate), loads (DocumentCompleted), and
    /// is ready for the vault once its scripts settled (PostDocumentCompletedPollingDone).
    /// </summary>
    public interface IMellaTorBrowserNavigation
    {
        event BrowserNavigationEventHandler<IMellaTorBrowserNavigation, BeforeNavigateEventArgs> BeforeNavigate;
        event BrowserNavigationEventHandler<IMellaTorBrowserNavigation, DocumentCompletedEventArgs> DocumentCompleted;
        event BrowserNavigationEventHandler<IMellaTorBrowserNavigation, PostDocumentCompletedPollingEventArgs> PostDocumentCompletedPollingDone;
        event BrowserNavigationEventHandler<IMellaTorBrowserNavigation, NavigationErrorEventArgs> NavigationError;
        event BrowserNavigationEventHandler<IMellaTorBrowserNavigation, NavigationNewWindowEventArgs> NavigationNewWindow;

        /// <summary>
        /// Navigate takes the URL as a string, the same form that each event argument reports.
        /// </summary>
        void Navigate(string url);
    }

    /// <summary>
    /// A browser the vault drives: its page, its window and its cookies.
    /// </summary>
    public interface IMellaTorBrowser : IMellaTorBrowserNavigation
    {
        IMellaTorHTMLDocument HTMLDocument { get; }
        MellaTorBrowserType BrowserType { get; }
        /// <summary>
        /// The window handle is exposed as an int rather than a pointer type.
        /// </summary>
        int HWND { get; }
        bool Visible { get; set; }
        /// <summary>
        /// SetBrowserProperty takes the value as an object, so its type depends on the property
        /// name.
        /// </summary>
        void SetBrowserProperty(string name, object value);
        void DeleteCookies(string url);
    }

    /// <summary>
    /// Url is fixed when the event is raised, and Cancel starts false until a handler sets it.
    /// </summary>
    public class BeforeNavigateEventArgs : EventArgs
    {
        public BeforeNavigateEventArgs(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// DocumentCompletedEventArgs pairs this result with ErrorException, which holds whatever
    /// exception the raiser passed, possibly null.
    /// </summary>
    public enum DocumentCompletedResult
    {
        SUCCESS,
        FAILURE
    }

    public class DocumentCompletedEventArgs : EventArgs
    {
        public DocumentCompletedEventArgs(string url, DocumentCompletedResult result, Exception errorException)
        {
            Url = url;
            DocumentCompletedResult = result;
            ErrorException = errorException;
        }

        public string Url { get; private set; }
        public DocumentCompletedResult DocumentCompletedResult { get; private set; }
        public Exception ErrorException { get; private set; }
    }

    public class PostDocumentCompletedPollingEventArgs : EventArgs
    {
        public PostDocumentCompletedPollingEventArgs(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }
    }

    /// <summary>
    /// Carries the failed URL and its integer status code, exactly as the raiser passed them.
    /// </summary>
    public class NavigationErrorEventArgs : EventArgs
    {
        public NavigationErrorEventArgs(string url, int statusCode)
        {
            Url = url;
            StatusCode = statusCode;
        }

        public string Url { get; private set; }
        public int StatusCode { get; private set; }
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// NewUrl is the address the new window would open.
    /// </summary>
    public class NavigationNewWindowEventArgs : EventArgs
    {
        public NavigationNewWindowEventArgs(string newUrl)
        {
            NewUrl = newUrl;
        }

        public string NewUrl { get; private set; }
        public bool Cancel { get; set; }
    }
}
