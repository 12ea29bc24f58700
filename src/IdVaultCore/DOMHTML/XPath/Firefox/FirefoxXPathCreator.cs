namespace MellaTor.IdVaultCore.DOMHTML.XPath.Firefox
{
    using MellaTor.IdVaultCore.Browser;

    public class FirefoxXPathCreator
    {
        /// <summary>
        /// Required XPath creator for FireFox / Gecko
        /// </summary>
        public static IXPath Create()
        {
            // A new instance on every call; nothing is cached or shared.
            return new FirefoxXPath();

        }
    }
}
