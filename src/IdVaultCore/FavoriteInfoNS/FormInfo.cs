using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using MellaTor.IdVaultCore.DOMHTML.XPath;
using MellaTor.IdVaultCore.SignOn;

namespace MellaTor.IdVaultCore.FavoriteInfoNS
{
    /// <summary>
    /// Asks the user for a field's value: the field's type, the owner window, the favorite's name
    /// and the prompt. Null means the user gave none.
    /// </summary>
    public delegate object RemoteElementUI(Type formInfoType, IWin32Window owner, string favoriteDisplayName, string prompt);

    /// <summary>
    /// One field of a sign-on page: where it is (an XPath relative to the page's submit form) and
    /// the value to put in it. Each kind has its one-letter Code, which starts its lines in a
    /// favorite's options. An XPath may carry "@__optional='true'", for a field that a page may
    /// lack, and "@__events='onfocus,onchange'", for the events to fire around filling it.
    /// </summary>
    [Serializable]
    public abstract class FormInfo
    {
        /// <summary>
        /// Starts the extra XPath lines of a field that writes more than one.
        /// </summary>
        public const char OptionalLineCode = '+';

        private const string OptionalMarker = "@__optional='true'";
        private static readonly Regex EventsPattern = new Regex(@"@__events='([^']*)'", RegexOptions.IgnoreCase);
        private static readonly string[] EventsBeforeFilling = { "onfocus", "onclick", "onmousedown", "onkeydown" };

        private string elementXPath;
        private string elementValue;

        protected FormInfo()
        {
        }

        protected FormInfo(string elementXPath, string elementValue)
        {
            this.elementXPath = elementXPath;
            this.elementValue = elementValue;
        }

        public string ElementXPath
        {
            get { return elementXPath; }
            set { elementXPath = value; }
        }

        public virtual string ElementValue
        {
            get { return elementValue; }
            set { elementValue = value; }
        }

        /// <summary>
        /// Set when recording found the field on the page.
        /// </summary>
        public bool IsElementFoundByXPath { get; set; }

        public virtual string EmptyElementNameDisplayText
        {
            get { return "Field"; }
        }

        public virtual string EmptyElementValueDisplayText
        {
            get { return "(empty)"; }
        }

        /// <summary>
        /// The Code constant of this field's type.
        /// </summary>
        public char TypeCode
        {
            get { return (char)GetType().GetField("Code", BindingFlags.Public | BindingFlags.Static).GetRawConstantValue(); }
        }

        public bool IsOptional()
        {
            return !string.IsNullOrEmpty(elementXPath) && elementXPath.ToLower().Contains(OptionalMarker);
        }

        /// <summary>
        /// Fills the field's value into the page's element. A missing element, or a missing value
        /// on a secure site, is reported through bw unless the field is optional.
        /// </summary>
        public virtual void Apply(IMellaTorHTMLDocument doc, string submitFormXPath, bool isSecureSite, ref Exception bw)
        {
            IMellaTorHTMLElement element = doc.XPathProcessor.GetElementByXPath(doc, submitFormXPath, ElementXPath);
            if (element == null)
            {
                if (!IsOptional())
                    bw = new SignOnOptionNotOnFormException("Could not find element: " + ElementXPath);
                return;
            }

            if (isSecureSite && string.IsNullOrEmpty(ElementValue))
            {
                if (!IsOptional())
                    bw = new SignOnOptionNeededException(element, this);
                return;
            }

            string[] events = GetEventsFromXPath(ElementXPath);
            PreFireEvent(doc, element, events);
            element.SetAttribute("value", ElementValue ?? string.Empty);
            PostFireEvent(doc, element, events);
        }

        /// <summary>
        /// Makes sure the field has a value before Apply: an empty one is asked of the user through
        /// remoteUI. False when the user gives none.
        /// </summary>
        public virtual bool Request(IMellaTorHTMLDocument doc, string submitFormXPath, RemoteElementUI remoteUI,
                                    IWin32Window remoteUIOwner, string favoriteDisplayName)
        {
            if (!string.IsNullOrEmpty(ElementValue) || remoteUI == null)
                return true;

            object value = remoteUI(GetType(), remoteUIOwner, favoriteDisplayName, EmptyElementNameDisplayText);
            if (value == null)
                return false;

            ElementValue = value.ToString();
            return true;
        }

