/*
 * Holds the vault's serial number, which is its SO PIN, as a SecureString, and converts it to and
 * from ASCII bytes for the secure idSOPIN item that CryptoToken reads back as ASCII.
 */
using System;
using System.Security;
using System.Text;

using MellaTor.IdVaultCore.Utils;
using MellaTor.IdVaultCore.TokenModel.Devices;

namespace MellaTor.IdVaultCore.TokenModel.TokenDataFormatter
{
    /// <summary>
    /// The vault's serial number, which is its SO PIN, kept as a secure item in ASCII.
    /// </summary>
    public class SerialNumberDataItem : IDVaultDataItem
    {
        protected SecureString serialNumber;

        public SerialNumberDataItem(byte[] data) : base(TokenDataType.idSOPIN)
        {
            // Stored bytes are decoded as ASCII, so any byte above 127 comes back as '?'.
            serialNumber = SecureStringEx.ConvertToSecureString(Encoding.ASCII.GetString(data));
        }

        public SerialNumberDataItem(SecureString serialNumber) : base(TokenDataType.idSOPIN)
        {
            // The caller's SecureString is kept by reference, not copied.
            this.serialNumber = serialNumber;
        }

        public SecureString SerialNumber { get { return serialNumber; } }

        protected override bool IsSecure
        {
            get { return true; }
        }

        protected override string SearchAttribute
        {
            get { return "idSOPIN"; }
        }

        protected override byte[] DataAsBytes()
        {
            // The number is turned into a plain string and then into ASCII bytes; characters
            // outside ASCII become '?'.
            return Encoding.ASCII.GetBytes(SecureStringEx.ConvertToString(serialNumber));
        }
    }
}
