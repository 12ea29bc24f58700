/*
 * Converts between plain strings and SecureString. ConvertToString copies the secret into an
 * unmanaged BSTR, reads a managed string from it and zero-fills the BSTR before freeing it.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Security;

namespace MellaTor.IdVaultCore.Utils
{
    public class SecureStringEx
    {
        /// <summary>
        /// Appends one character at a time; a null str throws when ToCharArray is called.
        /// </summary>
        public static SecureString ConvertToSecureString(string str)
        {
            SecureString secureStr = new SecureString();
            foreach (char c in str.ToCharArray())
            {
                secureStr.AppendChar(c);
            }

            return secureStr;
        }

        public static string ConvertToString(SecureString secureStr)
        {
            IntPtr valuePtr = Marshal.SecureStringToBSTR(secureStr);
            string str = Marshal.PtrToStringBSTR(valuePtr);
            Marshal.ZeroFreeBSTR(valuePtr);
            return str;
        }

        /// <summary>
        /// Returns the plain text and replaces the caller's SecureString, through ref, with a new
        /// one built from that text; the BSTR is freed in finally even if reading fails.
        /// </summary>
        public static string ConvertToStringEx(ref SecureString value)
        {
            IntPtr valuePtr = Marshal.SecureStringToBSTR(value);
            try
            {
                string str = Marshal.PtrToStringBSTR(valuePtr);
                value = ConvertToSecureString(str);
                return str;
            }
            finally
            {
                Marshal.FreeBSTR(valuePtr);
            }
        }
    }
}
