// Stand-in for the maker's PIN-store web service and its client. The real service keeps each
// vault's PIN and data key on the maker's servers; this one keeps them in files in a folder of
// this machine (LocalApplicationData/MellaTor/PINStore, one file a vault). It registers a vault's
// public key and PIN, checks the vault's signature and the PIN on every call, counts wrong PINs
// and locks the vault after MaxTries of them, and hands back the vault's data key wrapped with the
// vault's public key.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace MellaTor.WebServiceProxies
{
    public class PINStoreClientAccess
    {
        public const int MaxTries = 3;

        private readonly WCFPerformanceLogger performanceLogger;

        public PINStoreClientAccess(string userName, string password, bool secureChannel, WCFPerformanceLogger performanceLogger)
        {
            this.performanceLogger = performanceLogger;
        }

        public static string StoreFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MellaTor", "PINStore"); }
        }

        /// <summary>
        /// Registers a new vault with its public key and first PIN, and makes its data key.
        /// </summary>
        public void CreatePIN(string publicKeyXml, Guid tokenId, string pin)
        {
            Call("CreatePIN", () =>
            {
                byte[] dataKey = new byte[32];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(dataKey);
                }

                XmlDocument record = new XmlDocument();
                XmlElement root = record.CreateElement("PINStoreRecord");
                record.AppendChild(root);
                root.SetAttribute("PublicKey", publicKeyXml);
                root.SetAttribute("DataKey", Convert.ToBase64String(dataKey));
                root.SetAttribute("TriesLeft", MaxTries.ToString());
                SetPin(root, pin);
                Directory.CreateDirectory(StoreFolder);
                record.Save(RecordPath(tokenId));
                return true;
            });
        }

        public void ChangePIN(Guid tokenId, byte[] signature, string oldPin, string newPin)
        {
            Call("ChangePIN", () =>
            {
                XmlDocument record = CheckCaller(tokenId, signature, oldPin);
                SetPin(record.DocumentElement, newPin);
                record.Save(RecordPath(tokenId));
                return true;
            });
        }

        /// <summary>
        /// The vault's data key, wrapped with the vault's public key.
        /// </summary>
        public byte[] GetDataKey(Guid tokenId, byte[] signature, string pin)
        {
            return Call("GetDataKey", () =>
            {
                XmlElement root = CheckCaller(tokenId, signature, pin).DocumentElement;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(root.GetAttribute("PublicKey"));
                    return new RSAPKCS1KeyExchangeFormatter(rsa).CreateKeyExchange(Convert.FromBase64String(root.GetAttribute("DataKey")));
                }
            });
        }

        public void Close()
        {
        }

        private static string RecordPath(Guid tokenId)
        {
            return Path.Combine(StoreFolder, tokenId.ToString() + ".xml");
        }

        private static void SetPin(XmlElement root, string pin)
        {
            root.SetAttribute("PinHash", HashPin(pin, root.GetAttribute("PublicKey")));
        }

        private static string HashPin(string pin, string salt)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + pin)));
            }
        }

        /// <summary>
        /// Checks that the vault signed its id with its key and that the PIN is right. A wrong PIN
        /// costs a try; with none left the vault stays locked.
        /// </summary>
        private static XmlDocument CheckCaller(Guid tokenId, byte[] signature, string pin)
        {
            string path = RecordPath(tokenId);
            if (!File.Exists(path))
            {
                throw new UnknownTokenException("The PIN store knows no vault " + tokenId);
            }

            XmlDocument record = new XmlDocument();
            record.Load(path);
            XmlElement root = record.DocumentElement;

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(root.GetAttribute("PublicKey"));
                if (signature == null || !rsa.VerifyData(Encoding.ASCII.GetBytes(tokenId.ToString()), new SHA1CryptoServiceProvider(), signature))
                {
                    throw new InvalidSignatureException("The vault's signature does not verify.");
                }
            }

            int triesLeft = int.Parse(root.GetAttribute("TriesLeft"));
            if (triesLeft <= 0)
            {
                throw new TokenLockedException("The vault is locked after too many wrong PINs.");
            }

            if (root.GetAttribute("PinHash") != HashPin(pin, root.GetAttribute("PublicKey")))
            {
                root.SetAttribute("TriesLeft", (triesLeft - 1).ToString());
                record.Save(path);
                if (triesLeft - 1 == 0)
                {
                    throw new TokenLockedException("The vault is locked after too many wrong PINs.");
                }
                throw new InvalidPINException("Wrong PIN, " + (triesLeft - 1) + " tries left.", triesLeft - 1);
            }

            root.SetAttribute("TriesLeft", MaxTries.ToString());
            record.Save(path);
            return record;
        }

        private T Call<T>(string operation, Func<T> call)
        {
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                return call();
            }
            finally
            {
                if (performanceLogger != null)
                {
                    performanceLogger.Report((int)watch.ElapsedMilliseconds, "PINStore." + operation);
                }
            }
        }
    }

    /// <summary>
    /// Reports the PIN-store calls that take longer than the threshold.
    /// </summary>
    public class WCFPerformanceLogger
    {
        private readonly int thresholdMillisec;
        private readonly Action<int, string> slowCallCallback;

        public WCFPerformanceLogger(int thresholdMillisec, Action<int, string> slowCallCallback)
        {
            this.thresholdMillisec = thresholdMillisec;
            this.slowCallCallback = slowCallCallback;
        }

        public void Report(int callTimeMillisec, string message)
        {
            if (callTimeMillisec > thresholdMillisec && slowCallCallback != null)
            {
                slowCallCallback(callTimeMillisec, message);
            }
        }
    }

    /// <summary>
    /// The PIN store's clock check. The store stand-in runs on this machine's clock, so the local
    /// clock is never off from it.
    /// </summary>
    public static class WindowsTime
    {
        public static bool GetIsLocalOffsetTooLarge()
        {
            return false;
        }
    }

    public class TokenLockedException : ApplicationException
    {
        public TokenLockedException(string message) : base(message) { }
    }

    public class TimeOffsetTooLargerException : ApplicationException
    {
        public TimeOffsetTooLargerException() : base("The local clock is too far off the PIN store's clock.") { }
    }

    public class InvalidPINException : ApplicationException
    {
        public InvalidPINException(string message, int triesLeft) : base(message)
        {
            TriesLeft = triesLeft;
        }

        public int TriesLeft { get; private set; }
    }

    public class InvalidSignatureException : ApplicationException
    {
        public InvalidSignatureException(string message) : base(message) { }
    }

    public class UnknownTokenException : ApplicationException
    {
        public UnknownTokenException(string message) : base(message) { }
    }
}
