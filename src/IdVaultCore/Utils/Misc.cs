/*
 * Gathers static helpers that the rest of the application calls for system facts, browser
 * extension and install checks, Chrome folder lookups, version comparison, formatting and plugin
 * error reporting. Most helpers read the registry, WMI or Win32 and return a fallback such as
 * false, an empty string or "N/A" when a call throws, instead of passing the exception on. Some
 * state is shared across calls: the cached initialization flag is refreshed by a timer from a
 * per-user named mutex, a single static mutex field holds whichever browser extension loader ran
 * last, and the DPI value is read once and cached. The Chrome helpers form a chain: registry
 * values give the install folder, the account name is swapped when the console user differs from
 * the process user, and the file locators strip the trailing Application folder and append User
 * Data paths. Initialize must be called to connect IsToolbarInstalled to the plugin toolbar event.
 */
#region Imports

using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Management;
using System.Diagnostics;
using System.Threading;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Win32;
using MellaTor.IdVaultCore.WebServiceWrappers;
using MellaTor.IdVaultCore.Tracking;
using MellaTor.IdVaultCore.Tracking.Trackers;
using System.Xml.Serialization;
using MellaTor.IdVaultCore.Browser;
using System.Net;
using System.Net.NetworkInformation;
using System.IO.Compression;
using System.Net.Sockets;

using MellaTor.IdVaultCore.PInvoke;
using MellaTor.CommonDotNET.WebClientServices;
using MellaTor.WebServiceProxies;
using MellaTor.PluginCore.PluginManager;
using MellaTor.IdVaultCore.PluginManager;
using MellaTor.PluginCore.EventDelegates.Utils;
using Registry = Microsoft.Win32.Registry;

#endregion

namespace MellaTor.IdVaultCore.Utils
{
    /// <summary>
    /// This is a miscellaneous class that contains miscellaneous utility functions
    /// that are called from numerous places in the codebase.
    /// </summary>
    public static class Misc
    {
        #region Properties
        public const int ControlledProgramTermination = 0xDEAD;
        /// <summary>
        /// Used both as the first delay and as the repeat period of the refresh timer, so the
        /// cached flag can be up to five seconds behind the real mutex state.
        /// </summary>
        private static readonly int UpdateIsIdVaultInitializedInterval = 5000; //milliseconds
        private static readonly object IsIdVaultInitializedLock = new object();
        /// <summary>
        /// Indicates whether ID Vault has been initialized
        /// </summary>
        public static bool IsIdVaultInitialized
        {
            // The first read computes the value at once and starts the refresh timer. Later reads
            // return the cached value that the timer callback keeps updating.
            get
            {
                lock (IsIdVaultInitializedLock)
                {
                    // The lock makes sure that concurrent first reads create only one timer and do
                    // not each compute the value.
                    if (_updateIsIdVaultInitializedTimer == null)
                    {
                        _isIdVaultInitialized = GetWhetherIdVaultIsInitialized();
                        _updateIsIdVaultInitializedTimer = new System.Threading.Timer(UpdateIsIdVaultInitialized, null, UpdateIsIdVaultInitializedInterval, UpdateIsIdVaultInitializedInterval);
                    }

                    return _isIdVaultInitialized;
                }
            }

            // The timer callback writes through this setter. Writing does not start the timer, so
            // the periodic refresh begins only after the first read.
            set
            {
                lock (IsIdVaultInitializedLock)
                {
                    _isIdVaultInitialized = value;
                }
            }
        }

        private static bool _isIdVaultInitialized;
        /// <summary>
        /// The static reference keeps the timer reachable. Without it the timer could be garbage
        /// collected and the periodic refresh would stop.
        /// </summary>
        private static System.Threading.Timer _updateIsIdVaultInitializedTimer = null;
        #endregion

        public delegate void InvokeDelegate();

        #region Methods

        /// <summary>
        /// Returns true when at least one file-system plugin initializes without an exception. An
        /// empty result set gives false.
        /// </summary>
        public static bool CanInitializeAtLeastOnePlugin()
        {
            var canInitializeAtLeastOnePlugin = false;
            IPluginManager pluginManager = new PluginManager.PluginManager();
            IEnumerable<IPluginInitializationResult> pluginInitializationResults = pluginManager.InitializeAvailablePlugins(PluginLocationType.FileSystem);

            // The loop keeps going after a success so that every failed plugin is still reported
            // through ProcessPluginException.
            foreach (IPluginInitializationResult pluginInitializationResult in pluginInitializationResults)
            {
                if (pluginInitializationResult.Exception != null)
                {
                    ProcessPluginException(pluginInitializationResult.Exception, Properties.Resources.PluginsInitializationFailedMessage);
                    continue;
                }

                canInitializeAtLeastOnePlugin = true;
            }

            return canInitializeAtLeastOnePlugin;
        }

        /// <summary>
        /// Timer callback. stateInfo is ignored, and the mutex probe is run again on each tick.
        /// </summary>
        public static void UpdateIsIdVaultInitialized(object stateInfo)
        {
            IsIdVaultInitialized = GetWhetherIdVaultIsInitialized();
        }

        /// <summary>
        /// Each call adds another subscription of IsToolbarInstalled to the event, so calling it
        /// twice makes the handler run twice per event.
        /// </summary>
        public static void Initialize()
        {
            MellaTor.PluginCore.EventDelegates.Utils.Toolbar.CheckWhetherToolbarIsInstalled += IsToolbarInstalled;
        }

        //
        // Get RAM memory
        //
        public static string GetTotalMemory()
        {
            // Capacity is summed as a double across all memory modules. No modules gives "0GB".
            double Mem = 0;
            try
            {
                ObjectQuery wmi = new ObjectQuery("select * from Win32_PhysicalMemory");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmi);
                ManagementObjectCollection mObject = searcher.Get();

                foreach (ManagementObject taskObject in mObject)
                {
                    // The WMI Capacity property is in bytes, for each physical module.
                    Mem += Convert.ToDouble(taskObject.GetPropertyValue("Capacity"));
                }

                // Divides three times by 1024 to get gibibytes. For example, two 8589934592-byte
                // modules sum to 17179869184, which gives "16GB". Fractions and the decimal
                // separator follow the current culture.
                return (Convert.ToString((Mem) / 1024 / 1024 / 1024) + "GB");
            }
            catch 
            {
                // Any WMI failure, such as missing access or a missing service, is reported as
                // "N/A" and is not thrown.
                return "N/A";
            }
        }


        //
        // Get the portable data folder
        //
        public static string GetDataFolder()
        {
            // Based on the folder of the executing assembly. An assembly in C:\App gives
            // C:\App\PortableData\ with a trailing separator, so callers can append a file name
            // directly.
            string dataFolder = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName;
            return dataFolder + Path.DirectorySeparatorChar + @"PortableData" + Path.DirectorySeparatorChar;
        }

