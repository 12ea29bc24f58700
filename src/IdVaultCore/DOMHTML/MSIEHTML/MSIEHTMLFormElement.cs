/*
 * Form wrapper that adds access to the form's elements, submission and the submit handler on top
 * of MSIEHTMLElement. It keeps its own IHTMLFormElement reference to the native form.
 */
namespace MellaTor.IdVaultCore.DOMHTML.MSIEHTML
{
    using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

    using mshtml;

    public class MSIEHTMLFormElement : MSIEHTMLElement, IMellaTorHTMLFormElement, IMellaTorHTMLElement
    {
        IHTMLFormElement m_ieFormElement;

        public MSIEHTMLFormElement(object ieFormElement)
            : base(ieFormElement)
        {
            // The direct cast throws InvalidCastException if the object does not expose
            // IHTMLFormElement.
            this.m_ieFormElement = (IHTMLFormElement)ieFormElement;
        }

        #region IMellaTorHTMLFormElement Members
        public object Elements
        {
            get
            {
                MSIEHTMLElementCollection mappedCols;

                var rawVal = m_ieFormElement.elements;

                // When the native elements value is the form object itself, its all collection
                // supplies the children. Otherwise the value is used directly as an element
                // collection.
                var formElem = rawVal as HTMLFormElement;
                if (formElem != null)
                {
                    IHTMLElementCollection formColls = (IHTMLElementCollection)((DispHTMLFormElement)formElem).all;
                    mappedCols = new MSIEHTMLElementCollection(formColls);
                } else
                {
                    mappedCols = new MSIEHTMLElementCollection((IHTMLElementCollection)m_ieFormElement.elements);
                }

                return mappedCols;
            }
        }

        public  object OnSubmit
        {
            get { return m_ieFormElement.onsubmit; }
            set { m_ieFormElement.onsubmit = value; }
        }

        public  void Submit()
        {
            m_ieFormElement.submit();
        }

        #endregion
    }
}