        /// <summary>
        /// Records the value the user typed into the field on the page.
        /// </summary>
        public virtual bool ProcessRecordingInfo(IMellaTorHTMLDocument htmlDocument, PageInfo pi, IXPath exPath)
        {
            string formXPath = pi.SubmitFormInfo == null ? null : pi.SubmitFormInfo.ElementXPath;
            IMellaTorHTMLElement element = exPath.GetElementByXPath(htmlDocument, formXPath, ElementXPath);
            if (element == null)
                return false;

            ElementValue = GetRecordedValue(element);
            IsElementFoundByXPath = true;
            return true;
        }

        /// <summary>
        /// The value that Apply reads back from the field: its value attribute.
        /// </summary>
        protected virtual string GetRecordedValue(IMellaTorHTMLElement element)
        {
            return element.GetAttribute("value") as string;
        }

        /// <summary>
        /// Writes the field's lines of a favorite's options: its Code with its XPath, then its value.
        /// </summary>
        public virtual void WriteToStream(StreamWriter sw, bool includeXPaths)
        {
            sw.Write(TypeCode);
            sw.WriteLine(includeXPaths ? ElementXPath : string.Empty);
            sw.WriteLine(ElementValue);
        }

        /// <summary>
        /// The event names the XPath lists in its "@__events" attribute.
        /// </summary>
        public static string[] GetEventsFromXPath(string xpath)
        {
            Match match = string.IsNullOrEmpty(xpath) ? Match.Empty : EventsPattern.Match(xpath);
            return match.Success ? match.Groups[1].Value.Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
        }

        /// <summary>
        /// Fires the events that come before typing: focus, click, mouse and key down.
        /// </summary>
        public static void PreFireEvent(IMellaTorHTMLDocument doc, IMellaTorHTMLElement element, string[] events)
        {
            FireEvents(doc, element, events, true);
        }

        /// <summary>
        /// Fires the events that come after typing: change, blur, key up and the rest.
        /// </summary>
        public static void PostFireEvent(IMellaTorHTMLDocument doc, IMellaTorHTMLElement element, string[] events)
        {
            FireEvents(doc, element, events, false);
        }

        private static void FireEvents(IMellaTorHTMLDocument doc, IMellaTorHTMLElement element, string[] events, bool beforeFilling)
        {
            foreach (string eventName in events)
            {
                string name = eventName.Trim().ToLower();
                if (Array.IndexOf(EventsBeforeFilling, name) >= 0 != beforeFilling)
                    continue;

                object eventSource = null;
                IMellaTorHTMLEventObj eventObj = doc.CreateEventObject(ref eventSource);
                element.FireEvent(name, ref eventObj);
            }
        }
    }

    /// <summary>
    /// The element that submits a page, usually its form. Its line starts a page in a favorite's
    /// options.
    /// </summary>
    [Serializable]
    public class SubmitFormInfo : FormInfo
    {
        public const char Code = 'g';

        public SubmitFormInfo(string elementXPath, string elementValue) : base(elementXPath, elementValue) { }

        public override string EmptyElementNameDisplayText
        {
            get { return "Submit"; }
        }
    }

    /// <summary>
    /// Stands where a page's submit element would: a page the vault does not submit by itself.
    /// </summary>
    [Serializable]
    public class SignOnExceptionFormInfo : SubmitFormInfo
    {
        public new const char Code = 'j';

        public SignOnExceptionFormInfo(string elementXPath, string elementValue) : base(elementXPath, elementValue) { }
    }

    /// <summary>
    /// One page of a sign-on: its submit element and its fields.
    /// </summary>
    [Serializable]
    public class PageInfo
    {
        private readonly List<FormInfo> infos = new List<FormInfo>();

        public PageInfo(SubmitFormInfo submitFormInfo)
        {
            SubmitFormInfo = submitFormInfo;
        }

        public SubmitFormInfo SubmitFormInfo { get; set; }

        public List<FormInfo> Infos
        {
            get { return infos; }
        }

        /// <summary>
        /// True when an optional field of the page has a value.
        /// </summary>
        public bool IsOptionalFieldValueExists()
        {
            return infos.Exists(info => info.IsOptional() && !string.IsNullOrEmpty(info.ElementValue));
        }
    }
}
