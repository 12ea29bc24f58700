using System;
using System.Security.Cryptography;

namespace MellaTor.CommonDotNET.Encryption
{
    /// <summary>
    /// Checks data that the maker signed.
    /// </summary>
    public abstract class DecryptionHelper
    {
        public abstract bool VerifyData(byte[] data, byte[] signature);
    }

    /// <summary>
    /// Checks RSA PKCS#1 signatures with a public key given as RSA key XML.
    /// </summary>
    public class RSADecryptionHelper : DecryptionHelper
    {
        private readonly EncryptionUtil.HashType hashType;
        private readonly string xmlKey;

        public RSADecryptionHelper(EncryptionUtil.HashType hashType, string xmlKey)
        {
            this.hashType = hashType;
            this.xmlKey = xmlKey;
        }

        public override bool VerifyData(byte[] data, byte[] signature)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(xmlKey);
                HashAlgorithmName hashName = hashType == EncryptionUtil.HashType.SHA2_256 ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1;
                return rsa.VerifyData(data, signature, hashName, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
