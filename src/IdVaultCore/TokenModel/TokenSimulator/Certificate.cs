/*
 * Wraps certificate creation, import, lookup and removal for the simulated token, plus four
 * exception types that add nothing beyond a message and an optional inner exception. Creation and
 * import pass straight through to the Win32 import layer with fixed CAPI settings. Lookup and
 * removal use the .NET X509Store on the current user's personal store, match on the subject
 * distinguished name, and close the store in a finally block even when the search throws.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Diagnostics;
using System.Security.Cryptography;
using MellaTor.IdVaultCore.PInvoke;
using MellaTor.IdVaultCore.Interfaces;

namespace MellaTor.IdVaultCore.TokenModel.TokenSimulator
{
    #region class Certificate
    public class Certificate
    {
        // static elements for MS CAPI constants
        private static int AT_KEYEXCHANGE = 1;                        //https://msdn.microsoft.com/en-us/library/windows/desktop/aa375483(v=vs.85).aspx
        /// <summary>
        /// Store names handed to the native call as plain strings; CreateCertificate uses MY only
        /// for CertificateStoreName.MY and TrustedPeople for every other value.
        /// </summary>
        private static string MY = "MY";
        private static string TrustedPeople = "TrustedPeople";
        /// <summary>
        /// Object identifier for the sha1RSA signature algorithm, passed as the new certificate's
        /// signature algorithm.
        /// </summary>
        private static string szOID_RSA_SHA1RSA = "1.2.840.113549.1.1.5";

        /// <summary>
        /// Create a self signed certificate
        /// </summary>
        public static bool CreateCertificate(string name, string containerName,
            CertificateStoreName storeName, CertificateStoreLocation storeLoc, Int32 validityInMonths, bool backup, string fileName)
        {
            // Translates the enums into native arguments: the store becomes "MY" or
            // "TrustedPeople", and the machine-scope flag is true only for LocalMachine. The
            // issuer name is fetched from Utils on every call, and the boolean result is the
            // native call's own.
            return MellaTorWin32Imports.CreateCertificate(
                name,
                Utils.GetCertificateIssuerName(),
                containerName,
                AT_KEYEXCHANGE, // 1 = AT_KEYEXCHANGE for encrypt and decrypt
                szOID_RSA_SHA1RSA,
                validityInMonths,
                false,
                0,
                false,
                (storeName == CertificateStoreName.MY) ? MY : TrustedPeople,
                storeLoc == CertificateStoreLocation.LocalMachine,
                backup,
                fileName
                );
        }

        /// <summary>
        /// Load a certificate given its subject name
        /// </summary>
        public static X509Certificate2 LoadBySubjectName(string name)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certs = null;

            try
            {
                // validOnly is false, so expired or untrusted certificates also match. No match
                // returns null and more than one match throws, so the caller gets exactly one
                // certificate or none.
                certs = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, name, false);
                if (certs == null || certs.Count == 0) return null;
                if (certs.Count > 1) throw new Exception("Multiple Certificates Found.");
            }
            finally
            {
                // Runs both on the normal path and when Find or the duplicate check throws, so the
                // store is never left open.
                store.Close();
            }
            return certs[0];
        }

        /// <summary>
        /// Remove a certificate
        /// </summary>
        public static bool RemoveCertificate(string name)
        {
            // Starts true, so finding no matching certificate still counts as success; only an
            // exception from opening, searching or removing turns it false.
            bool result = true;
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                X509Certificate2Collection certs = null;

                try
                {
                    certs = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, name, false);
                    // Every certificate with that subject is removed, not just the first.
                    foreach (X509Certificate2 cert in certs)
                        store.Remove(cert);
                }
                finally
                {
                    store.Close();
                }
            }
            catch (Exception ex)
            {
                // The error is traced and swallowed; the caller learns of it only through the
                // false return.
                Trace.TraceError("RemoveCertificate failed" + ex.Message + ex.StackTrace);
                result = false;
            }

            return result;
        }

        public static bool ImportCertificate(string filePath)
        {
            // importing the certificate into MY store and MACHINE scope with private keys
            return MellaTorWin32Imports.ImportCertificate(filePath, false,
                MY, true);
        }
    }
    #endregion

    #region class CertificateNotFoundException

    /// <summary>
    /// Like the three exception classes below, it adds no members to ApplicationException; only the
    /// type tells the failures apart.
    /// </summary>
    public class CertificateNotFoundException : System.ApplicationException
    {
        public CertificateNotFoundException() { }

        public CertificateNotFoundException(string msg)
            : base(msg)
        {
        }

        public CertificateNotFoundException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }
    #endregion

    #region class CertificateCreationFailedException

    public class CertificateCreationFailedException : System.ApplicationException
    {
        public CertificateCreationFailedException() { }

        public CertificateCreationFailedException(string msg)
            : base(msg)
        {
        }

        public CertificateCreationFailedException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }
    #endregion

    #region class CertificateCorruptException

    public class CertificateCorruptException : System.ApplicationException
    {
        public CertificateCorruptException() { }

        public CertificateCorruptException(string msg)
            : base(msg)
        {
        }

        public CertificateCorruptException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }
    #endregion

    #region class DataFileCorruptException

    /// <summary>
    /// Thrown by the CryptoTokenSimulator constructor when loading the token file fails and no
    /// backup can be restored.
    /// </summary>
    public class DataFileCorruptException : System.ApplicationException
    {
        public DataFileCorruptException() { }

        public DataFileCorruptException(string msg)
            : base(msg)
        {
        }

        public DataFileCorruptException(string msg, Exception innerException)
            : base(msg, innerException)
        {
        }
    }
    #endregion
}
