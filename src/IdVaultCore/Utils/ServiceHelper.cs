using System;
using System.Diagnostics;
using System.Reflection;

namespace MellaTor.IdVaultCore.Utils
{
    public static class ServiceHelper
    {
        private const string IDVAULT_SERVICE_ASSEMBLY_NAME = "IDVaultService";

        /// <summary>
        /// Writes to the application event log under the product's source. A log that cannot be
        /// written is traced, never thrown.
        /// </summary>
        public static void WriteEventLog(string message, EventLogEntryType entryType)
        {
            try
            {
                EventLog.WriteEntry(Properties.Resources.S_EventLog, message, entryType);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("WriteEventLog failed: " + ex.Message + " Message: " + message);
            }
        }

        /// <summary>
        /// True when this code runs inside the vault's Windows service.
        /// </summary>
        public static bool IsIdvaultServiceTheEntryAssembly
        {
            get
            {
                Assembly entryAssembly = Assembly.GetEntryAssembly();
                return entryAssembly != null && entryAssembly.GetName().Name == IDVAULT_SERVICE_ASSEMBLY_NAME;
            }
        }
    }
}
