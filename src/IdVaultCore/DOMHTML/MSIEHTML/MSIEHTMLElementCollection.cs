/*
 * Wraps a native MSHTML element collection, so enumeration and indexed lookup return library
 * wrapper types instead of native objects. Lookups go through GetMellaTorHTMLMappedElement, which
 * the enumerator also uses.
 */
namespace MellaTor.IdVaultCore.DOMHTML.MSIEHTML
{
    using System;
    using System.Collections;

    using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

    using mshtml;

    public class MSIEHTMLElementCollection : IMellaTorHTMLElementCollection
    {
        IHTMLElementCollection m_elementCollection;

        public MSIEHTMLElementCollection(IHTMLElementCollection collection)
        {
            this.m_elementCollection = collection;
        }

        public static object GetMellaTorHTMLMappedElement(object element)
        {
            // A native lookup may return either a nested collection or a single element.
            // Collections are wrapped again here, elements are mapped to their most specific
            // wrapper, and null stays null.
            IHTMLElementCollection collection = element as IHTMLElementCollection;
            if (collection != null)
            {
                return new MSIEHTMLElementCollection(collection);
            }
            return MSIEHTMLElement.GetMappedHTMLElement(element);
        }

        #region IMellaTorHTMLElementCollection Members

        public IEnumerator GetEnumerator()
        {
            // Each call starts a fresh enumerator over the native collection.
            return new MSIEHTMLElementEnumerator(m_elementCollection);
        }

        public object item(object name, object index)
        {
            return GetMellaTorHTMLMappedElement(m_elementCollection.item(name, index));
        }

        public int length
        {
            get
            {
                return m_elementCollection.length;
            }
            set
            {
                m_elementCollection.length = value;
            }
        }
        #endregion
    }
}