        //
        // Get the AppDataDirectory
        //
        public static string GetAppDataDirectory()
        {
            // Gives the per-user local application data folder followed by "ID Vault" and a
            // trailing separator.
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                + Path.DirectorySeparatorChar + @"ID Vault" + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Maps an enum member name to its integer value by scanning every defined value in order.
        /// </summary>
        public static int GetEnumValueFromString(System.Type enumType, string enumString)
        {
            Array vals = Enum.GetValues(enumType);

            for (int i = 0; i < vals.Length; i++)
            {
                // The match ignores case and uses the invariant culture, so "red" and "RED" both
                // find a member named Red. The first match wins.
                if (vals.GetValue(i).ToString().Equals(enumString, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    // The boxed enum is unboxed straight to int, which works only for enums whose
                    // underlying type is int. Other underlying types throw InvalidCastException.
                    return (int)vals.GetValue(i);
                }
            }

            // A name that is not defined throws a plain Exception and does not return a default
            // value.
            throw new Exception(@"Could not find '" + enumString + "'");
        }

        //
        // This function compares the instance of two COM interfaces.
        //
        public static bool CompareIUnknown(object obj1, object obj2)
        {
            IntPtr ptr1 = IntPtr.Zero;
            IntPtr ptr2 = IntPtr.Zero;
            try
            {
                // Under COM identity rules, two references point to the same COM object only when
                // their IUnknown pointers are equal. Each GetIUnknownForObject call adds a
                // reference.
                ptr1 = Marshal.GetIUnknownForObject(obj1);
                ptr2 = Marshal.GetIUnknownForObject(obj2);
                return ptr1 == ptr2;
            }
            finally
            {
                // Releases each pointer that was obtained, even when the second call throws, so
                // the references added above are balanced.
                if (ptr1 != IntPtr.Zero)
                {
                    Marshal.Release(ptr1);
                }
                if (ptr2 != IntPtr.Zero)
                {
                    Marshal.Release(ptr2);
                }
            }
        }

        public static string DisplayNameFromUri(Uri signOnUri)
        {
            // A null Uri throws here. Only the host part is used, so the scheme, port and path
            // have no effect.
            return DisplayNameFromUriHost(signOnUri.Host);
        }

        /// <summary>
        /// Turns a host into a readable name by keeping the label before the final dot, or the
        /// second-to-last label when there are more, then turning underscores into spaces and
        /// capitalizing the first letter.
        /// </summary>
        public static string DisplayNameFromUriHost(string urlHost)
        {
            if (string.IsNullOrEmpty(urlHost))
            {
                // A null or empty host returns null, not an empty string.
                return null;
            }
            
            string name = urlHost;
            int lastPeriod = name.LastIndexOf('.');
            
            // A host with no dot, or whose only dot is at index 0, skips the trimming and is used
            // whole.
            if (lastPeriod > 0)
            {
                // The search for the previous dot covers only the text up to one character before
                // the last dot.
                int nextLastPeriod = name.Substring(0, lastPeriod - 1).LastIndexOf('.');
                if (nextLastPeriod > 0)
                {
                    name = name.Substring(nextLastPeriod + 1, lastPeriod - nextLastPeriod - 1);
                }
                else
                {
                    // Example: "example.com" has no earlier dot, so everything before index 7 is
                    // kept, giving "example".
                    name = name.Substring(0, lastPeriod);
                }
            }

            name = name.Replace('_', ' ');

            // Only a lowercase first character is changed: "my site" becomes "My site", while
            // "ABC" or ".com" stay as they are.
            if (Char.IsLower(name[0]))
            {
                // Upper case first letter if not all uppercase             
                name = Char.ToUpper(name[0]) + name.Substring(1);
            }

            return name;
        }

        public static string GetCGSupportString()
        {
            return Properties.Resources.ContactCGSupport;
        }

        public static bool IsNewOptionsFormat(string optionsString)
        {
            // True only when the text starts with one of three exact prefixes, which are
            // case-sensitive. The third prefix is the second one with a leading tab. Null or empty
            // text gives false.
            return !string.IsNullOrEmpty(optionsString) && (optionsString.StartsWith("g\\HTML") || optionsString.StartsWith("j\\HTML") || optionsString.StartsWith("\tg\\HTML"));
        }


        /// <summary>
        /// A gate set through the CanAnimate setter. While it is false, the getter skips the
        /// registry completely.
        /// </summary>
        static bool canAnimate = true;
        // Determine whether a user is allowed to animate browser
        public static bool CanAnimate
        {
            // Reads the registry again on every get and does not cache the result. True needs the
            // gate open, a nonzero IsInstalled value and a Version of at least 10.0.0.0.
            get
            {
                if (!canAnimate) //test canAnimate
                {
                    return false;
                }
                bool retVal = false;
                RegistryKey subKey = null;

                /* 
                 *  http://technet.microsoft.com/en-us/library/cc731847(WS.10).aspx Internet Explorer 10 version number =  HKLM\Software\Microsoft\Active Setup\Installed Components\{22d6f312-b0f6-11d0-94ab-0080c74c7e95}
                 *  http://support.microsoft.com/kb/164539 ie4 = 4.70.0.1155
                 *  http://support.microsoft.com/kb/164539/#3 IE5 IE6 4.7.2600.0
                 *  http://support.microsoft.com/kb/164539/#4 IE7 IE8 IE9 5.0096.3600.20385
                 */
                string strIEversion;
                Version objVersion, objReqVersion;

                try
                {
                    //
                    // Get the Installed Components\{22d6f312-b0f6-11d0-94ab-0080c74c7e95} Version Number 
                    //

                    subKey = Registry.LocalMachine.OpenSubKey(
                    @"Software\Microsoft\Active Setup\Installed Components\" +
                    "{22d6f312-b0f6-11d0-94ab-0080c74c7e95}");

                    // A missing key leaves retVal false. The finally block closes the key on every
                    // path.
                    if (subKey != null)
                    {
                        // always should be non-zero
                        int InstalledVersion = (int)subKey.GetValue("IsInstalled", 0);

                        // if 0 then ie is not installed, should at least be version 4       
                        if (InstalledVersion > 0)
                        {
                            // "as String" turns a value that is not a string into null, which the
                            // empty check below then rejects.
                            strIEversion = subKey.GetValue("Version") as String;                            
                            
                            if (!string.IsNullOrEmpty(strIEversion))
                            {
                                try
                                {
                                    strIEversion = strIEversion.Replace(',', '.');
                                    objVersion = new Version(strIEversion);
                                    // Version compares component by component, so 9.x values are
                                    // below this bound and 10.0 or higher pass.
                                    objReqVersion = new Version("10.0.0.0");// IE 10 to animate
                                    if (objVersion >= objReqVersion)
                                    {
                                        retVal = true;
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // No argument - continue searching
                }
                finally
                {
                    // Closing here releases the registry handle whether the checks returned,
                    // failed to parse or threw.
                    if (subKey != null)
                    {
                        subKey.Close();
                    }
                }
                return retVal;

            }
            set
            {
                // Only changes the gate. Setting true does not force a true result, because the
                // registry check still decides.
                canAnimate = value;
            }

        }


        /// <summary>
        /// Returns true if the two byte arrays are equal.
        /// </summary>
        /// <param name="arr1">The first byte array.</param>
        /// <param name="arr2">The second byte array.</param>
        public static bool ByteArraysMatch(byte[] arr1, byte[] arr2)
        {
            // Two null arrays count as equal. A single null array does not match anything.
            if (arr1 == null && arr2 == null)
            {
                return true;
            }

            if (arr1 == null || arr2 == null)
            {
                return false;
            }

            if (arr1.Length != arr2.Length)
            {
                return false;
            }

            // Returns at the first differing byte. Arrays of equal length with the same contents
            // return true, and this includes two empty arrays.
            for (int i = 0; i < arr1.Length; i++)
            {
                if (arr1[i] != arr2[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Joins the trimmed parts that are not blank with single spaces. For example, ("A ", " ",
        /// "B") gives "A B". Each argument must be non-null, because Trim is called on every one.
        /// </summary>
        public static string GetFullName(string firstName, string middleName, string lastName)
        {
            string fullName = firstName.Trim();

            if (middleName.Trim() != string.Empty)
            {
                if (fullName.Length > 0)
                {
                    fullName += " ";
                }
                fullName += middleName.Trim();
            }

            if (lastName.Trim() != string.Empty)
            {
                if (fullName.Length > 0)
                {
                    fullName += " ";
                }
                fullName += lastName.Trim();
            }

            return fullName;
        }

        public static string FormatDateTime(DateTime date)
        {
            // Uses the invariant culture with a 24-hour clock, so the output is the same on every
            // machine locale.
            return date.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string FormatDate(DateTime date)
        {
            // No culture is passed, so the "/" in the pattern is replaced by the current culture's
            // date separator, and the output can show "-" or "." instead.
            return date.ToString("yyyy/MM/dd");
        }

        /// <summary>
        /// Count how many bits are set in the number
        /// </summary>
        /// <param name="number">The number whose bits to count</param>
        /// <returns>The number of bits set in the number</returns>
        public static int CountSetBits(int number)
        {
            // Uses the n & (n - 1) step, which clears the lowest set bit, so the loop runs once
            // for each set bit.
            int n = number;
            int nBits = 0;

            while (n != 0)
            {
                // Example: 12 is 1100, then 1000, then 0, which is 2 steps. A negative input
                // counts its two's-complement bits, so -1 gives 32.
                n = n & (n - 1);
                nBits++;
            }

            return nBits;
        }

        public static void ReduceMemoryUsage()
        {
            try
            {
                // A full collection followed by waiting for finalizers frees managed memory before
                // the working set is trimmed.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                Process proc = Process.GetCurrentProcess();

                // Passing -1 for both sizes asks Windows to remove as many pages as it can from
                // the working set of the process. Any failure is ignored.
                Win32.SetProcessWorkingSetSize(proc.Handle, -1, -1);

            }
            catch 
            {
            }
        }

      
        /// <summary>
        /// True when either Windows Setup audit flag in HKLM equals 1.
        /// </summary>
        public static bool IsManufacturingMode
        {
            get
            {
                try
                {
                    using (RegistryKey manufacturingKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\Setup"))
                    {
                        // The first key is read first. If it is missing, OpenSubKey returns null
                        // and the catch returns false, so the second key is never checked.
                        object oValue = manufacturingKey.GetValue("AuditInProgress", 0);

                        // The value is parsed from its text form. Text that is not numeric throws
                        // and gives false.
                        int value = int.Parse(oValue.ToString());

                        if (value == 1)
                        {
                            return true;
                        }
                    }

                    // Reached only when AuditInProgress exists and is not 1. Its result decides
                    // the property.
                    using (RegistryKey manufacturingKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\Setup\Status\UnattendPasses"))
                    {
                        object oValue = manufacturingKey.GetValue("auditSystem", 0);

                        int value = int.Parse(oValue.ToString());

                        return value == 1;
                    }
                }

                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// To download certificate we need to disable IE script debugger.
        /// For some reason on XP when script debugger enabled download cert does not work
        /// </summary>
        public static bool DisableScriptDebuggerIE()
        {

            // Only reads the per-user Internet Explorer setting and reports it. It never writes
            // the registry.
            try
            {
                string strKey = @"Software\Microsoft\Internet Explorer\Main";
                string disableScriptDebugger = string.Empty;

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(strKey, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    // A missing value defaults to "nothing". The text is lowercased, so "Yes" and
                    // "YES" both count.
                    disableScriptDebugger = key.GetValue("DisableScriptDebuggerIE", "nothing").ToString().ToLower();

                    // Any other value gives false. A missing Main key makes key null, and the
                    // catch traces the error and returns false.
                    if (!string.IsNullOrEmpty(disableScriptDebugger) && disableScriptDebugger == "yes")
                    {
                        return true;
                    }

                }

            }
            catch(Exception ex)
            {
                Trace.TraceError("DisableScriptDebugger failed: " + ex.Message + ex.StackTrace);
            }

            return false;

        }


        /// <summary>
        /// Get the DPI setting
        /// </summary>
        private static int dpi = 0;
        /// <summary>
        /// The device context is read only while the cached value is 0, so after the first nonzero
        /// result later reads skip the Win32 calls.
        /// </summary>
        public static int DPI
        {
            get
            {
                if (dpi == 0)
                {
                    // Get the DPI
                    HandleRef hTemp = new HandleRef(null, IntPtr.Zero);
                    // A null window handle asks for the device context of the whole screen.
                    HandleRef hDesktopDC = new HandleRef(null, Win32.GetDC(hTemp));
                    // LOGPIXELSX is the horizontal logical DPI. For example, 96 at 100% scaling
                    // and 144 at 150%.
                    dpi = Win32.GetDeviceCaps(hDesktopDC, Win32.LOGPIXELSX);
                    // The device context is released right after reading, so no GDI handle stays
                    // open between calls.
                    Win32.ReleaseDC(hTemp, hDesktopDC);
                }
                return dpi;
            }
        }

        /// <summary>
        /// Convert a pixel measurement to device-independent units
        /// </summary>
        /// <param name="pixels">The number of pixels measured</param>
        /// <returns>The number of device-independent pixels</returns>
        public static double ConvertPixelsToDIPixels(double pixels)
        {
            // Example: 150 pixels at 144 DPI gives 150 * 96 / 144 = 100 device-independent units.
            return pixels * 96 / DPI;
        }

        /// <summary>
        /// Retrieves all IP addresses of the machine.
        /// Returns null if there is a failure
        /// </summary>
        public static List<IPAddress> GetAllIPAddresses()
        {
            // No exception is caught in this method, so failures from the network APIs reach the
            // caller.
            IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            List<IPAddress> addresses = new List<IPAddress>();

            // Null is returned only when no interfaces are reported. If interfaces exist but none
            // qualify, an empty list is returned.
            if (nics == null || nics.Length < 1)
            {
                return null;
            }

            foreach (NetworkInterface adapter in nics)
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();

                // Only interfaces that are up count. Disconnected and disabled adapters are
                // skipped.
                if (adapter.OperationalStatus == OperationalStatus.Up)
                {
                    // Skips loopback interfaces and any adapter whose description starts with
                    // "vmware", ignoring case.
                    if (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback && !adapter.Description.ToLower().StartsWith("vmware"))
                    {
                        // Every unicast address is added, so IPv4 and IPv6 entries can both appear
                        // for the same adapter.
                        foreach (UnicastIPAddressInformation uniCast in properties.UnicastAddresses)
                        {
                            addresses.Add(uniCast.Address);
                        }
                    }
                }
            }

            return addresses;
        }

        public static void ClearSessionCookies()
        {
            try
            {
                // INTERNET_OPTION_END_BROWSER_SESSION tells WinINet to end the session for this
                // process, which drops its session cookies. Persistent cookies stay.
                Win32.InternetSetOption(IntPtr.Zero, Win32.INTERNET_OPTION_END_BROWSER_SESSION, IntPtr.Zero, 0);
            }
            catch (Exception ex)
            {
                Trace.TraceError("ClearSessionCookies failed: " + ex.Message, ex.StackTrace);
            }
        }

        public static void UncompressFile(string path)
        {
            // Opened outside the try block, so a missing or locked file throws to the caller
            // before anything is changed.
            FileStream sourceFile = File.OpenRead(path);

            try
            {
                // Reads until the stream ends or the buffer is full. The file is then overwritten
                // with those bytes, at most 5000000. If opening the source file fails, the
                // exception reaches the caller. Failures after that leave the file as it was, or
                // partly rewritten.
                byte[] decompressedBuffer = new byte[5000000]; // Allocate large decompression buffer

                using (GZipStream decompressor = new GZipStream(sourceFile, CompressionMode.Decompress, false))
                {
                    // Use the stream's Read-method to read the array. Note that not all the data
                    // might be read at once, and the read method instead returns the actual amount
                    // of read bytes. (But only when the end of the stream is reached, we know for
                    // sure that the entire content has been decompressed).

                    int decompressedByteCount = 0;
                    int readCount;
                    // Stops when the buffer is full or Read returns 0, so any content beyond the
                    // buffer size is dropped without an error.
                    while (decompressedByteCount < decompressedBuffer.Length &&
                        (readCount = decompressor.Read(decompressedBuffer, decompressedByteCount, decompressedBuffer.Length - decompressedByteCount)) > 0)
                    {
                        decompressedByteCount += readCount;
                    }

                    // File.OpenRead only shares the file for reading, so the read handle must be
                    // closed before File.Create can open the same path for writing.
                    sourceFile.Close();
                    // File.Create truncates the original, which replaces the gzip file with the
                    // decompressed bytes under the same name.
                    FileStream destinationFile = File.Create(path);
                    destinationFile.Write(decompressedBuffer, 0, decompressedByteCount);
                    destinationFile.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Method to compare formatted versions numbers
        /// </summary>
        /// <param name="versionNumber">2.1 or 2.3.45 etc</param>
        /// <param name="staticVersionNumer">Format: 1.4.0.31</param>
        /// <returns>-1 if current version is greater than specified version and +1 if vice versa</returns>
        public static int CompareFileVersions(string versionNumber, string staticVersionNumer)
        {
            // The sign is reversed: it returns -1 when the first version is greater, +1 when the
            // second is greater, and 0 when the compared parts are equal or parsing fails.
            try
            {
                // A null or empty first version counts as older and returns +1 without looking at
                // the second version.
                if (string.IsNullOrEmpty(versionNumber)) return 1;
                string[] arrVersionNum = versionNumber.Split('.');
                string[] arrStaticVersionNum = staticVersionNumer.Split('.');

                if ((arrVersionNum.Length >= 1 && arrStaticVersionNum.Length >= 1) && (Convert.ToInt32(arrVersionNum[0]) > Convert.ToInt32(arrStaticVersionNum[0])))
                {
                    return -1;
                }
                else if ((arrVersionNum.Length >= 1 && arrStaticVersionNum.Length >= 1) && (Convert.ToInt32(arrVersionNum[0]) < Convert.ToInt32(arrStaticVersionNum[0])))
                {
                    return +1;
                }
                if ((arrVersionNum.Length >= 2 && arrStaticVersionNum.Length >= 1) && (Convert.ToInt32(arrVersionNum[1]) > Convert.ToInt32(arrStaticVersionNum[1])))
                {
                    return -1;
                }
                else if ((arrVersionNum.Length >= 2 && arrStaticVersionNum.Length >= 1) && (Convert.ToInt32(arrVersionNum[1]) < Convert.ToInt32(arrStaticVersionNum[1])))
                {
                    return +1;
                }
                if ((arrVersionNum.Length >= 3 && arrStaticVersionNum.Length >= 1) && (Convert.ToInt32(arrVersionNum[2]) > Convert.ToInt32(arrStaticVersionNum[2])))
                {
                    return -1;
                }
                else if ((arrVersionNum.Length >= 3 && arrStaticVersionNum.Length >= 1) && (Convert.ToInt32(arrVersionNum[2]) < Convert.ToInt32(arrStaticVersionNum[2])))
                {
                    return +1;
                }
                if ((arrVersionNum.Length >= 4 && arrStaticVersionNum.Length >= 1) && (Convert.ToInt32(arrVersionNum[3]) > Convert.ToInt32(arrStaticVersionNum[3])))
                {
                    return -1;
                }
                else if ((arrVersionNum.Length >= 4 && arrStaticVersionNum.Length >= 1) && (Convert.ToInt32(arrVersionNum[3]) < Convert.ToInt32(arrStaticVersionNum[3])))
                {
                    return +1;
                }
            }
            catch (Exception ex)
            {
                // Text that is not numeric, such as "2.x", throws FormatException in
                // Convert.ToInt32. The error is traced and the method returns 0.
                Trace.TraceError("CompareFileVersions Failed" + ex.Message + ex.StackTrace);
            }
            return 0;
        }

        public static int CompareFileVersions(FileVersionInfo versionNumberInfo, string staticVersionNumber)
        {
            try
            {
                return CompareFileVersions(versionNumberInfo.ProductMajorPart + "." + versionNumberInfo.ProductMinorPart + "." + versionNumberInfo.ProductBuildPart + "." + versionNumberInfo.ProductPrivatePart, staticVersionNumber);
            }
            catch (Exception ex)
            {
                Trace.TraceError("CompareFileVersions Failed" + ex.Message + ex.StackTrace);
            }
            return 0;
        }

        public static int CompareFileVersions(FileVersionInfo versionNumberInfo, FileVersionInfo staticVersionNumberInfo)
        {
            try
            {
                // Both sides are turned into four-part product version strings, so the comparison
                // works on product versions, not on file versions.
                string CurrentVersionNumber = versionNumberInfo.ProductMajorPart + "." + versionNumberInfo.ProductMinorPart + "." + versionNumberInfo.ProductBuildPart + "." + versionNumberInfo.ProductPrivatePart;
                return CompareFileVersions(CurrentVersionNumber, staticVersionNumberInfo.ProductMajorPart + "." + staticVersionNumberInfo.ProductMinorPart + "." + staticVersionNumberInfo.ProductBuildPart + "." + staticVersionNumberInfo.ProductPrivatePart);
            }
            catch (Exception ex)
            {
                Trace.TraceError("CompareFileVersions Failed" + ex.Message + ex.StackTrace);
            }
            return 0;
        }

        /// <summary>
        /// Shared by all three Load*Extension methods. Each call replaces the stored reference, so
        /// only the last mutex created is kept reachable through this field.
        /// </summary>
        public static Mutex idvaultMutex;

        public static void LoadFirefoxExtension()
        {
            try
            {
                string name = "IDVaultXPCOMMutex";
                // The name has no version suffix, so IsFirefoxExtensionLoaded finds this mutex no
                // matter which assembly version created it.
                idvaultMutex = new Mutex(true, name);
                // A zero-timeout wait makes one non-blocking attempt to own the mutex. The result
                // is not checked.
                idvaultMutex.WaitOne(TimeSpan.Zero, false);
            }
            catch (Exception ex)
            {
                Trace.TraceError("LoadIDVaultExtension " + ex.Message);
            }
        }

        public static void LoadInternetExplorerExtension()
        {
            try
            {
                // The assembly version is appended to the name, so only code with the same
                // version, through IsInternetExplorerExtensionLoaded, can find this mutex.
                string name = "IDVaultBHOMutex"+ Assembly.GetExecutingAssembly().GetName().Version.ToString();
                idvaultMutex = new Mutex(true, name);
                idvaultMutex.WaitOne(TimeSpan.Zero, false);
            }
            catch (Exception ex)
            {
                Trace.TraceError("LoadIDVaultExtension " + ex.Message);
            }
        }

        public static void LoadChromeExtension()
        {
            try
            {
                // Built the same way as in IsChromeExtensionLoaded. The two strings must stay the
                // same, or the check will never find the mutex.
                string name = "IDVaultChromeMutex" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
                idvaultMutex = new Mutex(true, name);
                idvaultMutex.WaitOne(TimeSpan.Zero, false);
            }
            catch (Exception ex)
            {
                Trace.TraceError("LoadChromeExtension " + ex.Message);
            }
        }

        public static bool IsFirefoxExtensionLoaded
        {
            get
            {
                try
                {
                    string name = "IDVaultXPCOMMutex";
                    // OpenExisting succeeds while any process still holds a handle to the name.
                    // Otherwise it throws, which is traced and gives false.
                    Mutex.OpenExisting(name);
                    return true;
                }
                catch (Exception ex)
                {
                    Trace.TraceError("IsExtensionLoaded " + ex.Message);
                }
                return false;
            }
        }

        public static bool IsChromeExtensionLoaded
        {
            get
            {
                try
                {
                    // The name includes the assembly version, so a different version of the loader
                    // is reported as not loaded.
                    string name = "IDVaultChromeMutex" + Assembly.GetExecutingAssembly().GetName().Version.ToString(); ;
                    Mutex.OpenExisting(name);
                    return true;
                }
                catch (Exception ex)
                {
                    Trace.TraceError("IsChromeExtensionLoaded " + ex.Message);
                }
                return false;
            }
        }

        public static bool IsInternetExplorerExtensionLoaded
        {
            get
            {
                try
                {
                    // Must match the name built in LoadInternetExplorerExtension, including the
                    // version suffix.
                    string name = "IDVaultBHOMutex" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    Mutex.OpenExisting(name);
                    return true;
                }
                catch (Exception ex)
                {
                    Trace.TraceError("IsInternetExplorerExtensionLoaded " + ex.Message);
                }
                return false;
            }
        }

        public static bool HasApplicationAdministrativePrivileges
        {
            get
            {
                try
                {
                    WindowsIdentity id = WindowsIdentity.GetCurrent();
                    WindowsPrincipal p = new WindowsPrincipal(id);

                    // With UAC on, an administrator running without elevation gets a filtered
                    // token, so this returns false until the process is elevated.
                    return p.IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("HasApplicationAdministrativePrivileges Failed " + ex.Message + ex.StackTrace);
                }

                return false;
            }
        }

        public static string GetCurrentLoggedInUserName()
        {
            string strUserName = string.Empty;
            try
            {
                // Takes the first process named explorer. If none exists, indexing throws, the
                // error is traced, and an empty string is returned.
                int explorerProcessId = Process.GetProcessesByName("explorer")[0].Id;
                var path = new ObjectQuery("Select * from Win32_Process Where ProcessID = '" + explorerProcessId + "'");
                var searcher = new ManagementObjectSearcher(path);
                foreach (ManagementObject mo in searcher.Get())
                {
                    var args = new string[2];
                    // GetOwner fills the array in place: element 0 gets the user name and element
                    // 1 the domain. If the call fails, element 0 stays null and null is returned.
                    mo.InvokeMethod("GetOwner", (object[])args);

                    // args is always a two-element array here, so the loop ends after the first
                    // WMI result.
                    if (args != null && args.Length > 0)
                    {
                        strUserName = args[0];
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                Trace.TraceError("GetCurrentLoggedInUserName() failed :- " + ex.ToString());
            }


            return strUserName;
        }

        public static string GetChromeApplicationFolder()
        {
            // Without versionPath the install folder comes back as it was found, with no version
            // folder added.
            return GetChromeFolder(false);
        }

        public static string GetChromeVersionFolder()
        {
            // Adds a version folder to the install path, taken from the registry or, when needed,
            // from the newest version found on disk.
            return GetChromeFolder(true);
        }

        public static string GetChromeUserDataDefaultFolder()
        {
            // C:\Users\%username%\AppData\Local\Google\Chrome
            return Path.Combine(
                Path.Combine( Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google"), 
                "Chrome");
        }

        public static string GetChromeLocalStateFile()
        {
            // Uses the Chrome folder taken from the install location. If the file is not there, it
            // falls back to the default per-user location and returns that path without checking
            // it exists.
            string sChromeFolderPath = GetChromeFolder();
            // When GetChromeFolder returns an empty string, this becomes a relative path that is
            // checked against the current directory.
            string localStatePath = Path.Combine(sChromeFolderPath, @"User Data\Local State");
            FileInfo localStateFI = new FileInfo(localStatePath);
            
            if (localStateFI.Exists)
            {
                return localStatePath;
            }
            return Path.Combine(GetChromeUserDataDefaultFolder(), @"User Data\Local State");
        }

        public static string GetChromePreferencesFile()
        {
            // Works the same way as GetChromeLocalStateFile but for the Default profile
            // Preferences file.
            string sChromeFolderPath = GetChromeFolder();
            string preferencePath = Path.Combine(sChromeFolderPath, @"User Data\Default\Preferences");
            FileInfo preferenceFI = new FileInfo(preferencePath);
            if (preferenceFI.Exists)
            {
                return preferencePath;
            }
            return Path.Combine(GetChromeUserDataDefaultFolder(), @"User Data\Default\Preferences");
        }

        public static string GetChromePreferencesNewFile()
        {
            string sChromeFolderPath = GetChromeFolder();
            // Works the same way for PreferencesNew, with the same fallback that is not checked.
            string preferencePath = Path.Combine(sChromeFolderPath, @"User Data\Default\PreferencesNew");
            FileInfo preferenceFI = new FileInfo(preferencePath);
            
            if (preferenceFI.Exists)
            {
                return preferencePath;
            }
            return Path.Combine(GetChromeUserDataDefaultFolder(), @"User Data\Default\PreferencesNew");
        }

        /// <summary>
        /// Removes a trailing Application folder to get the Chrome root. An install path that does
        /// not end that way gives an empty string, not the path itself.
        /// </summary>
        private static string GetChromeFolder()
        {
            string chromeInstallFolder = GetChromeApplicationFolder();
            if(!string.IsNullOrEmpty(chromeInstallFolder))
            {
                // Example: "...\Google\Chrome\Application\" becomes "...\Google\Chrome". Both the
                // form with a trailing backslash and the form without one are handled.
                if (chromeInstallFolder.EndsWith(@"\Application\"))
                {
                    return chromeInstallFolder.Substring(0, chromeInstallFolder.Length - @"\Application\".Length);        
                }
                if (chromeInstallFolder.EndsWith(@"\Application"))
                {
                    return chromeInstallFolder.Substring(0, chromeInstallFolder.Length - @"\Application".Length);        
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Looks in HKCU Uninstall first, then HKLM App Paths. It returns whatever path it had
        /// built when an exception occurred, so an empty or partial path is possible.
        /// </summary>
        private static string GetChromeFolder(bool versionPath)
        {
            string strInstallPath = string.Empty;
            try
            {
                string strRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Google Chrome";
                string strExeRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe";
                string version = string.Empty;
                
                //Get chrome install path
                using (RegistryKey uninstallKey = Registry.CurrentUser.OpenSubKey(strRegistryKeyPath))
                {
                    if (uninstallKey != null)
                    {
                        // A missing InstallLocation value makes GetValue return null, so ToString
                        // throws and the catch returns an empty path.
                        strInstallPath = uninstallKey.GetValue("InstallLocation").ToString();
                        if (versionPath)
                        {
                            version = uninstallKey.GetValue("Version").ToString();
                        }
                    }
                    else
                    {
                        // The App Paths fallback gives no version, so a call that wants the
                        // version always goes on to scan the directory.
                        using (RegistryKey chromeExeKey = Registry.LocalMachine.OpenSubKey(strExeRegistryKeyPath))
                        {
                            if (chromeExeKey != null)
                            {
                                strInstallPath = chromeExeKey.GetValue("Path").ToString();
                            }
                        }
                        
                    }
                }

                // This is compared with the process user, because a service or elevated process
                // can run under a different account than the user at the console.
                string strLoginUserName = GetCurrentLoggedInUserName();

                // The directory scan runs when the console user differs from the process user, or
                // when a version was asked for and the registry gave none.
                if ((!string.IsNullOrEmpty(strLoginUserName) && 
                        string.Compare(Environment.UserName, strLoginUserName, StringComparison.InvariantCultureIgnoreCase) != 0) || 
                            (versionPath && string.IsNullOrEmpty(version)))
                {
                    //Replace right User name in strInstallPath
                    strInstallPath = strInstallPath.Replace(Environment.UserName, strLoginUserName);

                    if (versionPath)
                    {

                        // The newest version folder found on disk is used, with the registry
                        // version as a fallback. The result can be "0.0" when nothing is found.
                        string strVersion = GetChromeVersion(strInstallPath, version);

                        strInstallPath = strInstallPath + @"\" + strVersion;
                    }
                }
                else if (versionPath)
                {
                    strInstallPath = strInstallPath + @"\" + version;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("GetChromeInstallPath() failed :- " + ex.ToString());
            }


            return strInstallPath;
        }

        /// <summary>
        /// Uses the same registry and user-swap logic as GetChromeFolder but returns only the
        /// version. Any exception gives an empty string.
        /// </summary>
        public static string GetChromeVersion()
        {
            string chromeVersion = string.Empty;
            try
            {
                string strRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Google Chrome";
                string strExeRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe";
                string version = string.Empty;
                string strInstallPath = string.Empty;

                //Get chrome install path
                using (RegistryKey uninstallKey = Registry.CurrentUser.OpenSubKey(strRegistryKeyPath))
                {
                    if (uninstallKey != null)
                    {
                        strInstallPath = uninstallKey.GetValue("InstallLocation").ToString();
                        version = uninstallKey.GetValue("Version").ToString();
                    }
                    else
                    {
                        using (RegistryKey chromeExeKey = Registry.LocalMachine.OpenSubKey(strExeRegistryKeyPath))
                        {
                            if (chromeExeKey != null)
                            {
                                strInstallPath = chromeExeKey.GetValue("Path").ToString();
                            }
                        }

                    }
                }

                string strLoginUserName = GetCurrentLoggedInUserName();

                // The disk scan runs when the console user differs from the process user, or when
                // the registry gave no version, which includes every HKLM fallback.
                if ((!string.IsNullOrEmpty(strLoginUserName) && 
                    string.Compare(Environment.UserName, strLoginUserName, StringComparison.InvariantCultureIgnoreCase) != 0) || 
                    string.IsNullOrEmpty(version))
                {
                    //Replace right User name in strInstallPath
                    strInstallPath = strInstallPath.Replace(Environment.UserName, strLoginUserName);

                    chromeVersion = GetChromeVersion(strInstallPath, version);
                }
                else
                {
                    // The registry Version value is returned as stored, without any parsing.
                    chromeVersion = version;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("GetChromeVersion() failed :- " + ex.ToString());
            }


            return chromeVersion;
        }

        /// <summary>
        /// Returns the highest version found among the subfolders of installPath, as text. A folder
        /// that does not exist gives "0.0" and defVersion is ignored.
        /// </summary>
        private static string GetChromeVersion(string installPath, string defVersion)
        {
            
            Version normalizedVersion = new Version("0.0");
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(installPath);
                if (dirInfo.Exists)
                {
                    DirectoryInfo[] directories = dirInfo.GetDirectories();
                    if (directories != null)
                    {
                        foreach (DirectoryInfo directory in directories)
                        {
                            // chrome_launcher.exe is checked first and chrome.dll only when the
                            // launcher is absent. The first of the two that exists supplies the
                            // version.
                            string strChromePath = Path.Combine(directory.FullName, @"chrome_launcher.exe");
                            bool isExits = File.Exists(strChromePath);
                            if (!isExits)
                            {
                                strChromePath = Path.Combine(directory.FullName, @"chrome.dll");
                                isExits = File.Exists(strChromePath);
                            }

                            if (isExits)
                            {
                                FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(strChromePath);
                                // Version parsing throws on text that is not a version. The catch
                                // then keeps the highest version found before that folder.
                                Version currVer = new Version(fileVersion.ProductVersion.ToString());

                                if (currVer > normalizedVersion)
                                {
                                    normalizedVersion = currVer;
                                }
                            }
                        }

                        // When no folder gave a version, the default version is used, provided it
                        // is not empty.
                        if (normalizedVersion.Major == 0 && normalizedVersion.Minor == 0 && !string.IsNullOrEmpty(defVersion))
                        {
                            normalizedVersion = new Version(defVersion);
                        }
                    }
                }

     
            }
            catch (Exception ex)
            {
                Trace.TraceError("GetChromeVersion(installPath, defVersion) failed :- " + ex.ToString());
            }

            // Version.ToString prints only the components that were defined, so an initial value
            // of 0.0 comes back as "0.0".
            return normalizedVersion.ToString();
        }

        /// <summary>
        /// Maps each account name to its SID from WMI Win32_UserAccount. A failure returns the
        /// entries collected so far.
        /// </summary>
        public static Dictionary<string, string> GetAllLocalAccounts()
        {
            Dictionary<string, string> accnts = new Dictionary<string, string>();
            try
            {
                SelectQuery s = new SelectQuery("Win32_UserAccount");
                ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(s);
                foreach (ManagementObject envVar in objSearcher.Get())
                {
                    // Dictionary.Add throws when a name appears twice, for example the same name
                    // in two domains. The catch then stops the loop and returns a partial map.
                    accnts.Add(envVar["Name"].ToString(), envVar["SID"].ToString());
                }

            }
            catch (Exception ex)
            {
                Trace.TraceError("GetAllLocalAccounts Failed " + ex.Message + ex.StackTrace);
            }

            return accnts;
        }

        /// <summary>
        /// The out values start as empty strings, so a missing file or a read failure leaves them
        /// empty rather than unassigned.
        /// </summary>
        public static void GetUserSpecificLocations(string fileName, out string tokenFile, out string userSettingsFile, out string certFolder)
        {
            tokenFile = string.Empty;
            userSettingsFile = string.Empty;
            certFolder = string.Empty;

            if (!File.Exists(fileName))
            {
                return;
            }

            try
            {
                using (TextReader tr = new StreamReader(fileName))
                {
                    // The file is read by line: first the token file, then the user settings file,
                    // then the cert folder. A file with fewer lines leaves the missing values
                    // null.
                    tokenFile = tr.ReadLine();
                    userSettingsFile = tr.ReadLine();
                    certFolder = tr.ReadLine();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("GetUserSpecificLocations failed" + ex.Message);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // Avoid C# inlining this function to .Net 2.0 (JIT just-in-time compilation process)
        public static bool IsWow64(Process p)
        {
            // IsWow64Process is called only on version 5.1 and later. Older systems always report
            // false.
            if ((Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1) ||
                (Environment.OSVersion.Version.Major >= 6))
            {
                bool retVal;
                // A failed call returns false, so an error and a native process look the same to
                // callers.
                if (!Win32.IsWow64Process(p.Handle, out retVal))
                {
                    return false;
                }
                return retVal;
            }
            return false; // Please see http://msdn.microsoft.com/en-us/library/ms684139(VS.85).aspx for why Windows Xp 64-bit retuns FALSE
        }

        public static bool Is64BitOperatingSystem
        {
            get
            {
                try
                {
                    bool isX64 = (IntPtr.Size == 8);
                    // A 64-bit process means a 64-bit OS. A 32-bit process counts as 64-bit only
                    // when it runs under WOW64.
                    bool isWow64 = isX64 || IsWow64(Process.GetCurrentProcess());

                    return isWow64;
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Is64BitOperatingSystem failed " + ex.Message + ex.StackTrace);
                }

                return false;
            }
        }

        //
        // See if the GUID is registered as a BHO object
        //
        public static bool IsBHOInstalled(Guid guid)
        {
            bool retVal = false;

            try
            {
                // The GUID is written in "B" format, with braces, to match the subkey names under
                // Browser Helper Objects.
                string key = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\"
                    + guid.ToString("B");
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    // Only the key's existence is checked. Its values are not read.
                    if (subKey != null)
                        retVal = true;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message + ex.StackTrace);
            }

            return retVal;
        }

        //
        // See if the GUID is registered as a IE Toolbar object
        //
        public static bool IsToolbarInstalled(Guid guid)
        {
            // Checks for a value named after the GUID in the Toolbar key. On a 64-bit OS, the
            // Wow6432Node key is then checked as well.
            bool retVal = false;

            try
            {
                string key = @"SOFTWARE\Microsoft\Internet Explorer\Toolbar";
                using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (subKey != null)
                    {
                        object p = subKey.GetValue(guid.ToString("B"));
                        retVal = !(p == null);
                    }
                }

                // Is64BitOperatingSystem can call IsWow64, so a slow or failing OS check affects
                // this method too.
                bool is64bitOS = Is64BitOperatingSystem;

                if (is64bitOS)
                {
                    // Verify it's not registered as a 32-bit BHO (Options -> Extension -> ALL BHO...)
                    key = @"SOFTWARE\Wow6432Node\Microsoft\Internet Explorer\Toolbar";
                    // If this key exists, its result replaces the earlier one. If it does not
                    // exist, the first result stands.
                    using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(key))
                    {
                        if (subKey != null)
                        {
                            object p = subKey.GetValue(guid.ToString("B"));
                            retVal = !(p == null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message + ex.StackTrace);
            }

            return retVal;
        }

        /// <summary>
        /// Returns the mutex name for the current user
        /// </summary>
        public static string GetMutexName()
        {
            // The account name is added in front of the suffix, so each user gets a separate mutex
            // name.
            string appMutex = "IDVaultMutex";
            string userName = ProcessEx.GetAccountName();

            return userName + appMutex;
        }

        public static string ApplicationInitializedMutexName
        {
            get
            {
                // Like GetMutexName but with a different suffix. Set and Get
                // WhetherIdVaultIsInitialized depend on this name being the same in both places.
                string appMutex = "IDVaultReadyMutex";
                string userName = ProcessEx.GetAccountName();

                return userName + appMutex;
            }
        }

        /// <summary>
        /// Holds the handle that keeps the named "ready" mutex alive for the life of the process.
        /// </summary>
        private static Mutex applicationInitializedMutex;

        /// <summary>
        /// Returns wheter ID Vault has been initialized
        /// </summary>
        public static bool GetWhetherIdVaultIsInitialized()
        {
            try
            {
                bool createdNew;
                // The named mutex exists only while some process holds a handle to it. createdNew
                // tells whether this call brought it into being.
                Mutex idVaultInitializedMutex = new Mutex(false, ApplicationInitializedMutexName, out createdNew);
                if (createdNew)
                { //  We did actually create this mutex
                    // If this call created the mutex, no other handle existed, so it is closed at
                    // once. Keeping it open would make the next probe report true.
                    idVaultInitializedMutex.Close();
                }
                // True only when the mutex already existed, which means another handle, such as
                // the one from SetWhetherIdVaultIsInitialized, is still open.
                return !createdNew;
            }
            catch (Exception ex)
            {
                Trace.TraceError("GetWhetherIdVaultIsInitialized failed " + ex.Message + ex.StackTrace);
            }

            return false;
        }

        public static void SetWhetherIdVaultIsInitialized()
        {
            try
            {
                // Must keep a reference on the mutex help in this form to indicate 
                // that the Application has been initialized and is doing work, don't use a using (mutex)
                if (applicationInitializedMutex == null)
                {
                    // Created only once per process. Repeat calls do nothing while the static
                    // field is set.
                    string appInitializedMutex = ApplicationInitializedMutexName;
                    // initiallyOwned is false, because only the existence of the name matters to
                    // GetWhetherIdVaultIsInitialized, not who owns it.
                    applicationInitializedMutex = new Mutex(false, appInitializedMutex);
                    GC.KeepAlive(applicationInitializedMutex);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("SetWhetherIdVaultIsInitialized failed " + ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// This function checks to see whether an extension is disabled for IE.
        /// For BHO 'disabled' means that it has a special registry value.
        /// For toolbars 'disabled' means that the value is is HKCU (current user).
        /// </summary>
        public static bool? IsExtensionEnabledForIE(Guid guid)
        {
            // Returns null when the GUID is neither a BHO nor a toolbar, so callers can tell "not
            // installed" apart from disabled or enabled.
            if (!IsBHOInstalled(guid) && !IsToolbarInstalled(guid))
            {
                // It's not installed at all so don't bother checking
                return null;
            }

            try
            {
                // This is the per-user settings key in HKCU, with the GUID in braces.
                string key = @"Software\Microsoft\Windows\CurrentVersion\Ext\Settings\"
                    + guid.ToString("B");
                using (RegistryKey subKey = Registry.CurrentUser.OpenSubKey(key))
                {
                    // There is not an HKCU value so assume it's enabled
                    if (subKey == null)
                        return true;

                    // Get the value
                    object val = subKey.GetValue("Version");

                    // No value so assume it's enabled
                    if (val == null) return true;

                    // If "Version" is "*", the plugin is registered, but disabled, and can be enabled from the ICW.
                    if (val is string)
                    {
                        string strVal = (string)val;

                        // Only the exact string "*" means disabled. A missing key, a missing
                        // value, a value that is not a string, or an error all count as enabled.
                        if (strVal.Equals("*"))
                         return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceInformation("IsBHOEnabled Failed " + ex.Message + ex.StackTrace);
            }

            return true;    // it's an 'extension' and something went wrong so assume it's enabled
        }

        /// <summary>
        /// Gets the name of the currently logged in user. When ID Vault
        /// runs as a service, it cannot know who the currently logged in user is.
        /// This function is implemented using WTS* Windows native API's.
        /// </summary>
        public static string GetActiveUserName()
        {
            // Returns an empty string when no console session is attached or when the query fails.
            string username = string.Empty;
            try
            {
                uint session = Win32.WTSGetActiveConsoleSessionId();
                // WTSGetActiveConsoleSessionId returns 0xFFFFFFFF, which is uint.MaxValue, when no
                // session is attached to the physical console.
                if(session != uint.MaxValue)
                {
                    IntPtr ptrUsername = IntPtr.Zero;
                    uint bytesRead = 0;
                    if (Win32.WTSQuerySessionInformation(IntPtr.Zero, (int)session, Win32.WTS_INFO_CLASS.WTSUserName, out ptrUsername, out bytesRead))
                    {
                        // The buffer is read as an ANSI string.
                        username = Marshal.PtrToStringAnsi(ptrUsername);
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceHelper.WriteEventLog(string.Format("GetActiveUserName - Exception={0}", ex.Message), EventLogEntryType.Information);
                Trace.WriteLine(string.Format("GetActiveUserName - Exception={0}", ex.Message));
            }

            return username;
        }

        public static string GetDomainName()
        {
            // Works like GetActiveUserName but asks for the domain of the console session.
            string domainName = string.Empty;
            try
            {
                uint session = Win32.WTSGetActiveConsoleSessionId();
                if(session != uint.MaxValue)
                {
                    IntPtr pDomainName = IntPtr.Zero;
                    uint bytesRead = 0;
                    if (Win32.WTSQuerySessionInformation(IntPtr.Zero, (int)session, Win32.WTS_INFO_CLASS.WTSDomainName, out pDomainName, out bytesRead))
                    {
                        domainName = Marshal.PtrToStringAnsi(pDomainName);
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceHelper.WriteEventLog(string.Format("GetActiveUserName - Exception={0}", ex.Message), EventLogEntryType.Information);
                Trace.WriteLine(string.Format("GetActiveUserName - Exception={0}", ex.Message));
            }

            return domainName;
        }


        /// <summary>
        /// Gets a developer diagnostic indicating whether ID Vault is running under a 
        /// service account.
        /// </summary>
        public static bool IsIDVaultRunningUnderServiceAccount
        {
            get
            {
                // A process that is not interactive, such as a service, or one whose user name is
                // SYSTEM, counts as a service account without further checks.
                if (!Environment.UserInteractive || string.Compare(Environment.UserName, @"SYSTEM", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    return true;
                }

                string userName = string.Empty;

                try
                {
                    userName = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                }
                catch
                {
                    
                }

                // Compares the full identity name, ignoring case. If reading the identity failed,
                // the empty name gives false.
                return string.Compare(userName, "NT AUTHORITY\\SYSTEM", StringComparison.InvariantCultureIgnoreCase) == 0;
            }
        }

        /// <summary>
        /// Gets a developer diagnostic for whether or not ID Vault has been started with elevated privileges
        /// </summary>
        public static bool IsIDVaultRunningWithElevatedPrivileges
        {
            get
            {
                try
                {
                    WindowsIdentity id = WindowsIdentity.GetCurrent();
                    WindowsPrincipal p = new WindowsPrincipal(id);

                    // With UAC, membership in the Administrator role shows up only in an elevated
                    // token, so a non-elevated administrator gives false.
                    bool value = p.IsInRole(WindowsBuiltInRole.Administrator);
                    return value;
                }
                catch
                {
                }

                return false;
            }
        }
        public static void SetFileTimeStamp(string file, DateTime time)
        {
            try
            {
                FileInfo f = new FileInfo(file);
                // A missing file is skipped. All three timestamps get the same value, and errors
                // are ignored.
                if (f.Exists)
                {
                    File.SetCreationTime(file, time);
                    File.SetLastAccessTime(file, time);
                    File.SetLastWriteTime(file, time);
                }
            }
            catch
            {
            }
        }

        public static void ProcessPluginException(Exception exception, string failureMessage)
        {
            // Writes the optional failure message, then ": ", then the exception message and stack
            // trace to the trace output.
            Trace.WriteLine(
                (string.IsNullOrEmpty(failureMessage) ? string.Empty : failureMessage + ": ") +
                exception.Message + exception.StackTrace);

            // Sends a tracker to the shared tracking service with the same message prefix, a new
            // GUID, the current UTC time, and the entry assembly, OS and browser versions.
            // Exceptions from this call are not caught here.
            TrackingService.Current.Submit(new DebugMessageTracker(LogLevelType.Silent.ToString(),
                                                                   LoggingHelper.LogDebugMessageCategory.
                                                                       PartnerPluginManager.ToString(),
                                                                   (string.IsNullOrEmpty(failureMessage)
                                                                        ? string.Empty
                                                                        : failureMessage + ": ") + exception.Message,
                                                                   exception.StackTrace,
                                                                   null,
                                                                   Guid.NewGuid(),
                                                                   DateTime.UtcNow,
                                                                   Assembly.GetEntryAssembly().GetName().Version.ToString(),
                                                                   "0",
                                                                   Versions.GetOSVersion(),
                                                                   BrowserLauncher.GetBrowserVersion(),
                                                                   null));
        }
        #endregion
    }

  
}
