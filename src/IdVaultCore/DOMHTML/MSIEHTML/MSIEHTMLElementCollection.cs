namespace MellaTor.IdVaultCore.DOMHTML.MSIEHTML
{
    using System;
    using System.Collections;

    using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

    using mshtml;

    /// <summary>
    /// Wraps an element collection lazily; items are mapped to wrappers each time they are read.
    /// </summary>
    public class MSIEHTMLElementCollection : IMellaTorHTMLElementCollection
    {
        IHTMLElementCollection m_elementCollection;

        public MSIEHTMLElementCollection(IHTMLElementCollection collection)
        {
            this.m_elementCollection = collection;
        }

        public static object GetMellaTorHTMLMappedElement(object element)
        {
            object mappedEle = null;

            // A lookup by name can return a collection of matches instead of one element, so
            // collections are wrapped as collections.
            if (element is IHTMLElementCollection)
            {
                mappedEle = new MSIEHTMLElementCollection((IHTMLElementCollection)element);
            }
            else
            {
                MSIEHTMLElement dispEle = null;
                dispEle = MSIEHTMLElement.GetMappedHTMLElement(element) ;
                mappedEle = dispEle;
            }

            return mappedEle;
        }

        #region IMellaTorHTMLElementCollection Members

        public IEnumerator GetEnumerator()
        {
            return new MSIEHTMLElementEnumerator(m_elementCollection);
        }

        public object item(object name, object index)
        {
            // Returns null when the native call returns nothing, through the null check in
            // GetMappedHTMLElement.
            Object origElem = m_elementCollection.item(name, index);
            return MSIEHTMLElementCollection.GetMellaTorHTMLMappedElement(origElem) ;
        }

        public int length
        {
            get
            {
                return m_elementCollection.length;
            }
            // Passes the value straight to the native collection, whose own rules apply.
            set
            {
                m_elementCollection.length = value;
            }
        }
        #endregion
    }
}
