/*
 * Printable report items. One prints a serial number held in a SecureString, labelled with the
 * application name. The other prints an error message between two horizontal rules. A separate
 * exception type is declared for report failures. Each printable creates its own Font, and Dispose
 * releases it, so Print must not be called after Dispose.
 */
using System;
using System.Security;
using System.Security.Permissions;
using System.Resources;
using System.Runtime.InteropServices;
using System.Drawing;
using MellaTor.IdVaultCore.TokenModel;
using MellaTor.Printing;


namespace MellaTor.IdVaultCore.Printing
{
    class SerialNumberPrintable : IPrintable, IDisposable
    {
        private string applicationName;
        private SecureString serialNumber;
        private Font font;

        public SerialNumberPrintable(TokenModel.TokenDataFormatter.SerialNumberDataItem serialNumberItem, string appName)
        {
            applicationName = appName;
            serialNumber = serialNumberItem.SerialNumber;
            font = new Font("Times New Roman", 10f);
        }

        public void Print(PrintElement element)
        {
            if (element != null)
            {
                // The SecureString is copied into an unmanaged BSTR to get a managed string for
                // AddData, and the BSTR is zeroed and freed afterwards.
                IntPtr sBuf = Marshal.SecureStringToBSTR(serialNumber);
                string s = Marshal.PtrToStringBSTR(sBuf);
                element.AddData(String.Format("{0} Serial Number", applicationName), s, font);
                Marshal.ZeroFreeBSTR(sBuf);
                s = string.Empty;
            }
        }

        public void Dispose()
        {
            // Clear empties the held SecureString; the font is disposed as well.
            serialNumber.Clear();
            font.Dispose();
        }
    }
    
    
    class ErrorMessagePrintable : IPrintable, IDisposable
    {
        private string msg;
        private Font font;

        public ErrorMessagePrintable(string msg)
        {
            this.msg = msg;
            font = new Font("Times New Roman", 10f);
        }
        
        public void Print(PrintElement element)
        {
            // A null or empty message prints nothing, not even the rules.
            if (element != null && !string.IsNullOrEmpty(msg))
            {
                element.AddHorizontalRule();
                element.AddText(msg, font);
                element.AddHorizontalRule();
            }
        }
        
        public void Dispose()
        {
            msg = string.Empty;
            font.Dispose();
        }
    }

    /// <summary>
    /// Exception for report failures, with the usual three constructors passing message and inner
    /// exception to the base class.
    /// </summary>
    public class TokenDataReportException : Exception
    {
        public TokenDataReportException()
        { }

        public TokenDataReportException(string msg)
            : base(msg)
        { }

        public TokenDataReportException(string msg, Exception innerException)
            : base(msg, innerException)
        { }
    }
}
