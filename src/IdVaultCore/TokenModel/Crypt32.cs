/*
 * Decides whether a file carries an accepted certificate by reading the certificate from the file,
 * matching its subject against a fixed prefix and asking X509ChainEx to accept its chain.
 * IsAValidLanroTroAssembly tries three subject prefixes in turn through ValidateCertificate, which
 * rereads the file on each call. When a check fails, ValidateCertificate builds a second, standard
 * chain only to assemble a diagnostic report. The static LogInfoOnVerificationFailure flag is
 * shared by all callers and decides whether failures reach the event log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MellaTor.IdVaultCore.Utils;

namespace MellaTor.IdVaultCore.TokenModel
{
    public class Crypt32
    {
        /// <summary>
        /// Process-wide switch. When it is false, ValidateCertificate still returns false on a
        /// missing file, a rejected certificate or an exception, but it leaves no event log record.
        /// </summary>
        public static bool LogInfoOnVerificationFailure {get; set;}
        /// <summary>
        /// Returns true on the first prefix that validates. The order matters for logging: each
        /// failed attempt can write its own entry, so a file matching only the last prefix logs two
        /// failures when logging is on. The first prefix includes an opening quote, so it matches
        /// only a subject whose common name is quoted.
        /// </summary>
        public static bool IsAValidLanroTroAssembly(string filename)
        {
            try
            {
                if (Crypt32.ValidateCertificate(filename, "CN=\"LanroTro"))
                {
                    return true;
                }
                if (Crypt32.ValidateCertificate(filename, "CN=Dralevo"))
                {
                    return true;
                }
                if (Crypt32.ValidateCertificate(filename, "CN=LANRAVEX"))
                {
                    return true;
                }
                return false;
            }
            catch (Exception exception)
            {
                // Any exception here counts as a rejection. It is traced whatever the logging flag
                // says.
                Trace.TraceError("IsAValidLanroTroAssembly failed " + exception.Message + exception.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the file exists, its subject begins with companyName and
        /// X509ChainEx builds the chain. Every other outcome, including an exception, ends in
        /// false. companyName is a plain prefix, so "CN=Ab" also matches a subject starting
        /// "CN=Abcd".
        /// </summary>
        public static bool ValidateCertificate(string filename, string companyName)
        {
            try
            {
                if (File.Exists(filename))
                {
                    var certificate = X509Certificate.CreateFromCertFile(filename);
                    certificate.GetCertHashString();
                    certificate.GetPublicKeyString();
                    var certificate2 = new X509Certificate2(certificate);
                    var originalChain = new X509ChainEx();
                    // The && short-circuits, so the chain is built only for a subject that matches
                    // the prefix.
                    if (certificate.Subject.StartsWith(companyName) && originalChain.Build(certificate2))
                    {
                        return true;
                    }
                    // This chain does not affect the result. It is built with the default policy
                    // only to describe the certificate, including when the subject prefix never
                    // matched.
                    var chain = new X509Chain();
                    chain.Build(certificate2);
                    string chainInfo = string.Format("Chain Information {0}", Environment.NewLine);
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    chainInfo += string.Format("Chain revocation flag: {0}{1}", chain.ChainPolicy.RevocationFlag, Environment.NewLine);
                    chainInfo += string.Format("Chain revocation mode: {0}{1}", chain.ChainPolicy.RevocationMode, Environment.NewLine);
                    chainInfo += string.Format("Chain verification flag: {0}{1}", chain.ChainPolicy.VerificationFlags, Environment.NewLine);
                    chainInfo += string.Format("Chain verification time: {0}{1}", chain.ChainPolicy.VerificationTime, Environment.NewLine);
                    chainInfo += string.Format("Chain status length: {0}{1}", chain.ChainStatus.Length, Environment.NewLine);
                    chainInfo += string.Format("Chain application policy count: {0}{1}", chain.ChainPolicy.ApplicationPolicy.Count, Environment.NewLine);
                    chainInfo += string.Format("Chain certificate policy count: {0}{1}", chain.ChainPolicy.CertificatePolicy.Count, Environment.NewLine);

                    //Output chain element information.
                    chainInfo += string.Format("Chain Element Information {0}", Environment.NewLine);
                    chainInfo += string.Format("Number of chain elements: {0}{1}", chain.ChainElements.Count, Environment.NewLine);
                    chainInfo += string.Format("Chain elements synchronized? {0}{1}", chain.ChainElements.IsSynchronized, Environment.NewLine);
                    var enumerator = chain.ChainElements.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        X509ChainElement element = enumerator.Current;
                        chainInfo += string.Format("Element issuer name: {0}{1}", element.Certificate.Issuer, Environment.NewLine);
                        chainInfo += string.Format("Element certificate valid until: {0}{1}", element.Certificate.NotAfter, Environment.NewLine);
                        chainInfo += string.Format("Element certificate is valid: {0}{1}", element.Certificate.Verify(), Environment.NewLine);
                        chainInfo += string.Format("Element error status length: {0}{1}", element.ChainElementStatus.Length, Environment.NewLine);
                        chainInfo += string.Format("Element information: {0}{1}", element.Information, Environment.NewLine);
                        chainInfo += string.Format("Number of element extensions: {0}{1}", element.Certificate.Extensions.Count, Environment.NewLine);
                        // Per-element status codes are added only when the whole chain reports
                        // more than one status entry.
                        if (chain.ChainStatus.Length > 1)
                        {
                            for (int index = 0; index < element.ChainElementStatus.Length; index++)
                            {
                                chainInfo += string.Format("Status: {0}{1}", element.ChainElementStatus[index].Status, Environment.NewLine);
                                chainInfo += string.Format("StatusInformation: {0}{1}", element.ChainElementStatus[index].StatusInformation, Environment.NewLine);
                            }
                        }
                    }
                    if (LogInfoOnVerificationFailure)
                    {
                        // filename and the report are joined with no separator, so the report's
                        // "Chain Information" heading follows the path directly.
                        ServiceHelper.WriteEventLog ("Certificate verification failed for " + filename + chainInfo, EventLogEntryType.FailureAudit);
                    }
                    return false;
                }
                else if (LogInfoOnVerificationFailure)
                {
                    // A missing file is not an exception, so it gets its own log entry here.
                    ServiceHelper.WriteEventLog ("Certificate Verification failed file doesn't exist "+filename, EventLogEntryType.FailureAudit);
                }
            }
            catch (Exception exception)
            {
                if (LogInfoOnVerificationFailure)
                {
                    // Exceptions such as an unreadable certificate are logged as errors rather
                    // than failure audits, then fall through to false.
                    ServiceHelper.WriteEventLog("Certificate Verification failed for "+filename+exception.Message + exception.StackTrace, EventLogEntryType.Error);
                }
            }
            return false;
        }
    }
}
