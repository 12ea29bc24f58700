/*
 * Exercises the vault token: items kept across a reopen, the plugin token queries, PIN checks and
 * lockout, timeout policy, item storage and encryption, tamper detection with restore from backup,
 * PermData limits, the name, info and feature slots, subscription expiry, and
 * installed-versus-portable paths. Tests on vault.Token share the one fixture vault and put back
 * what they change, such as sign-in state, the test item and PinPolicy. Tests that lock, tamper
 * with or read PermData get a vault file of their own from CreateVault. Belonging to the Vault
 * collection, these tests run one at a time with the others that share TokenManager and
 * FeatureManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using MellaTor.CommonDotNET.ClientServerComponents;
using MellaTor.CommonDotNET.HTTPServiceOperation;
using MellaTor.IdVaultCore.Features;
using MellaTor.IdVaultCore.TokenModel;
using MellaTor.IdVaultCore.TokenModel.Devices;
using MellaTor.IdVaultCore.TokenModel.TokenDataFormatter;
using MellaTor.IdVaultCore.TokenModel.TokenManager;
using MellaTor.IdVaultCore.TokenModel.TokenSimulator;
using MellaTor.IdVaultCore.Utils;
using MellaTor.WebServiceProxies;
using Xunit;
using PluginTokenManager = MellaTor.PluginCore.EventDelegates.TokenModel.TokenManager;

namespace IdVaultCore.Tests
{
    [Collection("Vault")]
    public class VaultTests
    {
        private readonly VaultFixture vault;

        public VaultTests(VaultFixture vault)
        {
            this.vault = vault;
        }

        [Fact]
        public void ANewVaultKeepsASecureItemAcrossAReopen()
        {
            CryptoToken token = vault.Token;
            Assert.True(token.IsTokenInitialized());
            token.SignIn(VaultFixture.Secure(VaultFixture.Pin));
            // With true the item is kept private: GetSecureData needs a signed-in token, as the
            // throw after SignOut shows.
            token.CreateData(TokenDataType.idSiteElements, "42", Encoding.UTF8.GetBytes("secret"), true);
            Guid serialNumber;
            // The SO PIN data holds a GUID serial number that differs from the token GUID the
            // fixture set.
            Assert.True(Guid.TryParse(token.GetSOPINTokenData(), out serialNumber));
            Assert.NotEqual(vault.TokenGuid, serialNumber);
            token.SignOut();
            Assert.Throws<TokenNotSignedInException>(() => token.GetSecureData(TokenDataType.idSiteElements, "42"));

            // After StartEvents, Token returns a new object for the same vault, so reading the
            // secret from it shows the item reached the file and not only memory.
            TokenManager.Instance.StartEvents();
            CryptoToken reopened = vault.Token;
            Assert.NotSame(token, reopened);
            reopened.SignIn(VaultFixture.Secure(VaultFixture.Pin));
            try
            {
                Assert.Equal("secret", Encoding.UTF8.GetString(reopened.GetSecureData(TokenDataType.idSiteElements, "42")));
            }
            finally
            {
                // Cleanup sits in finally so that even a failed read leaves the shared vault
                // without the item and signed out.
                reopened.DeleteSecureData(TokenDataType.idSiteElements, "42", true);
                reopened.SignOut();
            }
            TokenManager.Instance.CheckTokenPresence();
        }

        [Fact]
        public void TokenManagerAnswersThePluginTokenQueries()
        {
            // Initialize comes first so the Fire calls get TokenManager's answers: the fixture
            // vault's GUID and an identity product type of None.
            TokenManager.Initialize();

            Assert.True(PluginTokenManager.FireCheckWhetherTokenIsInitialized());
            Assert.Equal(vault.TokenGuid, PluginTokenManager.FireGetTokenGuid());
            Assert.Equal("None", PluginTokenManager.FireGetIdentityProductType());
            Assert.True(PluginTokenManager.FireCheckWhetherIdentityProductTypeIsNone());
            Assert.False(PluginTokenManager.FireCheckWhetherIdentityProductTypeIsComplete());
        }

        [Fact]
        public void AWrongPinIsRefusedAndTheVaultLocksAfterThreeWrongTries()
        {
            string file;
            // A vault of its own, so locking it leaves the shared fixture vault usable.
            CryptoToken token = VaultFixture.CreateVault("0,1,1,5,1,0,0", out file);

            token.SignIn(VaultFixture.Secure(VaultFixture.Pin));
            // After ChangePIN the old PIN is refused and the new two-digit one signs in.
            token.ChangePIN(VaultFixture.Secure("25"));
            token.SignOut();
            Assert.Throws<InvalidPINException>(() => token.SignIn(VaultFixture.Secure(VaultFixture.Pin)));
            token.SignIn(VaultFixture.Secure("25"));
            token.SignOut();

            // The refused old PIN earlier does not count here, since the good sign-in after it
            // leaves the next wrong try with 2 tries; the second wrong try is refused, the third
            // locks, and after that even the right PIN gets TokenLockedException.
            Assert.Equal(2, Assert.Throws<InvalidPINException>(() => token.SignIn(VaultFixture.Secure("0000"))).TriesLeft);
            Assert.Throws<InvalidPINException>(() => token.SignIn(VaultFixture.Secure("0000")));
            Assert.Throws<TokenLockedException>(() => token.SignIn(VaultFixture.Secure("0000")));
            Assert.Throws<TokenLockedException>(() => token.SignIn(VaultFixture.Secure("25")));
            Assert.False(token.IsSignedOn);
            token.CloseStore();
        }

        [Fact]
        public void PinPolicySetsTheTimeoutPolicyOfTheToken()
        {
            try
            {
                // 15, a positive value, gives Duration and -1 gives Immediate; 0 is put back in
                // finally whatever happens, and the check after it shows 0 means ExplicitLogout.
                TokenManager.Instance.PinPolicy = 15;
                Assert.Equal(TimeoutPolicyType.Duration, vault.Token.PolicyType);
                Assert.Equal(15, TokenManager.Instance.PinPolicy);
                TokenManager.Instance.PinPolicy = -1;
                Assert.Equal(TimeoutPolicyType.Immediate, vault.Token.PolicyType);
                Assert.Equal(-1, TokenManager.Instance.PinPolicy);
            }
            finally
            {
                TokenManager.Instance.PinPolicy = 0;
            }
            Assert.Equal(TimeoutPolicyType.ExplicitLogout, vault.Token.PolicyType);
        }

        [Fact]
        public void ItemsAreKeptListedEncryptedAndDeleted()
        {
            string file;
            CryptoToken token = VaultFixture.CreateVault("0,1,1,5,1,0,0", out file);
            token.SignIn(VaultFixture.Secure(VaultFixture.Pin));
            // The address is stored with false and the card with true, so GetData returns null for
            // the card and GetAllData leaves it out unless its first argument is true.
            token.CreateData(TokenDataType.idAddress, "home", Encoding.UTF8.GetBytes("1 Main St"), false);
            token.CreateData(TokenDataType.idCreditCard, "7", new byte[] { 7, 7 }, true);

            Assert.Equal("1 Main St", Encoding.UTF8.GetString(token.GetData(TokenDataType.idAddress, "home")));
            Assert.Equal("1 Main St", Encoding.UTF8.GetString(token.GetDataEx(TokenDataType.idAddress, "home", true)));
            Assert.Null(token.GetData(TokenDataType.idCreditCard, "7"));
            // A key that was never stored throws DataFailedException, where a stored private item
            // gave null.
            Assert.Throws<DataFailedException>(() => token.GetData(TokenDataType.idAddress, "work"));
            Assert.DoesNotContain(token.GetAllData(false, true), item => item.DataType == TokenDataType.idCreditCard);
            List<TokenDataItem> all = token.GetAllData(true, true);
            Assert.Contains(all, item => item.DataType == TokenDataType.idCreditCard && item.DataValue[1] == 7);

            // A round trip through the blob form keeps the item count, the search attributes and
            // the token name set when CreateVault initialised the vault.
            List<TokenDataItem> copies = TokenDataItem.ConvertBlobToTokenDataItems(TokenDataItem.ConvertTokenDataItemsToBlob(all));
            Assert.Equal(all.Count, copies.Count);
            Assert.Equal("home", copies.Find(item => item.DataType == TokenDataType.idAddress).SearchAttribute);
            TokenNameDataItem name = (TokenNameDataItem)IDVaultDataItemFactory.CreateDataItem(copies.Find(item => item.DataType == TokenDataType.idTokenName));
            Assert.Equal("Other Vault", name.Name);

            byte[] cipher, plain, easyCipher, easyPlain;
            // Encrypt takes only the data while Decrypt is given the PIN; the plain and the Easy
            // pairs each round-trip their text.
            Assert.True(token.Encrypt(Encoding.UTF8.GetBytes("note"), out cipher));
            Assert.True(token.Decrypt(cipher, out plain, VaultFixture.Secure(VaultFixture.Pin)));
            Assert.Equal("note", Encoding.UTF8.GetString(plain));
            Assert.True(token.EasyEncrypt(Encoding.UTF8.GetBytes("easy"), out easyCipher));
            Assert.True(token.EasyDecrypt(easyCipher, out easyPlain, VaultFixture.Secure(VaultFixture.Pin)));
            Assert.Equal("easy", Encoding.UTF8.GetString(easyPlain));

            // DeleteData removes the address by its key and DeleteSecureData, called with the type
            // alone, removes the card; afterwards neither is found.
            token.DeleteData(TokenDataType.idAddress, "home", false);
            token.DeleteSecureData(TokenDataType.idCreditCard);
            Assert.Throws<DataFailedException>(() => token.GetData(TokenDataType.idAddress, "home"));
            Assert.DoesNotContain(token.GetAllData(true, true), item => item.DataType == TokenDataType.idCreditCard);
            token.CloseStore();
        }

        [Fact]
        public void ATamperedVaultFileIsRestoredFromItsBackupOrRefused()
        {
            string file;
            CryptoToken token = VaultFixture.CreateVault("0,1,1,5,1,0,0", out file);
            // The public item goes in and the store is closed, leaving the file and its .bak
            // backup on disk for the tamper steps.
            token.CreateData(TokenDataType.idAddress, "home", Encoding.UTF8.GetBytes("1 Main St"), false);
            token.CloseStore();

            // After the Application attribute is changed, the first open throws
            // DataFileRestoredException and the second open reads the file restored from backup,
            // item included.
            File.WriteAllText(file, File.ReadAllText(file).Replace("Application=\"G ID\"", "Application=\"X ID\""));
            Assert.Throws<DataFileRestoredException>(() => VaultFixture.OpenVault(file));
            CryptoToken restored = VaultFixture.OpenVault(file);
            Assert.Equal("1 Main St", Encoding.UTF8.GetString(restored.GetData(TokenDataType.idAddress, "home")));
            restored.CloseStore();

            // With the version changed and the backup deleted there is nothing to restore from, so
            // opening reports DataFileCorruptException.
            File.WriteAllText(file, File.ReadAllText(file).Replace("1.0", "1.1"));
            File.Delete(Path.ChangeExtension(file, ".bak"));
            Assert.Throws<DataFileCorruptException>(() => VaultFixture.OpenVault(file));
        }

        [Fact]
        public void PermDataLimitsAreReadWhenAVaultOpens()
        {
            string file;
            // Fields of the PermData string set the properties read below; the short "0,7" vault
            // shows the values used when only two fields are given: partner 7, Plus, 5 sites and 1
            // card.
            CryptoToken token = VaultFixture.CreateVault("0,21,2,9,3,2,4", out file);

            Assert.Equal(21, token.PartnerNumber);
            Assert.Equal(ProductType.IDVaultPremium, token.ProductType);
            Assert.Equal(9, token.NumberOfSitesAllowed);
            Assert.Equal(3, token.NumberOfCreditCardsAllowed);
            Assert.Equal(AldeVioServiceConfig.SubscriptionStatus.Active, token.IPSCurrentStatus);
            Assert.Equal(IDServiceProductType.Complete, token.IDServiceProductType);
            token.CloseStore();

            CryptoToken defaults = VaultFixture.CreateVault("0,7", out file);
            Assert.Equal(7, defaults.PartnerNumber);
            Assert.Equal(ProductType.IDVaultPlus, defaults.ProductType);
            Assert.Equal(5, defaults.NumberOfSitesAllowed);
            Assert.Equal(1, defaults.NumberOfCreditCardsAllowed);
            defaults.CloseStore();
        }

        [Fact]
        public void TokenHelperKeepsTheNameInfoAndFeatureDataInTwoSlots()
        {
            CryptoToken token = vault.Token;
            // The stored software version is that of the assembly holding TokenInfoDataItem, which
            // is why the expected value is read from it.
            TokenHelper.SetTokenInfo(token);
            PublicDataItems items = TokenHelper.GetPublicDataItems(token);
            Assert.Equal("Test Vault", items.TokenNameDataItem.Name);
            Assert.Equal(typeof(TokenInfoDataItem).Assembly.GetName().Version.ToString(), items.TokenInfoDataItem.SoftwareVersion);
            Assert.True(TokenHelper.ValidateTokenName("Test Vault"));
            // A tab is among the characters ValidateTokenName refuses.
            Assert.False(TokenHelper.ValidateTokenName("Tab\tName"));

            // Each write takes a new object key and replaces the earlier feature item, so the list
            // holds one item, the one with the second key.
            FeaturesDataItem first = TokenHelper.WriteFeatureDataToToken(vault.TokenGuid, token);
            FeaturesDataItem second = TokenHelper.WriteFeatureDataToToken(vault.TokenGuid, token);
            Assert.NotEqual(first.ObjectKey, second.ObjectKey);
            FeaturesDataItem stored = Assert.Single(TokenHelper.GetPublicDataItems(token).FeaturesDataItemList);
            Assert.Equal(second.ObjectKey, stored.ObjectKey);
            Assert.True(stored.IsValidHash());
            // Flipping the low bit of the final byte must break the hash, so IsValidHash covers
            // the stored value up to its last byte.
            byte[] changed = stored.ToTokenDataItem().DataValue;
            changed[changed.Length - 1] ^= 1;
            Assert.False(new FeaturesDataItem(stored.ObjectKey, changed).IsValidHash());

            DateTime expiry = DateTime.UtcNow.AddDays(30);
            // No token is passed, yet the single feature item on the fixture vault changes, so the
            // subscription goes to TokenManager's vault.
            TokenHelper.UpdateTNSubscriptionOnToken(expiry);
            FeaturesDataItem subscription = Assert.Single(TokenHelper.GetPublicDataItems(token).FeaturesDataItemList);
            // SetDefaults first, so the feature read back comes from the blob and not from
            // FeatureManager state left by earlier calls.
            FeatureManager.SetDefaults();
            FeatureManager.BlobToFeatures(subscription.Features);
            TrustedNetworkSubscription tns = (TrustedNetworkSubscription)FeatureManager.GetFeature(IdVaultProductFeature.TrustedNetworkSubscription);
            Assert.Equal(expiry, tns.ExpirationDateUtc);
            Assert.True(tns.Enabled);
            Assert.Equal(TrustedNetworkSubscription.AutoRenewalSetting.Yes, tns.AutoRenewal);
        }

        [Fact]
        public void SubscriptionExpiryCountsAYearFromTheVaultsStart()
        {
            DateTime start = new DateTime(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            // With true and a start date the expiry is one year on; with no date a fixed fallback
            // date comes back; with false and a start two days ahead the result still lies more
            // than 360 days from now.
            Assert.Equal(start.AddYears(1), FeatureUtils.GenerateExpirationDate(start, true));
            Assert.Equal(new DateTime(2007, 10, 17), FeatureUtils.GenerateExpirationDate(null, true));
            Assert.True(FeatureUtils.GenerateExpirationDate(DateTime.UtcNow.AddDays(2), false) > DateTime.UtcNow.AddDays(360));

            // The second argument decides Enabled: false leaves the subscription enabled, true
            // disables it.
            FeatureUtils.CreateTrustedNetworkSubscription(null, false);
            Assert.True(FeatureManager.GetFeature(IdVaultProductFeature.TrustedNetworkSubscription).Enabled);
            FeatureUtils.CreateTrustedNetworkSubscription(null, true);
            Assert.False(FeatureManager.GetFeature(IdVaultProductFeature.TrustedNetworkSubscription).Enabled);
        }

        [Fact]
        public void AnInstalledVaultKeepsNoPortableCookiesAndThePortableOneNoticesItsDriveIsGone()
        {
            // The run uses an installed vault: the token file sits in the app data folder and no
            // cookies are kept, so LoadCookie returns an empty string after SaveCookie.
            Assert.False(TokenManager.IsPortableIDVault);
            Assert.Equal(Path.Combine(Misc.GetAppDataDirectory(), Utils.TokenFileName), Utils.GetTokenFilePath());
            Assert.Equal(Misc.GetDataFolder(), TokenManager.VirtualIDVaultStorageFolder);
            TokenManager.Instance.SaveCookie("session=1", "site.txt");
            Assert.Equal(string.Empty, TokenManager.Instance.LoadCookie("site.txt"));

            // No flash drive is attached, so once started the detector reports an unplug within
            // five seconds.
            Assert.False(USBDeviceUnplugDetector.IsUSBFlashDriveAttached);
            var detector = new USBDeviceUnplugDetector();
            var unplugged = new ManualResetEvent(false);
            detector.USBDeviceUnplugged += (sender, e) => unplugged.Set();
            detector.Start();
            Assert.True(unplugged.WaitOne(5000));
        }
    }
}
