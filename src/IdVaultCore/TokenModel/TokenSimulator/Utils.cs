using System;
using System.IO;
using System.Xml;

namespace MellaTor.IdVaultCore.TokenModel.TokenSimulator
{
    /// <summary>
    /// Names and places of the soft token: its certificate and its vault file.
    /// </summary>
    public static class Utils
    {
        public const string TokenFileName = "IDVault.xml";

        public static string GetCertificateName()
        {
            return "CN=MellaTor ID Vault";
        }

        public static string GetVirtualIDVaultCertificateName()
        {
            return "CN=MellaTor Virtual ID Vault";
        }

        public static string GetCertificateIssuerName()
        {
            return "CN=MellaTor";
        }

        /// <summary>
        /// The vault file: beside the program in a portable vault, in the user's application data
        /// otherwise.
        /// </summary>
        public static string GetTokenFilePath()
        {
            string folder = TokenManager.TokenManager.IsPortableIDVault
                ? TokenManager.TokenManager.VirtualIDVaultStorageFolder
                : IdVaultCore.Utils.Misc.GetAppDataDirectory();
            return Path.Combine(folder, TokenFileName);
        }

        /// <summary>
        /// The GUID the vault file was initialized with; empty when there is no initialized vault.
        /// </summary>
        public static string GetTokenGuidFromFile()
        {
            try
            {
                XmlDocument document = new XmlDocument();
                document.Load(GetTokenFilePath());
                return document.DocumentElement.GetAttribute(TokenSimulatorDoc.Attribute.GUID);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("GetTokenGuidFromFile failed: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Keeps a copy of a locked vault file beside it, as "name.locked".
        /// </summary>
        public static void CopyFile(string fileName)
        {
            File.Copy(fileName, Path.ChangeExtension(fileName, ".locked"), true);
        }
    }
}
