/*
 * Watches a browser across page loads to record the values a user enters into a set of form
 * fields, and reports them once a later page no longer shows those fields. StartListening stores
 * the field description and subscribes to two browser events, whose handlers drive listenerState
 * through NotStarted, Initialized, EventFired, Captured and Validated. A click on the configured
 * end element sets EventFired, the next navigation reads the field values, and the following page
 * load checks that the fields are gone before raising OnRecorded and starting over.
 */
using MellaTor.IdVaultCore.Browser;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using MellaTor.IdVaultCore.DOMHTML.XPath.MSIE.MSIEPathRecording;
using MellaTor.IdVaultCore.FavoriteInfoNS;

namespace MellaTor.IdVaultCore.DOMHTML.SiteListeners
{
    /// <summary>
    /// Receives the SiteListenerInfo passed to StartListening, with ElementValue filled on each
    /// FormInfo whose value was captured.
    /// </summary>
    public delegate void RecordedDelegate(SiteListenerInfo recordedInfo);

    internal class SiteListener
    {
        IMellaTorBrowser m_Browser;
        SiteListenerInfo m_siteListenerInfo;
        IMellaTorHTMLDocument m_HtmlDocument;
        /// <summary>
        /// Changed only by the Enter methods and the click handler, all reached from browser event
        /// callbacks.
        /// </summary>
        States listenerState;

        public event RecordedDelegate OnRecorded;

        public SiteListener(IMellaTorBrowser browser)
        {
            m_Browser = browser;
        }

        public void StartListening(SiteListenerInfo siteListenerInfo)
        {
            m_siteListenerInfo = siteListenerInfo;
            // The document is taken here and again at each page load, and every XPath lookup goes
            // through this reference.
            m_HtmlDocument = m_Browser.HTMLDocument;
            WireEvents();
        }

        public void EndListening()
        {
            UnWireEvents();
        }

        #region Event handling
        private void WireEvents()
        {
            try
            {
                // Unsubscribing first keeps a repeated StartListening from subscribing the same
                // handlers twice.
                UnWireEvents();
            }
            catch
            {
                //ignore
            }
            this.m_Browser.BeforeNavigate += Browser_BeforeNavigate;
            this.m_Browser.PostDocumentCompletedPollingDone += Browser_PostDocumentCompletedPollingDone;
        }

        private void UnWireEvents()
        {
            try
            {
                if (this.m_Browser != null)
                {
                    this.m_Browser.BeforeNavigate -= Browser_BeforeNavigate;
                    this.m_Browser.PostDocumentCompletedPollingDone -= Browser_PostDocumentCompletedPollingDone;
                }
            }
            catch
            {
                //ignore events that are already unwired
            }
        }
        #endregion
        #region Events
        private void Browser_BeforeNavigate(IMellaTorBrowserNavigation eventSource, BeforeNavigateEventArgs eventArgs)
        {
            // Navigation is acted on only after the end element was clicked; in every other state
            // it is ignored.
            if (listenerState == States.EventFired)
            {
                EnterCapturedState();
            }
        }

        private void Browser_PostDocumentCompletedPollingDone(IMellaTorBrowserNavigation eventSource, PostDocumentCompletedPollingEventArgs eventArgs)
        {
            // A finished load replaces the page, so the reference is refreshed before any state
            // handling uses it.
            m_HtmlDocument = m_Browser.HTMLDocument;
            if (listenerState == States.NotStarted || listenerState == States.Initialized)
            {
                EnterInitialState();
            }
            else if (listenerState == States.Captured)
            {
                EnterValidationState();
            }

            // Checked after the branch above so that a Validated state reached by
            // EnterValidationState in this same call finishes at once.
            if (listenerState == States.Validated)
            {
                EnterFinishAndRestartState();
            }
        }

        private void EnterInitialState()
        {
            // Initialization needs every recorded field on this page; if any is missing the state
            // is left unchanged and the next load tries again.
            foreach (FormInfo info in m_siteListenerInfo.ElementsToRecord)
            {
                IMellaTorHTMLDocument htmlDocument;
                IMellaTorHTMLElement element = this.m_HtmlDocument.XPathProcessor.GetElementByAbsoluteXPathWithContainingDocument(this.m_HtmlDocument, info.ElementXPath, out htmlDocument);

                if (element == null)
                {
                    return;
                }
            }

            if (m_siteListenerInfo.EndRecordElement != null && m_siteListenerInfo.EndRecordElement.ElementXPath != null)
            {
                IMellaTorHTMLDocument doc;
                IMellaTorHTMLElement element = this.m_HtmlDocument.XPathProcessor.GetElementByAbsoluteXPathWithContainingDocument(this.m_HtmlDocument, m_siteListenerInfo.EndRecordElement.ElementXPath, out doc);

                if (element == null)
                {
                    return;
                }

                // The click handler is built from the native document that actually contains the
                // end element, which may differ from m_HtmlDocument when the lookup resolves into
                // a nested document.
                MSIEHTML.MSIEHTMLDocument msieDoc = (MSIEHTML.MSIEHTMLDocument)doc;

                DHTMLEventHandler msieHandler = new DHTMLEventHandler(msieDoc.HTMLNativeObject2);
                msieHandler.Handler = OnClick_EventHandler;

                element.OnClick = msieHandler;
            }

            // Also reached when no end element is configured, in which case no click handler is
            // attached.
            listenerState = States.Initialized;
        }

        private void EnterCapturedState()
        {
            int checkCount = 0;
            foreach (FormInfo info in m_siteListenerInfo.ElementsToRecord)
            {
                IMellaTorHTMLDocument htmlDoc;

                //try to get the element manually, as XPath to main doc is created op document complete
                IMellaTorHTMLElement element = this.m_HtmlDocument.XPathProcessor.GetElementByAbsoluteXPathWithContainingDocument(this.m_HtmlDocument, info.ElementXPath, out htmlDoc);

                if (element != null)
                {
                    string value = HtmlUtil.GetAttribute(element, "value");
                    // Optional fields count even when empty. With three fields and one required
                    // field empty, checkCount ends at 2, not 3, so the state stays EventFired.
                    if (info.IsOptional() || !string.IsNullOrEmpty(value))
                    {
                        info.ElementValue = value;
                        checkCount++;
                    }
                }
            }
            if (checkCount == m_siteListenerInfo.ElementsToRecord.Length)
            {
                listenerState = States.Captured;
            }
        }


        private void EnterValidationState()
        {
            foreach (FormInfo info in m_siteListenerInfo.ElementsToRecord)
            {
                IMellaTorHTMLDocument htmlDoc;

                //try to get the element manually, as XPath to main doc is created op document complete
                IMellaTorHTMLElement element = this.m_HtmlDocument.XPathProcessor.GetElementByAbsoluteXPathWithContainingDocument(this.m_HtmlDocument, info.ElementXPath, out htmlDoc);

                // A recorded field still present on the new page means the form is showing again,
                // so the state resets to NotStarted and initialization runs on this page.
                if (element != null)
                {
                    listenerState = States.NotStarted;
                    EnterInitialState();
                    return;
                }
            }

            listenerState = States.Validated;
        }

        private void EnterFinishAndRestartState()
        {
            RecordedDelegate handler = OnRecorded;
            if (handler != null)
            {
                handler(m_siteListenerInfo);
            }
            // Resetting lets the next page with the listed fields begin a new recording.
            listenerState = States.NotStarted;
        }

        private void OnClick_EventHandler(mshtml.IHTMLEventObj e)
        {
            // Only notes the click; values are read later, when Browser_BeforeNavigate runs.
            listenerState = States.EventFired;
        }
        #endregion
    }
}
