/*
 * Typed wrapper that GetMappedHTMLElement creates for native anchor elements; every member comes
 * from MSIEHTMLElement.
 */
namespace MellaTor.Common.MSIEHTML
{
    using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;
    using MellaTor.IdVaultCore.DOMHTML.MSIEHTML;

    public class MSIEHTMLAnchorElement : MSIEHTMLElement, IMellaTorHTMLAnchorElement
    {
        public MSIEHTMLAnchorElement(object element) : base(element)
        {
        }
    }
}
