using System;

using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

namespace MellaTor.IdVaultCore.DOMHTML
{
    /// <summary>
    /// Reading the elements of a page.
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
    }
}
