/*
 * Signals that phishing protection data is absent. The manager throws it when no data is loaded,
 * and wraps a failed token read in it.
 */
using System;

namespace MellaTor.IdVaultCore.PhishingManager
{
    public class MissingPhishingProtectionDataException : Exception
    {
        #region Public Methods

        public MissingPhishingProtectionDataException() : base()
        {
        }

        public MissingPhishingProtectionDataException(string msg)
            : base(msg)
        {
        }

        public MissingPhishingProtectionDataException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }

        #endregion
    }
}
