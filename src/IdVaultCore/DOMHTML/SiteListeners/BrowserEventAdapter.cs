/*
 * Base for listeners that react to a browser's navigation events. A subclass passes the browser to
 * the constructor, calls CreateHook to subscribe and ReleaseHook to unsubscribe, and overrides the
 * two virtual hooks, which do nothing by default. The browser's events reach private forwarding
 * handlers, and those handlers call the virtual methods.
 */
using MellaTor.IdVaultCore.Browser;

namespace MellaTor.IdVaultCore.DOMHTML.SiteListeners
{
    class BrowserEventAdapter
    {
        protected IMellaTorBrowser m_Browser;

        protected BrowserEventAdapter(IMellaTorBrowser browser)
        {
            m_Browser = browser;
        }

        protected void CreateHook()
        {
            WireEvents();
        }

        protected void ReleaseHook()
        {
            UnWireEvents();
        }

        protected virtual void BeforeNavigate(IMellaTorBrowserNavigation eventSource, BeforeNavigateEventArgs eventArgs)
        {
        }

        protected virtual void PostDocumentCompletedPollingDone(IMellaTorBrowserNavigation eventSource, PostDocumentCompletedPollingEventArgs eventArgs)
        {
        }

        /// <summary>
        /// Unsubscribing first keeps a repeated CreateHook from adding each handler a second time,
        /// so each event reaches the subclass only once.
        /// </summary>
        private void WireEvents()
        {
            try
            {
                UnWireEvents();
            }
            catch
            {
            }

            m_Browser.BeforeNavigate += Internal_BeforeNavigate;
            m_Browser.PostDocumentCompletedPollingDone += Internal_PostDocumentCompletedPollingDone;
        }

        private void UnWireEvents()
        {
            try
            {
                if (m_Browser != null)
                {
                    m_Browser.BeforeNavigate -= Internal_BeforeNavigate;
                    m_Browser.PostDocumentCompletedPollingDone -= Internal_PostDocumentCompletedPollingDone;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Subscriptions always use these fixed private methods, so UnWireEvents removes exactly
        /// what WireEvents added.
        /// </summary>
        private void Internal_BeforeNavigate(IMellaTorBrowserNavigation eventSource, BeforeNavigateEventArgs eventArgs)
        {
            BeforeNavigate(eventSource, eventArgs);
        }

        private void Internal_PostDocumentCompletedPollingDone(IMellaTorBrowserNavigation eventSource, PostDocumentCompletedPollingEventArgs eventArgs)
        {
            PostDocumentCompletedPollingDone(eventSource, eventArgs);
        }
    }
}
