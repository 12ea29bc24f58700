// Stand-in for the Windows API that the library calls through MellaTor.IdVaultCore.PInvoke.Win32.
// Windows is not here: each member answers from Environment, from Mono's file-backed registry
// (Microsoft.Win32.Registry, reached through a table of handles for the Reg* calls) or with a plain
// default (96 DPI, the console session, a 64-bit process seen as native).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace MellaTor.IdVaultCore.PInvoke
{
    public static class Win32
    {
        #region Versions and system

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OSVERSIONINFOEX
        {
            public uint dwOSVersionInfoSize;
            public uint dwMajorVersion;
            public uint dwMinorVersion;
            public uint dwBuildNumber;
            public uint dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        /// <summary>
        /// Fills the version from Environment.OSVersion; the machine is a workstation (product type 1).
        /// </summary>
        public static bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo)
        {
            Version version = Environment.OSVersion.Version;
            osVersionInfo.dwMajorVersion = (uint)version.Major;
            osVersionInfo.dwMinorVersion = (uint)version.Minor;
            osVersionInfo.dwBuildNumber = (uint)Math.Max(version.Build, 0);
            osVersionInfo.dwPlatformId = 2;
            osVersionInfo.szCSDVersion = Environment.OSVersion.ServicePack;
            osVersionInfo.wSuiteMask = 0;
            osVersionInfo.wProductType = 1;
            return true;
        }

        /// <summary>
        /// No Windows edition is installed here: the product type is PRODUCT_UNDEFINED.
        /// </summary>
        public static bool GetProductInfo(uint dwOSMajorVersion, uint dwOSMinorVersion, uint dwSpMajorVersion, uint dwSpMinorVersion, out uint pdwReturnedProductType)
        {
            pdwReturnedProductType = 0;
            return true;
        }

        public static int GetSystemMetrics(int nIndex)
        {
            return 0;
        }

        public static bool SetProcessWorkingSetSize(IntPtr hProcess, int dwMinimumWorkingSetSize, int dwMaximumWorkingSetSize)
        {
            return true;
        }

        public static bool IsWow64Process(IntPtr hProcess, out bool wow64Process)
        {
            wow64Process = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess;
            return true;
        }

        #endregion

        #region Display

        public const int LOGPIXELSX = 88;

        public static IntPtr GetDC(HandleRef hWnd)
        {
            return new IntPtr(1);
        }

        public static int GetDeviceCaps(HandleRef hdc, int nIndex)
        {
            return nIndex == LOGPIXELSX ? 96 : 0;
        }

        public static int ReleaseDC(HandleRef hWnd, HandleRef hDC)
        {
            return 1;
        }

        public static bool ShowWindow(IntPtr hWnd, int nCmdShow)
        {
            return hWnd != IntPtr.Zero;
        }

        public static bool BringWindowToTop(IntPtr hWnd)
        {
            return hWnd != IntPtr.Zero;
        }

        #endregion

        #region Internet options and services

        public const int INTERNET_OPTION_END_BROWSER_SESSION = 42;

        public static bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength)
        {
            return true;
        }

        /// <summary>
        /// There is no service manager here, so no service handle can be changed.
        /// </summary>
        public static bool ChangeServiceConfig2(IntPtr hService, int dwInfoLevel, IntPtr lpInfo)
        {
            return false;
        }

        #endregion

        #region Terminal sessions

        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName
        }

        /// <summary>
        /// The user of this process sits at the console, session 1.
        /// </summary>
        public static uint WTSGetActiveConsoleSessionId()
        {
            return 1;
        }

        /// <summary>
        /// Answers the user and domain names from Environment as ANSI strings; the buffer is not freed.
        /// </summary>
        public static bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned)
        {
            string value;
            switch (wtsInfoClass)
            {
                case WTS_INFO_CLASS.WTSUserName:
                    value = Environment.UserName;
                    break;
                case WTS_INFO_CLASS.WTSDomainName:
                    value = Environment.UserDomainName;
                    break;
                default:
                    ppBuffer = IntPtr.Zero;
                    pBytesReturned = 0;
                    return false;
            }

            ppBuffer = Marshal.StringToHGlobalAnsi(value);
            pBytesReturned = (uint)value.Length + 1;
            return true;
        }

        #endregion

        #region Registry

        private const int ERROR_SUCCESS = 0;
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_MORE_DATA = 234;
        private const int ERROR_NO_MORE_ITEMS = 259;
        private const int ERROR_INVALID_HANDLE = 6;

        private static readonly Dictionary<IntPtr, RegistryKey> openKeys = new Dictionary<IntPtr, RegistryKey>();
        private static int lastHandle = 0x1000;

        private static RegistryKey RootKey(UIntPtr hKey)
        {
            switch (hKey.ToUInt64())
            {
                case 0x80000000: return Registry.ClassesRoot;
                case 0x80000001: return Registry.CurrentUser;
                case 0x80000002: return Registry.LocalMachine;
                case 0x80000003: return Registry.Users;
                default: return null;
            }
        }

        private static RegistryKey OpenKey(IntPtr hKey)
        {
            lock (openKeys)
            {
                RegistryKey key;
                return openKeys.TryGetValue(hKey, out key) ? key : null;
            }
        }

        /// <summary>
        /// Opens a subkey of a predefined root key; the handle stays in the table.
        /// </summary>
        public static int RegOpenKeyExW(UIntPtr hKey, string subKey, uint ulOptions, int samDesired, out IntPtr phkResult)
        {
            phkResult = IntPtr.Zero;
            RegistryKey root = RootKey(hKey);
            if (root == null)
            {
                return ERROR_INVALID_HANDLE;
            }

            RegistryKey key = root.OpenSubKey(subKey, false);
            if (key == null)
            {
                return ERROR_FILE_NOT_FOUND;
            }

            lock (openKeys)
            {
                phkResult = new IntPtr(++lastHandle);
                openKeys[phkResult] = key;
            }
            return ERROR_SUCCESS;
        }

        /// <summary>
        /// Takes the handle out of the table. The key itself is left open: Mono shares one key
        /// object between every open key of a path, and closing it would close the other handles.
        /// </summary>
        public static int RegCloseKey(IntPtr hKey)
        {
            lock (openKeys)
            {
                return openKeys.Remove(hKey) ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
            }
        }

        public static uint RegQueryInfoKey(IntPtr hKey, StringBuilder lpClass, IntPtr lpcbClass, IntPtr lpReserved, out uint lpcSubKeys, IntPtr lpcbMaxSubKeyLen, IntPtr lpcbMaxClassLen, out uint lpcValues, IntPtr lpcbMaxValueNameLen, IntPtr lpcbMaxValueLen, IntPtr lpcbSecurityDescriptor, IntPtr lpftLastWriteTime)
        {
            lpcSubKeys = lpcValues = 0;
            RegistryKey key = OpenKey(hKey);
            if (key == null)
            {
                return ERROR_INVALID_HANDLE;
            }

            lpcSubKeys = (uint)key.SubKeyCount;
            lpcValues = (uint)key.ValueCount;
            return ERROR_SUCCESS;
        }

        /// <summary>
        /// Writes the name of the subkey at dwIndex into lpName as UTF-16.
        /// </summary>
        public static uint RegEnumKeyEx(IntPtr hKey, uint dwIndex, byte[] lpName, ref uint lpcName, IntPtr lpReserved, IntPtr lpClass, IntPtr lpcClass, out long lpftLastWriteTime)
        {
            lpftLastWriteTime = 0;
            RegistryKey key = OpenKey(hKey);
            if (key == null)
            {
                return ERROR_INVALID_HANDLE;
            }

            string[] names = key.GetSubKeyNames();
            if (dwIndex >= names.Length)
            {
                return ERROR_NO_MORE_ITEMS;
            }

            byte[] name = Encoding.Unicode.GetBytes(names[dwIndex]);
            if (name.Length > lpName.Length)
            {
                return ERROR_MORE_DATA;
            }

            Buffer.BlockCopy(name, 0, lpName, 0, name.Length);
            lpcName = (uint)names[dwIndex].Length;
            return ERROR_SUCCESS;
        }

        /// <summary>
        /// Gives the kind and the byte size of a value, the way the call does when it gets no buffer.
        /// </summary>
        public static int RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved, ref RegistryValueKind lpType, IntPtr lpData, ref int lpcbData)
        {
            byte[] data;
            int result = ReadValue(hKey, lpValueName, ref lpType, out data);
            if (result == ERROR_SUCCESS)
            {
                lpcbData = data.Length;
            }
            return result;
        }

        public static int RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved, ref RegistryValueKind lpType, byte[] lpData, ref int lpcbData)
        {
            byte[] data;
            int result = ReadValue(hKey, lpValueName, ref lpType, out data);
            if (result != ERROR_SUCCESS)
            {
                return result;
            }

            int size = lpcbData;
            lpcbData = data.Length;
            if (lpData == null || data.Length > size || data.Length > lpData.Length)
            {
                return ERROR_MORE_DATA;
            }

            Buffer.BlockCopy(data, 0, lpData, 0, data.Length);
            return ERROR_SUCCESS;
        }

        public static int RegQueryValueEx(IntPtr hKey, string lpValueName, IntPtr lpReserved, ref RegistryValueKind lpType, ref int lpData, ref int lpcbData)
        {
            byte[] data;
            int result = ReadValue(hKey, lpValueName, ref lpType, out data);
            if (result != ERROR_SUCCESS)
            {
                return result;
            }

            lpcbData = data.Length;
            if (data.Length != sizeof(int))
            {
                return ERROR_MORE_DATA;
            }

            lpData = BitConverter.ToInt32(data, 0);
            return ERROR_SUCCESS;
        }

        /// <summary>
        /// Reads a value as the native API lays it out: strings in UTF-16 with their terminator,
        /// a DWORD in four bytes, binary data as it is.
        /// </summary>
        private static int ReadValue(IntPtr hKey, string valueName, ref RegistryValueKind kind, out byte[] data)
        {
            data = null;
            RegistryKey key = OpenKey(hKey);
            if (key == null)
            {
                return ERROR_INVALID_HANDLE;
            }

            object value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (value == null)
            {
                return ERROR_FILE_NOT_FOUND;
            }

            kind = key.GetValueKind(valueName);
            switch (kind)
            {
                case RegistryValueKind.DWord:
                    data = BitConverter.GetBytes(Convert.ToInt32(value));
                    break;
                case RegistryValueKind.Binary:
                    data = (byte[])value;
                    break;
                default:
                    data = Encoding.Unicode.GetBytes(value + "\0");
                    break;
            }
            return ERROR_SUCCESS;
        }

        #endregion
    }
}
