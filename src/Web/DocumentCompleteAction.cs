using System;
using MellaTor.IdVaultCore.Browser;

namespace MellaTor.Web {
    /// <summary>
    /// Runs the base action only once the control reports its main document fully loaded, either by
    /// handling DocumentComplete, by polling through StartPoll, or by handling the event first and
    /// then polling.
    /// </summary>
    public class DocumentCompleteAction : BrowserReadyAction, IDisposable {
        private readonly MellaTorWebControl myControl;
        public delegate void SaveSourceOnCompleteDelegate(SecureWebBrowserControl sender, EventArgs e);
        private SaveSourceOnCompleteDelegate saveSourceHandler = null;
        public SaveSourceOnCompleteDelegate SaveSourceHandler {
            set { this.saveSourceHandler = value; }
        }

        private bool useTimedPoller = true;
        public bool UseTimedPoller {
            get{ return this.useTimedPoller; }
        }

        /// <summary>
        /// Passes false and true, so this form attaches no handler and starts polling immediately.
        /// </summary>
        public DocumentCompleteAction(IBrowserWrapper browser, EventHandler action)
            : this(browser, action, false, true) {
        }

        public DocumentCompleteAction(IBrowserWrapper browser, EventHandler action, bool AddDocCompleteHandler, bool UsePoller)
            : base(browser, action, false) {
            // The cast throws if the wrapper is not a MellaTorWebControl, since this class relies
            // on its DocumentComplete event and MainDocumentFullyLoaded.
            myControl = (MellaTorWebControl) browser;
            this.useTimedPoller = UsePoller;
            // With the handler attached, polling waits for the loaded document; otherwise polling
            // starts now, and with neither flag set nothing here triggers the action.
            if (AddDocCompleteHandler) {
                myControl.DocumentComplete += BrowserDocumentComplete;
            } else if (UseTimedPoller) {
                StartPoll();
            }
        }

        private void BrowserDocumentComplete(object sender, EventArgs e) {
            // Events that arrive before the main document is fully loaded are ignored, leaving the
            // handler attached for a later one.
            if (myControl.MainDocumentFullyLoaded) {
                // Detaching first means the steps below run at most once.
                myControl.DocumentComplete -= BrowserDocumentComplete;
                if (UseTimedPoller) {
                    StartPoll();
                } else if (browserReadyAction != null) {
                    browserReadyAction.Invoke(this, e);
                    // Clearing the action prevents a second invocation.
                    browserReadyAction = null;
                }
            }
        }

        public void Dispose() {
            // The handler may already have been removed, and any exception from removing it is
            // swallowed.
            try {
                myControl.DocumentComplete -= BrowserDocumentComplete;
            } catch (Exception) {}
        }	
    }
}
