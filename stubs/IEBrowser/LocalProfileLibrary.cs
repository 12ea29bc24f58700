// Stand-in for the browsers' cookie stores on this machine. The only browser here is the Internet
// Explorer stand-in (IEBrowser), and this is its cookie jar: it keeps the cookies its pages set.
using System;
using System.Collections.Generic;
using System.Net;

namespace MellaTor.IdVaultCore.Utils
{
    public static class LocalProfileLibrary
    {
        private static readonly CookieContainer cookies = new CookieContainer();

        public static CookieContainer Cookies
        {
            get { return cookies; }
        }

        /// <summary>
        /// The cookies sent to uri whose names are among names.
        /// </summary>
        public static CookieCollection FindCookies(Uri uri, List<string> names)
        {
            CookieCollection found = new CookieCollection();
            lock (cookies)
            {
                foreach (Cookie cookie in cookies.GetCookies(uri))
                {
                    if (names.Contains(cookie.Name))
                        found.Add(cookie);
                }
            }
            return found;
        }

        /// <summary>
        /// Removes every cookie that is sent to url.
        /// </summary>
        public static void DeleteCookiesFromAllBrowsers(string url)
        {
            lock (cookies)
            {
                foreach (Cookie cookie in cookies.GetCookies(new Uri(url)))
                {
                    cookie.Expired = true;
                }
            }
        }
    }
}
