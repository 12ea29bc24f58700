/*
 * Thin wrapper over System.Uri: encoding uses EscapeUriString, while decoding reverses
 * percent-escapes with UnescapeDataString.
 */
using System;
using System.Windows;


namespace MellaTor.IdVaultCore.Utils
{
	internal class FrameworkUtils
	{
        public static string EncodeUrl(string inputUrl)
        {
            return Uri.EscapeUriString(inputUrl);
        }

        public static string DecodeUrl(string inputUrl)
        {
            return Uri.UnescapeDataString(inputUrl);
        }
	}
}
