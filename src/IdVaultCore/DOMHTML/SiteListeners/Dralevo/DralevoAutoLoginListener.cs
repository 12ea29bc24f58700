/*
 * Works on a clone of the favorite built by the constructor, and Start and Stop hook and unhook
 * the browser through the base adapter. After each completed document whose top URL is on the
 * dralevo.net host, every stored field is resolved by XPath, possibly inside a frame. The fill is
 * abandoned if a required field is missing or lies on another host; otherwise the values are set
 * and submit is clicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MellaTor.IdVaultCore.FavoriteInfoNS;
using MellaTor.IdVaultCore.Browser;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using MellaTor.IdVaultCore.DOMHTML.SiteListeners;

namespace MellaTor.IdVaultCore.DOMHTML.SiteListeners.Dralevo
{
    /// <summary>
    /// Fills the stored login into the provider's page once a document has finished loading and
    /// clicks submit, once per Start.
    /// </summary>
    class DralevoAutoLoginListener : BrowserEventAdapter
    {
        FavoriteInfo fav;

        public DralevoAutoLoginListener(IMellaTorBrowser browser,FavoriteInfo fav):base(browser)
        {
            this.fav = (FavoriteInfo)fav.Clone();
            foreach (FormInfo formInfo in this.fav.CurrentPage.Infos)
            {
                // A password whose value is null in the clone takes the value of the original's
                // password entry with the same XPath, so the clone can fill the password even
                // where Clone leaves it null.
                if(formInfo is PasswordFormInfo && formInfo.ElementValue == null)
                {
                    foreach (FormInfo fi in fav.CurrentPage.Infos)
                    {
                        if(fi is PasswordFormInfo && fi.ElementXPath == formInfo.ElementXPath)
                        {
                            formInfo.ElementValue = fi.ElementValue;

                        }
                    }
                }
                
            }
        }
        
        public void Start()
        {
            CreateHook();
        }

        public void Stop()
        {
            ReleaseHook();
        }

        /// <summary>
        /// The start of a navigation needs no handling here; only completed documents are filled.
        /// </summary>
        protected override void BeforeNavigate(IMellaTorBrowserNavigation eventSource, BeforeNavigateEventArgs eventArgs)
        {
        }

        private static bool IsDralevoUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return false;
            }
            // The host is lower-cased and must equal dralevo.net or end with .dralevo.net. For
            // example, login.dralevo.net matches, while otherdralevo.net and
            // dralevo.net.example.com do not; a URL that is not absolute yields false.
            string host = uri.Host.ToLowerInvariant();
            return host == "dralevo.net" || host.EndsWith(".dralevo.net");
        }


        protected override void PostDocumentCompletedPollingDone(IMellaTorBrowserNavigation eventSource, PostDocumentCompletedPollingEventArgs eventArgs)
        {
            IMellaTorHTMLDocument document = m_Browser.HTMLDocument;
            
            if (IsDralevoUrl(document.Url.ToString()))
            {
                IMellaTorHTMLElement submitButton = null;

                Dictionary<FormInfo, IMellaTorHTMLElement> mapping = new Dictionary<FormInfo, IMellaTorHTMLElement>();
                foreach (FormInfo info in this.fav.CurrentPage.Infos)
                {
                    IMellaTorHTMLDocument fieldDocument;
                    IMellaTorHTMLElement element = document.XPathProcessor.GetElementByAbsoluteXPathWithContainingDocument(document, info.ElementXPath, out fieldDocument);
                    // A field in a frame of another host counts as missing.
                    if (element != null && !IsDralevoUrl(fieldDocument.Url.ToString()))
                    {
                        element = null;
                    }
                    // A missing required field ends the handler before any value is set. A missing
                    // optional field stays in the mapping with a null element and is skipped when
                    // filling.
                    if (element == null && !info.IsOptional())
                    {
                        return;
                    }
                    mapping.Add(info, element);
                }
                
                if (this.fav.CurrentPage.SubmitFormInfo != null)
                {
                    IMellaTorHTMLDocument submitDocument;
                    IMellaTorHTMLElement submitElement = document.XPathProcessor.
                        GetElementByAbsoluteXPathWithContainingDocument(document, this.fav.CurrentPage.SubmitFormInfo.ElementXPath, out submitDocument);
                    // A submit element inside a frame of another host is ignored, which leaves the
                    // fields filled but not submitted.
                    if (submitElement != null && IsDralevoUrl(submitDocument.Url.ToString()))
                    {
                        submitButton = submitElement;
                    }
                }

                foreach (FormInfo info in mapping.Keys)
                {
                    IMellaTorHTMLElement child = mapping[info];
                    if (child != null)
                    {
                        child.SetAttribute("value", info.ElementValue, 0);
                    }
                }
                // Submission is clicked only after all values are set, and only once, so a sign-on
                // form shown again after wrong credentials is not submitted over and over.
                if (submitButton != null)
                {
                    // Unhooking comes before Click, so documents loaded after submitting no longer
                    // reach this handler. Without a submit button the hook stays, and the next
                    // completed document is filled again.
                    ReleaseHook();
                    submitButton.Click();
                }
            }
        }
    }
}
