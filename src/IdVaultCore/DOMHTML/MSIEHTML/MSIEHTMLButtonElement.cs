/*
 * Typed wrapper returned by GetMappedHTMLElement for native button elements, inheriting every
 * member from MSIEHTMLElement.
 */
namespace MellaTor.IdVaultCore.DOMHTML.MSIEHTML
{
    using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

    public class MSIEHTMLButtonElement : MSIEHTMLElement, IMellaTorHTMLButtonElement
    {
        public MSIEHTMLButtonElement(object element)
            : base(element)
        {
        }
    }
}
