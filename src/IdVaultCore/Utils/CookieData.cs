/*
 * Reads a value stored under the name CCDATA for the service website. It first looks in the
 * cookies that LocalProfileLibrary finds for that site, and if none match, in Flash Player files
 * named ips.sol under the user's application data folder. Initialize exposes GetCookieData through
 * the Get event of the plugin-core CookieData type. RemoveCookies deletes the site's cookies from
 * all browsers. Every public method catches and traces its errors; GetCookieData then returns an
 * empty string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using MellaTor.CommonDotNET;
using MellaTor.PluginCore.EventDelegates.Utils;
using MellaTor.IdVaultCore.DomainName;
using CookieData_Events = MellaTor.PluginCore.EventDelegates.Utils.CookieData;

namespace MellaTor.IdVaultCore.Utils
{
    public static class CookieData
    {
        private const string CookieName = "CCDATA";

        /// <summary>
        /// Adds a handler on each call, so calling this twice makes the event run GetCookieData
        /// twice.
        /// </summary>
        public static void Initialize()
        {
            CookieData_Events.Get += GetCookieData;
        }
        
        public static void RemoveCookies()
        {
            try
            {
                var websiteUriSettingProvider = new WebsiteURISettingProvider();
                // ServiceURIRootPath must be an absolute URI; otherwise the Uri constructor throws
                // and the failure is only traced.
                Uri webSiteUri = new Uri(websiteUriSettingProvider.ServiceURIRootPath);

                LocalProfileLibrary.DeleteCookiesFromAllBrowsers(webSiteUri.ToString());
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError("RemoveCookies failed" + e.Message);
            }
        }

        public static string GetCookieData()
        {
            string cookieData = string.Empty;

            try
            {
                var websiteUriSettingProvider = new WebsiteURISettingProvider();
                Uri webSiteUri = new Uri(websiteUriSettingProvider.ServiceURIRootPath);

                List<string> cookieNames = new List<string>();
                cookieNames.Add(CookieName);
                CookieCollection cookies = LocalProfileLibrary.FindCookies(webSiteUri, cookieNames);
                // Only the first matching cookie is used.
                if (cookies.Count > 0)
                {
                    // Every occurrence of the name CCDATA is removed from the value, e.g.
                    // "CCDATAabc" becomes "abc".
                    return cookies[0].Value.Replace(CookieName, string.Empty);
                }

                // Reached only when no cookie matched.
                cookieData = GetFlashCookies(webSiteUri);
                if (!string.IsNullOrEmpty(cookieData))
                {
                    return cookieData;
                }
            }
            catch (Exception e)
            {
                // Errors are only traced, so the method then returns the empty string cookieData
                // still holds.
                System.Diagnostics.Trace.TraceError("GetCookieData failed" + e.Message);
            }

            return cookieData;
        }
        
        private static string GetFlashCookies(Uri uri)
        {
            // The domain name only decides whether to search at all; the Flash files are not
            // filtered by it.
            string domainName = uri == null ? string.Empty : DomainName.DomainName.GetDomainName(uri.AbsoluteUri);
            if (string.IsNullOrEmpty(domainName))
            {
                return string.Empty;
            }

            try
            {
                DirectoryInfo directory = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "Macromedia" + Path.DirectorySeparatorChar + "Flash Player");
                if (directory.Exists)
                {
                    // Searches all subfolders for files named exactly ips.sol; the first file that
                    // yields a value wins.
                    FileInfo[] files = directory.GetFiles("ips.sol", SearchOption.AllDirectories);
                    foreach (FileInfo file in files)
                    {
                        string cookies = GetFlashData(file, CookieName);
                        if (!string.IsNullOrEmpty(cookies))
                        {
                            return cookies;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError("GetFlashCookies failed" + e.Message);
            }

            return string.Empty;
        }

        private static string GetFlashData(FileInfo file, string dataName)
        {
            try
            {
                if (file.Exists)
                {
                    using (FileStream fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read))
                    {
                        // Read as ASCII so each byte of the file becomes one character for the
                        // text search.
                        using (StreamReader reader = new StreamReader(fs, Encoding.ASCII))
                        {
                            string fileai = reader.ReadToEnd();
                            int index = fileai.IndexOf(dataName);
                            // A match at offset 0 is not taken, because the check is index > 0.
                            if (index > 0)
                            {
                                // Takes the 36 characters after the name, the length of a GUID in
                                // its default hyphenated form; e.g. a name found at index 10 gives
                                // Substring(16, 36). Fewer than 36 remaining characters makes
                                // Substring throw, and the catch below turns that into an empty
                                // result.
                                return fileai.Substring(index + dataName.Length, new Guid().ToString().Length);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("CookieInDomain failed: " + ex.Message, ex.StackTrace);
            }

            return string.Empty;
        }
    }
}
