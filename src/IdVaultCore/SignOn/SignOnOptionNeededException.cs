/*
 * Exception raised when a sign-on needs a value that the stored entry lacks. It records the form
 * element, its kind as an OptionAttribute, and candidate choices for the user. The element-based
 * constructor reads the kind from the tag and type attribute. It fills choices from select options
 * or, for text and password inputs, from a label found by GetElementLabel in nearby document text.
 * A second constructor takes all of these values directly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Xml.Serialization;

using MellaTor.IdVaultCore.FavoriteInfoNS;
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using MellaTor.IdVaultCore.DOMHTML;

namespace MellaTor.IdVaultCore.SignOn
{
    [Serializable]
    public class SignOnOptionNeededException : IDVaultSignOnException
    {
        /// <summary>
        /// text is the first member, so it is the value m_attribute keeps when no branch assigns
        /// one.
        /// </summary>
        public enum OptionAttribute { text, password, select, radio, checkbox, none };

        #region Members
        private IMellaTorHTMLElement m_optionsElement;
        private FormInfo m_formInfo;
        private OptionAttribute m_attribute;
        /// <summary>
        /// Holds the option texts for a select, or a single label for a text or password input. It
        /// stays empty for checkboxes and radios.
        /// </summary>
        private List<string> m_choices;
        #endregion


        public SignOnOptionNeededException(IMellaTorHTMLElement optionsElement, FormInfo formInfo)
            : base("The site requires additional elements to sign in.")
        {
            m_optionsElement = optionsElement;
            m_choices = new List<string>();
            m_formInfo = formInfo;

            // Tag names are compared case-sensitively in upper case. Any other tag leaves
            // m_attribute as text, with no choices.
            if (optionsElement.TagName == "SELECT")
            {
                m_attribute = OptionAttribute.select;
                IMellaTorHTMLElementCollection cols = (IMellaTorHTMLElementCollection)optionsElement.Children;
                foreach (IMellaTorHTMLElement col in cols)
                {
                    string txt = col.InnerText;
                    // Options with null or empty text are skipped, so Choices can be shorter than
                    // the option list.
                    if (!string.IsNullOrEmpty(txt))
                        m_choices.Add(txt);
                }
            }
            else if (optionsElement.TagName == "INPUT")
            {
                // A missing type attribute falls through to the text case, as does any type other
                // than checkbox, radio or password.
                string attr = HtmlUtil.GetAttribute(optionsElement, "type");
                if (attr != null && attr == "checkbox")
                {
                    m_attribute = OptionAttribute.checkbox;
                    return;
                }

                if (attr != null && attr == "radio")
                {
                    m_attribute = OptionAttribute.radio;
                    return;
                }

                if (attr != null && attr == "password")
                {
                    m_attribute = OptionAttribute.password;
                    // The label may be an empty string when no nearby text contains a letter.
                    m_choices.Add(GetElementLabel(optionsElement));
                    return;
                }

                m_attribute = OptionAttribute.text;
                m_choices.Add(GetElementLabel(optionsElement));

            }
        }


        public SignOnOptionNeededException(string message, OptionAttribute attribute, string[] choices, FavoriteInfo favInfo, FormInfo formInfo)
            : base(message)
        {
            FaveInfo = favInfo;
            m_attribute = attribute;
            m_formInfo = formInfo;
            // A null choices array leaves m_choices null, so Choices can return null after this
            // constructor.
            if (choices != null)
                m_choices = new List<string>(choices);
        }


        //take the best guess as to what a radio or chackbox element is a choice for
        private static string GetElementLabel(IMellaTorHTMLElement optionsElement)
        {
            // Only ASCII letters count. Text made only of digits, punctuation or whitespace, such
            // as "2:", is skipped, while "User ID:" would be returned trimmed.
            char[] ALPHA_CHARS = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();
            // Neighbours are reached by their SourceIndex position in the document's All
            // collection.
            IMellaTorHTMLElementCollection elementCollection = ((IMellaTorHTMLDocument)optionsElement.Document).All;

            string strElementValue;
            // First, checking the string immediately before the current element (for radio)
            strElementValue = optionsElement.GetAdjacentText("beforeBegin");
            if (!string.IsNullOrEmpty(strElementValue) && strElementValue.Trim().Length > 0 && strElementValue.IndexOfAny(ALPHA_CHARS) != -1)
            {
                return strElementValue.Trim();
            }

            // Looks at up to five elements before the input, nearest first. For SourceIndex 20 it
            // tries 19 down to 15, and it stops early at index 0. Each candidate's preceding text
            // is checked before its inner text.
            int iCount = 5; // Observation / field testing
            // Then, checking the element right above the current element
            for (int i = optionsElement.SourceIndex - 1; (iCount > 0) && i >= 0; iCount--, i--)
            {
                IMellaTorHTMLElement element = (IMellaTorHTMLElement) elementCollection.item(i, i);
                
                strElementValue = element.GetAdjacentText("beforeBegin");
                if (!string.IsNullOrEmpty(strElementValue) && strElementValue.Trim().Length > 0 && strElementValue.IndexOfAny(ALPHA_CHARS) != -1)
                {
                    return strElementValue.Trim();
                }

                strElementValue = element.InnerText;
                if (!string.IsNullOrEmpty(strElementValue) && strElementValue.Trim().Length > 0 && strElementValue.IndexOfAny(ALPHA_CHARS) != -1)
                {
                    return strElementValue.Trim();
                }
            }

            // The same five-element limit then applies after the input, for example 21 to 25,
            // bounded by the collection length. If nothing qualifies, the result is an empty
            // string.
            iCount = 5; // Observation / field testing
            // Then, checking the element right under the current element
            for (int i = optionsElement.SourceIndex + 1; (iCount > 0) && i < elementCollection.length; iCount--, i++)
            {
                IMellaTorHTMLElement element = (IMellaTorHTMLElement)elementCollection.item(i, i);

                strElementValue = element.GetAdjacentText("beforeBegin");
                if (!string.IsNullOrEmpty(strElementValue) && strElementValue.Trim().Length > 0 && strElementValue.IndexOfAny(ALPHA_CHARS) != -1)
                {
                    return strElementValue.Trim();
                }

                strElementValue = element.InnerText;
                if (!string.IsNullOrEmpty(strElementValue) && strElementValue.Trim().Length > 0 && strElementValue.IndexOfAny(ALPHA_CHARS) != -1)
                {
                    return strElementValue.Trim();
                }
            }

            return string.Empty;
        }


        #region Properties
        public OptionAttribute Attribute { get { return m_attribute; } }

        public List<string> Choices { get { return m_choices; } }

        public IMellaTorHTMLElement HTMLOptionElement { get { return m_optionsElement; } }

        public FormInfo FormInfo { get { return m_formInfo; } }
        #endregion


        #region Serialization
        [SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
        [SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException("info");
            // Only the options element is added here. Form info, attribute and choices are not
            // written, and the protected constructor below restores only the base state.
            info.AddValue("optionsElement", m_optionsElement);

            base.GetObjectData(info, context);
        }
        #endregion

        /// <summary>
        /// These constructors leave the element, form info and attribute at their defaults, and
        /// choices null.
        /// </summary>
        public SignOnOptionNeededException() : base("Options element choice is needed for this form.") { }
        public SignOnOptionNeededException(string msg) : base(msg) { }
        public SignOnOptionNeededException(string msg, Exception innerException) : base(msg, innerException) { }
        protected SignOnOptionNeededException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    }
}
