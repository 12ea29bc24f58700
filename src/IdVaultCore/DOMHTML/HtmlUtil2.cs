using System;
using System.Collections.Generic;

using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
using MellaTor.IdVaultCore.FavoriteInfoNS;

namespace MellaTor.IdVaultCore.DOMHTML
{
    /// <summary>
    /// More sign-on helpers over the elements of a page.
    /// </summary>
    public static class HtmlUtil2
    {
        /// <summary>
        /// A field's name and its element.
        /// </summary>
        public class ElementNameBinding
        {
            public ElementNameBinding(string name, IMellaTorHTMLElement element)
            {
                Name = name;
                Element = element;
            }

            public string Name { get; private set; }
            public IMellaTorHTMLElement Element { get; private set; }
        }

        private static readonly string[] TextInputTypes = { "", "text", "email", "tel", "number", "search", "url" };

        public static bool IsHtmlElementHidden(IMellaTorHTMLElement element)
        {
            return HtmlUtil.IsElementHidden(element);
        }

        /// <summary>
        /// True for the input types a user types text into; a missing type is text.
        /// </summary>
        public static bool IsInputTypeText(string inputType)
        {
            return Array.IndexOf(TextInputTypes, (inputType ?? string.Empty).ToLower()) >= 0;
        }

        /// <summary>
        /// The form the element is in; null when it is in none.
        /// </summary>
        public static IMellaTorHTMLFormElement GetElementForm(IMellaTorHTMLElement element, IMellaTorHTMLDocument doc)
        {
            for (IMellaTorHTMLElement current = element; current != null; current = current.ParentElement)
            {
                IMellaTorHTMLFormElement form = current as IMellaTorHTMLFormElement;
                if (form != null)
                    return form;
            }
            return null;
        }

        /// <summary>
        /// The fields of the collection that have a name (or, without one, an id), by that name.
        /// </summary>
        public static List<ElementNameBinding> GetInputElementNames(IMellaTorHTMLElementCollection elements)
        {
            List<ElementNameBinding> names = new List<ElementNameBinding>();
            if (elements == null)
                return names;

            foreach (IMellaTorHTMLElement element in elements)
            {
                string tag = element.TagName.ToLower();
                if (tag != "input" && tag != "select" && tag != "textarea")
                    continue;
                string name = HtmlUtil.GetAttribute(element, "name");
                if (name.Length == 0)
                    name = HtmlUtil.GetAttribute(element, "id");
                if (name.Length > 0)
                    names.Add(new ElementNameBinding(name, element));
            }
            return names;
        }

        /// <summary>
        /// The submit element an old favorite names: the xValue'th element with that tag whose name
        /// or id is keyName. xLevel, the element's place in the old page, is not kept by pages now.
        /// </summary>
        public static IMellaTorHTMLElement FindSubmitElement(IMellaTorHTMLDocument doc, int xLevel, int xValue, string tagName, string keyName)
        {
            List<IMellaTorHTMLElement> matches = new List<IMellaTorHTMLElement>();
            foreach (IMellaTorHTMLElement element in doc.GetElementsByTagName(tagName))
            {
                if (HtmlUtil.GetAttribute(element, "name") == keyName || HtmlUtil.GetAttribute(element, "id") == keyName)
                    matches.Add(element);
            }
            return xValue >= 0 && xValue < matches.Count ? matches[xValue] : null;
        }

        /// <summary>
        /// An image submit button sends where it was clicked as the fields "name.x" and "name.y".
        /// Recorded with the page, they are no fields of it: they are dropped from the page before
        /// it is filled in. axis is the coordinate whose fields mark them ("x").
        /// </summary>
        public static void CheckForSignOnXYFactor(string axis, PageInfo page, IMellaTorHTMLDocument doc, ref Exception signOnException)
        {
            string suffix = "." + axis + "'";
            page.Infos.RemoveAll(info => info is TextFormInfo && info.ElementXPath != null &&
                info.ElementXPath.EndsWith(suffix + "]", StringComparison.OrdinalIgnoreCase) &&
                doc.XPathProcessor.GetElementByXPath(doc, page.SubmitFormInfo.ElementXPath, info.ElementXPath) == null);
        }
    }
}
