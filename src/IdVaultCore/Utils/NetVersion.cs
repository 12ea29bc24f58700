/*
 * Finds the highest .NET Framework version recorded under the local machine's NDP registry key.
 * GetLatestDotNetVersion visits each subkey of that key, reads its Version value and the Version
 * values of its Full and Client subkeys, and folds every one through Max, which keeps the larger
 * parsable version. A registry error is traced, not thrown, and whatever was found before it is
 * still returned.
 */
using System;
using Microsoft.Win32;

namespace MellaTor.IdVaultCore.Utils
{
    /// <summary>
    /// The Windows 7 product types that the tracking code compares with Versions.GetWindows7Version.
    /// </summary>
    public static class Win7VersioType
    {
        /// <summary>
        /// Takes its value from Versions.PRODUCT_STARTER, so comparisons made against this name
        /// stay equal to that constant.
        /// </summary>
        public const uint Starter = Versions.PRODUCT_STARTER;
    }

    public static class NetVersion
    {
        private const string NDP_KEY = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";

        /// <summary>
        /// The highest installed .NET Framework version, read from the Version values under the NDP
        /// key and its Full and Client subkeys; empty when none is installed.
        /// </summary>
        public static string GetLatestDotNetVersion()
        {
            // Stays null until some value parses; a null result becomes an empty string at the
            // end.
            Version latest = null;
            try
            {
                using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(NDP_KEY))
                {
                    // No NDP key means no framework is recorded, so the result is empty rather
                    // than an error.
                    if (ndpKey == null)
                    {
                        return string.Empty;
                    }

                    foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                    {
                        using (RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName))
                        {
                            // A missing or non-string Version value arrives here as null, and Max
                            // ignores it.
                            latest = Max(latest, versionKey.GetValue("Version") as string);
                            foreach (string profile in new[] { "Full", "Client" })
                            {
                                using (RegistryKey profileKey = versionKey.OpenSubKey(profile))
                                {
                                    if (profileKey != null)
                                    {
                                        latest = Max(latest, profileKey.GetValue("Version") as string);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The scan stops at the first exception, but latest keeps every version read
                // before it.
                System.Diagnostics.Trace.WriteLine("GetLatestDotNetVersion failed: " + ex.Message);
            }

            // Version.ToString keeps the parsed component count, so "4.0.30319" comes back with
            // three parts.
            return latest == null ? string.Empty : latest.ToString();
        }

        private static Version Max(Version current, string candidate)
        {
            Version version;
            // With current 3.5.30729 and candidate "4.0.30319", the first components compare 4 > 3
            // and the candidate wins; a candidate such as "v4" fails TryParse and current is kept.
            if (string.IsNullOrEmpty(candidate) || !Version.TryParse(candidate, out version))
            {
                return current;
            }
            return current == null || version > current ? version : current;
        }
    }
}
