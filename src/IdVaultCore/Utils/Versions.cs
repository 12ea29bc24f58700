/*
 * Builds readable names for the running Windows version in a long form and a short coded form.
 * Both start from the major and minor numbers in Environment.OSVersion and refine them with the
 * Win32 calls GetVersionEx, GetProductInfo and GetSystemMetrics. A flag for version 6.2 is worked
 * out once when the class is first used. A second path reads the .NET Framework setup key in the
 * local machine registry into a tagged text of the form "<subkey> Name = value</>".
 * IsDotNet20SP1Installed reads service pack numbers back out of that text, so it depends on the
 * exact format that getVersionDetails writes.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace MellaTor.IdVaultCore.Utils
{
    /// <summary>
    /// Holds only static members and constants. Every method rebuilds its result on each call,
    /// except IsWindows8Platform, which returns a value cached by the static constructor.
    /// </summary>
    public class Versions
    {
        // Typical OS products.
        public const int PRODUCT_BUSINESS = 0x00000006;
        /// <summary>
        /// These product constants are compared with the uint that GetProductInfo returns, inside
        /// switch statements. They are usable as case labels only because each is a non-negative
        /// int constant, which converts to uint.
        /// </summary>
        public const int PRODUCT_BUSINESS_N = 0x00000010;
        public const int PRODUCT_CLUSTER_SERVER = 0x00000012;
        public const int PRODUCT_DATACENTER_SERVER = 0x00000008;
        public const int PRODUCT_DATACENTER_SERVER_CORE = 0x0000000C;
        public const int PRODUCT_ENTERPRISE = 0x00000004;
        public const int PRODUCT_ENTERPRISE_N = 0x0000001B;
        public const int PRODUCT_ENTERPRISE_SERVER = 0x0000000A;
        public const int PRODUCT_ENTERPRISE_SERVER_CORE = 0x0000000E;
        public const int PRODUCT_ENTERPRISE_SERVER_IA64 = 0x0000000F;
        public const int PRODUCT_HOME_BASIC = 0x00000002;
        public const int PRODUCT_HOME_BASIC_N = 0x00000005;
        public const int PRODUCT_HOME_PREMIUM = 0x00000003;
        public const int PRODUCT_HOME_PREMIUM_N = 0x0000001A;
        public const int PRODUCT_HOME_SERVER = 0x00000013;
        public const int PRODUCT_MEDBUS_SVR_MGMT = 0x0000001E;
        public const int PRODUCT_MEDBUS_SVR_MESSAGING = 0x00000020;
        public const int PRODUCT_MEDBUS_SVR_SECURITY = 0x0000001F;
        public const int PRODUCT_SERVER_FOR_SMALLBUS = 0x00000018;
        public const int PRODUCT_SMALLBUS_SVR = 0x00000009;
        public const int PRODUCT_SMALLBUS_SVR_PREMIUM = 0x00000019;
        public const int PRODUCT_STANDARD_SERVER = 0x00000007;
        public const int PRODUCT_STANDARD_SERVER_CORE = 0x0000000D;
        public const int PRODUCT_STARTER = 0x0000000B;
        public const int PRODUCT_STORAGE_ENTERPRISE_SVR = 0x00000017;
        public const int PRODUCT_STORAGE_EXPRESS_SVR = 0x00000014;
        public const int PRODUCT_STORAGE_STANDARD_SVR = 0x00000015;
        public const int PRODUCT_STORAGE_WORKGROUP_SVR = 0x00000016;
        /// <summary>
        /// GetWindows7Version returns 0 when it cannot ask for a product type, so a caller
        /// comparing its result with this constant cannot tell that case from an undefined product.
        /// </summary>
        public const int PRODUCT_UNDEFINED = 0x00000000;
        public const int PRODUCT_ULTIMATE = 0x00000001;
        public const int PRODUCT_ULTIMATE_N = 0x0000001C;
        public const int PRODUCT_WEB_SERVER = 0x00000011;
        public const int PRODUCT_WEB_SERVER_CORE = 0x0000001D;
        /// <summary>
        /// PRODUCT_PROFESSIONAL and PRODUCT_PROFESSIONAL_N both give "Professional" in
        /// GetOSVersion, but GetShortOSVersion tells them apart as "Pro" and "Pron".
        /// </summary>
        public const int PRODUCT_PROFESSIONAL = 0x00000030;
        public const int PRODUCT_PROFESSIONAL_N = 0x00000031;


        // Product suites.

        // Microsoft BackOffice components are installed.
        public const int VER_SUITE_BACKOFFICE = 0x00000004;

        // Windows Server 2003, Standard Edition, Enterprise Edition, and Datacenter Edition only: The Blade suite is available.
        public const int VER_SUITE_BLADE = 0x00000400;

        // Windows Server 2008 R2, Windows Server 2008, and Windows Vista:  The Computer Server suite is available.
        public const int VER_SUITE_COMPUTE_SERVER = 0x00004000;

        // Microsoft Windows Server 2003, Datacenter Edition, or Windows 2000 Datacenter Server is installed.
        public const int VER_SUITE_DATACENTER = 0x00000080;

        // Microsoft Windows Server 2003, Enterprise Edition, or Windows 2000 Advanced Server is installed.
        public const int VER_SUITE_ENTERPRISE = 0x00000002;

        // Embedded Windows XP is installed.
        public const int VER_SUITE_EMBEDDEDNT = 0x00000040;

        // Windows Vista Home Premium, Windows Vista Home Basic, and Windows XP Home Edition:  The Personal suite is available.
        public const int VER_SUITE_PERSONAL = 0x00000200;

        // Remote Desktop is supported, but only one interactive session is supported. This value is set unless the system is running in application server mode.
        public const int VER_SUITE_SINGLEUSERTS = 0x00000100;

        // Microsoft Small Business Server was once installed on the system, but may have been upgraded to another version of Windows.
        public const int VER_SUITE_SMALLBUSINESS = 0x00000001;

        // Microsoft Small Business Server is installed with the restrictive client license in force.
        public const int VER_SUITE_SMALLBUSINESS_RESTRICTED = 0x00000020;

        // Windows Storage Server 2003 R2 or Windows Storage Server 2003 is installed.
        public const int VER_SUITE_STORAGE_SERVER = 0x00002000;

        // Terminal Services is installed.
        public const int VER_SUITE_TERMINAL = 0x00000010;

        public const int VER_SUITE_WH_SERVER = 0x00008000;

        public const uint VER_SERVER_NT = 0x80000000;
        public const uint VER_WORKSTATION_NT = 0x40000000;

        /// <summary>
        /// Compared with OSVERSIONINFOEX.wProductType. Every branch below treats any product type
        /// other than this one as a server.
        /// </summary>
        public const short VER_NT_WORKSTATION = 0x0000001;
        /// <summary>
        /// Index passed to GetSystemMetrics. In the 5.2 branches a nonzero result picks the R2 name
        /// before any suite bits are looked at.
        /// </summary>
        public const int SM_SERVERR2 = 89;

        /// <summary>
        /// Written only by the static constructor, so the value is fixed for the life of the
        /// process.
        /// </summary>
        private static bool isWin8Platform;

        static Versions()
        {
            OperatingSystem os = Environment.OSVersion;
            // True only for the exact pair 6.2. Any other pair, including 6.3 or 6.1, leaves the
            // flag false.
            isWin8Platform = os.Version.Major == 6 && os.Version.Minor == 2;
        }

        public static bool IsWindows8Platform
        {
            get
            {
                return isWin8Platform;
            }
        }
       
        /// <summary>
        /// Builds the long name in three steps. The first step is a base name from the major and
        /// minor version, refined by GetVersionEx and by GetProductInfo or the suite bits. The
        /// second adds a suffix for the processor architecture of the calling assembly, and the
        /// third adds the full Environment version in brackets. For example, on 6.1 with a
        /// workstation product type, PRODUCT_HOME_PREMIUM and an Amd64 caller, the result is
        /// "Windows 7 Home Premium Edition (64-bit AMD) [" followed by the version string and "]".
        /// </summary>
        public static string GetOSVersion()
        {
            IdVaultCore.PInvoke.Win32.OSVERSIONINFOEX osv = new IdVaultCore.PInvoke.Win32.OSVERSIONINFOEX();
            // GetVersionEx uses this size field to tell which structure layout it was given, so it
            // must be set before any call. Each method here fills it the same way.
            osv.dwOSVersionInfoSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(osv);

            // Calling assembly
            System.Reflection.Assembly caller = System.Reflection.Assembly.GetCallingAssembly();
            // GetCallingAssembly looks at the direct caller of GetOSVersion. The architecture
            // suffix added later therefore describes that assembly, not the operating system or
            // this library.
            System.Reflection.AssemblyName callerName = caller.GetName();

            string ret;
            int minor = Environment.OSVersion.Version.Minor;
            // Assigned only by the GetProductInfo out parameter. The switch that reads it is
            // reached only after that call.
            uint pdwReturnedProductType;
            int major = Environment.OSVersion.Version.Major;
            switch (major)
            {
                case 6:
                    // Vista,7 or Windows 8
                    if (minor == 0)
                    {
                        // Each base name ends with a space so that the edition text can be
                        // appended straight after it.
                        ret = "Vista ";
                    }
                    else if (minor == 1)
                    {
                        ret = "Windows 7 ";
                    }
                    else ret = "Windows 8 ";

                    // If GetVersionEx fails, ret keeps the base name with its trailing space and
                    // gets no edition.
                    if (IdVaultCore.PInvoke.Win32.GetVersionEx(ref osv))
                    {
                        // Any product type other than a workstation replaces the Vista, 7 or
                        // 8 name with the server name, whatever the minor version.
                        if (osv.wProductType != VER_NT_WORKSTATION)
                        {
                            ret = "Windows Server 2008 ";
                        }
                        // The return value of GetProductInfo is not checked. The version is passed
                        // as 6 and the current minor, with both service pack numbers as 0.
                        IdVaultCore.PInvoke.Win32.GetProductInfo(6, (uint)Environment.OSVersion.Version.Minor, 0, 0, out pdwReturnedProductType);
                        // This switch has no default, so a product type with no case, such as
                        // PRODUCT_HOME_PREMIUM_N, appends nothing. On 6.1 that leaves "Windows 7 "
                        // with its trailing space before the architecture suffix.
                        switch (pdwReturnedProductType)
                        {
                            case PRODUCT_ULTIMATE:
                                ret += "Ultimate Edition";
                                break;
                            case PRODUCT_HOME_PREMIUM:
                                ret += "Home Premium Edition";
                                break;
                            case PRODUCT_HOME_BASIC:
                                ret += "Home Basic Edition";
                                break;
                            case PRODUCT_ENTERPRISE:
                                ret += "Enterprise Edition";
                                break;
                            case PRODUCT_BUSINESS:
                                ret += "Business Edition";
                                break;
                            case PRODUCT_STARTER:
                                ret += "Starter Edition";
                                break;
                            case PRODUCT_CLUSTER_SERVER:
                                ret += "Cluster Server Edition";
                                break;
                            case PRODUCT_DATACENTER_SERVER:
                                ret += "Datacenter Edition";
                                break;
                            case PRODUCT_DATACENTER_SERVER_CORE:
                                ret += "Datacenter Edition (core)";
                                break;
                            // PRODUCT_ENTERPRISE and PRODUCT_ENTERPRISE_SERVER add the same text.
                            // Only the server prefix chosen from wProductType above separates the
                            // two in the result.
                            case PRODUCT_ENTERPRISE_SERVER:
                                ret += "Enterprise Edition";
                                break;
                            case PRODUCT_ENTERPRISE_SERVER_CORE:
                                ret += "Enterprise Edition (core)";
                                break;
                            case PRODUCT_ENTERPRISE_SERVER_IA64:
                                ret += "Enterprise Edition for Itanium";
                                break;
                            case PRODUCT_SMALLBUS_SVR:
                                ret += "Small Business Server";
                                break;
                            case PRODUCT_SMALLBUS_SVR_PREMIUM:
                                ret += "Small Business Server Premium";
                                break;
                            case PRODUCT_STANDARD_SERVER:
                                ret += "Standard Edition";
                                break;
                            case PRODUCT_STANDARD_SERVER_CORE:
                                ret += "Standard Edition (core)";
                                break;
                            case PRODUCT_WEB_SERVER:
                                ret += "Web Server Edition";
                                break;    
                            case PRODUCT_PROFESSIONAL: // (win8)
                                ret += "Professional";
                              break;
                            case PRODUCT_PROFESSIONAL_N: // (win8)
                                ret += "Professional";
                              break;
                        }
                    }
                    break;

                case 5: // Windows XP & 2003

                    // Start value for every 5.x system. It stays "XP" when GetVersionEx fails or
                    // the reported minor is not 0, 1 or 2.
                    ret = "XP";

                    if (IdVaultCore.PInvoke.Win32.GetVersionEx(ref osv))
                    {
                        // These checks read the version from the structure that GetVersionEx
                        // filled in, not from Environment.OSVersion.
                        if (osv.dwMajorVersion == 5 && osv.dwMinorVersion == 2)
                        {
                            // The order sets precedence. A system that reports the R2 metric and
                            // also has the storage suite bit gets the R2 name.
                            if (IdVaultCore.PInvoke.Win32.GetSystemMetrics(SM_SERVERR2) != 0)
                            {
                                ret = "Windows Server 2003 R2";
                            }
                            else if ((osv.wSuiteMask & VER_SUITE_STORAGE_SERVER) != 0)
                            {
                                ret = "Windows Storage Server 2003";
                            }
                            else if (osv.wProductType == VER_NT_WORKSTATION && Environment.Is64BitOperatingSystem)
                            {
                                // Only a 5.2 workstation on a 64-bit operating system gets this
                                // name. A 5.2 workstation on a 32-bit system falls to the else
                                // branch and, being a workstation, gets no edition suffix.
                                ret = "Windows XP Professional";
                            }
                            else
                            {
                                ret = "Windows Server 2003";
                            }

                            // The edition suffix is added to whichever 5.2 name was picked above,
                            // R2 and storage included. The first matching suite bit wins, so a
                            // mask holding both the compute server bit and the datacenter bit
                            // yields " Compute Cluster Edition".
                            if (osv.wProductType != VER_NT_WORKSTATION)
                            {
                                if ((osv.wSuiteMask & VER_SUITE_COMPUTE_SERVER) == VER_SUITE_COMPUTE_SERVER)
                                {
                                    ret += " Compute Cluster Edition";
                                }
                                else if ((osv.wSuiteMask & VER_SUITE_DATACENTER) == VER_SUITE_DATACENTER)
                                {
                                    ret += " Datacenter Edition";
                                }
                                else if ((osv.wSuiteMask & VER_SUITE_ENTERPRISE) == VER_SUITE_ENTERPRISE)
                                {
                                    ret += " Enterprise Edition";
                                }
                                else if ((osv.wSuiteMask & VER_SUITE_BLADE) == VER_SUITE_BLADE)
                                {
                                    // The blade suite bit maps to the Web edition text.
                                    ret += " Web Edition";
                                }
                                else
                                {
                                    ret += " Standard Edition";
                                }
                            }
                        }
                        // These checks are separate ifs rather than else branches. That still
                        // works because each tests a different minor version, so at most one of
                        // the three blocks rewrites ret.
                        if (osv.dwMajorVersion == 5 && osv.dwMinorVersion == 1)
                        {
                            // The personal suite bit picks the Home name, and every other mask
                            // gives Pro.
                            ret = (osv.wSuiteMask & VER_SUITE_PERSONAL) == VER_SUITE_PERSONAL ? "XP Home" : "XP Pro";
                        }
                        if (osv.dwMajorVersion == 5 && osv.dwMinorVersion == 0)
                        {
                            ret = "Windows 2000";
                            if (osv.wProductType == VER_NT_WORKSTATION)
                            {
                                ret += " Pro";
                            }
                            else
                            {
                                // Datacenter is tested before enterprise, so a mask with both bits
                                // yields " Datacenter Server".
                                if ((osv.wSuiteMask & VER_SUITE_DATACENTER) == VER_SUITE_DATACENTER)
                                {
                                    ret += " Datacenter Server";
                                }
                                else if ((osv.wSuiteMask & VER_SUITE_ENTERPRISE) == VER_SUITE_ENTERPRISE)
                                {
                                    ret += " Advanced Server";
                                }
                                else
                                {
                                    ret += " Server";
                                }
                            }
                        }
                    }
                    break;

                default:
                    // Any major version other than 5 or 6 ends here. The architecture suffix and
                    // the bracketed version are still added afterwards.
                    ret = "Unknown OS";
                    break;
            }

            // Calling assembly architecture
            System.Reflection.ProcessorArchitecture appProcArch = callerName.ProcessorArchitecture;
            // Only Amd64 and IA64 add text. X86, MSIL and None leave ret unchanged.
            switch (appProcArch)
            {
                case System.Reflection.ProcessorArchitecture.Amd64:
                    ret += " (64-bit AMD)";
                    break;
                case System.Reflection.ProcessorArchitecture.IA64:
                    ret += " (64-bit Intel)";
                    break;
            }

            // Version.ToString here gives all four components of the version.
            return ret + " [" + Environment.OSVersion.Version.ToString() + "]";
        }

        /// <summary>
        /// Works like GetOSVersion but writes short codes. It has no bracketed version, and its
        /// suffix is operating system bitness from Misc.Is64BitOperatingSystem, not the
        /// architecture of the caller. For example, 6.1 as a workstation with PRODUCT_ULTIMATE on a
        /// 64-bit system gives "Win7 " + "Ue" + " 64B", that is "Win7 Ue 64B". An unmatched product
        /// type gives "Win7  64B", with two spaces.
        /// </summary>
        public static string GetShortOSVersion()
        {
            IdVaultCore.PInvoke.Win32.OSVERSIONINFOEX osv = new IdVaultCore.PInvoke.Win32.OSVERSIONINFOEX();
            osv.dwOSVersionInfoSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(osv);

            string ret;
            int minor = Environment.OSVersion.Version.Minor;
            int major = Environment.OSVersion.Version.Major;
            switch (major)
            {
                case 6:
                    // Vista,7 or Win8
                    if (minor == 0)
                    {
                        ret = "Vis ";
                    }
                    else if (minor == 1)
                    {
                        ret = "Win7 ";
                    }
                    else ret = "Win8 ";

                    if (IdVaultCore.PInvoke.Win32.GetVersionEx(ref osv))
                    {
                        if (osv.wProductType != VER_NT_WORKSTATION)
                        {
                            // As in the long form, any product type that is not a workstation
                            // replaces the client code, whatever the minor version.
                            ret = "Ws2008 ";
                        }
                        uint pdwReturnedProductType;
                        // The return value is ignored here too, and the switch has no default, so
                        // product types with no case append nothing.
                        IdVaultCore.PInvoke.Win32.GetProductInfo(6, (uint)Environment.OSVersion.Version.Minor, 0, 0, out pdwReturnedProductType);
                        switch (pdwReturnedProductType)
                        {
                            case PRODUCT_ULTIMATE:
                                ret += "Ue";
                                break;
                            case PRODUCT_HOME_PREMIUM:
                                ret += "Hpe";
                                break;
                            case PRODUCT_HOME_BASIC:
                                ret += "Hbe";
                                break;
                            case PRODUCT_ENTERPRISE:
                                ret += "Ee";
                                break;
                            case PRODUCT_BUSINESS:
                                ret += "Be";
                                break;
                            case PRODUCT_STARTER:
                                ret += "Se";
                                break;
                            case PRODUCT_CLUSTER_SERVER:
                                ret += "Cse";
                                break;
                            case PRODUCT_DATACENTER_SERVER:
                                ret += "Des";
                                break;
                            case PRODUCT_DATACENTER_SERVER_CORE:
                                ret += "Desc";
                                break;
                            case PRODUCT_ENTERPRISE_SERVER:
                                ret += "Ees";
                                break;
                            case PRODUCT_ENTERPRISE_SERVER_CORE:
                                ret += "Eesc";
                                break;
                            case PRODUCT_ENTERPRISE_SERVER_IA64:
                                ret += "Eesi";
                                break;
                            case PRODUCT_SMALLBUS_SVR:
                                ret += "Sbs";
                                break;
                            case PRODUCT_SMALLBUS_SVR_PREMIUM:
                                ret += "Sbsp";
                                break;
                            case PRODUCT_STANDARD_SERVER:
                                ret += "Ses";
                                break;
                            case PRODUCT_STANDARD_SERVER_CORE:
                                ret += "Sesc";
                                break;
                            case PRODUCT_WEB_SERVER:
                                ret += "Wse";
                                break;
                            case PRODUCT_PROFESSIONAL: // (win8)
                                ret += "Pro";
                              break;
                            case PRODUCT_PROFESSIONAL_N: // (win8)
                                ret += "Pron";
                                break;
                        }
                    }
                    break;

                case 5: // Windows XP & 2003

                    // Stays "XP" if GetVersionEx fails or the minor is not 0, 1 or 2. The bitness
                    // suffix is still added afterwards.
                    ret = "XP";

                    if (IdVaultCore.PInvoke.Win32.GetVersionEx(ref osv))
                    {
                        if (osv.dwMajorVersion == 5 && osv.dwMinorVersion == 2)
                        {
                            if (IdVaultCore.PInvoke.Win32.GetSystemMetrics(SM_SERVERR2) != 0)
                            {
                                // Same decision order as GetOSVersion: the R2 metric first, then
                                // the storage suite bit, then a workstation on a 64-bit system,
                                // then plain 2003.
                                ret = "Ws2003R2";
                            }
                            else if ((osv.wSuiteMask & VER_SUITE_STORAGE_SERVER) != 0)
                            {
                                ret = "Wss2003";
                            }
                            else if (osv.wProductType == VER_NT_WORKSTATION && Environment.Is64BitOperatingSystem)
                            {
                                // This test uses Environment.Is64BitOperatingSystem, while the
                                // bitness suffix at the end of the method uses
                                // Misc.Is64BitOperatingSystem.
                                ret = "WinXPPro";
                            }
                            else
                            {
                                ret = "Ws2003";
                            }

                            // The codes follow the same first-match order as the long form:
                            // compute cluster, then datacenter, enterprise and blade, then
                            // standard.
                            if (osv.wProductType != VER_NT_WORKSTATION)
                            {
                                if ((osv.wSuiteMask & VER_SUITE_COMPUTE_SERVER) == VER_SUITE_COMPUTE_SERVER)
                                {
                                    ret += " Cce";
                                }
                                else if ((osv.wSuiteMask & VER_SUITE_DATACENTER) == VER_SUITE_DATACENTER)
                                {
                                    ret += " De";
                                }
                                else if ((osv.wSuiteMask & VER_SUITE_ENTERPRISE) == VER_SUITE_ENTERPRISE)
                                {
                                    ret += " Ee";
                                }
                                else if ((osv.wSuiteMask & VER_SUITE_BLADE) == VER_SUITE_BLADE)
                                {
                                    ret += " We";
                                }
                                else
                                {
                                    ret += " Se";
                                }
                            }
                        }
                        if (osv.dwMajorVersion == 5 && osv.dwMinorVersion == 1)
                        {
                            // This line yields the same text as the long form, so XP names are not
                            // shortened.
                            ret = (osv.wSuiteMask & VER_SUITE_PERSONAL) == VER_SUITE_PERSONAL ? "XP Home" : "XP Pro";
                        }
                        if (osv.dwMajorVersion == 5 && osv.dwMinorVersion == 0)
                        {
                            ret = "Win2000";
                            if (osv.wProductType == VER_NT_WORKSTATION)
                            {
                                ret += " Pro";
                            }
                            else
                            {
                                if ((osv.wSuiteMask & VER_SUITE_DATACENTER) == VER_SUITE_DATACENTER)
                                {
                                    ret += " Ds";
                                }
                                else if ((osv.wSuiteMask & VER_SUITE_ENTERPRISE) == VER_SUITE_ENTERPRISE)
                                {
                                    ret += " As";
                                }
                                else
                                {
                                    ret += " S";
                                }
                            }
                        }
                    }
                    break;

                default:
                    // Any major version other than 5 or 6, for example 10, gives "UnkOS 64B" or
                    // "UnkOS 32B".
                    ret = "UnkOS";
                    break;
            }

            // Operating system bitness
            if (Misc.Is64BitOperatingSystem)
            {
                // Added in every case, including the unknown-OS one.
                ret += " 64B";
            }
            else
            {
                ret += " 32B";
            }

            return ret;
        }

        /// <summary>
        /// Returns the raw GetProductInfo product type for any minor version of major 6, not only
        /// 6.1, so callers compare it with the PRODUCT_ constants. It returns 0 when the major
        /// version is not 6 or GetVersionEx fails.
        /// </summary>
        public static uint GetWindows7Version()
        {
            IdVaultCore.PInvoke.Win32.OSVERSIONINFOEX osv = new IdVaultCore.PInvoke.Win32.OSVERSIONINFOEX();
            osv.dwOSVersionInfoSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(osv);
            // The && stops at the major version test, so GetVersionEx is called only on major 6.
            // The structure it fills is not read afterwards, so the call acts only as a gate.
            if ((Environment.OSVersion.Version.Major == 6) && (IdVaultCore.PInvoke.Win32.GetVersionEx(ref osv)))
            {
                uint productType;
                IdVaultCore.PInvoke.Win32.GetProductInfo(6, (uint)Environment.OSVersion.Version.Minor, 0, 0, out productType);
                return productType;
            }
            return 0;
        }

        /// <summary>
        /// Returns the tagged text that getVersionDetails builds from the NDP key. A missing key,
        /// or any exception while opening or reading it, gives an empty string.
        /// </summary>
        public static string GetDotNetVersion()
        {
            try
            {
                // The using statement disposes the key after getVersionDetails returns, including
                // on the early return inside the block.
                using (Microsoft.Win32.RegistryKey ndpKey =
                    Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
                {
                    if (ndpKey != null)
                    {
                         return getVersionDetails(ndpKey);
                    }
                }
            }
            catch
            {
                // Ignore any errors and return an empty string
            }

            return string.Empty;
        }

        /// <summary>
        /// Check that .Net 2.0 SP1 is installed on the client machine - Web Client registry search
        /// </summary>
        /// <returns>True if the SP1 was found otherwise false</returns>
        public static bool IsDotNet20SP1Installed()
        {
            try
            {
                // Call the related method to get the .Net version installed on the particular machine
                String strDotNetVersion = GetDotNetVersion();
                // In case that the particular .Net version was found
                Int32 iVersion = strDotNetVersion.IndexOf("<v2.0.50727>", 0);
                // If the v2.0.50727 tag is missing, iVersion is -1 and this IndexOf throws for the
                // negative start index. The catch then returns false, which also covers an empty
                // string from GetDotNetVersion. Starting the search at the tag makes the first
                // "</>" found the one that closes that block, since nested "</> " markers are
                // written only inside v3.0 blocks.
                Int32 iSPVersion = strDotNetVersion.IndexOf("</>", iVersion);
                // Takes the v2.0.50727 block without its closing "</>". For example, "<v2.0.50727>
                // Install = 1 SP = 2</>" gives "<v2.0.50727>  Install = 1 SP = 2".
                String strCurrentVersion = strDotNetVersion.Substring(iVersion, iSPVersion - iVersion);
                // Checking that .Net SP1

                if (!strCurrentVersion.Contains("SP = "))
                {
                    // No SP1
                    return false;
                }

                // Convert current SP version to value type and return true if this is SP1 or higher
                Int16 iCurrentSPVersion = Convert.ToInt16(strCurrentVersion.Substring(strCurrentVersion.IndexOf("SP = ", 0) + 5, 1));
                // Only the one character after "SP = " is converted, so "SP = 2" reads 2 and gives
                // true, while "SP = 0" gives false. A two-digit value such as 12 is read as its
                // first digit, 1. A character that is not a digit throws a FormatException, which
                // is caught, and the method returns false.
                return (iCurrentSPVersion > 0);
            }
            catch
            {
                // In case that any of the actions that performed above failed someplace then return false
                return false;
            }
        }

        /// <summary>
        /// For each subkey it writes "&lt;name&gt; ", then " Name = value" for the four chosen
        /// value names in the order GetValueNames gives, then "&lt;/&gt;". For example, a subkey
        /// v2.0.50727 with Install 1 and SP 2 gives "&lt;v2.0.50727&gt;  Install = 1 SP =
        /// 2&lt;/&gt;", with two spaces after the tag. Subkeys whose names contain "v3.0" also get
        /// their Setup subkey described by a recursive call.
        /// </summary>
        private static string getVersionDetails(Microsoft.Win32.RegistryKey workingKey)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            try
            {
                if (workingKey != null)
                {
                    string[] subKeys = workingKey.GetSubKeyNames();
                    foreach (string subKey in subKeys)
                    {
                        // Subkeys with null or empty names are skipped, so they produce no empty
                        // tag.
                        if (!string.IsNullOrEmpty(subKey))
                        {
                            // OpenSubKey returns null when the subkey cannot be found. The null
                            // check below then skips it, and the finally block disposes the key
                            // only when it was opened.
                            Microsoft.Win32.RegistryKey adSubKey = workingKey.OpenSubKey(subKey);
                            try
                            {
                                if (adSubKey != null)
                                {
                                    sb.Append("<");
                                    sb.Append(subKey);
                                    sb.Append("> ");

                                    string[] valueNames = adSubKey.GetValueNames();
                                    foreach (string valueName in valueNames)
                                    {
                                        // Read specific details only
                                        if (valueName.Equals("Install") || valueName.Equals("InstallSuccess") || valueName.Equals("SP") || valueName.Equals("Version"))
                                        {
                                            // The name match is exact and case-sensitive. Values
                                            // with other names, or with null data, add nothing to
                                            // the block.
                                            object valueData = adSubKey.GetValue(valueName);
                                            if (valueData != null)
                                            {
                                                sb.Append(" ");
                                                sb.Append(valueName);
                                                sb.Append(" = ");
                                                sb.Append(valueData.ToString());
                                            }
                                        }
                                    }

                                    // Check for special subkeys
                                    if (subKey.Contains("v3.0"))
                                    {
                                        // The recursion treats Setup as a new root: each of its
                                        // own subkeys becomes a "<name> ... </>" block. All of
                                        // them are wrapped in "<v3.0 SubKeys>" and "</> " before
                                        // the outer block's "</>" closes it.
                                        Microsoft.Win32.RegistryKey setupKey = adSubKey.OpenSubKey("Setup");
                                        try
                                        {
                                            if (setupKey != null)
                                            {
                                                sb.Append("<v3.0 SubKeys>");
                                                sb.Append(getVersionDetails(setupKey));
                                                sb.Append("</> ");
                                            }
                                        }
                                        finally
                                        {
                                            if (setupKey != null)
                                                setupKey.Dispose();
                                        }
                                    }

                                    // This closing marker is what IsDotNet20SP1Installed searches
                                    // for to find where a version block ends.
                                    sb.Append("</>");
                                }
                            }
                            finally
                            {
                                if (adSubKey != null)
                                    adSubKey.Dispose();
                            }
                        }
                    }
                }
            }
            catch
            {
                // Ignore any errors and return the data we've accumulated to this point
            }
            // When an exception stops the walk part way, the text gathered so far is returned, and
            // it may end in a block with no closing "</>".
            return sb.ToString();
        }

    }
}
