/*
 * Replays and records the values of checkbox, password, image pin pad and radio group form
 * elements. Each Apply finds its element by XPath under the submit form, fires the events named in
 * that XPath before and after changing the element, and sets its checked state or clicks it; a
 * missing element can be reported to the caller through the bw reference parameter. The
 * GetRecordedValue overrides read that state back from a page. The password value is held in a
 * SecureString that is left out of serialization. The pin pad class overrides that storage and
 * converts a typed password into pad positions.
 */
using MellaTor.IdVaultCore.DOMHTML;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using MellaTor.IdVaultCore.Utils;
using System;
namespace MellaTor.IdVaultCore.FavoriteInfoNS
{
    /// <summary>
    ///  Element info that corresponds to an checkbox form element.
    /// </summary>
    [Serializable]
    public class CheckboxFormInfo : FormInfo
    {
        public const char Code = 'c';

        public CheckboxFormInfo(string elementName, string elementValue)
            : base(elementName, elementValue)
        {
        }

        /// <summary>
        /// When the element cannot be found this method returns without touching bw, so a missing
        /// checkbox is not reported to the caller.
        /// </summary>
        public override void Apply(IMellaTorHTMLDocument doc, string submitFormXPath, bool isSecureSite, ref System.Exception bw)
        {
            var ele = doc.XPathProcessor.GetElementByRelativeXPath(doc, submitFormXPath, ElementXPath);
            if (ele != null)
            {
                var eventNames = GetEventsFromXPath(ElementXPath);
                PreFireEvent(doc, ele, eventNames);
                // Any non-empty recorded value ticks the box; the value itself is never compared,
                // so "on" and "x" both give a checked box.
                if (!string.IsNullOrEmpty(ElementValue))
                    ele.SetAttribute("CHECKED", "*");
                else
                    ele.SetAttribute("CHECKED", "");

                PostFireEvent(doc, ele, eventNames);
            }
        }

        /// <summary>
        /// A ticked box records its value, an unticked one an empty value.
        /// </summary>
        protected override string GetRecordedValue(IMellaTorHTMLElement element)
        {
            // GetAttribute returns an object, so only a boxed boolean true counts as ticked; a
            // string such as "true" gives an empty value.
            return Equals(element.GetAttribute("checked"), true) ? base.GetRecordedValue(element) : string.Empty;
        }

        public override string EmptyElementNameDisplayText
        {
            get
            {
                return "Checkbox";
            }
        }
    }

    /// <summary>
    /// Element info that corresponds to a password form element.
    /// </summary>
    [Serializable]
    public class PasswordFormInfo : FormInfo, IDisposable
    {
        public const char Code = 'p';

        /// <summary>
        /// Excluded from serialization, so a deserialized instance has no secure value and
        /// ElementValue then returns null.
        /// </summary>
        [NonSerialized]
        private System.Security.SecureString secureElementValue;

        private bool disposed = false;

        public override string ElementValue
        {
            // Each read converts the secure copy back to a string through SecureStringEx; a null
            // value is kept as null instead of an empty SecureString.
            get { if (secureElementValue != null) return SecureStringEx.ConvertToStringEx(ref secureElementValue); else return null; }
            set { secureElementValue = value == null ? null : SecureStringEx.ConvertToSecureString(value); }
        }

        /// <summary>
        /// The parameterless base constructor is used so that the value goes through the overridden
        /// ElementValue setter into the SecureString.
        /// </summary>
        public PasswordFormInfo(string elementName, string elementValue)
            : base()
        {
            this.ElementXPath = elementName;
            this.ElementValue = elementValue;
        }

        public override string EmptyElementNameDisplayText
        {
            get
            {
                return "Password";
            }
        }

        public bool IsMasked
        {
            get
            {
                // True only when the value contains three asterisks in a row, e.g. "ab***"; null
                // or empty values are never masked.
                return !string.IsNullOrEmpty(ElementValue) && ElementValue.Contains("***");
            }
        }

