using System;
using System.Management;
using System.Diagnostics;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace MellaTor.IdVaultCore.Utils
{
    static class DnsHelper
    {
        /// <summary>
        /// Set the DNS Server Order via WMI
        /// </summary>
        /// <param name="strMacAddress"></param>
        /// <param name="strNicId"></param>
        /// <param name="dnsServerIPAddresses">array of DNS servers to set</param>
        /// <returns>Returns true if the DNS Server setting was changed effectively</returns>
        public static bool SetDnsServersViaWmi(string strMacAddress, string strNicId, string[] dnsServerIPAddresses)
        {
            // Changes only the first IP-enabled adapter whose SettingID equals strNicId and whose
            // MAC matches with or without colons, e.g. "AA:BB:CC:DD:EE:FF" or "AABBCCDDEEFF". It
            // returns as soon as that adapter is handled, whatever the outcome.
            try
            {
                // Both ids are required. An empty one returns false before WMI is queried.
                if (string.IsNullOrEmpty(strMacAddress) || string.IsNullOrEmpty(strNicId))
                    return false;

                // Create object to manage the network adapter configuration
                ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection allNics = mc.GetInstances();
                foreach (ManagementObject mo in allNics)
                {
                    // First we want only NICs that are participating in IP
                    if (false == (bool)mo["IPEnabled"])
                        continue;

                    // get the NICs unique attributes for comparison to our passed in values
                    string strActualNicId, strActualMacAddressWithColons, strActualMacAddressNoColons;
                    bool bActualDHCPEnabled;
                    try
                    {
                        strActualNicId = mo["SettingID"].ToString();
                        strActualMacAddressWithColons = mo["MACAddress"].ToString();
                        strActualMacAddressNoColons = strActualMacAddressWithColons.Replace(":", "");
                        // A missing property makes ToString or the unboxing throw. That adapter is
                        // skipped and the search goes on.
                        bActualDHCPEnabled = (bool)mo["DHCPEnabled"];
                    }
                    catch
                    {
                        // In the off chance that the cast fails, this NIC doesnt have the 'data we need'. 
                        continue;
                    }

                    // We want to change the settings for only the NIC specified by the caller.
                    if (strNicId.Equals(strActualNicId) == false)
                        continue;

                    // more specific filtering by MacAddress
                    if ( (strMacAddress.Equals(strActualMacAddressWithColons) == false) &&
                            (strMacAddress.Equals(strActualMacAddressNoColons) == false) )
                        continue;

                    // If the NIC uses static IPs (DHCP disabled), DNS servers must be specified.
                    if (false == bActualDHCPEnabled)
                    {
                        // With static IPs an empty list is refused. With DHCP enabled, null or an
                        // empty array is passed on to WMI unchanged.
                        if (null == dnsServerIPAddresses || 0 == dnsServerIPAddresses.Length)
                        {
                            Trace.TraceError("IdVaultSvc SetDnsServersViaWmi aborted - no DNS servers specified w/ Static IPs.");
                            return false;
                        }
                    }

                    // Get the parameters required for changing the DNS Server Settings
                    ManagementBaseObject InputArgs = mo.GetMethodParameters("SetDNSServerSearchOrder");

                    // Assign the given list of DNS Servers as a property in
                    // the input parameter object
                    InputArgs["DNSServerSearchOrder"] = dnsServerIPAddresses;

                    // Invoke Method to change the DNS Server assignments
                    ManagementBaseObject SetInfo = mo.InvokeMethod("SetDNSServerSearchOrder", InputArgs, null);

                    if (null == SetInfo)
                    {
                        ServiceHelper.WriteEventLog("Unexpected null returned from WMI Method 'SetDNSServerSearchOrder'", EventLogEntryType.Error);
                        Trace.TraceError("IdVaultSvc SetDnsServersViaWmi got unexpected null returned from WMI Method 'SetDNSServerSearchOrder'");
                        return false;
                    }

                    // The return from the method invocation is a string we need to translate into
                    // our return value here.
                    string strWmiResult = SetInfo["returnValue"].ToString();

                    string strRetMessage;
                    // The message is dropped here. Only the success flag reaches the caller.
                    bool bIsSuccessfulResult = TranslateWmiResultString(strWmiResult, out strRetMessage);

                    return bIsSuccessfulResult;
                }

                // Reached only when no adapter matched both ids.
                Trace.TraceError(String.Format("IdVaultSvc - SetDnsServersViaWmi found no match for the NIC with MAC Address: {0} .", strMacAddress));
                return false;

            }
            catch (Exception ex)
            {
                ServiceHelper.WriteEventLog("Exception while setting DNS Server Search Order: " + ex.Message, EventLogEntryType.Error);
                Trace.TraceError("IdVaultSvc - SetDnsServersViaWmi got exception while setting DNS Server Search Order: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Takes the string returned from a WML manipulation on DNS Servering
        /// and translates it into a bool indicator of success (or none) and out parameter of a message string
        /// </summary>
        /// <param name="strResult"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        public static bool TranslateWmiResultString(string strResult, out string strMessage)
        {
            int nResult;

            try
            {
                // Convert.ToInt32 returns 0 for a null string, so a null result counts as success.
                // For example, "1" returns true (effective after reboot) and "91" returns false.
                nResult = Convert.ToInt32(strResult);
            }
            catch
            {
                // Did we get anything but an integer result?
                // Thats doesn't jibe with the documentation...
                nResult = int.MaxValue;
            }

            // from the documentation of this method, the error codes are meant to be...
            switch (nResult)
            {
                case 0: strMessage = string.Format("Successfully changed DNS Server Settings."); break;
                case 1: strMessage = string.Format("Successfully changed DNS Server Settings (effective after Reboot)."); break;
                case 91: strMessage = "Failed to set DNS Server Settings due to lack of priveleges."; break;
                // int.MaxValue also marks input that could not be parsed, so a real result of that
                // value gets the same message.
                case int.MaxValue:
                    strMessage = "Could not translate the WMI result string into an integer."; break;
                default: strMessage = "Failed with WMI Error Code " + strResult; break;
            }

            // return value indicates success that was effective now, or effective after reboot
            return (nResult==0) || (nResult==1);
        }


		/// <summary>
		/// Write the given set of DNS Servers into the registry as opposed to using the 
		/// WMI interface.
		/// </summary>
		/// <param name="strNicId"></param>
		/// <param name="dnsServerIPAddresses"></param>
		/// <returns></returns>
		public static bool SetDnsServersViaRegistry(string strNicId, string[] dnsServerIPAddresses)
		{
			//Get the base key for tcpip binding (read more: http://technet.microsoft.com/en-us/library/cc959782.aspx)
			string strBaseKey = "SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\" + strNicId;

			// Returns false when the interface key is missing. A lack of write access throws and
			// also ends in false.
			try
			{
				//Open the base key
				using (RegistryKey regKeyBase = Registry.LocalMachine.OpenSubKey(strBaseKey, true))
				{
					if (null != regKeyBase)
					{
						//Create servers string from server array
						string strServers = "";
						if (dnsServerIPAddresses != null && dnsServerIPAddresses.Length > 0 && !string.IsNullOrEmpty(dnsServerIPAddresses[0]))
						{
							foreach (string server in dnsServerIPAddresses)
							{
								strServers += server + ",";
							}
							// TrimEnd removes every trailing comma, including those left by empty
							// entries at the end.
							strServers = strServers.TrimEnd(',');
						}

						//Set up the server string
						regKeyBase.SetValue("NameServer", strServers);
						// Returns true once the value is written, whatever it holds.
						return true;
					}
				}

				return false;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.TraceError("SetDnsServersViaRegistry caught exception for nic " + strNicId + "  ex.Messsage was: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Simple check to see if the given NIC has muliple adapters ... indicate such with a few sub-keys for this NIC
		/// </summary>
		/// <param name="strNicId"></param>
		/// <returns></returns>
		public static bool IsNicSupportsMultipleConfigs(string strNicId)
		{
			// Returns true if DhcpNetworkHint exists on the interface key, whatever its value.
			// Subkeys are not checked.
			try
			{
				//Get the base key for tcpip binding (read more: http://technet.microsoft.com/en-us/library/cc959782.aspx)
				string strBaseKey = "SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\" + strNicId;

				//Open the base key
				using (RegistryKey regKeyBase = Registry.LocalMachine.OpenSubKey(strBaseKey, false))
				{
					if (null != regKeyBase)
					{
						// Probe the registry key for the DHCP network hint
                        object objKey = regKeyBase.GetValue("DhcpNetworkHint");
                        if (null != objKey)
							return true;
					}
				}

				return false;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.TraceError("IsNicSupportsMultipleConfigs caught exception: " + ex.Message);

				return false;
			}
		}

		/// <summary>
		/// Blanks NameServer in each direct subkey that has both NameServer and DhcpNetworkHint;
		/// NameServer on the interface key itself is left alone. Returns true if at least one
		/// subkey was cleared. An exception returns false even if some subkeys were already
		/// cleared.
		/// </summary>
		public static bool ClearDnssecServersForMultipleConfigs(string strNicId)
		{
			bool bDidClear = false;

			//Get the base key for tcpip binding (read more: http://technet.microsoft.com/en-us/library/cc959782.aspx)
			string strBaseKey = "SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\" + strNicId;

			try
			{
				//Open the base key
				using (RegistryKey regKeyBase = Registry.LocalMachine.OpenSubKey(strBaseKey, true))
				{
					if (null != regKeyBase)
					{
						string[] SubKeyNames = regKeyBase.GetSubKeyNames();
						foreach (string subKeyName in SubKeyNames)
						{
							using (RegistryKey regKey = regKeyBase.OpenSubKey(subKeyName, true))
							{
								if (regKey != null)
								{
									if ((regKey.GetValue("NameServer") != null) && (regKey.GetValue("DhcpNetworkHint") != null))
									{
										regKey.SetValue("NameServer", "");
										bDidClear = true;
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.TraceError("ClearDnssecServersForMultipleConfigs caught exception w/ Message = " + ex.Message);
				return false;
			}

			return bDidClear;
		}


		/// <summary>
		/// Check if the DNS Servers of the given NetworkInterface are overridden DHCP-assigned with something else
		/// </summary>
		/// <returns></returns>
		public static bool AreDnsServersOverridden(NetworkInterface nic)
		{
			// Any non-empty NameServer on the interface key counts as overridden. A null nic
			// throws and returns false.
			try
			{
				string strNicId = nic.Id;

				//Get the base key for tcpip binding (read more: http://technet.microsoft.com/en-us/library/cc959782.aspx)
				string strBaseKey = "SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\" + strNicId;

				//Open the base key
				using (RegistryKey regKeyBase = Registry.LocalMachine.OpenSubKey(strBaseKey, false))
				{
					if (null != regKeyBase)
					{
						// Probe Registry for key associated w/ server names
						object objKey = regKeyBase.GetValue("NameServer");
						string strServers = (null == objKey) ? null : objKey.ToString();

						// any non-empty string here indicates there IS in fact an overridden list for this nic
						if (!string.IsNullOrEmpty(strServers))
							return true;
					}
				}

				return false;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.TraceError("AreDnsServersOverridden caught exception w/ Message = " + ex.Message);

				return false;
			}
		}

		/// <summary>
		/// Check whether the registry shows the given dnssec servers as contianed the list of name servers ... 
		/// as overriden ones to the ISP's settings
		/// </summary>
		/// <param name="strNicId"></param>
		/// <param name="strDnssecServer1"></param>
		/// <param name="strDnssecServer2"></param>
		/// <returns></returns>
		public static bool IsUsingDnssecAsStaticOverridesToDhcp(string strNicId, string strDnssecServer1, string strDnssecServer2)
		{
			try
			{
				//Get the base key for tcpip binding (read more: http://technet.microsoft.com/en-us/library/cc959782.aspx)
				string strBaseKey = "SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\" + strNicId;

				//Open the base key
				using (RegistryKey regKeyBase = Registry.LocalMachine.OpenSubKey(strBaseKey))
				{
					if (null != regKeyBase)
					{
						// Probe Registry for key associated w/ server names
						object objKey = regKeyBase.GetValue("NameServer");
						string strServers = (null == objKey) ? null : objKey.ToString();

						// are both these dns servers listed? The list is comma separated.
						if (!string.IsNullOrEmpty(strServers) &&
								Array.IndexOf(strServers.Split(','), strDnssecServer1) >= 0 &&
								Array.IndexOf(strServers.Split(','), strDnssecServer2) >= 0)
						{
							return true;
						}
					}
				}

				return false;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.TraceError("IsUsingDnssecAsStaticOverridesToDhcp caught exception examining registry for nic " + strNicId + "  ex.Messsage was: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// IsActiveNic - Active is a nic with live netconnection of signal level
		/// </summary>
		/// <returns></returns>
		public static bool IsActiveNic(string strNicId)
		{
		    // The id must match exactly, including case, and the adapter must be Up.
		    foreach (NetworkInterface NicInfo in NetworkInterface.GetAllNetworkInterfaces())
		    {
		        if ((NicInfo.OperationalStatus.Equals(OperationalStatus.Up)) &&
		            (NicInfo.Id.Equals(strNicId)))
		        {
		            return true;
		        }
		    }

		    return false;
		}

		/// <summary>
		/// FlushAndRegisterDNS
		/// </summary>
		public static void FlushAndRegisterDNS()
		{
			System.Diagnostics.Trace.TraceInformation("Entered FlushAndRegisterDns");

            try
            {
                Process ProcFlushDns = new Process();
                ProcFlushDns.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            	ProcFlushDns.StartInfo.UseShellExecute = false;
                ProcFlushDns.StartInfo.FileName = "ipconfig.exe";
                ProcFlushDns.StartInfo.Arguments = "/flushdns";
                ProcFlushDns.Start();
                // The flush is awaited for at most 2000 ms before registration starts. If it runs
                // longer, both commands run at once. /registerdns is not awaited, so the method
                // returns while it may still be running.
                ProcFlushDns.WaitForExit(1000*2);
                ProcFlushDns.Dispose();

                Process ProcRegDns = new Process();
                ProcRegDns.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				ProcRegDns.StartInfo.UseShellExecute = false;
                ProcRegDns.StartInfo.FileName = "ipconfig.exe";
                ProcRegDns.StartInfo.Arguments = "/registerdns";
                ProcRegDns.Start();
                ProcRegDns.Dispose();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("FlushAndRegisterDns caught an exeption w/ Message= " + ex.Message);
            }
		}
    }
}
