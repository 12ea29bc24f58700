/*
 * Signs a saved favorite on to its site in an embedded browser: it opens the sign-on address, and
 * each time a page has loaded and polling is done it fills that page's recorded fields and submits
 * the form. The static pass resolves the submit element and its form (ConvertToSubmitInfo, falling
 * back to GetParsedForm), turns stored field names into XPaths (ConvertToFormInfo), applies each
 * field, and then clicks, keys Enter or submits. A pass reports its result through the static
 * SignOnException and m_bSignOnFaulted fields, which it resets at its start, so every instance
 * shares them. The instance side wires browser events in StartSignOnInBrowser, steps through
 * multi-page favorites in HandleSignOnPages, and reports once through SendCompletionNotification,
 * which invokes the completion handler on its UI thread when the handler's target needs that.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using MellaTor.Common;
using MellaTor.IdVaultCore;
using MellaTor.IdVaultCore.Utils;
using MellaTor.IdVaultCore.FavoriteInfoNS;
using MellaTor.IdVaultCore.Browser;
using mshtml;
using MellaTor.IdVaultCore.PInvoke;
using System.Windows.Forms;
using MellaTor.IdVaultCore.Security;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using MellaTor.IdVaultCore.DOMHTML;

namespace MellaTor.IdVaultCore.SignOn
{
    /// <summary>
    /// One instance drives one favorite through one browser, while the fill-and-submit pass is
    /// static and reads its state from the document and the favorite's current page.
    /// </summary>
    public class SiteSignOn
	{
		/// <summary>
		/// Error recorded by the most recent pass; null means the pass reached its end or stopped
		/// without an error. Because it is static, a pass for another favorite overwrites it.
		/// </summary>
		public static Exception SignOnException = null;
		/// <summary>
		/// HandleSignOnPages reads this after each pass to decide whether to stop and report
		/// SignOnException.
		/// </summary>
		public static bool m_bSignOnFaulted = false;

		/// <summary>
		/// Guards the browser reference between Show and the delayed cleanup in
		/// MellaTorBrowser_SignOnFinished, which sets it to null.
		/// </summary>
		private readonly object ieLock = new object();
		private FavoriteInfo fi;
		private IMellaTorBrowser mellaTorBrowser;
		/// <summary>
		/// Empty until the first completion notification is sent, then "Sent", so any later
		/// notification is dropped.
		/// </summary>
		private string notificationLock = "";
		private RunWorkerCompletedEventHandler onCompleted;
		/// <summary>
		/// Whether the browser stays visible while pages are filled; Navigate applies it after each
		/// navigation.
		/// </summary>
		protected bool showFormFillIn;

        /// <summary>
        /// Runs one fill-and-submit pass and then turns a recorded error into the fault flag. An
        /// exception thrown by the inner pass, such as UserCancelException, still passes through
        /// the finally and leaves this method.
        /// </summary>
        public static void SecureViewLogonSubmit(IMellaTorHTMLDocument doc, FavoriteInfo fi, IWin32Window remoteUIOwner)
        {
            try
            {
                SecureViewLogonSubmitInternal(doc, fi, remoteUIOwner);
            }
            finally
            {
                // SignOnOptionNeededException is recorded but does not count as a fault, so
                // HandleSignOnPages goes on with the page sequence.
                if (SignOnException != null && !(SignOnException is SignOnOptionNeededException))
                    m_bSignOnFaulted = true;
            }
        }

        public static void SecureViewLogonSubmitInternal(IMellaTorHTMLDocument doc, FavoriteInfo fi, IWin32Window remoteUIOwner)
        {
            // Clear the exception and the fault left by a previous page or site before this pass
            // starts checking them.
            SignOnException = null;
            m_bSignOnFaulted = false;
            // The page the favorite is on decides which fields and which submit information are
            // used in this pass.
            PageInfo page = fi.CurrentPage;
            IMellaTorHTMLElement submitElement = null;
            IMellaTorHTMLFormElement submitForm = null;

            // Fills submitElement and submitForm by reference, and may replace page.SubmitFormInfo
            // with a freshly computed XPath.
            ConvertToSubmitInfo(doc, fi, page, ref submitElement, ref submitForm);
            if (SignOnException != null)
                return;

            // Runs after the submit lookup because it limits name lookups to submitForm when one
            // was found.
            ConvertToFormInfo(doc, fi, page, submitForm);
            if (SignOnException != null)
                return;
            
            // The check can record an error or set SubmitFormInfo to a SignOnExceptionFormInfo;
            // either one ends the pass before any field is touched.
            HtmlUtil2.CheckForSignOnXYFactor("x", page, doc, ref SignOnException);
            if (SignOnException != null || page.SubmitFormInfo is SignOnExceptionFormInfo)
                return;

            foreach (FormInfo formInfo in page.Infos)
            {
                // Request runs before Apply for each field; a false result aborts the whole
                // sign-on by throwing, which HandleSignOnPages catches and reports.
                if (!formInfo.Request(doc, page.SubmitFormInfo.ElementXPath, fi.RemoteElementUI, remoteUIOwner, fi.DisplayName))
                    throw new UserCancelException();

                try
                {
                    // Apply is told whether the site is in the data store and can record its own
                    // error, which ends the pass after that field.
                    formInfo.Apply(doc, page.SubmitFormInfo.ElementXPath, fi.DatabaseId.IsSiteInDataStore(), ref SignOnException);
                    if (SignOnException != null)
                        return;
                }
                catch (Exception ex)
                {
                    // Rewrapped with the same message so the recorded error is of this exact type;
                    // any other exception is recorded as it is, and both end the pass.
                    if (ex is SignOnOptionNotOnFormException)
                    {
                        SignOnException = new SignOnOptionNotOnFormException(ex.Message);
                        return;
                    }
                    
                    SignOnException = ex;
                    return;
                }
            }

            // This check is only a valid check when we expect a submitElement and actually find one, 
            // if we don't find one or don't expect one (signonoption does not need fields to sign on) then this check generates false flags
            if (page.SubmitFormInfo != null && page.SubmitFormInfo.IsOptional() && (submitElement == null || !page.IsOptionalFieldValueExists()))
                return;

            // logic to find element of a div
            // some sites have the submit button as a div or td but apparently this 
            // is not the proper way to 'click' or 'submit' the form for IE9
            if (submitElement != null)
            {
                // Tags that can wrap a clickable area; when the recorded submit element is one of
                // these, a better element is looked up near the password field.
                string[] elementTagNames = { "td", "div", "span", "fieldset" };

                if (Array.IndexOf(elementTagNames, submitElement.TagName.ToLower()) >= 0)
                {
                    FormInfo pswdInfo = page.Infos.Find(e => e is PasswordFormInfo);

                    if (pswdInfo != null)
                    {
                        // Resolves the submit XPath relative to the password field's XPath; the
                        // element found replaces the wrapper only when the lookup succeeds.
                        IMellaTorHTMLElement correctSubmitElement = doc.XPathProcessor.GetElementByXPath(doc, page.SubmitFormInfo.ElementXPath, pswdInfo.ElementXPath);
                        if (correctSubmitElement != null)
                            submitElement = correctSubmitElement;
                    }
                }
            }
 
            // hack that fixes fidelity's failure to work with our fill-in.
            if (fi.DatabaseId.ID == 1768)
            {
                // For the site whose database ID is 1768, the first element named "SSN" gets the
                // first field's recorded value when it is still empty; any error here is only
                // traced.
                try
                {
                    IMellaTorHTMLElementCollection fixElementNew = doc.GetElementsByName("SSN");
                    if (fixElementNew != null && fixElementNew.length > 0)
                    {
                        IMellaTorHTMLElement fixElement = null;
                        // Only the first element of the collection is used; the loop ends after
                        // one iteration.
                        foreach (IMellaTorHTMLElement node in fixElementNew)
                        {
                            fixElement = node;
                            break;
                        }
                        if (fixElement != null)
                        {
                            object ssnValue = fixElement.GetAttribute("value", 0);
                            if (ssnValue == null || String.IsNullOrEmpty(ssnValue.ToString()))
                            {
                                string text = fi.CurrentPage.Infos[0].ElementValue;
                                fixElement.SetAttribute("value", text, 0);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Fix for Fidelity exception: " + ex.Message);
                }
            }

            // hack that fixes Citibank's failure to work with our fill-in.
            if (fi.DatabaseId.ID == 540)
            {
                // For site ID 540, elements named "username" are scanned and, if still empty,
                // filled with the first field's recorded value; errors are only traced.
                try
                {
                    IMellaTorHTMLElementCollection fixElements = doc.GetElementsByName("username");
                    if (fixElements != null && fixElements.length > 0)
                    {
                        IMellaTorHTMLElement fixElement = null;
                        // Stops at the element whose Id is "username"; when none matches, the loop
                        // leaves the last element in the collection as fixElement.
                        foreach (IMellaTorHTMLElement el in fixElements)
                        {
                            fixElement = el;
                            if (fixElement.Id == "username")
                                break;
                        }
                        if (fixElement != null)
                        {
                            object usernameValue = fixElement.GetAttribute("value", 0);
                            if (usernameValue == null || String.IsNullOrEmpty(usernameValue.ToString()))
                            {
                                string text = fi.CurrentPage.Infos[0].ElementValue;
                                fixElement.SetAttribute("value", text, 0);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Fix for Citibank exception: " + ex.Message);
                }
            }

            // hack that fixes Citibank's Credit Card failure to work with our fill-in.
            if (fi.DatabaseId.ID == 686)
            {
                // For site ID 686, the same empty-value fill is done on elements named "USERNAME";
                // errors are only traced.
                try
                {
                    IMellaTorHTMLElementCollection fixElements = doc.GetElementsByName("USERNAME");
                    if (fixElements != null && fixElements.length > 0)
                    {
                        IMellaTorHTMLElement fixElement = null;
                        // Stops at the element with Id "cA-cardsUseridUnmasked", otherwise keeps
                        // the last element in the collection.
                        foreach (IMellaTorHTMLElement el in fixElements)
                        {
                            fixElement = el;
                            if (fixElement.Id == "cA-cardsUseridUnmasked")
                                break;
                        }
                        if (fixElement != null)
                        {
                            object usernameValue = fixElement.GetAttribute("value", 0);
                            if (usernameValue == null || String.IsNullOrEmpty(usernameValue.ToString()))
                            {
                                string text = fi.CurrentPage.Infos[0].ElementValue;
                                fixElement.SetAttribute("value", text, 0);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Fix for Citibank Credit Card exception: " + ex.Message);
                }
            }

            string inputType = HtmlUtil.GetAttribute(submitElement, "type");
            // This branch is taken when there is no submit element, or when the recorded element
            // is itself an input of type password, FIELDSET or text; then a real submit control is
            // looked for in the form.
            if (submitElement == null || (submitElement is IMellaTorHTMLInputElement && (String.Compare(inputType, "password", true) == 0 || String.Compare(inputType, "FIELDSET", true) == 0 || HtmlUtil2.IsInputTypeText(inputType))))
            {
                IMellaTorHTMLFormElement form = submitForm;
                // A submit control inside the form is preferred; the keyboard and onsubmit route
                // below is used only when the form has none.
                IMellaTorHTMLElement submit = HtmlUtil.GetFirstSubmitElement(form);

                if (submit != null)
                {
                    submit.Click();
                }
                else
                {
                    // Placeholder argument that CreateEventObject needs as a ref parameter.
                    object dummy = null;

                    if (submitElement != null)
                    {
                        // A visible element takes focus; a hidden one gets its onfocus handler
                        // fired directly, and only when that attribute exists.
                        if (submitElement.Visible)
                            submitElement.Focus();
                        else if (submitElement.GetAttribute("onfocus", 0) != null)
                        {
                            IMellaTorHTMLEventObj eventObject = doc.CreateEventObject(ref dummy);
                            submitElement.FireEvent("onfocus", ref eventObject);
                        }

                        // DBNull.Value marks an unset handler. Enter (key code 13) goes through
                        // onkeydown when it is set and through onkeypress only when onkeydown is
                        // not.
                        if (submitElement.OnKeyDown != DBNull.Value)
                        {
                            IMellaTorHTMLEventObj eventObject = doc.CreateEventObject(ref dummy);
                            eventObject.keyCode = 13;
                            submitElement.FireEvent("onkeydown", ref eventObject);
                        }
                        else if (submitElement.OnKeyPress != DBNull.Value)
                        {
                            IMellaTorHTMLEventObj eventObject = doc.CreateEventObject(ref dummy);
                            eventObject.keyCode = 13;
                            submitElement.FireEvent("onkeypress", ref eventObject);
                        }
                    }

                    // The onsubmit handler is fired explicitly because Submit() on its own does
                    // not raise it, and some pages build hidden values there. Without a form the
                    // fault is recorded below.
                    if (form != null)
                    {
                        if (form.OnSubmit != DBNull.Value)
                        {
                            IMellaTorHTMLEventObj eventObject = doc.CreateEventObject(ref dummy);
                            form.FireEvent("onsubmit", ref eventObject);
                        }

                        form.Submit();
                    }
                }
            }
            else if (submitElement is IMellaTorHTMLFormElement)
            {
                // Reached when the recorded submit element is a form, as ConvertToSubmitInfo
                // records when a form has no submit controls; onsubmit is fired first because
                // Submit() alone does not raise it.
                if (submitForm.OnSubmit != DBNull.Value)
                {
                    object dummy = null;
                    IMellaTorHTMLEventObj eventObject = doc.CreateEventObject(ref dummy);
                    submitForm.FireEvent("onsubmit", ref eventObject);
                }
                submitForm.Submit();
            }
            else if (submitElement != null)
            {
                // Any other element, such as a button or link, is clicked directly.
                Trace.WriteLine("SiteSignOnFinancial -> clicking Submit element for DB ID: " + fi.DatabaseId);

                // For site IDs 1768 and 6820 the click is made one second later on a separate
                // thread and sent back to the WPF application dispatcher, so this method returns
                // before the click happens.
                if (fi.DatabaseId == new MellaTor.IdVaultCore.DataStore.DatabaseId("1768") || fi.DatabaseId == new MellaTor.IdVaultCore.DataStore.DatabaseId("6820")) // Fidelity and Bank of Internet
                {
                    // seems to break with some sites when used cross-domain
                    ThreadStart tStart = delegate()
                    {
                        Trace.WriteLine("Executing delay for Fidelity...");
                        Thread.Sleep(1000);
                        // The lambda captures the local submitElement, so any later change to it
                        // in this method would change what is clicked.
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => { submitElement.Click(); }));
                    };
                    Thread submitThread = new Thread(tStart);
                    submitThread.Start();
                }
                else
                {
                    submitElement.Click();
                }
            }

            // Final outcome: no submit element and no form is a fault with
            // SignOnOptionNotOnFormException; a form alone counts as success because it was
            // submitted above.
            if (submitElement == null)
            {
                if (submitForm == null)
                {
                    m_bSignOnFaulted = true;  // marked signon as failed if submit button is null
                    SignOnException = new SignOnOptionNotOnFormException("There is no submit form or Button");
                }
                else
                    m_bSignOnFaulted = false;
                return;
            }
            
            // Reached only after a submit element was clicked or its form submitted.
            m_bSignOnFaulted = false;    // this flag is global so need to reset if successful SignOn
        }

        /// <summary>
        /// Gives every field of the page an XPath. Fields that already hold an XPath are skipped;
        /// empty ones come from older records and are mapped by position onto the page's logon
        /// elements; any other value is treated as an element name and looked up.
        /// </summary>
        private static void ConvertToFormInfo(IMellaTorHTMLDocument doc, FavoriteInfo fi, PageInfo page, IMellaTorHTMLFormElement submitForm)
        {
            IMellaTorHTMLElement[] logonElements = null;
            // Position counters for older records: text fields take logon elements 1, 2, 3 in
            // order, the first password takes 0 and any later password 2, and a select always
            // takes 2. For text then password, the text field gets element 1 and the password
            // element 0.
            int textValue = 1;
            int passwordValue = 0;

            foreach (FormInfo info in page.Infos)
            {
                if (doc.XPathProcessor.IsXPath(info.ElementXPath))
                    continue;

                // setup for "old" DB
                if (String.IsNullOrEmpty(info.ElementXPath))
                {
                    int element;
                    if (info is TextFormInfo)
                        element = textValue++;
                    else if (info is PasswordFormInfo)
                    {
                        // After the first password, passwordValue becomes 2, so a second password
                        // field maps to element 2.
                        element = passwordValue;
                        passwordValue = 2;
                    }
                    else if (info is SelectFormInfo)
                        element = 2;
                    else
                    {
                        // A field of any other type has no position rule, so the pass stops with
                        // MissingSignOnFormException.
                        SignOnException = new MissingSignOnFormException("Element does not have name", fi);
                        return;
                    }

                    // The logon elements are fetched once, on the first field that needs them, and
                    // reused for the rest of the loop.
                    if (logonElements == null)
                    {
                        logonElements = HtmlUtil.FindLogonElements(doc, fi.HasMorePages);
                        if (logonElements == null || logonElements.Length < 1)
                        {
                            SignOnException = new MissingSignOnFormException("No sign in form found at ", fi);
                            return;
                        }
                    }

                    info.ElementXPath = doc.XPathProcessor.GetXPathFromElement(logonElements[element], true);
                }
                else // setup for "new" DB, need to get the form within the page only and get elements within that form only
                {
                    IMellaTorHTMLElementCollection elements;
                    List<HtmlUtil2.ElementNameBinding> pageElements;

                    // Name lookup is limited to the submit form's elements when the form is known,
                    // otherwise it covers the whole document.
                    if (submitForm != null)
                        elements = submitForm.Elements as IMellaTorHTMLElementCollection;
                    else
                        elements = doc.All;

                    pageElements = HtmlUtil2.GetInputElementNames(elements);

                    // The stored value is matched against the names of the input elements; a name
                    // not on the page ends the pass with SignOnOptionNotOnFormException.
                    var element = pageElements.Find(enb => info.ElementXPath == enb.Name).Element;
                    if (element == null)
                    {
                        SignOnException = new SignOnOptionNotOnFormException("Could not find element: " + info.ElementXPath);
                        return;
                    }
                    else // Found the form element
                    {
                        // The second argument is true when the element was found inside the submit
                        // form and false when it came from the whole document.
                        if (submitForm != null)
                            info.ElementXPath = doc.XPathProcessor.GetXPathFromElement(element, true);
                        else
                            info.ElementXPath = doc.XPathProcessor.GetXPathFromElement(element, false);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the element to click and the form to submit. With no usable submit record it takes
        /// them from the logon elements; otherwise it resolves the recorded XPath or the
        /// colon-separated value, then looks for the containing form by several fallbacks.
        /// </summary>
        private static void ConvertToSubmitInfo(IMellaTorHTMLDocument doc, FavoriteInfo fi, PageInfo page, ref IMellaTorHTMLElement submitElement, ref IMellaTorHTMLFormElement submitForm)
		{
			// No submit record, or one with neither XPath nor value, means the submit target must
			// be guessed from the page.
			if (page.SubmitFormInfo == null || (String.IsNullOrEmpty(page.SubmitFormInfo.ElementXPath) && String.IsNullOrEmpty(page.SubmitFormInfo.ElementValue)))
			{
				// With no fields either, both outputs are left null for the caller to handle.
				if (page.Infos.Count == 0)
				{
					submitElement = null;
					submitForm = null;
					return;
				}

				IMellaTorHTMLElement[] logonElements = HtmlUtil.FindLogonElements(doc, fi.HasMorePages);
				if (logonElements == null || logonElements.Length < 1)
				{
					SignOnException = new MissingSignOnFormException("No sign in form found at ", fi);
					return;
				}
				// The form is taken from the first logon element.
				submitForm = HtmlUtil2.GetElementForm(logonElements[0], doc);
				if (submitForm == null)
				{
					SignOnException = new MissingSignOnFormException("Can't find form from submit element format for Secure Favorite: ", fi);
					return;
				}

				List<IMellaTorHTMLElement> submitElements = HtmlUtil.GetSubmitElements(submitForm);
				// A form without submit controls becomes the submit element itself, which makes
				// the caller fire onsubmit and call Submit().
				if (submitElements.Count == 0)
				{
					submitElement = submitForm;
					// The XPath is recorded so that Request, Apply and later lookups in this pass
					// can work relative to it.
					page.SubmitFormInfo = new SubmitFormInfo(doc.XPathProcessor.GetXPathFromElement(submitForm), "");
					return;
				}

				submitElement = submitElements[0];
				page.SubmitFormInfo = new SubmitFormInfo(doc.XPathProcessor.GetXPathFromElement(submitElement), "");

				return;
			}

			// A recorded XPath is resolved as absolute; a null result is dealt with by the form
			// fallbacks further down.
			if (doc.XPathProcessor.IsXPath(page.SubmitFormInfo.ElementXPath))
				submitElement = doc.XPathProcessor.GetElementByAbsoluteXPath(doc, page.SubmitFormInfo.ElementXPath);
			else // fix for no XPath existing
			{
                // Four colon-separated parts: the first is parsed into xValue, the second into
                // xLevel, the third is the tag name and everything after the third colon is the
                // key name. Traced on the example below, xValue is 0, the tag is INPUT and the key
                // is signinbtn.
                if (!String.IsNullOrEmpty(page.SubmitFormInfo.ElementValue))
				{
                    // format: 0:751201114:INPUT:signinbtn
                    string submitValue = page.SubmitFormInfo.ElementValue;
                    try
                    {
                        int start = 0;
                        int end = submitValue.IndexOf(':');
                        // A value with fewer than three colons makes IndexOf return -1, so
                        // Substring gets a negative length and throws; a non-numeric first or
                        // second part makes int.Parse throw. Both end in the catch below.
                        int xValue = int.Parse(submitValue.Substring(start, end - start));
                        start = end + 1;
                        end = submitValue.IndexOf(':', start);
                        int xLevel = int.Parse(submitValue.Substring(start, end - start));
                        start = end + 1;
                        end = submitValue.IndexOf(':', start);
                        string submitTagName = submitValue.Substring(start, end - start);
                        string submitKeyName = submitValue.Substring(end + 1);
                        
                        submitElement = HtmlUtil2.FindSubmitElement(doc, xLevel, xValue, submitTagName, submitKeyName);
                        if (submitElement == null)
                        {
                            SignOnException = new MissingSignOnFormException("Submit element can't be found for Secure Favorite: ");
                            return;
                        }
                        // The found element's XPath replaces the colon format, so the rest of this
                        // pass works with an XPath.
                        page.SubmitFormInfo = new SubmitFormInfo(doc.XPathProcessor.GetXPathFromElement(submitElement), "");
                    }
                    catch
                    {
                        SignOnException = new MissingSignOnFormException("Bad submit element format for Secure Favorite: ", fi);
                        return;
                    }
				}
				else
				{
                    SignOnException = new MissingSignOnFormException("No sign in form found at ", fi);
                    return;
				}
			}

			if (submitElement != null)
				submitForm = HtmlUtil2.GetElementForm(submitElement, doc);
 
			// if the submitFormInfoElementXPath had something like T:/html/body/form[1] as the submit element,  we need the full path
			// just below that path.  for example: T:/HTML/BODY/FORM[@name='Fx01FormSignIn']
			// this resolves PayPal BioSelect Logon issue
			if (submitElement == null || submitForm == null)
			{
				// Locates "\form" case-insensitively, then the next backslash after it (idx + 5
				// skips those five characters). For "T:\HTML\BODY\FORM[@name='x']\INPUT[1]" the
				// form path becomes "T:\HTML\BODY\FORM[@name='x']".
				int idx = page.SubmitFormInfo.ElementXPath.ToLower().IndexOf("\\form");
				if (idx >= 0)
				{
					idx = page.SubmitFormInfo.ElementXPath.IndexOf('\\', idx + 5);
					if (idx >= 0)
					{
						string formXPath = page.SubmitFormInfo.ElementXPath.Substring(0, idx);
						// A result that is not a form element becomes null through the as-cast, so
						// the next fallback still runs.
						submitForm = doc.XPathProcessor.GetElementByAbsoluteXPath(doc, formXPath) as IMellaTorHTMLFormElement;
					}
				}

				// Last fallback before GetParsedForm: the form that holds the first field's
				// element.
				if (submitForm == null && page.Infos.Count > 0)
				{
					IMellaTorHTMLElement element = doc.XPathProcessor.GetElementByAbsoluteXPath(doc, page.Infos[0].ElementXPath);
					if (element != null)
						submitForm = HtmlUtil2.GetElementForm(element, doc);
				}
			}

			// this is used to handle at least one case I ran into where we're having issues
			// with getting the submit form element in this involved element where there
			// are multiple forms.   I had already tried the W3C DOM methodology and the
			// form was not reported as part of the form, instead it was going all the way up
			// to the documentElement, which would identify everything in the page rather 
			// than the pieces of the form we're looking for
			if (submitForm == null)
				submitForm = GetParsedForm(submitElement, page, doc);
		}

        /// <summary>
        /// Returns null unless the submit XPath names a FORM step. It takes the outermost FORM step
        /// from the path and, walking up from the submit element, returns the first match of that
        /// step under any ancestor.
        /// </summary>
        public static IMellaTorHTMLFormElement GetParsedForm(IMellaTorHTMLElement submitElement, PageInfo page, IMellaTorHTMLDocument doc)
        {
            if (page.SubmitFormInfo == null || String.IsNullOrEmpty(page.SubmitFormInfo.ElementXPath) || page.SubmitFormInfo.ElementXPath.ToUpper().IndexOf("FORM") == -1)
                return null;

            IMellaTorHTMLElement element = submitElement;
            IMellaTorHTMLFormElement form = null;

            try
            {
                // The XPath is split on backslashes into its steps.
                string[] submitInfoSplit = page.SubmitFormInfo.ElementXPath.Split(@"\".ToCharArray());
                if (submitInfoSplit != null && submitInfoSplit.Length > 0)
                {
                    // need to reverse direction because T:/HTML/BODY/FORM[@name='_XXX']/...
                    string formNamePath = String.Empty;
                    // The scan runs from the end down to index 1, so the last assignment is the
                    // FORM step closest to the start. Index 0 is never checked. For the steps
                    // "T:", "HTML", "BODY", "FORM[@name='a']", "INPUT[1]" the result is
                    // "FORM[@name='a']".
                    for (int i = submitInfoSplit.Length - 1; i > 0; i--)
                    {
                        if (submitInfoSplit[i].ToUpper().StartsWith("FORM"))
                            formNamePath = submitInfoSplit[i];
                    }

                    // Each ancestor is queried with the FORM step as a relative path; the walk
                    // ends at the first match, at an element whose tag is form, or above the root.
                    while (element != null && element.TagName.ToLower() != "form")
                    {
                        List<IMellaTorHTMLElement> formNames = doc.XPathProcessor.GetElementsByNode(element, formNamePath);
                        if (formNames != null && formNames.Count > 0)
                        {
                            element = formNames[0];
                            // The first match is returned even when it is not a form element, in
                            // which case the cast gives null.
                            form = element as IMellaTorHTMLFormElement;
                            return form;
                        }
                        else
                            element = element.ParentElement;
                    }

                    form = element as IMellaTorHTMLFormElement;
                    return form;
                }

                return null;
            }
            catch(Exception)
            {
                return null;
            }
        }

        public SiteSignOn(FavoriteInfo favoriteInfo)
        {
            // Only the favorite is stored; the browser is given later through DoSignOn or
            // StartSignOnInBrowser.
            fi = favoriteInfo;
        }

        public Uri SignOnUri
        {
            // A new Uri is built on each read, so a malformed address throws here.
            get { return new Uri(fi.SignOnUri); }
        }

        public IMellaTorBrowser Browser
        {
            get { return mellaTorBrowser; }
        }

        /// <summary>
        /// Runs a single pass on the browser's current document without subscribing to any browser
        /// events.
        /// </summary>
        public void DoSignOn(IMellaTorBrowser browser)
        {
            mellaTorBrowser = browser;
            HandleSignOnPages();
        }

        /// <summary>
        /// The completion handler is stored before the try so that a failure while setting up the
        /// browser is still reported to it.
        /// </summary>
        public void StartSignOnInBrowser(RunWorkerCompletedEventHandler onCompletedArg, bool bShowFormFillIn, IMellaTorBrowser browser)
        {
            onCompleted = onCompletedArg;
            showFormFillIn = bShowFormFillIn;

            try
            {
                // A null browser is reported as BrowserFailedException through the catch;
                // SendCompletionNotification survives the null browser because each handler
                // removal has its own try.
                if (browser == null)
                    throw new NotSupportedException("browser must not be null");

                mellaTorBrowser = browser;
                mellaTorBrowser.SetBrowserProperty("MellaTor", "SignOn");
                // Events are subscribed before Navigate so that the first page load is seen; the
                // polling event is what starts each fill pass.
                mellaTorBrowser.DocumentCompleted += MellaTorBrowser_DocumentCompleted;
                mellaTorBrowser.PostDocumentCompletedPollingDone += MellaTorBrowser_PostDocumentCompletedPollingDone;
                mellaTorBrowser.NavigationError += MellaTorBrowser_NavigationError;
                mellaTorBrowser.NavigationNewWindow += MellaTorBrowser_NewWindow;
                Navigate();
            }
            catch (Exception ex)
            {
                SendCompletionNotification(new BrowserFailedException("Browser creation failure", ex));
            }
        }

        /// <summary>
        /// Reports only a failed load, then unsubscribes itself; HandleSignOnPages subscribes it
        /// again for each further page.
        /// </summary>
        private void MellaTorBrowser_DocumentCompleted(IMellaTorBrowserNavigation eventSource, DocumentCompletedEventArgs eventArgs)
        {
            if (eventArgs.DocumentCompletedResult != DocumentCompletedResult.SUCCESS)
                SendCompletionNotification(eventArgs.ErrorException);
            mellaTorBrowser.DocumentCompleted -= MellaTorBrowser_DocumentCompleted;
        }

        private void MellaTorBrowser_NavigationError(IMellaTorBrowserNavigation eventSource, NavigationErrorEventArgs eventArgs)
        {
            // Every navigation error is cancelled here; the failure itself reaches this class
            // through DocumentCompleted.
            eventArgs.Cancel = true;
        }

        private void MellaTorBrowser_NewWindow(IMellaTorBrowserNavigation eventSource, NavigationNewWindowEventArgs eventArgs)
        {
            // With GrabWindow set, a popup is cancelled and its URL is opened in this same browser
            // instead.
            if (fi.GrabWindow)
            {
                eventArgs.Cancel = true;
                mellaTorBrowser.Navigate(eventArgs.NewUrl);
            }
        }

        private void MellaTorBrowser_PostDocumentCompletedPollingDone(IMellaTorBrowserNavigation eventSource, PostDocumentCompletedPollingEventArgs eventArgs)
		{
			// Each page is filled only after post-load polling is done, not on DocumentCompleted
			// itself.
			HandleSignOnPages();
		}

		/// <summary>
		/// Subscribed after the last page has been submitted, so it fires on the next completed
		/// load; it unsubscribes the page handlers, shows the browser unless IsVista, and reports
		/// success with a null error.
		/// </summary>
		private void MellaTorBrowser_SignOnFinished(IMellaTorBrowserNavigation eventSource, DocumentCompletedEventArgs eventArgs)
		{
			mellaTorBrowser.PostDocumentCompletedPollingDone -= MellaTorBrowser_PostDocumentCompletedPollingDone;
			mellaTorBrowser.DocumentCompleted -= MellaTorBrowser_DocumentCompleted;
			mellaTorBrowser.DocumentCompleted -= MellaTorBrowser_SignOnFinished;

			if (!SecurityHelper.IsVista)
				Show();

			SendCompletionNotification(null);

            // Cleanup waits on a pool thread, so the browser keeps catching popups for 15 seconds
            // after success has been reported.
            ThreadPool.QueueUserWorkItem(delegate
            {
                Thread.Sleep(15000);  // Wait 15 seconds till we set MellaTorBrowser to 0 so that we can capture everything and all the SignOn popups have been handled

                bool lockTaken = false;
                try
                {
                    // Need to turn off the call to MellaTorBrowser_NewWindow, 
                    // or we will get errors when the SignOn is in progress and then the user clicks Stop or Back
                    try
                    {
                        mellaTorBrowser.NavigationNewWindow -= MellaTorBrowser_NewWindow;

                        // The reference is cleared under ieLock so that Show cannot run against
                        // the browser at the same moment; after this, GetWindow returns
                        // IntPtr.Zero.
                        Monitor.Enter(ieLock, ref lockTaken);
                        mellaTorBrowser.SetBrowserProperty("MellaTor", null);
                        mellaTorBrowser = null;
                    }
                    finally
                    {
                        if (lockTaken)
                            Monitor.Exit(ieLock);
                    }
                }
                catch
                {
                }
                finally
                {
                    // Runs whether or not the cleanup above succeeded.
                    Misc.ReduceMemoryUsage();
                }
            });
        }

        #region Public Methods

        public void Navigate()
		{
			// Cookies for the sign-on address are deleted first when the favorite asks for it,
			// except in a browser of type FIREFOX.
			if (fi.DeleteCookies && mellaTorBrowser != null && mellaTorBrowser.BrowserType != MellaTorBrowserType.FIREFOX)
				mellaTorBrowser.DeleteCookies(fi.SignOnUri);
			
			mellaTorBrowser.Navigate(fi.SignOnUri);
			// Visibility follows showFormFillIn, so a run without visible fill-in stays hidden
			// until Show.
			mellaTorBrowser.Visible = showFormFillIn;
		}

        /// <summary>
        /// Reports the end of the sign-on to onCompleted; a null ex means success. Only the first
        /// call per instance reaches the handler.
        /// </summary>
        public void SendCompletionNotification(Exception ex)
        {
            bool lockTaken = false;
            object lockObject = null;

            try
            {
                try
                {
                    // Each removal has its own try so a missing browser does not stop the
                    // notification.
                    mellaTorBrowser.NavigationError -= MellaTorBrowser_NavigationError;
                }
                catch
                {
                }

                try
                {
                    mellaTorBrowser.NavigationNewWindow -= MellaTorBrowser_NewWindow;
                }
                catch
                {
                }

                lockObject = notificationLock;
                Monitor.Enter(lockObject, ref lockTaken);
                // The first caller finds the marker empty, invokes the handler and sets it, so a
                // later load failure after a fault does not report a second time.
                if (notificationLock.Length == 0)
                {
                    // The error travels in RunWorkerCompletedEventArgs.Error, with no result and
                    // not cancelled.
                    DelegateSafeToUI(onCompleted, this, new RunWorkerCompletedEventArgs(null, ex, false));
                    notificationLock = "Sent";
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(lockObject);
            }
        }

        #endregion

        /// <summary>
        /// Runs one pass for the current page, then either stops on a fault or arms the handler for
        /// the next load.
        /// </summary>
        private void HandleSignOnPages()
		{
			try
			{
				// The browser's window handle is wrapped as the owner for any prompt that Request
				// shows, and released when the pass returns.
				using (ManagedNativeWindow parent = new ManagedNativeWindow(mellaTorBrowser.HWND))
					SecureViewLogonSubmit(mellaTorBrowser.HTMLDocument, fi, parent.Window);
				// A fault stops the sequence and reports the recorded exception.
				if (m_bSignOnFaulted)
				{
					mellaTorBrowser.PostDocumentCompletedPollingDone -= MellaTorBrowser_PostDocumentCompletedPollingDone;
					SendCompletionNotification(SignOnException);
					return;
				}
				// With more pages, the favorite moves on to its next page and DocumentCompleted is
				// armed to report a failed load; the fill itself waits for the next polling event.
				if (fi.HasMorePages)
				{
					fi.NextPage();
					mellaTorBrowser.DocumentCompleted += MellaTorBrowser_DocumentCompleted;
				}
				else
					mellaTorBrowser.DocumentCompleted += MellaTorBrowser_SignOnFinished;
			}
			catch (Exception ex)
			{
				// Exceptions thrown from the pass, such as UserCancelException when a prompt is
				// declined, are reported here.
				SendCompletionNotification(ex);
			}
		}

		/// <summary>
		/// Makes the browser visible and raises its current tab window to the top, holding ieLock
		/// so the delayed cleanup cannot null the browser meanwhile.
		/// </summary>
		public virtual void Show()
		{
			bool lockTaken = false;
			IntPtr windowHandle;

			try
			{
				Monitor.Enter(ieLock, ref lockTaken);

				// Each step swallows its own errors, so a failure to make the browser visible does
				// not stop the window from being raised.
				try
				{
					mellaTorBrowser.Visible = true;
				}
				catch
				{
				}

				try
				{
					// The current tab's window is looked up from the browser's HWND; a zero handle
					// skips the raise.
					windowHandle = IE8Utility.GetCurrentTabWindow((IntPtr)mellaTorBrowser.HWND);

					if (windowHandle != IntPtr.Zero)
					{
						Win32.ShowWindow(windowHandle, 1);
						Win32.BringWindowToTop(windowHandle);
					}
				}
				catch
				{
				}
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(ieLock);
			}
		}

		/// <summary>
		/// Returns IntPtr.Zero when the handle is 0 or reading it fails, which includes the time
		/// after cleanup has set the browser to null.
		/// </summary>
		public IntPtr GetWindow()
		{
			try
			{
				int hwnd = mellaTorBrowser.HWND;

				if (hwnd != 0)
					return (IntPtr)hwnd;
			}
			catch
			{
			}

			return IntPtr.Zero;
		}

		/// <summary>
		/// Does nothing for a null delegate; otherwise each subscriber in the invocation list is
		/// called on its own, so one failing handler does not stop the rest.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void DelegateSafeToUI(Delegate del, params object[] args)
		{
			if (del == null) return;

			Delegate[] invokeDelArr = del.GetInvocationList();
			foreach (Delegate invokeDel in invokeDelArr)
				InvokeDelegate(invokeDel, args);
		}

		/// <summary>
		/// A target that implements ISynchronizeInvoke and needs marshalling is called with Invoke,
		/// which blocks until its thread has run it; any other target is called on the current
		/// thread through DynamicInvoke.
		/// </summary>
		private static void InvokeDelegate(Delegate del, params object[] args)
		{
			ISynchronizeInvoke syncInvoke = del.Target as ISynchronizeInvoke;

			try
			{
				if (syncInvoke != null && syncInvoke.InvokeRequired)
					syncInvoke.Invoke(del, args);
				else
					del.DynamicInvoke(args);
			}
			catch (Exception ex)
			{
				// Handler errors are only traced and never reach the caller.
				Trace.TraceError(ex.Message + ex.StackTrace);
			}
		}
	}
}
