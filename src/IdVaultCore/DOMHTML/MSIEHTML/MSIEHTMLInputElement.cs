/*
 * Wrapper that GetMappedHTMLElement creates for native input elements; the shared element members
 * all come from MSIEHTMLElement.
 */
namespace MellaTor.IdVaultCore.DOMHTML.MSIEHTML
{
    using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

    using mshtml;

    public class MSIEHTMLInputElement : MSIEHTMLElement, IMellaTorHTMLInputElement, IMellaTorHTMLElement
    {
        public MSIEHTMLInputElement(object element)
            : base(element)
        {
        }

        #region IMellaTorHTMLInputElement Members

        public bool Selected
        {
            get { throw new System.Exception("Property not Implemented"); }
            set { throw new System.Exception("Property not Implemented"); }
        }

        #endregion
    }
}
