/*
 * Hashes a string, a SecureString or bytes with SHA-1 or SHA-256, appending an optional salt after
 * the data. The text overloads convert their value to UTF-8 bytes and pass through to the byte
 * overload. That overload builds the salted buffer and gets the algorithm from CreateAlgorithm.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using MellaTor.IdVaultCore.Utils;

namespace MellaTor.CommonDotNET.Encryption
{
    public static class EncryptionUtil
    {
        public enum HashType
        {
            SHA1,
            SHA2_256
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of value followed by the salt.
        /// </summary>
        public static byte[] ComputeHash(string value, HashType hashType, byte[] salt)
        {
            return ComputeHash(Encoding.UTF8.GetBytes(value), hashType, salt);
        }

        public static byte[] ComputeHash(SecureString value, HashType hashType, byte[] salt)
        {
            // The SecureString becomes a plain string first, then takes the same UTF-8 path as the
            // string overload.
            return ComputeHash(SecureStringEx.ConvertToString(value), hashType, salt);
        }

        /// <summary>
        /// Hashes data followed by the salt; a null salt adds nothing.
        /// </summary>
        public static byte[] ComputeHash(byte[] data, HashType hashType, byte[] salt)
        {
            // For example, 3 data bytes and a 16-byte salt give a 19-byte buffer: data at indexes
            // 0–2, salt at 3–18. A null data throws here.
            byte[] saltedData = new byte[data.Length + (salt == null ? 0 : salt.Length)];
            Buffer.BlockCopy(data, 0, saltedData, 0, data.Length);
            if (salt != null)
            {
                Buffer.BlockCopy(salt, 0, saltedData, data.Length, salt.Length);
            }

            using (HashAlgorithm algorithm = CreateAlgorithm(hashType))
            {
                return algorithm.ComputeHash(saltedData);
            }
        }

        private static HashAlgorithm CreateAlgorithm(HashType hashType)
        {
            switch (hashType)
            {
                case HashType.SHA1:
                    return SHA1.Create();
                case HashType.SHA2_256:
                    return SHA256.Create();
                default:
                    // Any value other than the two members, such as (HashType)5, throws.
                    throw new ArgumentOutOfRangeException("hashType");
            }
        }
    }
}
