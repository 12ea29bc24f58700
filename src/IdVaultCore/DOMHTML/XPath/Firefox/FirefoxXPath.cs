using MellaTor.IdVaultCore.DOMHTML.XPath.Chrome;

namespace MellaTor.IdVaultCore.DOMHTML.XPath.Firefox
{
    /// <summary>
    /// Gecko pages take the same XPaths as Chrome's.
    /// </summary>
    internal class FirefoxXPath : ChromeXPath
    {
    }
}
