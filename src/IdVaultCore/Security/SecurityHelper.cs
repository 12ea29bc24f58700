/*
 * Forwards SecureString conversions to SecureStringEx and reports whether the OS major version is
 * 6 or higher.
 */
using System;
using System.Security;
using MellaTor.IdVaultCore.Utils;

namespace MellaTor.IdVaultCore.Security
{
    public static class SecurityHelper
    {
        public static string ConvertToString(SecureString secureString)
        {
            return SecureStringEx.ConvertToString(secureString);
        }

        public static SecureString ConvertToSecureString(string value)
        {
            return SecureStringEx.ConvertToSecureString(value);
        }

        /// <summary>
        /// True on Windows Vista and later (NT 6.0 and up).
        /// </summary>
        public static bool IsVista
        {
            // Major 6 covers Vista (6.0) and Windows 7 (6.1); any later major number also passes.
            get { return Environment.OSVersion.Version.Major >= 6; }
        }
    }
}
