/*
 * Supplies a new ChromeXPath as the IXPath implementation for Chrome.
 */
namespace MellaTor.IdVaultCore.DOMHTML.XPath.Chrome
{
    public class ChromeXPathCreator
    {
        public static IXPath Create()
        {
            return new ChromeXPath();
        }
    }
}
