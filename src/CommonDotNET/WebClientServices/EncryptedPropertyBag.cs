using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace MellaTor.CommonDotNET.WebClientServices
{
    /// <summary>
    /// Named string values sent to the web services in the EncryptedData header. The values are
    /// written as "name=value" pairs joined by '&amp;', URL-encoded, then encrypted with AES under a
    /// key made from the shared secret and the request's EncryptedTime ticks, and sent as Base64.
    /// </summary>
    [Serializable]
    public abstract class EncryptedPropertyBag
    {
        private const string SharedSecret = "MellaTor.WebClientServices.EncryptedPropertyBag";

        private readonly string[] names;
        private string[] values;

        protected EncryptedPropertyBag(Type itemsType)
        {
            names = Enum.GetNames(itemsType);
            values = new string[names.Length];
        }

        protected string[] Values
        {
            get { return values; }
            set { values = value; }
        }

        /// <summary>
        /// The bag's values that are set, encrypted for the given time.
        /// </summary>
        public string GetEncryptedData(long ticks)
        {
            List<string> pairs = new List<string>();
            for (int i = 0; i < names.Length && i < values.Length; i++)
            {
                if (values[i] != null)
                {
                    pairs.Add(names[i] + "=" + HttpUtility.UrlEncode(values[i]));
                }
            }
            return Encrypt(string.Join("&", pairs.ToArray()), ticks);
        }

        /// <summary>
        /// Reads back the values of GetEncryptedData, by name.
        /// </summary>
        public static Dictionary<string, string> GetDecryptedData(string encryptedData, long ticks)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (string pair in Decrypt(encryptedData, ticks).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                result[pair.Substring(0, equals)] = HttpUtility.UrlDecode(pair.Substring(equals + 1));
            }
            return result;
        }

        public static string Encrypt(string plainText, long ticks)
        {
            using (SymmetricAlgorithm aes = CreateAlgorithm(ticks))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string Decrypt(string encryptedText, long ticks)
        {
            using (SymmetricAlgorithm aes = CreateAlgorithm(ticks))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] data = Convert.FromBase64String(encryptedText);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static SymmetricAlgorithm CreateAlgorithm(long ticks)
        {
            byte[] key;
            using (SHA256 sha = SHA256.Create())
            {
                key = sha.ComputeHash(Encoding.UTF8.GetBytes(SharedSecret + ticks));
            }
            byte[] iv = new byte[16];
            Buffer.BlockCopy(key, 0, iv, 0, iv.Length);

            SymmetricAlgorithm aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            return aes;
        }
    }
}
