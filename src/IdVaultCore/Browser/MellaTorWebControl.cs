using System;
using System.Threading;

namespace MellaTor.IdVaultCore.Browser
{
    /// <summary>
    /// A browser control that tells whether its page is still loading.
    /// </summary>
    public interface IBrowserWrapper
    {
        bool IsBusy { get; }
    }

    /// <summary>
    /// Runs an action once, when its browser has finished loading: StartPoll checks the browser
    /// every PollIntervalMillisec until it is not busy.
    /// </summary>
    public abstract class BrowserReadyAction
    {
        public const int PollIntervalMillisec = 100;

        protected EventHandler browserReadyAction;
        private readonly IBrowserWrapper browser;
        private Timer pollTimer;

        protected BrowserReadyAction(IBrowserWrapper browser, EventHandler action, bool startPolling)
        {
            this.browser = browser;
            browserReadyAction = action;
            if (startPolling)
                StartPoll();
        }

        protected void StartPoll()
        {
            lock (this)
            {
                if (pollTimer == null)
                    pollTimer = new Timer(Poll, null, 0, PollIntervalMillisec);
            }
        }

        private void Poll(object state)
        {
            EventHandler action;
            lock (this)
            {
                if (browser.IsBusy || browserReadyAction == null)
                    return;
                action = browserReadyAction;
                browserReadyAction = null;
                pollTimer.Dispose();
                pollTimer = null;
            }
            action(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The vault's web browser control over a browser: DocumentComplete fires for every page
    /// loaded, and MainDocumentFullyLoaded tells whether the main page has finished.
    /// </summary>
    public class MellaTorWebControl : IBrowserWrapper
    {
        private readonly IMellaTorBrowser browser;

        public event EventHandler DocumentComplete;

        public MellaTorWebControl(IMellaTorBrowser browser)
        {
            this.browser = browser;
            browser.DocumentCompleted += (source, e) =>
            {
                EventHandler handler = DocumentComplete;
                if (handler != null)
                    handler(this, e);
            };
        }

        public IMellaTorBrowser Browser
        {
            get { return browser; }
        }

        public bool MainDocumentFullyLoaded
        {
            get { return browser.HTMLDocument != null && browser.HTMLDocument.ReadyState == "complete"; }
        }

        public bool IsBusy
        {
            get { return !MainDocumentFullyLoaded; }
        }
    }

    /// <summary>
    /// The web browser control of the vault's secure view.
    /// </summary>
    public class SecureWebBrowserControl : MellaTorWebControl
    {
        public SecureWebBrowserControl(IMellaTorBrowser browser) : base(browser)
        {
        }
    }
}
