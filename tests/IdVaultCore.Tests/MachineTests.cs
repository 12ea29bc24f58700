/*
 * Exercises the machine helpers against the real registry and environment. RegistryHelper reads
 * keys through handles and plugin events and writes the browser emulation value. DnsHelper edits
 * name servers under a NIC's interface key. Versions, Misc and NetVersion report on the machine
 * and do small conversions. Registry tests work under fresh, randomly named keys so runs don't see
 * each other's data, and the static constructor sets up RegistryHelper before any test fires a
 * plugin registry query.
 */
using System;
using System.IO;
using System.Linq;
using MellaTor.IdVaultCore.Utils;
using Microsoft.Win32;
using Xunit;
using PluginRegistry = MellaTor.PluginCore.EventDelegates.Utils.Registry;

namespace IdVaultCore.Tests
{
    public class MachineTests
    {
        static MachineTests()
        {
            RegistryHelper.Initialize();
        }

        /// <summary>
        /// Creates an empty key, named with a 32-digit hex GUID, under the given HKLM path and
        /// returns its path, e.g. "SOFTWARE\IdVaultTests\&lt;guid&gt;". Each test therefore starts
        /// from a key no earlier run has touched.
        /// </summary>
        private static string NewMachineKey(string parent)
        {
            string path = parent + @"\" + Guid.NewGuid().ToString("N");
            Registry.LocalMachine.CreateSubKey(path).Close();
            return path;
        }

        [Fact]
        public void RegistryHelperAnswersThePluginQueriesThroughKeyHandles()
        {
            string path = NewMachineKey(@"SOFTWARE\IdVaultTests");
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true))
            {
                key.SetValue("Name", "Ten");
                key.SetValue("Count", 10, RegistryValueKind.DWord);
                key.CreateSubKey("First").Close();
                key.CreateSubKey("Second").Close();
            }

            // The subkey and value queries below take this handle, and a zero handle would mean
            // the key wasn't found.
            IntPtr handle = PluginRegistry.FireGetKeyHandle(path);

