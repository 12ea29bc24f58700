/*
 * Switches matching Windows services to delayed automatic start.
 * ModifyAutoStartPropertyToDelayStart scans every installed service and matches serviceName
 * against both service and display names, so each match is changed. Each matching service's handle
 * goes to ChangeDelayedAutoStart, which marshals a one-field SERVICE_DELAYED_AUTO_START_INFO into
 * unmanaged memory for ChangeServiceConfig2.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using MellaTor.IdVaultCore.PInvoke;

namespace MellaTor.IdVaultCore.Utils
{
    public class ServiceAutoStartInfo
    {
        private const int SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 0x3;

        public void ModifyAutoStartPropertyToDelayStart(string serviceName)
        {
            ServiceController[] services = ServiceController.GetServices();

            foreach (ServiceController sc in services)
            {
                if (sc.ServiceName == serviceName || sc.DisplayName == serviceName)
                {
                    // Each read of ServiceHandle opens a new handle, which the caller releases.
                    using (SafeHandle serviceHandle = sc.ServiceHandle)
                    {
                        ChangeDelayedAutoStart(serviceHandle.DangerousGetHandle());
                    }
                }
                // Every controller from GetServices is disposed after the check, matched or not.
                sc.Dispose();
            }
        }


        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct SERVICE_DELAYED_AUTO_START_INFO
        {
            /// <summary>
            /// A bool field marshals as a 4-byte Win32 BOOL by default, matching the native
            /// structure.
            /// </summary>
            public bool fDelayedAutostart;
        }

        private bool ChangeDelayedAutoStart(IntPtr hService)
        {
            if (hService != IntPtr.Zero)
            {
                SERVICE_DELAYED_AUTO_START_INFO info;
                info = new SERVICE_DELAYED_AUTO_START_INFO();
                info.fDelayedAutostart = true;
                var ptrInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_DELAYED_AUTO_START_INFO)));

                Marshal.StructureToPtr(info, ptrInfo, true);
                // Level 3 tells ChangeServiceConfig2 that ptrInfo points to this structure; the
                // returned value reports whether the change succeeded, and is false for a zero
                // handle.
                bool ret = Win32.ChangeServiceConfig2(hService, SERVICE_CONFIG_DELAYED_AUTO_START_INFO, ptrInfo);

                Marshal.FreeHGlobal(ptrInfo);
                return ret;
            }

            return false;
        }
    }
}
