/*
 * Records the credentials a user types into a sign-on page and writes them back into a
 * FavoriteInfo. Start builds blank text and password fields from the favorite's current page and
 * hands them, with the submit XPath, to a SiteListener; it may then navigate to the sign-on URI.
 * Each recording copies the values into the favorite and raises OnChanged. Finish stops listening
 * and expects Start to have run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MellaTor.IdVaultCore.Browser;
using MellaTor.IdVaultCore.FavoriteInfoNS;
using MellaTor.IdVaultCore.DOMHTML.SiteListeners;

namespace MellaTor.IdVaultCore.DOMHTML.SiteListeners.Dralevo
{
    class DralevoAccountSetupListener
    {
        FavoriteInfo m_favoriteInfo;
        SiteListener m_siteListener;
        public event EventHandler OnChanged;

        public void Start(FavoriteInfo favoriteInfo, IMellaTorBrowser browser, bool bNavigate)
        {
            m_favoriteInfo = favoriteInfo;

            List<FormInfo> recordFields = new List<FormInfo>();
            // Only text and password entries are recorded; other form infos on the page are
            // skipped, and each recorded field starts with an empty value.
            foreach (FormInfo field in favoriteInfo.CurrentPage.Infos)
            {
                if (field is TextFormInfo)
                {
                    recordFields.Add(new TextFormInfo(field.ElementXPath, string.Empty));
                }
                else if (field is PasswordFormInfo)
                {
                    recordFields.Add(new PasswordFormInfo(field.ElementXPath, String.Empty));
                }
            }

            FormInfo lastRecordField = new SubmitFormInfo(favoriteInfo.CurrentPage.SubmitFormInfo.ElementXPath, String.Empty);
            
            SiteListenerInfo listenerInfo = new SiteListenerInfo(recordFields.ToArray(), lastRecordField);
            m_siteListener = new SiteListener(browser);
            m_siteListener.OnRecorded += siteListener_OnRecorded;
            m_siteListener.StartListening(listenerInfo);
            if (bNavigate)
            {
                browser.Navigate(favoriteInfo.SignOnUri);
            }
        }
       
        private void siteListener_OnRecorded(SiteListenerInfo values)
        {
            foreach (FormInfo fi in values.ElementsToRecord)
            {
                // Each recorded value goes to the first favorite entry of the same runtime type,
                // so with two password entries only the first one is updated.
                List<FormInfo> items = m_favoriteInfo.CurrentPage.Infos.FindAll(info => info.GetType() == fi.GetType());
                items[0].ElementValue = fi.ElementValue;
            }
           
            if (OnChanged != null)
            {
                OnChanged(this, null);
            }
        }

        public void Finish()
        {
            m_siteListener.EndListening();
        }
    }
}
