/*
 * Holds two listeners driven by the AldeVio configuration for a partner and token.
 * ChangePasswordListener records the text and password a user enters on a password page into a
 * FavoriteInfo and raises OnChanged; it does not navigate anywhere itself, and disposing it
 * disposes that favorite. NoAccountCheckListener clicks a configured checkbox on every completed
 * document where the checkbox is found, until Finish removes its handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MellaTor.IdVaultCore.Browser;
using MellaTor.IdVaultCore.FavoriteInfoNS;
using MellaTor.IdVaultCore.HTTPServiceOperation;
using MellaTor.CommonDotNET.HTTPServiceOperation;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

namespace MellaTor.IdVaultCore.DOMHTML.SiteListeners.Intersections
{
    public class ChangePasswordListener : IDisposable
    {
        FavoriteInfo m_favoriteInfo;
        SiteListener m_siteListener;
        public event EventHandler OnChanged;

        private bool disposed = false;

        public void Start(FavoriteInfo favoriteInfo, IMellaTorBrowser browser, int partnerID, string tokenID)
        {
            m_favoriteInfo = favoriteInfo;
            HTTPServiceOperationAldeVioConfig oper = new HTTPServiceOperationAldeVioConfig(partnerID, tokenID);
            AldeVioServiceConfig config = oper.GetConfig();
           
            // Without a configuration, an end element and at least two XPaths, nothing is recorded.
            if (null == config || null == config.PasswordPageEndRecordingElementXPath || config.PasswordPageXPathElements == null || config.PasswordPageXPathElements.Count < 2)
            {
                return;
            }

            // Only the first two configured XPaths are used, as text and as password; any further
            // ones are ignored.
            FormInfo[] recordFields = new FormInfo[] { 
            new TextFormInfo(config.PasswordPageXPathElements[0], string.Empty), 
            new PasswordFormInfo(config.PasswordPageXPathElements[1], String.Empty) };

            FormInfo lastRecordField = new SubmitFormInfo(config.PasswordPageEndRecordingElementXPath, String.Empty);
            
            SiteListenerInfo listenerInfo = new SiteListenerInfo(recordFields, lastRecordField);
            m_siteListener = new SiteListener(browser);
            m_siteListener.OnRecorded += siteListener_OnRecorded;
            m_siteListener.StartListening(listenerInfo);
        }

        private void siteListener_OnRecorded(SiteListenerInfo values)
        {
            foreach (FormInfo fi in values.ElementsToRecord)
            {
                // An optional entry recorded as null or empty is skipped, so it keeps the value
                // the favorite already stores instead of being blanked.
                if (fi.IsOptional() && String.IsNullOrEmpty(fi.ElementValue))
                {
                    continue;
                }
                // The first favorite entry of the same runtime type takes the recorded value.
                List<FormInfo> items = this.m_favoriteInfo.CurrentPage.Infos.FindAll(info => info.GetType() == fi.GetType());
                items[0].ElementValue = fi.ElementValue;
            }
           
            if (OnChanged != null)
            {
                OnChanged(this, null);
            }
        }

        public void Finish()
        {
            // Start creates no listener when the configuration is missing or incomplete.
            if (m_siteListener != null)
            {
                m_siteListener.EndListening();
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing the listener also disposes the FavoriteInfo passed to Start, so that favorite
        /// must not be used afterwards; the flag turns later calls into no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(!disposed)
            {
                if(disposing)
                {
                    m_favoriteInfo.Dispose();
                }
                disposed = true;
            }
        }

        #endregion
    }

    public class NoAccountCheckListener
    {
        IMellaTorBrowser m_Browser;
        string cbXPath;

        public void Start(IMellaTorBrowser browser, int partnerID, string tokenID)
        {
            HTTPServiceOperationAldeVioConfig oper = new HTTPServiceOperationAldeVioConfig(partnerID, tokenID);
            AldeVioServiceConfig config = oper.GetConfig();
            // When the service returns no configuration, a built-in XPath is used instead of the
            // configured one.
            cbXPath = config == null ? @"\HTML\BODY\DIV[@id='wrapper']\DIV[@id='container']\DIV[@id='right_content_wrap']\DIV[@id='right_content']\FORM[@id='Logon']\DIV[@id='info_box']\P\INPUT[@id='firstTimeLogin'|@type='checkbox']" : config.SignOnPageChechboxXPath;
            m_Browser = browser;

            browser.PostDocumentCompletedPollingDone += browser_PostDocumentCompletedPollingDone;
        }

        /// <summary>
        /// Runs after each completed document. When the checkbox is not found nothing happens;
        /// otherwise it is clicked, and this repeats on every later page that contains it.
        /// </summary>
        void browser_PostDocumentCompletedPollingDone(IMellaTorBrowserNavigation eventSource, PostDocumentCompletedPollingEventArgs eventArgs)
        {
            IMellaTorHTMLDocument doc;
            IMellaTorHTMLElement cb = m_Browser.HTMLDocument.XPathProcessor.GetElementByAbsoluteXPathWithContainingDocument(m_Browser.HTMLDocument, cbXPath, out doc);
            if (null == cb)
            {
                return;
            }
            cb.Click();
        }

        public void Finish()
        {
            // The empty catch swallows any failure, including the one raised when Start never ran
            // and no browser is stored.
            try
            {
                m_Browser.PostDocumentCompletedPollingDone -= browser_PostDocumentCompletedPollingDone;
            }
            catch
            {
            }
        }
    }
}
