/*
 * Reads and writes Windows registry values in two ways: raw advapi32 calls through the Win32
 * wrapper against HKEY_LOCAL_MACHINE, and Microsoft.Win32.RegistryKey for per-user browser
 * settings under HKEY_CURRENT_USER. Initialize hands the raw readers to PluginCore as delegates.
 * Plugins open a key with GetRegistryKeyHandle and pass the handle to GetSubKeyNames or
 * ValueExists, while their GetValue is the by-path overload that opens, reads and closes in one
 * call. The readers share a two-call pattern: query once with no buffer to learn the type and byte
 * size, then again into a buffer of that size. Failures are swallowed: readers fall back to
 * defaults or empty results, and setters only write to Trace.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using System.ServiceProcess;

using System.Text;

using MellaTor.IdVaultCore.PInvoke;
using MellaTor.PluginCore.EventDelegates;

namespace MellaTor.IdVaultCore.Utils
{
    public class RegistryHelper
    {
        
        #region Static Variables

        /// <summary>
        /// Predefined root key handles in the raw form that RegOpenKeyExW takes.
        /// </summary>
        public static UIntPtr HKEY_CURRENT_USER = (UIntPtr)0x80000001;
        public static UIntPtr HKEY_LOCAL_MACHINE = (UIntPtr)0x80000002;

        /// <summary>
        /// Access-mask bits for RegOpenKeyExW; KEY_READ is the standard read mask and already
        /// includes the query and enumerate bits.
        /// </summary>
        public static int KEY_QUERY_VALUE = 0x0001;
        public static int KEY_READ = 0X20019;
        public static int KEY_SET_VALUE = 0X0002;
        public static int KEY_CREATE_SUB_KEY = 0X0004;
        public static int KEY_ENUMERATE_SUB_KEYS = 0X0008;

        /// <summary>
        /// Registry view flags OR-ed into the access mask: the 64-bit flag opens the native 64-bit
        /// view and the 32-bit flag opens the redirected 32-bit view, whatever the bitness of this
        /// process.
        /// </summary>
        public static int KEY_WOW64_64KEY = 0x0100;
        public static int KEY_WOW64_32KEY = 0x0200;

        /// <summary>
        /// Win32 status codes from the raw registry calls; results here are compared against
        /// Success, so any other code counts as failure.
        /// </summary>
        public const int Success = 0x0000;
        public const int FileNotFound = 0x0002;
        public const int AccessDenied = 0x0005;
        public const int InvalidParameter = 0x0057;
        public const int MoreData = 0x00EA;
        public const int NoMoreEntries = 0x0103;
        public const int MarkedForDeletion = 0x03ea;
        public const int BufferMaxLength = 2048;

        /// <summary>
        /// Per-user user-agent key and the strings SetRegistryUserAgentMozillaAndMsieVersion writes
        /// into its default and Version values.
        /// </summary>
        private const string USER_AGENT_SUBKEY = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\5.0\User Agent";
        private const string MOZILLA_5_0 = "Mozilla/5.0";
        private const string MSIE_9_0 = "MSIE 9.0";
        private const string MSIE_10_0 = "MSIE 10.0";
        private const string USER_AGENT_VERSION = "Version";

        /// <summary>
        /// Machine-wide key whose svcVersion value GetRegistryLocalMachineInternetExplorerVersion
        /// reduces to IE_VERSION_9 or IE_VERSION_10.
        /// </summary>
        private const string INTERNET_EXPLORER_SUBKEY = @"Software\Microsoft\Internet Explorer";
        private const string SVC_VERSION = "svcVersion";
        public const string IE_VERSION_9 = "9"; // 9
        public const string IE_VERSION_10 = "10"; // 10
        private const int INT_9000 = 9000;
        private const int INT_10000 = 10000;

        /// <summary>
        /// Per-user subkey under which SetRegistryFeatureBrowserEmulation builds
        /// FeatureControl\FEATURE_BROWSER_EMULATION and writes a DWORD named by IDVAULT_EXE.
        /// </summary>
        private const string MAIN_SUBKEY = @"Software\Microsoft\Internet Explorer\Main";
        private const string MAIN_WOW6432NODE_SUBKEY = @"Software\Wow6432Node\Microsoft\Internet Explorer\Main";

        private const string FEATURE_CONTROL = "FeatureControl";

        private const string FEATURE_BROWSER_EMULATION = "FEATURE_BROWSER_EMULATION";
        private const string FEATURE_DOCUMENT_COMPATIBLE_MODE = "FEATURE_DOCUMENT_COMPATIBLE_MODE";
        private const string IDVAULT_EXE = "IDVault.exe";
        /// <summary>
        /// Messages for exceptions thrown inside the setters; the setters' own handlers catch them,
        /// so they only reach Trace.
        /// </summary>
        private const string FEATURE_CONTROL_EXCEPTION = "Could not create FeatureControl Registry key!";
        private const string FEATURE_BROWSER_EMULATION_EXCEPTION_1 = "Could not create FEATURE_BROWSER_EMULATION Registry key!";
        private const string FEATURE_DOCUMENT_COMPATIBLE_MODE_EXCEPTION_1 = "Could not create FEATURE_DOCUMENT_COMPATIBLE_MODE Registry key!";
        private const string FEATURE_BROWSER_EMULATION_EXCEPTION_2 = "Not correct registry value kind for FEATURE_BROWSER_EMULATION Registry key!";
        private const string FEATURE_DOCUMENT_COMPATIBLE_MODE_EXCEPTION_2 = "Not correct registry value kind for FEATURE_DOCUMENT_COMPATIBLE_MODE Registry key!";
        private const string INTERNET_EXPLORER_EXCEPTION = "Could not create Internet Explorer Registry key!";
        private const string MAIN_EXCEPTION = "Could not create Main Registry key!";
        
        #endregion

        #region Static Accessors - Public

        /// <summary>
        /// Subscribes the raw readers to the PluginCore registry delegates; the GetValue
        /// subscription binds the by-path overload, because that is the overload matching the
        /// (string, string, object) signature.
        /// </summary>
        public static void Initialize()
        {
            MellaTor.PluginCore.EventDelegates.Utils.Registry.GetKeyHandle += new Delegates.Func<string, IntPtr>(GetRegistryKeyHandle);
            MellaTor.PluginCore.EventDelegates.Utils.Registry.GetValue += new Delegates.Func<string, string, object, object>(GetValue);
            MellaTor.PluginCore.EventDelegates.Utils.Registry.GetSubKeyNames += new Delegates.Func<IntPtr, string[]>(GetSubKeyNames);
            MellaTor.PluginCore.EventDelegates.Utils.Registry.DoesValueExist += new Delegates.Func<IntPtr, string, string, bool>(ValueExists);
        }

        /// <summary>
        /// Opens regKeyPath under HKEY_LOCAL_MACHINE for reading, trying the 64-bit view first and
        /// the 32-bit view only when that fails, so a key present in both views resolves to the
        /// 64-bit one. The caller owns the returned handle and closes it with RegCloseKey, as the
        /// by-path GetValue does.
        /// </summary>
        public static IntPtr GetRegistryKeyHandle(string regKeyPath)
        {
            IntPtr phkResult;
            // An empty or null path is rejected with an exception, while a key that fails to open
            // in both views gives IntPtr.Zero.
            if (string.IsNullOrEmpty(regKeyPath))
                throw new ArgumentNullException("regKeyPath", "GetRegistryKeyHandle: regKeyPath is null or empty.");

            if ((Win32.RegOpenKeyExW(HKEY_LOCAL_MACHINE, regKeyPath, 0u, KEY_READ | KEY_WOW64_64KEY, out phkResult) != Success) &&
                (Win32.RegOpenKeyExW(HKEY_LOCAL_MACHINE, regKeyPath, 0u, KEY_READ | KEY_WOW64_32KEY, out phkResult) != Success))
            {
                return IntPtr.Zero;
            }

            return phkResult;
        }

        /// <summary>
        /// Lists the names of the direct subkeys of an open key; a zero handle gives an empty
        /// array.
        /// </summary>
        public static string[] GetSubKeyNames(IntPtr hKey)
        {
            if (hKey != IntPtr.Zero)
            {
                uint subkeyCount;
                uint valueCount;

                // The subkey count from this query fixes both the array size and the loop bound.
                uint resultStatus = Win32.RegQueryInfoKey(hKey,
                    null,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    out subkeyCount,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    out valueCount,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    IntPtr.Zero);

                string[] subkeyNames = new string[subkeyCount];
                uint index = 0;
                // Byte buffer reused for each name and decoded as UTF-16 below.
                byte[] buf = new byte[1024];

                while (index < subkeyCount)
                {
                    // Zeroing before each call keeps the tail of a longer previous name out of a
                    // shorter one and leaves NUL padding that TrimEnd strips; buflen is reset
                    // because the call overwrites it with the length it wrote.
                    Array.Clear(buf, 0, buf.Length);
                    uint buflen = (uint)buf.Length;
                    long ft;
                    resultStatus = Win32.RegEnumKeyEx(hKey,
                        index,
                        buf,
                        ref buflen,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        out ft);
                    // The first failing index ends the enumeration, so entries from that index on
                    // stay null in the returned array.
                    if (resultStatus != Success)
                        break;

                    subkeyNames[index++] = Encoding.Unicode.GetString(buf).TrimEnd('\0');
                }

                return subkeyNames;
            }

            return new string[] { };
        }

        /// <summary>
        /// Returns true only when valueName exists under hKey as REG_SZ and its text, with trailing
        /// NULs removed, equals valueData exactly, case included. A zero handle, a missing value,
        /// any other value type or an exception all give false.
        /// </summary>
        public static bool ValueExists(IntPtr hKey, string valueName, string valueData)
        {
            try
            {
                if (hKey != IntPtr.Zero)
                {
                    Microsoft.Win32.RegistryValueKind valueKind = Microsoft.Win32.RegistryValueKind.Unknown;
                    int size = 0;
                    // This first call passes no buffer, so it only reports the value's type and
                    // its size in bytes.
                    int result = Win32.RegQueryValueEx(hKey, valueName, IntPtr.Zero, ref valueKind, IntPtr.Zero, ref size);
                    if (result == Success)
                    {
                        // https://learn.microsoft.com/en-us/windows/win32/sysinfo/registry-value-types
                        // REG_SZ: 1 => A null-terminated string.
                        // REG_EXPAND_SZ: 2 => A null-terminated string that contains unexpanded references to environment variables
                        //                     (for example, "%PATH%"). It will be a Unicode or ANSI string, depending on whether you use
                        //                     the _W or _A entry point
                        // REG_DWORD: 4 => A 32-bit number.
                        if ((valueKind == RegistryValueKind.String))
                        {
                            byte[] data;
                            // Sized from the first call; for REG_SZ the size includes the
                            // terminating NUL, e.g. "abc" stored as UTF-16 reports 8 bytes and
                            // decodes to "abc\0" before trimming.
                            data = new byte[size];
                            result = Win32.RegQueryValueEx(hKey, valueName, IntPtr.Zero, ref valueKind, data, ref size);
                            string valueStr = Encoding.Unicode.GetString(data).TrimEnd('\0');
                            if (valueStr.Equals(valueData))
                                return true;
                            return false;
                        }
                            

                    }
                }
            }
            catch (Exception)
            { }

            return false;
        }

        /// <summary>
        /// Reads a REG_SZ as a string or a REG_DWORD as an int from an already open key and leaves
        /// the handle open. defaultValue comes back when the handle is zero, the value is missing,
        /// the value has any other type or a call throws.
        /// </summary>
        public static object GetValue(IntPtr hKey, string valueName, object defaultValue)
        {
            object val = defaultValue;
            try
            {
                if (hKey != IntPtr.Zero)
                {
                    Microsoft.Win32.RegistryValueKind valueKind = Microsoft.Win32.RegistryValueKind.Unknown;
                    int size = 0;
                    // The size-only query doubles as an existence check; any status but Success
                    // returns defaultValue.
                    int result = Win32.RegQueryValueEx(hKey, valueName, IntPtr.Zero, ref valueKind, IntPtr.Zero, ref size);
                    if (result != Success)
                        return defaultValue;

                    // https://learn.microsoft.com/en-us/windows/win32/sysinfo/registry-value-types
                    // REG_SZ: 1 => A null-terminated string.
                    // REG_EXPAND_SZ: 2 => A null-terminated string that contains unexpanded references to environment variables
                    //                     (for example, "%PATH%"). It will be a Unicode or ANSI string, depending on whether you use
                    //                     the _W or _A entry point
                    // REG_DWORD: 4 => A 32-bit number.
                    byte[] data;
                    int data32;
                    if (valueKind == RegistryValueKind.String)
                    {
                        // The byte size comes from the first call, so a REG_SZ of n characters
                        // plus its terminator needs 2n+2 bytes.
                        data = new byte[size];
                        result = Win32.RegQueryValueEx(hKey, valueName, IntPtr.Zero, ref valueKind, data, ref size);
                        // The stored string includes its null terminator, which is trimmed.
                        val = Encoding.Unicode.GetString(data).TrimEnd('\0');
                        
                    }
                    else if (valueKind == RegistryValueKind.DWord)
                    {
                        // RegistryValueKind.DWord
                        data32 = 0;
                        // The int overload needs no buffer; size stays at the 4 bytes the first
                        // call reported for a DWORD.
                        result = Win32.RegQueryValueEx(hKey, valueName, IntPtr.Zero, ref valueKind, ref data32, ref size);
                        val = data32;
                    }
                }
            }
            catch (Exception)
            { }

            return val;
        }

        /// <summary>
        /// Same as the handle overload, but it opens the key by path, and closes it again.
        /// </summary>
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            // Starts as defaultValue, so a key that fails to open or a value of another type
            // returns it unchanged.
            object val = defaultValue;
            try
            {
                RegistryValueKind valueKind = Microsoft.Win32.RegistryValueKind.Unknown;
                int size = 0;

                // GetRegistryKeyHandle throws for a null or empty keyName, and the catch below
                // turns that into defaultValue.
                IntPtr hKey = GetRegistryKeyHandle(keyName);
                if (hKey != IntPtr.Zero)
                {
                    int result = Win32.RegQueryValueEx(hKey, valueName, IntPtr.Zero, ref valueKind, IntPtr.Zero, ref size);
                    if (result != Success)
                    {
                        // This early return closes the handle itself because it skips the close at
                        // the end of the block.
                        Win32.RegCloseKey(hKey);
                        return defaultValue;
                    }

                    // https://learn.microsoft.com/en-us/windows/win32/sysinfo/registry-value-types
                    // REG_SZ: 1 => A null-terminated string.
                    // REG_EXPAND_SZ: 2 => A null-terminated string that contains unexpanded references to environment variables
                    //                     (for example, "%PATH%"). It will be a Unicode or ANSI string, depending on whether you use
                    //                     the _W or _A entry point
                    // REG_DWORD: 4 => A 32-bit number.
                    byte[] data;
                    int data32;

                    if (valueKind == RegistryValueKind.String)
                    {
                        data = new byte[size];
                        result = Win32.RegQueryValueEx(hKey, valueName, IntPtr.Zero, ref valueKind, data, ref size);
                        val = Encoding.Unicode.GetString(data).TrimEnd('\0');
                    }
                    else if (valueKind == RegistryValueKind.DWord)
                    {
                        // RegistryValueKind.DWord
                        data32 = 0;
                        result = Win32.RegQueryValueEx(hKey, valueName, IntPtr.Zero, ref valueKind, ref data32, ref size);
                        val = data32;
                    }
                    // Reached on the string path, the DWORD path and for any other value type, so
                    // the key is closed in each of those cases.
                    Win32.RegCloseKey(hKey);
                }
            }
            catch (Exception)
            { }

            return val;
        }

        /// <summary>
        /// Makes the per-user user-agent default value equal MOZILLA_5_0 and sets Version to match
        /// the machine's reported browser version. A missing USER_AGENT_SUBKEY makes OpenSubKey
        /// return null, and the NullReferenceException that follows ends in the last catch, so
        /// nothing is written.
        /// </summary>
        public static void SetRegistryUserAgentMozillaAndMsieVersion()
        {
            try
            {
                // Opened writable but not created. Version is written on every call: IE_VERSION_10
                // from GetRegistryLocalMachineInternetExplorerVersion selects MSIE_10_0, while
                // IE_VERSION_9 or the empty string it returns on failure selects MSIE_9_0.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(USER_AGENT_SUBKEY, true))
                {
                    // - HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings\5.0\User Agent\Default = "Mozilla/5.0"
                    object keyValue = key.GetValue(null);
                    // A non-string default value makes the as-cast yield null, which differs from
                    // MOZILLA_5_0 and so gets overwritten.
                    if (keyValue != null)
                    {
                        var strKeyValue = keyValue as string;
                        if (strKeyValue != MOZILLA_5_0)
                            key.SetValue(null, MOZILLA_5_0);
                    }
                    else
                    {
                        key.SetValue(null, MOZILLA_5_0);
                    }

                    // Internet Explorer version
                    string ieVersion = GetRegistryLocalMachineInternetExplorerVersion();

                    // - HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings\5.0\User Agent\Version = "MSIE 9.0";
                    if (ieVersion == IE_VERSION_10)
                        key.SetValue(USER_AGENT_VERSION, MSIE_10_0);
                    else
                        key.SetValue(USER_AGENT_VERSION, MSIE_9_0);
                }
            }
            catch (ArgumentNullException e)
            {
                // The handlers only trace, so a failure after the default value was written leaves
                // Version at its old value. ArgumentNullException must precede ArgumentException,
                // which it derives from, or the compiler rejects the order.
                Trace.WriteLine("RegistryUtil.SetRegistryUserAgentMozillaAndMsieVersion(): " + e.Message);
            }
            catch (ArgumentException e)
            {
                Trace.WriteLine("RegistryUtil.SetRegistryUserAgentMozillaAndMsieVersion(): " + e.Message);
            }
            catch (ObjectDisposedException e)
            {
                Trace.WriteLine("RegistryUtil.SetRegistryUserAgentMozillaAndMsieVersion(): " + e.Message);
            }
            catch (System.Security.SecurityException e)
            {
                Trace.WriteLine("RegistryUtil.SetRegistryUserAgentMozillaAndMsieVersion(): " + e.Message);
            }
            catch (System.IO.IOException e)
            {
                Trace.WriteLine("RegistryUtil.SetRegistryUserAgentMozillaAndMsieVersion(): " + e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                Trace.WriteLine("RegistryUtil.SetRegistryUserAgentMozillaAndMsieVersion(): " + e.Message);
            }
            catch (Exception e)
            {
                Trace.WriteLine("RegistryUtil.SetRegistryUserAgentMozillaAndMsieVersion(): " + e.Message);
            }
        }

        /// <summary>
        /// Ensures the per-user FEATURE_BROWSER_EMULATION key holds a DWORD named by IDVAULT_EXE
        /// with value INT_9000, creating FeatureControl and FEATURE_BROWSER_EMULATION when missing
        /// but not MAIN_SUBKEY itself; a missing MAIN_SUBKEY fails with a NullReferenceException
        /// that the last catch traces.
        /// </summary>
        public static void SetRegistryFeatureBrowserEmulation()
        {
            try
            {
                // - HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION\IDVault.exe - DWORD, value = 9000.
                using (RegistryKey keyInternetExplorerMain = Registry.CurrentUser.OpenSubKey(MAIN_SUBKEY, true))
                {
                    // Opened writable so keys and values can be added beneath it; CreateSubKey is
                    // the fallback for a missing key.
                    RegistryKey keyFeatureControl = keyInternetExplorerMain.OpenSubKey(FEATURE_CONTROL, true);
                    if (keyFeatureControl == null)
                    {
                        keyFeatureControl = keyInternetExplorerMain.CreateSubKey(FEATURE_CONTROL);
                        if (keyFeatureControl == null)
                            throw new Exception(FEATURE_CONTROL_EXCEPTION);
                    }

                    RegistryKey keyBrowserEmulation = keyFeatureControl.OpenSubKey(FEATURE_BROWSER_EMULATION, true);
                    if (keyBrowserEmulation == null)
                    {
                        keyBrowserEmulation = keyFeatureControl.CreateSubKey(FEATURE_BROWSER_EMULATION);
                        if (keyBrowserEmulation == null)
                            throw new Exception(FEATURE_BROWSER_EMULATION_EXCEPTION_1);
                    }

                    // GetValue returns null for a missing value, which takes the else branch and
                    // writes it fresh.
                    object val = keyBrowserEmulation.GetValue(IDVAULT_EXE);
                    if (val != null)
                    {
                        // An existing value of another type is not overwritten: the throw skips
                        // the write and goes to Trace.
                        RegistryValueKind kind = keyBrowserEmulation.GetValueKind(IDVAULT_EXE);
                        if (kind != RegistryValueKind.DWord)
                            throw new Exception(FEATURE_BROWSER_EMULATION_EXCEPTION_2);

                        // The kind check above means the boxed value is an int, so this cast
                        // matches; the write happens only when the stored number differs.
                        int browserEmulationVal = (int)val;
                        if (browserEmulationVal != INT_9000)
                            keyBrowserEmulation.SetValue(IDVAULT_EXE, INT_9000, RegistryValueKind.DWord);
                    }
                    else
                    {
                        keyBrowserEmulation.SetValue(IDVAULT_EXE, INT_9000, RegistryValueKind.DWord);
                    }

                    // Closed explicitly because only keyInternetExplorerMain is covered by the
                    // using block.
                    keyBrowserEmulation.Close();
                    keyFeatureControl.Close();
                }
            }
            catch (ArgumentNullException e)
            {
                Trace.WriteLine("RegistryUtil.SetRegistryFeatureBrowserEmulation(): " + e.Message);
            }
            catch (ArgumentException e)
            {
                Trace.WriteLine("RegistryUtil.SetRegistryFeatureBrowserEmulation(): " + e.Message);
            }
            catch (ObjectDisposedException e)
            {
                Trace.WriteLine("RegistryUtil.SetRegistryFeatureBrowserEmulation(): " + e.Message);
            }
            catch (System.Security.SecurityException e)
            {
                Trace.WriteLine("RegistryUtil.SetRegistryFeatureBrowserEmulation(): " + e.Message);
            }
            catch (System.IO.IOException e)
            {
                Trace.WriteLine("RegistryUtil.SetRegistryFeatureBrowserEmulation(): " + e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                Trace.WriteLine("RegistryUtil.SetRegistryFeatureBrowserEmulation(): " + e.Message);
            }
            catch (Exception e)
            {
                Trace.WriteLine("RegistryUtil.SetRegistryFeatureBrowserEmulation(): " + e.Message);
            }
        }

        /// <summary>
        /// Returns IE_VERSION_10 when the machine-wide svcVersion starts with "10", IE_VERSION_9
        /// for any other value, and String.Empty when the key or value is missing or unreadable.
        /// The test is a plain prefix, so "10.0.1" and "100" both give "10" while "9.5" and "11.0"
        /// give "9".
        /// </summary>
        public static string GetRegistryLocalMachineInternetExplorerVersion()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(INTERNET_EXPLORER_SUBKEY, false))
                {
                    // A missing key or value makes this line throw NullReferenceException, which
                    // lands in the final catch and yields String.Empty.
                    string ver = key.GetValue(SVC_VERSION).ToString();
                    if (ver.StartsWith(IE_VERSION_10))
                        return IE_VERSION_10;

                    return IE_VERSION_9;
                }
            }
            catch (ArgumentNullException e)
            {
                Trace.WriteLine("RegistryUtil.GetRegistryLocalMachineInternetExplorerVersion(): " + e.Message);
            }
            catch (ArgumentException e)
            {
                Trace.WriteLine("RegistryUtil.GetRegistryLocalMachineInternetExplorerVersion(): " + e.Message);
            }
            catch (ObjectDisposedException e)
            {
                Trace.WriteLine("RegistryUtil.GetRegistryLocalMachineInternetExplorerVersion(): " + e.Message);
            }
            catch (System.Security.SecurityException e)
            {
                Trace.WriteLine("RegistryUtil.GetRegistryLocalMachineInternetExplorerVersion(): " + e.Message);
            }
            catch (System.IO.IOException e)
            {
                Trace.WriteLine("RegistryUtil.GetRegistryLocalMachineInternetExplorerVersion(): " + e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                Trace.WriteLine("RegistryUtil.GetRegistryLocalMachineInternetExplorerVersion(): " + e.Message);
            }
            catch (Exception e)
            {
                Trace.WriteLine("RegistryUtil.GetRegistryLocalMachineInternetExplorerVersion(): " + e.Message);
            }

            return String.Empty;
        }

        #endregion
    }
}
