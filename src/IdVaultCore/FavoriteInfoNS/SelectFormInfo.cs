using System;

using MellaTor.IdVaultCore.DOMHTML;
using MellaTor.IdVaultCore.SignOn;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using System.Windows.Forms;

namespace MellaTor.IdVaultCore.FavoriteInfoNS
{
    /// <summary>
    /// Selects the dropdown option whose text exactly matches the stored value.
    /// </summary>
    [Serializable]
    public class SelectFormInfo : FormInfo
    {
        public const char Code = 's';

        public SelectFormInfo(string elementName, string elementValue) : base(elementName, elementValue) { }

        public override void Apply(IMellaTorHTMLDocument doc, string submitFormXPath, bool isSecureSite, ref Exception bw)
        {
            IMellaTorHTMLElement selectElement = doc.XPathProcessor.GetElementByXPath(doc, submitFormXPath, ElementXPath);

            //Check that we found the element
            if (selectElement == null)
            {
                if (!ElementXPath.ToLower().Contains("@__optional='true'"))
                    bw = new SignOnOptionNotOnFormException("Could not find select element: " + ElementXPath);
                return;
            }

            //Check that the element has a value
            //if there is no value and this is a secure site (and hence issues with JS apps running on first click), stop now
            //else continue without firing events in case there is a default element.
            if (isSecureSite && string.IsNullOrEmpty(ElementValue))
            {
                if (!ElementXPath.ToLower().Contains("@__optional='true'"))
                    bw = new SignOnOptionNeededException(selectElement, this);
                return;
            }

            //load any events we need to run
            string[] events = GetEventsFromXPath(ElementXPath);

            //fire any OnFocus events before we apply the information
            PreFireEvent(doc, selectElement, events);

            //Check that it is a choice
            bool found = false;

            foreach (IMellaTorHTMLElement choiceElement in (IMellaTorHTMLElementCollection)selectElement.Children)
            {
                // The comparison is exact and case-sensitive, unlike the letter selection in the
                // memorable-word field.
                if (choiceElement.InnerText == ElementValue)
                {
                    choiceElement.SetAttribute("selected", "selected", 0);
                    found = true;
                    break;
                }
            }

            //fire any OnChange and OnBlur events
            PostFireEvent(doc, selectElement, events);
            // A missing choice is reported only for the IE browser type; for other browsers it
            // passes silently.
            if (!found && doc.BrowserType == SHDocVwWrapper.Browsers.IE)
                    bw = new SignOnOptionNotOnFormException(string.Format("Sign on select '{0}' is not a choice for the site.", ElementValue));
        }


        /// <summary>
        /// Needs a document, because the choices come from the page.
        /// </summary>
        public override bool Request(IMellaTorHTMLDocument doc, string submitFormXPath, RemoteElementUI remoteUI,
                                    IWin32Window remoteUIOwner, string favoriteDisplayName)
        {
            if (doc == null)
                throw new HTMLDocumentRequiredException("HTML Document required");

            return base.Request(doc, submitFormXPath, remoteUI, remoteUIOwner, favoriteDisplayName);
        }



            public override string EmptyElementNameDisplayText
        {
            get { return "Select"; }
        }
    }
}
