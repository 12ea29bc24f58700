using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

namespace MellaTor.IdVaultCore.PersonalInfoManager
{
    /// <summary>
    /// Fills one kind of personal data into the fields of a page.
    /// </summary>
    public interface IPageFiller<T>
    {
        bool PageHasMyFields(IMellaTorHTMLDocument htmlDoc);

        void FilloutPage(IMellaTorHTMLDocument htmlDoc, T data);
    }
}
