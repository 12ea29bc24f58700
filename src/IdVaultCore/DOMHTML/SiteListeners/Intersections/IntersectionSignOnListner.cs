/*
 * Records the text and password a user enters on a partner's sign-on page into a FavoriteInfo.
 * Start asks the AldeVio configuration service for the page's XPaths, end element and URL, starts
 * a SiteListener on one text and one password field, and may navigate to the sign-on URL. Each
 * recording updates the favorite and raises OnChanged, and Dispose disposes the favorite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MellaTor.IdVaultCore.Browser;
using MellaTor.IdVaultCore.FavoriteInfoNS;
using MellaTor.IdVaultCore.HTTPServiceOperation;
using MellaTor.CommonDotNET.HTTPServiceOperation;

namespace MellaTor.IdVaultCore.DOMHTML.SiteListeners.Intersections
{
    public class IntersectionSignOnListner : IDisposable
    {
        FavoriteInfo m_favoriteInfo;
        SiteListener m_siteListener;
        public event EventHandler OnChanged;

        private bool disposed = false;

        public void Start(FavoriteInfo favoriteInfo, IMellaTorBrowser browser, int partnerID, string tokenID, bool bNavigate)
        {
            m_favoriteInfo = favoriteInfo;
            HTTPServiceOperationAldeVioConfig oper = new HTTPServiceOperationAldeVioConfig(partnerID, tokenID);
            AldeVioServiceConfig config = oper.GetConfig();
            
            // The AldeVio service call may fail, or may not return complete data - in that case, pop out
            if (null == config || config.SignOnPageXPathElements == null || config.SignOnPageXPathElements.Count < 2)
            {
                return;
            }
            // The first configured XPath is recorded as text and the second as password; further
            // XPaths are ignored.
            FormInfo[] recordFields = new FormInfo[] { 
                new TextFormInfo(config.SignOnPageXPathElements[0], string.Empty), 
                new PasswordFormInfo(config.SignOnPageXPathElements[1], String.Empty) };

            FormInfo lastRecordField = new SubmitFormInfo(config.SignOnPageEndRecordingElementXPath, String.Empty);

            SiteListenerInfo listenerInfo = new SiteListenerInfo(recordFields, lastRecordField);
            m_siteListener = new SiteListener(browser);
            m_siteListener.OnRecorded += siteListener_OnRecorded;
            m_siteListener.StartListening(listenerInfo);
            if (bNavigate)
            {
                browser.Navigate(config.SignOnPageUrl);
            }
        }

        private void siteListener_OnRecorded(SiteListenerInfo values)
        {
            foreach (FormInfo fi in values.ElementsToRecord)
            {
                // Each value goes to the first favorite entry of the same runtime type.
                List<FormInfo> items = this.m_favoriteInfo.CurrentPage.Infos.FindAll(info => info.GetType() == fi.GetType());
                items[0].ElementValue = fi.ElementValue;
            }
            if (OnChanged != null)
            {
                // The sender passed here is the updated favorite rather than the listener, so
                // handlers can read the recorded values from it.
                OnChanged(m_favoriteInfo, null);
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
        /// Disposing the listener disposes the FavoriteInfo given to Start; the flag makes repeated
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(!this.disposed)
            {
                if(disposing)
                {
                    m_favoriteInfo.Dispose();
                }
                this.disposed = true;
            }
        }

        #endregion
    }

}
