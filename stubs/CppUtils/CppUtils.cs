// Stand-in for the maker's native CppUtils.dll certificate creation, which Mono cannot load. It
// makes the vault's self-signed certificate with its RSA key in Mono's CurrentUser\My store, with
// managed code (Mono.Security): the key goes into the key container named after the certificate's
// hash in hex, where Mono's store finds a certificate's private key. Run it for the vault's
// certificate name before the vault opens; the vault then finds it through
// Certificate.LoadBySubjectName.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Mono.Security.Cryptography;
using MonoX509Certificate = Mono.Security.X509.X509Certificate;
using X509CertificateBuilder = Mono.Security.X509.X509CertificateBuilder;

namespace MellaTor.IdVaultCore.PInvoke
{
    public static class CppUtils
    {
        /// <summary>
        /// Creates the certificate unless the store holds one with that subject already; true
        /// when the store holds it afterwards.
        /// </summary>
        public static bool CreateCertificate(string subjectName, string issuerName, int validityInMonths)
        {
            if (FindBySubjectName(subjectName))
            {
                return true;
            }

            using (RSACryptoServiceProvider rsa = CreateKey())
            {
                X509CertificateBuilder builder = new X509CertificateBuilder(3);
                builder.SerialNumber = Guid.NewGuid().ToByteArray();
                builder.IssuerName = string.IsNullOrEmpty(issuerName) ? subjectName : issuerName;
                builder.SubjectName = subjectName;
                builder.NotBefore = DateTime.UtcNow.AddDays(-1);
                builder.NotAfter = DateTime.UtcNow.AddMonths(validityInMonths);
                builder.SubjectPublicKey = rsa;
                builder.Hash = "SHA1";
                byte[] rawCertificate = builder.Sign(rsa);

                CspParameters container = new CspParameters();
                container.KeyContainerName = CryptoConvert.ToHex(new MonoX509Certificate(rawCertificate).Hash);
                KeyPairPersistence keyPair = new KeyPairPersistence(container);
                keyPair.KeyValue = rsa.ToXmlString(true);
                keyPair.Save();

                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                try
                {
                    store.Add(new X509Certificate2(rawCertificate));
                }
                finally
                {
                    store.Close();
                }
            }

            return FindBySubjectName(subjectName);
        }

        /// <summary>
        /// A new 2048-bit key whose private values have no leading zero byte: Mono's store hands
        /// the key to its native (BTLS) certificate as DER, which refuses such a padded integer,
        /// and the certificate then reads back without its private key.
        /// </summary>
        private static RSACryptoServiceProvider CreateKey()
        {
            while (true)
            {
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
                RSAParameters key = rsa.ExportParameters(true);
                if (key.D[0] != 0 && key.P[0] != 0 && key.Q[0] != 0 && key.DP[0] != 0 && key.DQ[0] != 0 && key.InverseQ[0] != 0)
                {
                    return rsa;
                }
                rsa.Clear();
            }
        }

        private static bool FindBySubjectName(string subjectName)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subjectName, false).Count > 0;
            }
            finally
            {
                store.Close();
            }
        }
    }
}
