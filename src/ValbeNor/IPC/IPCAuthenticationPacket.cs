/*
 * Packs process and window identifiers plus a session ID into a tab-separated string and reads
 * them back. The six fields keep a fixed order, which both Serialize and DeSerialize rely on.
 */
using System;

namespace MellaTor.ValbeNor.IPC
{
	class IPCAuthenticationPacket
	{
		public IPCAuthenticationPacket()
		{
			// -1 marks each numeric field as not yet set.
			ProcessId = ProcessHandle = WindowMessengerHandle = BrowserWindowHandle = -1;
		}

		public int ProcessId { get; set; }
		public int ProcessHandle { get; set; }
		public string ProcessName { get; set; }
		public int WindowMessengerHandle { get; set; }
		public int BrowserWindowHandle { get; set; }
		public string SessionId { get; set; }

		static char separator = '\t';

		static public string Serialize(IPCAuthenticationPacket packet)
		{
			if (packet == null)
			{
				return null;
			}

			// For example, ProcessId 12, ProcessHandle 34, name "app", handles 56 and 78, and
			// session "s1" give "12\t34\tapp\t56\t78\ts1". A null string field becomes empty.
			return packet.ProcessId.ToString() + separator +
				   packet.ProcessHandle + separator +
				   packet.ProcessName + separator +
				   packet.WindowMessengerHandle + separator +
				   packet.BrowserWindowHandle  + separator +
				   packet.SessionId;
		}

		static public IPCAuthenticationPacket DeSerialize(string serializedData)
		{
			if (String.IsNullOrEmpty(serializedData))
			{
				return null;
			}

			IPCAuthenticationPacket retVal = new IPCAuthenticationPacket();
			// At least six fields are needed, or an IndexOutOfRangeException is thrown. A
			// non-numeric number field throws FormatException. A tab inside ProcessName shifts
			// every later field, and fields past the sixth are ignored.
			string[] words = serializedData.Split(separator);
			retVal.ProcessId = Int32.Parse(words[0]);
			retVal.ProcessHandle = Int32.Parse(words[1]);
			retVal.ProcessName = words[2];
			retVal.WindowMessengerHandle = Int32.Parse(words[3]);
			retVal.BrowserWindowHandle = Int32.Parse(words[4]);
			retVal.SessionId = words[5];

			return retVal;
		}
	}
}
