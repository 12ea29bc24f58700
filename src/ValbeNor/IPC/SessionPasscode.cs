/*
 * Builds a passcode string from the machine GUID followed by values taken from a counting routine.
 */
using MellaTor.IdVaultCore.Utils;

namespace MellaTor.ValbeNor.IPC
{
	class SessionPasscode
	{
		/// <summary>
		/// The loop visits positions 103, 106 and so on up to 148, which is 16 positions. Each
		/// value is followed by "~" and the whole list is appended to the machine GUID. The result
		/// is the same on every call on one machine.
		/// </summary>
		public static string GetSessionPassword()
		{
			// The IPC passcode should be unknown to in-proc "hijackers" eavesdropping on the IPC communication.
			string primeNumbers = "";
			for (int ind = 103; ind < 151; ind += 3)
			{
				primeNumbers += GetNthPrimeNumber(ind) + "~";
			}
			string sessionPasscode = TrackingIDs.GetMachineGUID() + primeNumbers;
			return sessionPasscode;
		}

		/// <summary>
		/// Counts candidates from 0 upward that pass IsPrimeNumber. It returns the candidate at
		/// which the count reaches primePosition, or the first candidate above 1000 if the count
		/// gets no further.
		/// </summary>
		static private int GetNthPrimeNumber(int primePosition)
		{
			int foundPrimes = 0;
			int candidate = 0;
			while (true)
			{
				if (IsPrimeNumber(candidate))
				{
					foundPrimes++;
				}
				if (foundPrimes == primePosition)
				{
					return candidate;
				}
				if (candidate > 1000)
				{
					return candidate;
				}
				candidate++;
			}
		}

		/// <summary>
		/// Returns false only when some divisor from 3 up to num minus 1 divides num evenly.
		/// </summary>
		static private bool IsPrimeNumber(long num)
		{
			bool isPrime = true;
			for (int i = 3; i < num; i++)
			{
				if (num % i == 0)
				{
					isPrime = false;
					break;
				}
			}
			return isPrime;
		}
	}
}
