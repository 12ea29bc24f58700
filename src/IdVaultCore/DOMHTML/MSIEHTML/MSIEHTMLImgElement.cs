/*
 * Image wrapper that adds read and write access to the native alt text. The constructor's direct
 * cast throws InvalidCastException unless the object exposes IHTMLImgElement.
 */
namespace MellaTor.IdVaultCore.DOMHTML.MSIEHTML
{
    using mshtml;
    using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

    public class MSIEHTMLImgElement : MSIEHTMLElement, IMellaTorHTMLImgElement, IMellaTorHTMLElement
    {
        IHTMLImgElement m_ImgElement;

        public MSIEHTMLImgElement(object element)
            : base(element)
        {
            m_ImgElement = (IHTMLImgElement)element;
        }

        #region IMellaTorHTMLImgElement Members

        public  string alt
        {
            get { return this.m_ImgElement.alt; }
            set { this.m_ImgElement.alt = value; }
        }

        #endregion
    }
}
