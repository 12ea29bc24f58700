using System;
using System.Collections.Generic;
using Microsoft.Win32;
using MellaTor.IdVaultCore.Utils;

namespace MellaTor.IdVaultCore.Browser
{
    public static class BrowserLauncher
    {
        private const string INTERNET_EXPLORER_SUBKEY = @"Software\Microsoft\Internet Explorer";

        /// <summary>
        /// Internet Explorer's version as the machine's registry gives it (svcVersion, else
        /// Version); empty when it is not installed.
        /// </summary>
        public static string GetBrowserVersion()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(INTERNET_EXPLORER_SUBKEY, false))
                {
                    if (key != null)
                    {
                        string version = key.GetValue("svcVersion") as string;
                        return string.IsNullOrEmpty(version) ? (key.GetValue("Version") as string ?? string.Empty) : version;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("GetBrowserVersion failed: " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// "IE" followed by Internet Explorer's major version, for example "IE9"; empty when it is
        /// not installed.
        /// </summary>
        public static string GetBrowserVersionShort()
        {
            return ShortVersion("IE", GetBrowserVersion());
        }

        /// <summary>
        /// The short versions of Internet Explorer and Chrome that are installed, comma separated.
        /// </summary>
        public static string GetAllBrowserVersionsShort()
        {
            List<string> versions = new List<string>();
            foreach (string version in new[] { GetBrowserVersionShort(), ShortVersion("CH", Misc.GetChromeVersion()) })
            {
                if (version.Length > 0)
                {
                    versions.Add(version);
                }
            }
            return string.Join(",", versions.ToArray());
        }

        private static string ShortVersion(string browser, string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return string.Empty;
            }
            int dot = version.IndexOf('.');
            return browser + (dot < 0 ? version : version.Substring(0, dot));
        }
    }
}
