using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace MellaTor.IdVaultCore.Security
{
    /// <summary>
    /// Encrypts an element of an XML document in place, as W3C XML Encryption does.
    /// </summary>
    public static class XmlEncUtil
    {
        /// <summary>
        /// Replaces the element with its EncryptedData element.
        /// </summary>
        public static void Encrypt(XmlElement element, SymmetricAlgorithm algorithm)
        {
            EncryptedXml encryptedXml = new EncryptedXml();
            byte[] cipher = encryptedXml.EncryptData(element, algorithm, false);

            EncryptedData encryptedData = new EncryptedData();
            encryptedData.Type = EncryptedXml.XmlEncElementUrl;
            encryptedData.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url);
            encryptedData.CipherData.CipherValue = cipher;

            EncryptedXml.ReplaceElement(element, encryptedData, false);
        }

        /// <summary>
        /// Replaces an EncryptedData element with the element it holds.
        /// </summary>
        public static void Decrypt(XmlElement encryptedElement, SymmetricAlgorithm algorithm)
        {
            EncryptedData encryptedData = new EncryptedData();
            encryptedData.LoadXml(encryptedElement);

            EncryptedXml encryptedXml = new EncryptedXml();
            byte[] plain = encryptedXml.DecryptData(encryptedData, algorithm);
            encryptedXml.ReplaceData(encryptedElement, plain);
        }

        /// <summary>
        /// The EncryptedData element below node, or null when it holds none.
        /// </summary>
        public static XmlNode GetEncryptedData(XmlNode node)
        {
            XmlNamespaceManager namespaces = new XmlNamespaceManager(node.OwnerDocument.NameTable);
            namespaces.AddNamespace("enc", EncryptedXml.XmlEncNamespaceUrl);
            return node.SelectSingleNode("descendant::enc:EncryptedData", namespaces);
        }
    }
}
