/*
 * Wraps an Internet Explorer select element for the browser-neutral interfaces, passing Value
 * straight through and building Options from the element's option list.
 */
namespace MellaTor.IdVaultCore.DOMHTML.MSIEHTML
{
    using System.Collections.Generic;

    using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

    using mshtml;

    /// <summary>
    /// A drop-down list; Options gives the texts of its options in order.
    /// </summary>
    public class MSIEHTMLSelectElement : MSIEHTMLElement, IMellaTorHTMLSelectElement, IMellaTorHTMLElement
    {
        IHTMLSelectElement m_SelectElement;

        public MSIEHTMLSelectElement(object element)
            : base(element)
        {
            // The same object goes to the base wrapper; one that is not an IHTMLSelectElement
            // throws InvalidCastException here.
            m_SelectElement = (IHTMLSelectElement)element;
        }

        #region IMellaTorHTMLSelectElement Members

        public string Value
        {
            get { return this.m_SelectElement.value; }
            set { this.m_SelectElement.value = value; }
        }

        public string[] Options
        {
            // Each read builds a new array from each option's innerText in list order, so changing
            // the array does not change the page.
            get
            {
                List<string> options = new List<string>();
                foreach (IHTMLElement option in this.m_SelectElement.options)
                {
                    options.Add(option.innerText);
                }
                return options.ToArray();
            }
        }

        #endregion
    }
}