            Assert.NotEqual(IntPtr.Zero, handle);
            // Names are lowercased and sorted so the check depends on neither their case nor the
            // order the registry returns them in.
            Assert.Equal(new[] { "first", "second" }, PluginRegistry.FireGetSubKeyNames(handle).Select(n => n.ToLowerInvariant()).OrderBy(n => n));
            Assert.Equal("Ten", (string)PluginRegistry.FireGetValue(path, "Name", "none"));
            Assert.Equal("Ten", (string)RegistryHelper.GetValue(handle, "Name", "none"));
            Assert.Equal(10, RegistryHelper.GetValue(handle, "Count", -1));
            Assert.True(PluginRegistry.FireDoesValueExist(handle, "Name", "Ten"));
            // The DWORD value 10 is expected not to match the string "10", while the string value
            // "Ten" does match.
            Assert.False(PluginRegistry.FireDoesValueExist(handle, "Count", "10"));
        }

        [Fact]
        public void RegistryHelperGivesDefaultsForMissingKeysAndValues()
        {
            string path = NewMachineKey(@"SOFTWARE\IdVaultTests");

            // A key that doesn't exist gives a zero handle, and a zero handle in turn gives an
            // empty list of subkey names rather than an error.
            Assert.Equal(IntPtr.Zero, RegistryHelper.GetRegistryKeyHandle(path + @"\Missing"));
            Assert.Empty(RegistryHelper.GetSubKeyNames(IntPtr.Zero));
            Assert.Equal("none", RegistryHelper.GetValue(path, "Missing", "none"));
            // An empty path falls back to the default just as a missing value does, while a null
            // path throws.
            Assert.Equal("none", RegistryHelper.GetValue(string.Empty, "Name", "none"));
            Assert.Throws<ArgumentNullException>(() => RegistryHelper.GetRegistryKeyHandle(null));
        }

        [Fact]
        public void RegistryHelperWritesTheVaultsBrowserEmulationUnderTheMainKey()
        {
            const string main = @"Software\Microsoft\Internet Explorer\Main";
            Registry.CurrentUser.CreateSubKey(main).Close();
            // Any value left by an earlier run is deleted first, without failing when it is
            // absent, so the assertions check only what this call wrote.
            using (RegistryKey earlier = Registry.CurrentUser.OpenSubKey(main + @"\FeatureControl\FEATURE_BROWSER_EMULATION", true))
            {
                if (earlier != null)
                    earlier.DeleteValue("IDVault.exe", false);
            }

            RegistryHelper.SetRegistryFeatureBrowserEmulation();

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(main + @"\FeatureControl\FEATURE_BROWSER_EMULATION"))
            {
                Assert.Equal(9000, key.GetValue("IDVault.exe"));
                // The value must be stored as a DWORD, not as a string.
                Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("IDVault.exe"));
            }
        }

        [Fact]
        public void DnsHelperWritesAndReadsTheInterfaceNameServers()
        {
            const string interfaces = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
            // Keeps only the new key's own name. Cutting the interfaces path and the following
            // backslash from "...\Interfaces\<guid>" leaves "<guid>", which is the NIC id the
            // DnsHelper calls take.
            string nicId = NewMachineKey(interfaces).Substring(interfaces.Length + 1);
            // Gives the NIC a single Config1 subkey holding a name server and a DHCP hint. Even
            // so, the NIC is expected not to count as supporting multiple configs.
            using (RegistryKey config = Registry.LocalMachine.CreateSubKey(interfaces + @"\" + nicId + @"\Config1"))
            {
                config.SetValue("NameServer", "10.0.0.1");
                config.SetValue("DhcpNetworkHint", "hint");
            }

            Assert.True(DnsHelper.SetDnsServersViaRegistry(nicId, new[] { "9.9.9.9", "149.112.112.112" }));
            Assert.True(DnsHelper.IsUsingDnssecAsStaticOverridesToDhcp(nicId, "9.9.9.9", "149.112.112.112"));
            Assert.False(DnsHelper.IsUsingDnssecAsStaticOverridesToDhcp(nicId, "9.9.9.9", "1.1.1.1"));
            Assert.False(DnsHelper.IsNicSupportsMultipleConfigs(nicId));
            Assert.True(DnsHelper.ClearDnssecServersForMultipleConfigs(nicId));
            // Clearing leaves Config1's NameServer as an empty string rather than deleting it.
            Assert.Equal(string.Empty, Registry.LocalMachine.OpenSubKey(interfaces + @"\" + nicId + @"\Config1").GetValue("NameServer"));
            // A NIC id with no interface key makes the write report false.
            Assert.False(DnsHelper.SetDnsServersViaRegistry(nicId + "-missing", new[] { "9.9.9.9" }));
        }

        [Fact]
        public void DnsHelperWmiPathAnswersFalseWithoutWmi()
        {
            // With no WMI available, the call is expected to report false rather than throw.
            Assert.False(DnsHelper.SetDnsServersViaWmi("00:11:22:33:44:55", "{nic}", new[] { "9.9.9.9" }));
        }

        [Fact]
        public void VersionsDescribeThisMachineAsTheWindowsApiStandInAnswers()
        {
            Version version = Environment.OSVersion.Version;
            // The expected string has two spaces before the bracketed version number.
            Assert.Equal("Windows 8  [" + version + "]", Versions.GetOSVersion());
            Assert.Equal("Win8  64B", Versions.GetShortOSVersion());
            Assert.Equal(0u, Versions.GetWindows7Version());
            Assert.True(Misc.Is64BitOperatingSystem);
            Assert.Equal(96, Misc.DPI);
            Assert.Equal(Environment.UserName, Misc.GetActiveUserName());
            Assert.Equal(Environment.UserName + "IDVaultMutex", Misc.GetMutexName());
            Assert.Equal("N/A", Misc.GetTotalMemory());
            Assert.Equal(string.Empty, NetVersion.GetLatestDotNetVersion());
        }

        [Fact]
        public void MiscHelpersNameSitesCompareVersionsAndUnzip()
        {
            // Expected results: "mail.site.org" gives "Site", and "my_bank.co" gives "My bank",
            // with the underscore turned into a space and the first letter capitalized.
            Assert.Equal("Site", Misc.DisplayNameFromUri(new Uri("https://mail.site.org/x")));
            Assert.Equal("My bank", Misc.DisplayNameFromUriHost("my_bank.co"));
            // The result is -1 when the first version is the higher one and 1 when the second is,
            // here compared across versions with different numbers of parts.
            Assert.Equal(-1, Misc.CompareFileVersions("2.3.45", "1.4.0.31"));
            Assert.Equal(1, Misc.CompareFileVersions("1.4", "1.5.0.0"));
            // 11 is binary 1011, which has three set bits.
            Assert.Equal(3, Misc.CountSetBits(11));
            // The parts are trimmed, and the empty middle name leaves a single space between the
            // other two.
            Assert.Equal("Ann Lee", Misc.GetFullName(" Ann ", "", "Lee"));
            Assert.True(Misc.ByteArraysMatch(new byte[] { 1, 2 }, new byte[] { 1, 2 }));
            // A null array gives false rather than an exception.
            Assert.False(Misc.ByteArraysMatch(new byte[] { 1 }, null));
            Assert.True(Misc.IsNewOptionsFormat("g\\HTML\\BODY"));

            // GetTempFileName creates the file and the gzip stream overwrites it with compressed
            // text. UncompressFile is then expected to replace that content in place with the
            // plain text.
            string file = Path.GetTempFileName();
            using (var gzip = new System.IO.Compression.GZipStream(File.Create(file), System.IO.Compression.CompressionMode.Compress))
            {
                byte[] text = System.Text.Encoding.UTF8.GetBytes("unzipped text");
                gzip.Write(text, 0, text.Length);
            }
            Misc.UncompressFile(file);
            Assert.Equal("unzipped text", File.ReadAllText(file));
        }

        [Fact]
        public void MiscAnswersThePluginToolbarQueryFromTheRegistry()
        {
            Misc.Initialize();
            Guid toolbar = Guid.NewGuid();
            // A fresh GUID has no toolbar entry, so the query answers false until the GUID's
            // braced form is written as a value name under the HKLM toolbar key.
            Assert.False(MellaTor.PluginCore.EventDelegates.Utils.Toolbar.FireCheckWhetherToolbarIsInstalled(toolbar));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Toolbar"))
            {
                key.SetValue(toolbar.ToString("B"), "");
            }
            Assert.True(MellaTor.PluginCore.EventDelegates.Utils.Toolbar.FireCheckWhetherToolbarIsInstalled(toolbar));
            Assert.False(Misc.CanInitializeAtLeastOnePlugin());
        }
    }
}
