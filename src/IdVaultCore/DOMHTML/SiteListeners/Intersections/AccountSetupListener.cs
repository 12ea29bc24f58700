/*
 * Records the text and password values a user enters on a partner's registration page into a
 * FavoriteInfo. Start fetches the page layout for the partner and token from the AldeVio
 * configuration service and gives a SiteListener one text field, one password field and an end
 * element; it may then navigate to the registration URL. Each recording updates the favorite and
 * raises OnChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MellaTor.IdVaultCore.Browser;
using MellaTor.IdVaultCore.FavoriteInfoNS;
using MellaTor.IdVaultCore.DOMHTML.SiteListeners;
using MellaTor.IdVaultCore.HTTPServiceOperation;
using MellaTor.CommonDotNET.HTTPServiceOperation;

namespace MellaTor.IdVaultCore.DOMHTML.SiteListeners.Intersections
{
    public class AccountSetupListener
    {
        FavoriteInfo m_favoriteInfo;
        SiteListener m_siteListener;
        public event EventHandler OnChanged;

        

        public void Start(FavoriteInfo favoriteInfo, IMellaTorBrowser browser, int partnerID, string tokenID, bool bNavigate)
        {
            m_favoriteInfo = favoriteInfo;
            HTTPServiceOperationAldeVioConfig oper = new HTTPServiceOperationAldeVioConfig(partnerID, tokenID);
            AldeVioServiceConfig config = oper.GetConfig();
           
            // The AldeVio service call may fail, or may not return complete data - in that case, pop out
            if (null == config || config.RegistrationPageXPathElements == null || config.RegistrationPageXPathElements.Count < 2)
            {
                return;
            }

            // The first configured XPath is recorded as text and the second as password; with
            // three XPaths, the third is ignored.
            FormInfo[] recordFields = new FormInfo[] { 
                new TextFormInfo(config.RegistrationPageXPathElements[0], string.Empty), 
                new PasswordFormInfo(config.RegistrationPageXPathElements[1], String.Empty) };
           
            FormInfo lastRecordField = new SubmitFormInfo(config.RegistrationPageEndRecordingElementXPath, String.Empty);

            SiteListenerInfo listenerInfo = new SiteListenerInfo(recordFields, lastRecordField);
            m_siteListener = new SiteListener(browser);
            m_siteListener.OnRecorded += siteListener_OnRecorded;
            m_siteListener.StartListening(listenerInfo);
            if (bNavigate)
            {
                // Listening is already active when navigation starts, so the loaded registration
                // page is watched.
                browser.Navigate(config.RegistrationPageUrl);
            }
        }

        private void siteListener_OnRecorded(SiteListenerInfo values)
        {
            foreach (FormInfo fi in values.ElementsToRecord)
            {
                // Each recorded value replaces the value of the first favorite entry of the same
                // runtime type; the favorite is expected to hold such an entry.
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
    }
}
