using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

using MellaTor.IdVaultCore.Interfaces;
using MellaTor.IdVaultCore.TokenModel.Devices;
using MellaTor.IdVaultCore.TokenModel.TokenManager;

namespace MellaTor.IdVaultCore.TokenModel.TokenSimulator
{
    public delegate void TokenSimuInsertedHandler(CryptoToken token, bool initialized);

    /// <summary>
    /// Stands where a token device's insertion would be detected: Start opens the vault file, or
    /// makes a new one, and reports it inserted.
    /// </summary>
    public class XmlTokenSimulator
    {
        /// <summary>
        /// The PermData of a new vault: partner 1, product type 1, 5 sites, 1 card, no subscription
        /// and no identity service.
        /// </summary>
        private const string NewTokenPermData = "0,1,1,5,1,0,0";
        private const int CertificateValidityInMonths = 120;

        private readonly SoftTokenContext softTokenContext;
        private readonly string tokenFile;
        private CryptoTokenSimulator token;

        public event TokenSimuInsertedHandler TokenSimuInserted;

        /// <summary>
        /// Finds the client certificate, and creates it when it is missing; a certificate that
        /// cannot be had throws CertificateCreationFailedException.
        /// </summary>
        public XmlTokenSimulator(SoftTokenContext softTokenContext)
        {
            this.softTokenContext = softTokenContext;
            tokenFile = Utils.GetTokenFilePath();

            X509Certificate2 certificate = Certificate.LoadBySubjectName(softTokenContext.ClientCertName);
            if (certificate == null)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(tokenFile));
                    if (!Certificate.CreateCertificate(softTokenContext.ClientCertName, null, CertificateStoreName.MY,
                        CertificateStoreLocation.CurrentUser, CertificateValidityInMonths, softTokenContext.BackupCert,
                        Path.ChangeExtension(tokenFile, ".pfx")))
                    {
                        throw new CertificateCreationFailedException("The client certificate could not be created.");
                    }
                }
                catch (CertificateCreationFailedException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new CertificateCreationFailedException("The client certificate could not be created.", ex);
                }
            }
        }

        /// <summary>
        /// Opens the vault file, making a new one when there is none, and raises TokenSimuInserted.
        /// A file restored from its backup is opened again; a vault already open is closed first.
        /// </summary>
        public void Start()
        {
            Stop();
            if (!File.Exists(tokenFile))
            {
                CreateTokenFile();
            }

            try
            {
                token = new CryptoTokenSimulator(tokenFile, softTokenContext, Guid.Empty);
            }
            catch (DataFileRestoredException ex)
            {
                Trace.WriteLine("XmlTokenSimulator: token file restored from its backup: " + ex.Message);
                token = new CryptoTokenSimulator(tokenFile, softTokenContext, Guid.Empty);
            }

            TokenSimuInsertedHandler handler = TokenSimuInserted;
            if (handler != null)
            {
                handler(token, token.IsTokenInitialized());
            }
        }

        public void Stop()
        {
            if (token != null)
            {
                token.CloseStore();
                token = null;
            }
        }

        /// <summary>
        /// Removes the vault file and its backup; the next Start makes a new vault.
        /// </summary>
        public void ClearDataStore()
        {
            Stop();
            File.Delete(tokenFile);
            File.Delete(Path.ChangeExtension(tokenFile, ".bak"));
        }

        private void CreateTokenFile()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(tokenFile));

            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement(TokenSimulatorDoc.Element.Root);
            root.SetAttribute(TokenSimulatorDoc.Attribute.Version, "1.0");
            root.SetAttribute(TokenSimulatorDoc.Attribute.Application, string.Empty);
            root.SetAttribute(TokenSimulatorDoc.Attribute.Initialized, bool.FalseString);
            document.AppendChild(root);

            XmlElement tokenData = document.CreateElement(TokenSimulatorDoc.Element.TokenData);
            root.AppendChild(tokenData);

            XmlElement permData = document.CreateElement(TokenSimulatorDoc.Element.TokenDataItem);
            permData.SetAttribute(TokenSimulatorDoc.Attribute.Id, CryptoTokenSimulator.TokenDataTypeHelper.ToString(TokenDataType.idPermData));
            permData.SetAttribute(TokenSimulatorDoc.Attribute.Private, bool.FalseString);
            permData.SetAttribute(TokenSimulatorDoc.Attribute.Label, "idSub");
            XmlElement data = document.CreateElement(TokenSimulatorDoc.Element.Data);
            data.InnerText = Convert.ToBase64String(Encoding.ASCII.GetBytes(NewTokenPermData));
            permData.AppendChild(data);
            tokenData.AppendChild(permData);

            document.Save(tokenFile);
        }
    }
}
