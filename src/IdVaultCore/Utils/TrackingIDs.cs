using System;
using Microsoft.Win32;

namespace MellaTor.IdVaultCore.Utils
{
    public static class TrackingIDs
    {
        private const string CRYPTOGRAPHY_KEY = @"SOFTWARE\Microsoft\Cryptography";
        private const string IDVAULT_KEY = @"SOFTWARE\MellaTor\IDVault";
        private const string MACHINE_GUID = "MachineGuid";

        /// <summary>
        /// The machine's GUID as Windows keeps it. Where Windows has none, the vault keeps one of its
        /// own, made the first time it is asked for; an empty string when neither can be had.
        /// </summary>
        public static string GetMachineGUID()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CRYPTOGRAPHY_KEY))
                {
                    string machineGuid = key == null ? null : key.GetValue(MACHINE_GUID) as string;
                    if (!string.IsNullOrEmpty(machineGuid))
                    {
                        return machineGuid;
                    }
                }

                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(IDVAULT_KEY))
                {
                    string machineGuid = key.GetValue(MACHINE_GUID) as string;
                    if (string.IsNullOrEmpty(machineGuid))
                    {
                        machineGuid = Guid.NewGuid().ToString();
                        key.SetValue(MACHINE_GUID, machineGuid);
                    }
                    return machineGuid;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("GetMachineGUID failed: " + ex.Message);
                return string.Empty;
            }
        }
    }
}