        #region Dispose Methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes a second call a no-op; the SecureString is disposed only on the
        /// explicit Dispose path, not from a finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (secureElementValue != null)
                    {
                        secureElementValue.Dispose();
                    }
                }
                disposed = true;
            }
        }

        #endregion Dispose Methods
    }

    /// <summary>
    ///  Element info that corresponds to an INGImagePinPad form element.
    /// </summary>
    [Serializable]
    public class INGImagePinPadFormInfo : PasswordFormInfo
    {
        public const char Code = 'i';

        private readonly string answerElementXPath;

        /// <summary>
        /// An auto-property replaces the SecureString storage of the base class, so the pad value
        /// lives in an ordinary backing field and is serialized with the object.
        /// </summary>
        public override string ElementValue
        {
            get;
            set;
        }

        public INGImagePinPadFormInfo(string elementName, string elementValue, string elementAnswer)
            : base(elementName, elementValue)
        {
            this.answerElementXPath = elementAnswer;
        }

        public override void Apply(IMellaTorHTMLDocument doc, string submitFormXPath, bool isSecureSite, ref System.Exception bw)
        {
            // ElementXPath is a template holding {num}; without it Apply does nothing. For a value
            // of "407" it locates and clicks the pad elements for 4, then 0, then 7.
            if (ElementXPath.Contains("{num}"))
            {
                for (var i = 0; i < ElementValue.Length; i++)
                {
                    var c = ElementValue[i];
                    string elementIndexXPath = ElementXPath.Replace("{num}", c.ToString());
                    // Unlike the checkbox, this lookup uses GetElementByXPath rather than the
                    // relative form.
                    var ele = doc.XPathProcessor.GetElementByXPath(doc, submitFormXPath, elementIndexXPath);
                    // A missing image stops the replay; the error is reported through bw unless
                    // the XPath marks the element as optional.
                    if (ele == null)
                    {
                        // Do not break on option property not found on site.
                        // Instead report it through bw so the caller can handle it.
                        // Allow elements marked with '__optional' to be missing
                        if (!ElementXPath.ToLower().Contains("@__optional=\'true\'"))
                            bw = new SignOn.SignOnOptionNotOnFormException("Could not find element: " + elementIndexXPath);
                        // The loop stops at the first missing pad even when the element is
                        // optional, so the remaining digits are not entered.
                        break;
                    }
                    // A click is simulated only for pads that carry an onmouseup handler, with a
                    // fresh event object for each digit.
                    var onMouseUp = ele.GetAttribute("onmouseup");
                    if (onMouseUp != null)
                    {
                        object nativeEventObj = null;
                        var eventObj = doc.CreateEventObject(ref nativeEventObj);
                        ele.FireEvent("onmouseup", ref eventObj);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a map of the ten pad elements 0 to 9, then turns each character of the password
        /// field's value into the index of the first pad whose markup contains that character in
        /// double quotes. Characters that no pad refers to are dropped; with pad 3 holding "a" and
        /// pad 7 holding "b", a field value of "ab" gives "37".
        /// </summary>
        public string GetPassword(IMellaTorHTMLDocument htmlDocument, DOMHTML.XPath.IXPath exPath, string submitButtonXpath, IMellaTorHTMLElement passwordFieldElement)
        {
            var numbers = new System.Collections.Generic.Dictionary<int, IMellaTorHTMLElement>();
            for (int i = 0; i < 10; i++)
            {
                numbers.Add(i,
                    exPath.GetElementByRelativeXPath(htmlDocument, submitButtonXpath, ElementXPath.Replace("{num}", i.ToString())));
            }
            string password = (string)passwordFieldElement.GetAttribute("value");
            string convertedPassword = "";
            foreach (char c in password.ToCharArray())
            {
                int index = 0;
                foreach (var element in numbers.Values)
                {
                    string callWithParam = "\"" + c.ToString() + "\"";
                    string outerHTML = element.OuterHTML;
                    if (outerHTML.Contains(callWithParam))
                    {
                        convertedPassword += index.ToString();
                        break;
                    }
                    index++;
                }
            }
            return convertedPassword;
        }

        public override string EmptyElementNameDisplayText
        {
            get
            {
                return "ImagePad";
            }
        }
        /// <summary>
        /// Reads the recorded password field and converts its characters
        /// into the pad positions whose markup refers to them.
        /// </summary>
        public override bool ProcessRecordingInfo(IMellaTorHTMLDocument htmlDocument, PageInfo pi, DOMHTML.XPath.IXPath exPath)
        {
            // We use the first element on the page info as the password element for
            // the image pad.
            IMellaTorHTMLElement passwordFieldElement = exPath.GetElementByRelativeXPath(htmlDocument, pi.SubmitFormInfo.ElementXPath, pi.Infos[0].ElementValue);
            // The password field's XPath is read from the value of the first entry in pi.Infos.
            // When the field is found its value is replaced by the pad digits and the element is
            // marked as found; otherwise the method returns false and nothing changes.
            if (passwordFieldElement != null)
            {
                string password = GetPassword(htmlDocument, exPath, pi.SubmitFormInfo.ElementXPath, passwordFieldElement);
                this.ElementValue = password;
                this.IsElementFoundByXPath = true;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Element info that corresponds to a radio button form elements group.
    /// </summary>
    [Serializable]
    public class RadioFormInfo : FormInfo
    {
        public const char Code = 'r';

        public RadioFormInfo(string elementName, string elementValue)
            : base(elementName, elementValue)
        {
        }

        public override void Apply(IMellaTorHTMLDocument doc, string submitFormXPath, bool isSecureSite, ref System.Exception bw)
        {
            var ele = doc.XPathProcessor.GetElementByXPath(doc, submitFormXPath, ElementXPath);
            if (ele == null)
            {
                // A missing radio button is reported through bw unless the element is optional,
                // and the group is then left untouched.
                if (!IsOptional())
                    bw = new SignOn.SignOnOptionNotOnFormException("Could not find element: " + ElementXPath);
                return;
            }
            // The group is every element in the owning document that shares the found button's
            // name attribute.
            var radioGroup = ((IMellaTorHTMLDocument)ele.Document).GetElementsByName(HtmlUtil.GetAttribute(ele, "name"));

            foreach (IMellaTorHTMLElement c in radioGroup)
            {
                // The events come from ElementXPath and are fired on the found button, not on c,
                // once for each button in the group.
                var eventNames = GetEventsFromXPath(ElementXPath);
                PreFireEvent(doc, ele, eventNames);
                // Every button whose value equals ElementValue is checked and every other one is
                // cleared, so a value that no button has leaves the whole group unchecked.
                if (string.Compare(HtmlUtil.GetAttribute(c, "value"), ElementValue) == 0)
                    c.SetAttribute("CHECKED", "*");
                else
                    c.SetAttribute("CHECKED", "");
                PostFireEvent(doc, ele, eventNames);
            }
        }

        /// <summary>
        /// Records the value of the checked button of the element's group.
        /// </summary>
        protected override string GetRecordedValue(IMellaTorHTMLElement element)
        {
            // Returns the value of the first checked button in the named group, or an empty string
            // when none is checked.
            foreach (IMellaTorHTMLElement c in ((IMellaTorHTMLDocument)element.Document).GetElementsByName(HtmlUtil.GetAttribute(element, "name")))
            {
                if (Equals(c.GetAttribute("checked"), true))
                    return HtmlUtil.GetAttribute(c, "value");
            }
            return string.Empty;
        }

        public override string EmptyElementNameDisplayText
        {
            get
            {
                return "Radio";
            }
        }
    }
}
