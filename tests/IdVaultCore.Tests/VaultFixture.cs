using System;
using System.IO;
using System.Security;
using MellaTor.IdVaultCore.AccountManager;
using MellaTor.IdVaultCore.PhishingManager;
using MellaTor.IdVaultCore.PInvoke;
using MellaTor.IdVaultCore.TokenModel;
using MellaTor.IdVaultCore.TokenModel.Devices;
using MellaTor.IdVaultCore.TokenModel.TokenManager;
using MellaTor.IdVaultCore.TokenModel.TokenSimulator;
using MellaTor.IdVaultCore.Utils;
using Xunit;

namespace IdVaultCore.Tests
{
    /// <summary>
    /// A new vault opened through TokenManager, set up with Pin and signed out.
    /// </summary>
    public sealed class VaultFixture : IDisposable
    {
        public const string Pin = "1234";

        public VaultFixture()
        {
            Assert.True(CppUtils.CreateCertificate(Utils.GetCertificateName(), Utils.GetCertificateIssuerName(), 12));
            Assert.True(CppUtils.CreateCertificate(Utils.GetVirtualIDVaultCertificateName(), Utils.GetCertificateIssuerName(), 12));
            TokenManager.Instance.ClearDataStore();

            AccountsManager.Initialize(false);
            bool? inserted = null;
            TokenManager.Instance.TokenInsertedEvent += (initialized, token) =>
            {
                inserted = initialized;
                AccountsManager.Instance.AttachToken(token);
            };
            TokenManager.Instance.StartEvents();
            Assert.False(inserted);

            Guid tokenGuid;
            Assert.True(DeviceHelper.InitializeToken(Token, "Test Vault", Secure(Pin), out tokenGuid));
            TokenManager.Instance.TokenGuid = tokenGuid;
            TokenGuid = tokenGuid;
            TokenHelper.CreatePhishingProtectionData(Token);
            PhishingProtectionMgr.Instance.AttachToken(Token);
        }

        public Guid TokenGuid { get; private set; }

        public CryptoToken Token
        {
            get { return TokenManager.Instance.IDVaultToken; }
        }

        public static SecureString Secure(string text)
        {
            return SecureStringEx.ConvertToSecureString(text);
        }

        /// <summary>
        /// A vault of its own in a new file, with the given PermData, set up with Pin and signed
        /// out; the tests that lock, tamper with or restore a vault use one.
        /// </summary>
        public static CryptoToken CreateVault(string permData, out string file)
        {
            file = Path.Combine(Path.GetTempPath(), "vault-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, "<CryptoToken Version=\"1.0\" Application=\"\" Initialized=\"False\"><TokenData>" +
                "<TokenDataItem Id=\"PermData\" Private=\"False\" Label=\"idSub\"><Data>" +
                Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(permData)) + "</Data></TokenDataItem></TokenData></CryptoToken>");
            CryptoToken token = OpenVault(file);
            Guid tokenGuid;
            Assert.True(DeviceHelper.InitializeToken(token, "Other Vault", Secure(Pin), out tokenGuid));
            return token;
        }

        public static CryptoToken OpenVault(string file)
        {
            SoftTokenContext context = new SoftTokenContext { ClientCertName = Utils.GetVirtualIDVaultCertificateName() };
            return new CryptoTokenSimulator(file, context, Guid.Empty);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The tests that use the vault or the web-services stand-in, which are one of each for the
    /// whole run.
    /// </summary>
    [CollectionDefinition("Vault")]
    public class VaultCollection : ICollectionFixture<VaultFixture>, ICollectionFixture<ServerFixture>
    {
    }
}
