/*
 * Thrown when token phishing data cannot be parsed. The manager wraps the data item's format and
 * creation errors in it, and AttachToken rethrows it.
 */
using System;

namespace MellaTor.IdVaultCore.PhishingManager
{
    public class PhishingProtectionDataFormatException : Exception
    {
        public PhishingProtectionDataFormatException() : base()
        {
        }

        public PhishingProtectionDataFormatException(string msg) : base(msg)
        {
        }

        public PhishingProtectionDataFormatException(string msg, Exception innerException) : base(msg, innerException)
        {
        }

    }
}
