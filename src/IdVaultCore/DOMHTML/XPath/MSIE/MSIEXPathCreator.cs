/*
 * Gives callers an IXPath backed by the internal MSIEXPath class, and forwards the static
 * path-shortening helper to it.
 */
using MellaTor.IdVaultCore.DOMHTML.IMellaTorHTML;

namespace MellaTor.IdVaultCore.DOMHTML.XPath.MSIE
{
        public class MSIEXPathCreator
        {
            public static IXPath Create()
            {
                return new MSIEXPath();
            }

            public static string GetShortenedRelativeXPathUtil(string theFormRelativeXPath)
            {
                return MSIEXPath.GetShortenedRelativeXPathUtil(theFormRelativeXPath);
            }
        }
}
