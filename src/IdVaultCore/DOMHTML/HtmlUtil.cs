using System;
using System.Collections.Generic;

using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

namespace MellaTor.IdVaultCore.DOMHTML
{
    /// <summary>
    /// Reading the elements of a page: attributes, visibility, and the sign-on form's fields and
    /// submit elements.
    /// </summary>
    public static class HtmlUtil
    {
        /// <summary>
        /// The attribute's text; empty for a null element or a missing attribute.
        /// </summary>
        public static string GetAttribute(IMellaTorHTMLElement element, string attributeName)
        {
            if (element == null)
                return string.Empty;

            object value = element.GetAttribute(attributeName);
            return value == null || value is DBNull ? string.Empty : value.ToString();
        }

        /// <summary>
        /// An element that takes no room on the page, or a hidden input.
        /// </summary>
        public static bool IsElementHidden(IMellaTorHTMLElement element)
        {
            return element.Width == 0 && element.Height == 0 ||
                   string.Equals(GetAttribute(element, "type"), "hidden", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The fields of the page's sign-on form: [0] its first visible password field, [1] the
        /// visible text field before it, [2] the visible field after it. On a page of a longer
        /// sign-on that has no password, the first visible text field stands at [0]. Null when the
        /// page has no such field.
        /// </summary>
        public static IMellaTorHTMLElement[] FindLogonElements(IMellaTorHTMLDocument doc, bool hasMorePages)
        {
            List<IMellaTorHTMLElement> fields = new List<IMellaTorHTMLElement>();
            foreach (IMellaTorHTMLElement element in doc.All)
            {
                string tag = element.TagName.ToLower();
                if ((tag == "input" || tag == "select") && !IsElementHidden(element) && !IsButton(element))
                    fields.Add(element);
            }

            int password = fields.FindIndex(f => string.Equals(GetAttribute(f, "type"), "password", StringComparison.OrdinalIgnoreCase));
            if (password < 0)
            {
                int text = fields.FindIndex(f => HtmlUtil2.IsInputTypeText(GetAttribute(f, "type")));
                return hasMorePages && text >= 0 ? new[] { fields[text] } : null;
            }

            int before = password > 0 ? fields.FindLastIndex(password - 1, f => HtmlUtil2.IsInputTypeText(GetAttribute(f, "type"))) : -1;
            IMellaTorHTMLElement after = password + 1 < fields.Count ? fields[password + 1] : null;
            List<IMellaTorHTMLElement> result = new List<IMellaTorHTMLElement> { fields[password] };
            if (before >= 0)
            {
                result.Add(fields[before]);
                if (after != null)
                    result.Add(after);
            }
            return result.ToArray();
        }

        /// <summary>
        /// The form's submit elements in page order: submit and image inputs, and submit buttons.
        /// </summary>
        public static List<IMellaTorHTMLElement> GetSubmitElements(IMellaTorHTMLFormElement form)
        {
            List<IMellaTorHTMLElement> submits = new List<IMellaTorHTMLElement>();
            if (form == null)
                return submits;

            foreach (IMellaTorHTMLElement element in (IMellaTorHTMLElementCollection)form.All)
            {
                string tag = element.TagName.ToLower();
                string type = GetAttribute(element, "type").ToLower();
                if (tag == "input" && (type == "submit" || type == "image") || tag == "button" && (type == string.Empty || type == "submit"))
                    submits.Add(element);
            }
            return submits;
        }

        public static IMellaTorHTMLElement GetFirstSubmitElement(IMellaTorHTMLFormElement form)
        {
            List<IMellaTorHTMLElement> submits = GetSubmitElements(form);
            return submits.Count == 0 ? null : submits[0];
        }

        private static bool IsButton(IMellaTorHTMLElement element)
        {
            string type = GetAttribute(element, "type").ToLower();
            return type == "submit" || type == "button" || type == "image" || type == "reset" || type == "checkbox" || type == "radio";
        }
    }
}
