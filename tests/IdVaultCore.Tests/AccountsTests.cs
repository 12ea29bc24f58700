/*
 * Exercises the AccountsManager singleton against a signed-in vault token shared through the
 * "Vault" collection fixture. The tests cover creating, finding, renaming, rolling back, backing
 * up and repairing accounts, the ignore list kept in da.dat, phishing checks, and the RSA-signed
 * site database. The constructor signs each test in. Dispose attaches the fixture's token again,
 * deletes every favorite and signs out, so accounts made by one test do not reach the next. Tests
 * that attach a second vault from VaultFixture.CreateVault close its store in finally and leave
 * the reattaching to Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MellaTor.IdVaultCore.AccountManager;
using MellaTor.IdVaultCore.DataStore;
using MellaTor.IdVaultCore.DataStore.SiteDataStore;
using MellaTor.IdVaultCore.PhishingManager;
using MellaTor.IdVaultCore.TokenModel.Devices;
using MellaTor.IdVaultCore.TokenModel.TokenDataFormatter;
using MellaTor.IdVaultCore.Utils;
using Xunit;

namespace IdVaultCore.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time and gives them the same VaultFixture.
    /// This matters because the token and the manager singleton are shared.
    /// </summary>
    [Collection("Vault")]
    public class AccountsTests : IDisposable
    {
        private readonly VaultFixture vault;
        /// <summary>
        /// Every test gets the same instance, so a vault attached by one test would still be
        /// attached for the next unless Dispose attached the fixture's token again.
        /// </summary>
        private readonly AccountsManager accounts = AccountsManager.Instance;

        public AccountsTests(VaultFixture vault)
        {
            this.vault = vault;
            // Each test starts signed in with the fixture PIN, and Dispose signs out.
            vault.Token.SignIn(VaultFixture.Secure(VaultFixture.Pin));
        }

        public void Dispose()
        {
            // The backup and repair tests leave another vault attached, so the fixture's token
            // must be attached again before its favorites are deleted.
            accounts.AttachToken(vault.Token);
            // The loop walks a copy of the list, so deleting accounts cannot change the list it is
            // walking.
            foreach (AccountTriad triad in new List<AccountTriad>(accounts.Favorites))
                accounts.DeleteAccount(triad.databaseId);
            vault.Token.SignOut();
        }

        /// <summary>
        /// The user is "user-" plus the name and the password is "pw-" plus the name. The id the
        /// manager picks comes back through the ref argument. A null siteId gives
        /// DatabaseId.NullId(), which yields a plain numbered id such as "1".
        /// </summary>
        private DatabaseId Create(string name, string url, string siteId)
        {
            DatabaseId id = null;
            SiteInfo site = new SiteInfo(name, new Uri(url), siteId == null ? DatabaseId.NullId() : new DatabaseId(siteId));
            accounts.CreateTNAccount(site, VaultFixture.Secure("pw-" + name), "user-" + name, null, ref id);
            return id;
        }

        [Fact]
        public void AccountsAreCreatedLookedUpRenamedAndDeleted()
        {
            int changes = 0;
            // Counts FavoritesChanged events. Three creations, a rename and a delete are checked
            // below to raise at least five.
            AccountsManager.FavoritesChangedEventHandler changed = (sender, favorites) => changes++;
            accounts.FavoritesChanged += changed;
            try
            {
                DatabaseId bank = Create("Bank", "https://bank.example.com/login", "1768");
                DatabaseId bank2 = Create("Bank 2", "https://bank.example.com/login", "1768");
                DatabaseId other = Create("Shop", "https://shop.example.com/signin", null);

                // Two accounts on site 1768 get "1768" and "1768.2", and the account with no site
                // id gets "1". So the next non-site id on offer is "2", and GetMatchingAccounts on
                // 1768 finds both accounts.
                Assert.Equal("1768", bank.ToString());
                Assert.Equal("1768.2", bank2.ToString());
                Assert.NotEqual(bank.ID, bank2.ID);
                Assert.Equal("1", other.ToString());
                Assert.Equal(new DatabaseId("2"), accounts.GenerateNonNTId());
                Assert.True(accounts.AccountExists(bank2));
                Assert.Equal(2, accounts.GetMatchingAccounts(new DatabaseId("1768")).Count);
                Assert.False(accounts.MaxMultipleAccountsReached(new DatabaseId("1768")));
                Assert.Equal("Bank 2", accounts.GetAccountDisplayName(bank2));
                Assert.Equal(bank, accounts.GetAccountDatabaseId("Bank"));
                Assert.Equal("shop.example.com", accounts.GetAccountInfo(other).host);
                // " bank " counts as taken because "Bank" exists, so the check ignores case and
                // surrounding spaces.
                Assert.False(accounts.IsUniqueDisplayName(" bank "));

                string username;
                System.Security.SecureString password;
                ArrayList data = new ArrayList();
                accounts.GetTNAccount(bank, data);
                // The sign-on URL is the first item GetTNAccount puts into the list.
                Assert.Equal("https://bank.example.com/login", data[0]);

                accounts.RenameAccount(other, "Shop Renamed", true);
                // The name is read back only after the token is attached again.
                accounts.AttachToken(vault.Token);
                Assert.Equal("Shop Renamed", accounts.GetAccountDisplayName(other));

                accounts.DeleteAccount(bank2);
                // Deleting an id that no account has is expected not to throw.
                accounts.DeleteAccount(new DatabaseId("999"));
                Assert.False(accounts.AccountExists(bank2));
                // Deleting the account also removes its site element from the token, so reading it
                // throws DataFailedException.
                Assert.Throws<DataFailedException>(() => vault.Token.GetSecureData(TokenDataType.idSiteElements, "1768.2"));
                Assert.True(changes >= 5);

                // A username and password encoded as a partially created account decode back to
                // the same pair.
                Assert.True(AccountsManager.IsAccountPartiallyCreated(accounts.EncodePartiallyCreatedUNPW("user", VaultFixture.Secure("pw")), out username, out password));
                Assert.Equal("user", username);
                Assert.Equal("pw", SecureStringEx.ConvertToString(password));
            }
            finally
            {
                // The handler is removed in finally so it does not outlive the test on the shared
                // singleton.
                accounts.FavoritesChanged -= changed;
            }
        }

        [Fact]
        public void RollbackRemovesTheLastCreatedAccountAndItsElement()
        {
            Create("Bank", "https://bank.example.com/login", "1768");
            DatabaseId second = Create("Bank 2", "https://bank.example.com/login", "1768");

            // Only the most recent creation is undone: 1768.2 and its site element go, and 1768
            // stays as the one favorite.
            accounts.RollbackAccounts();

            Assert.False(accounts.AccountExists(second));
            Assert.Single(accounts.Favorites);
            Assert.Throws<DataFailedException>(() => vault.Token.GetSecureData(TokenDataType.idSiteElements, second.ToString()));
        }

        [Fact]
        public void TheIgnoreListIsKeptInItsFile()
        {
            // The list starts empty because it is kept in da.dat between tests.
            accounts.RemoveAllIgnore();
            Uri site = new Uri("https://news.example.com/front");
            accounts.AddIgnore(site);

            // Matching goes by host, so another path on news.example.com is ignored and another
            // host is not.
            Assert.True(accounts.ShouldIgnore(new Uri("https://news.example.com/other")));
            Assert.False(accounts.ShouldIgnore(new Uri("https://mail.example.com/")));
            AccountsManager.IgnoredSite kept;
            // Another reader holding the file open does not keep the list from loading.
            using (new FileStream(Path.Combine(Misc.GetAppDataDirectory(), "da.dat"), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // A new CachedList reads da.dat itself, so the entry found is the one AddIgnore
                // wrote to disk, stored as the bare host.
                kept = Assert.Single(new CachedList<AccountsManager.IgnoredSite>("da.dat").List);
            }
            Assert.Equal("news.example.com", kept.Site);
            Assert.True(kept.WithinScope(site));

            accounts.RemoveIgnoreSite("news.example.com");
            Assert.False(accounts.ShouldIgnore(site));
            // Removing by host empties the file as well as what ShouldIgnore sees.
            Assert.Empty(new CachedList<AccountsManager.IgnoredSite>("da.dat").List);
        }

        [Fact]
        public void ABackupIsRestoredIntoAnotherVaultButNotIntoItsOwn()
        {
            Create("Bank", "https://bank.example.com/login", "1768");
            Create("Shop", "https://shop.example.com/signin", null);
            byte[] backup = accounts.TransferAllData(true, false);

            // The vault that made the backup refuses to restore it, with
            // BackupFailedSameTokenException.
            Assert.Throws<BackupFailedSameTokenException>(() => accounts.TransferAllData(false, true, backup));

            string file;
            // A second vault with its own file and the same PIN. Restoring into it brings back
            // both accounts with their ids and the site element of account 1.
            CryptoToken other = VaultFixture.CreateVault("0,1,1,5,1,0,0", out file);
            other.SignIn(VaultFixture.Secure(VaultFixture.Pin));
            accounts.AttachToken(other);
            try
            {
                accounts.TransferAllData(false, true, backup);

                Assert.Equal(2, accounts.Favorites.Count);
                Assert.Equal(new DatabaseId("1768"), accounts.GetAccountDatabaseId("Bank"));
                Assert.NotNull(other.GetSecureData(TokenDataType.idSiteElements, "1"));
            }
            finally
            {
                // Dispose later attaches the fixture's token again.
                other.CloseStore();
            }
        }

        [Fact]
        public void RepairRemovesDuplicatesAndOrphansAndListsUnlistedElements()
        {
            string file;
            CryptoToken broken = VaultFixture.CreateVault("0,1,1,5,1,0,0", out file);
            broken.SignIn(VaultFixture.Secure(VaultFixture.Pin));
            accounts.AttachToken(broken);
            try
            {
                // The shop element is written twice. Element 2 is on no favorite, and favorite 3,
                // added below, has no element.
                SiteElementDataItem shop = new SiteElementDataItem(new DatabaseId("1"), new Uri("https://shop.example.com/signin"), SiteInfo.SignOnNeeds.none, null, "u", null);
                SiteElementDataItem unlisted = new SiteElementDataItem(new DatabaseId("2"), new Uri("https://mail.example.com/login"), SiteInfo.SignOnNeeds.none, null, "u", null);
                broken.CreateData(shop.ToTokenDataItem());
                broken.CreateData(shop.ToTokenDataItem());
                broken.CreateData(unlisted.ToTokenDataItem());
                TriadsDataItem triads = new TriadsDataItem();
                triads.FavoriteTriads.Add(new AccountTriad(new SiteHash(shop.Uri), shop.DatabaseId, "Shop", "shop.example.com"));
                triads.FavoriteTriads.Add(new AccountTriad(null, new DatabaseId("3"), "Orphan", "gone.example.com"));
                broken.CreateData(triads.ToTokenDataItem());

                // Repair is given a new backup of the broken vault. Afterwards the duplicate shop
                // element is gone, orphan favorite 3 is dropped, and unlisted element 2 becomes a
                // favorite, giving favorites "1" and "2".
                Assert.True(accounts.RepairTriads(accounts.TransferAllData(true, false), null, PhishingProtectionMgr.Instance));

                Assert.Equal(new[] { "1", "2" }, accounts.Favorites.ConvertAll(t => t.databaseId.ToString()).ToArray());
                Assert.Equal(2, broken.GetAllData(true, true).FindAll(item => item.DataType == TokenDataType.idSiteElements).Count);
                // Attaching again and still finding two favorites checks that the repair was
                // stored in the vault, not only in the manager.
                accounts.AttachToken(broken);
                Assert.Equal(2, accounts.Favorites.Count);
            }
            finally
            {
                broken.CloseStore();
            }
        }

        [Fact]
        public void PhishingProtectionRefusesAKnownPasswordToAnUntrustedAddress()
        {
            // A new 1024-bit key signs a site database that trusts only 127.0.0.1. The data store
            // is opened with the public half of the key.
            RSACryptoServiceProvider key = new RSACryptoServiceProvider(1024);
            WriteSiteDatabase(key, new[] { "127.0.0.1" });
            DataStore database = MobileDataStore.Instance(key.ToXmlString(false));
            PhishingProtectionMgr phishing = PhishingProtectionMgr.Instance;
            // Registers the bank password under site 1768 so that it counts as a known password.
            phishing.Add(new DatabaseId("1768"), VaultFixture.Secure("bank-password"));
            try
            {
                List<string> sent = new List<string> { "bank-password" };
                Assert.True(phishing.SafeToSendDataToSite(new Uri("http://127.0.0.1/login"), sent, database));
                Assert.False(phishing.SafeToSendDataToSite(new Uri("http://127.0.0.2/login"), sent, database));
                Assert.True(phishing.SafeToSendDataToSite(new Uri("http://127.0.0.2/login"), new List<string> { "other" }, database));
            }
            finally
            {
                // Removes the password in finally, because the manager instance outlives this
                // test.
                phishing.Remove(new DatabaseId("1768"));
            }
        }

        [Fact]
        public void TheSiteDatabaseLoadsOnlyAFileItsKeyVerifies()
        {
            RSACryptoServiceProvider key = new RSACryptoServiceProvider(1024);
            string file = WriteSiteDatabase(key, new[] { "10.1.2.3" });

            DataStore database = MobileDataStore.Instance(key.ToXmlString(false));
            SiteInfo bank = database.GetSecureSite(new DatabaseId("1768"));
            Assert.Equal("Bank", bank.DisplayName);
            Assert.Equal("example.com", bank.Domain);
            // Only site 1768 is in the file, so id 5 gives null.
            Assert.Null(database.GetSecureSite(new DatabaseId("5")));
            Assert.True(database.IsTrustedIP("10.1.2.3"));
            Assert.False(database.IsTrustedIP("10.1.2.4"));

            bank.CheckValidSignOnUri(new[] { System.Net.IPAddress.Parse("10.0.0.5") });
            Assert.Throws<SiteInfo.InvalidSignOnUriException>(() => bank.CheckValidSignOnUri(new[] { System.Net.IPAddress.Parse("10.0.1.5") }));
            Assert.Throws<SiteInfo.InvalidSignOnUriException>(() => bank.CheckValidSignOnUri(new[] { System.Net.IPAddress.Parse("::1"), System.Net.IPAddress.Parse("10.0.1.5") }));

            byte[] data = File.ReadAllBytes(file);
            // Flipping one bit at byte 40 makes the file no longer match its signature, so loading
            // throws CorruptDataStoreException.
            data[40] ^= 1;
            File.WriteAllBytes(file, data);
            Assert.Throws<CorruptDataStoreException>(() => MobileDataStore.Instance(key.ToXmlString(false)));

            string source = Path.Combine(Path.GetTempPath(), "sites-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(source);
            // Rewrites the valid file before copying it into a new temp folder. CopyDataStore is
            // still expected to refuse that folder with CorruptDataStoreException.
            WriteSiteDatabase(key, new[] { "10.1.2.3" });
            File.Copy(file, Path.Combine(source, DataStore.SITE_INFO_DATA_FILE));
            Assert.Throws<CorruptDataStoreException>(() => MobileDataStore.CopyDataStore(source));
        }

        [Fact]
        public void TrustedSitesInfoMapsAKeyToItsSites()
        {
            TrustedSitesInfo trusted = new TrustedSitesInfo();
            SiteInfo bank = new SiteInfo("Bank", new Uri("https://bank.example.com/"), new DatabaseId("1768"));
            trusted.Add("example.com", bank);
            // A key may hold null when it is added with no site.
            trusted.Add("empty.com", null);

            Assert.Same(bank, Assert.Single(trusted["example.com"]));
            Assert.True(trusted.ContainsValue(bank));
            Assert.True(trusted.ContainsValue(null));
            // Adding null under a key that already holds a site throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => trusted.Add("example.com", null));
        }

        /// <summary>
        /// Writes the site database the data store loads, signed with key.
        /// </summary>
        private static string WriteSiteDatabase(RSACryptoServiceProvider key, string[] trustedIPs)
        {
            string folder = Path.Combine(Misc.GetDataFolder(), "Database");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, DataStore.SITE_INFO_DATA_FILE);
            using (MemoryStream payload = new MemoryStream())
            {
                // Layout, with strings length-prefixed by BinaryWriter: the magic, the version,
                // the int 1, then the site's id, name and URL, its category and sign-on needs as
                // uint, an empty string, the sign-on IP range, and the count and list of trusted
                // IPs. The RSA SHA-256 PKCS#1 signature over all of that follows.
                BinaryWriter writer = new BinaryWriter(payload);
                writer.Write(DataStore.FILE_MAGIC);
                writer.Write(DataStore.FILE_VERSION);
                writer.Write(1);
                writer.Write("1768");
                writer.Write("Bank");
                writer.Write("https://bank.example.com/login");
                writer.Write((uint)SiteInfo.SiteCategory.Bank);
                writer.Write((uint)SiteInfo.SignOnNeeds.none);
                writer.Write(string.Empty);
                writer.Write("10.0.0.1-10.0.0.9");
                writer.Write(trustedIPs.Length);
                foreach (string ip in trustedIPs)
                    writer.Write(ip);
                // The flush comes first so that ToArray holds every byte written, and all of them
                // are signed.
                writer.Flush();
                byte[] signature = key.SignData(payload.ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                writer.Write(signature);
                // The signature's length is the last thing in the file.
                writer.Write(signature.Length);
                writer.Flush();
                // Every call overwrites the file, which is how the later call undoes the
                // tampering.
                File.WriteAllBytes(file, payload.ToArray());
            }
            return file;
        }
    }
}
