/*
 * Adapts the native collection enumerator: each item is mapped to a library wrapper when Current
 * is read, while MoveNext and Reset pass straight through.
 */
namespace MellaTor.IdVaultCore.DOMHTML.MSIEHTML
{
    using System.Collections;

    using mshtml;

    public class MSIEHTMLElementEnumerator : IEnumerator
    {
        IHTMLElementCollection m_elementCollection;
        IEnumerator m_enumerator;

        public MSIEHTMLElementEnumerator(IHTMLElementCollection elementCollection)
        {
            this.m_elementCollection = elementCollection;
            this.m_enumerator = elementCollection.GetEnumerator();
        }

        #region IEnumerator Members

        public object Current
        {
            get
            {
                // Mapping happens on every read, so reading Current twice gives two distinct
                // wrapper objects for the same native item.
                return MSIEHTMLElementCollection.GetMellaTorHTMLMappedElement(m_enumerator.Current);
            }
        }

        public bool MoveNext()
        {
            return this.m_enumerator.MoveNext();
        }

        public void Reset()
        {
            this.m_enumerator.Reset();
        }

        #endregion
    }
}
