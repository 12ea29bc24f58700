using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MellaTor.CommonDotNET.Encryption;

namespace MellaTor.IdVaultCore.DataStore
{
    /// <summary>
    /// The site database: the sites the vault knows how to sign on to, and the addresses it
    /// trusts. Its data file holds, written with BinaryReader's types:
    /// <list type="bullet">
    /// <item>the text "MellaTorSiteData" and the format version (int, 1);</item>
    /// <item>the number of sites (int), then for each: id, display name, sign-on address (strings),
    /// category and needs (uint), option and good IPs (strings, empty for none);</item>
    /// <item>the number of trusted addresses (int), then each address (string);</item>
    /// <item>the signature of everything above with the store's key (RSA, PKCS#1), then its length
    /// (int).</item>
    /// </list>
    /// </summary>
    public abstract class DataStore
    {
        public const string SITE_INFO_DATA_FILE = "SiteInfo.dat";
        public const string FILE_MAGIC = "MellaTorSiteData";
        public const int FILE_VERSION = 1;

        private readonly DecryptionHelper decryptionHelper;
        private readonly Dictionary<DatabaseId, SiteInfo> sites = new Dictionary<DatabaseId, SiteInfo>();
        private readonly List<string> trustedIPs = new List<string>();
        private bool isValid;

        protected DataStore(DecryptionHelper decryptionHelper)
        {
            this.decryptionHelper = decryptionHelper;
        }

        /// <summary>
        /// Checks the data file and reads its sites. A file that is missing or does not verify
        /// throws, and the store stays invalid.
        /// </summary>
        public void Load()
        {
            isValid = false;
            ValidateDataStoreStructure();
            Validate();

            sites.Clear();
            foreach (SiteInfo site in GetAllSites(true))
            {
                sites[site.DatabaseId] = site;
            }
            isValid = true;
        }

        public abstract void Validate();

        protected abstract void ValidateDataStoreStructure();

        protected abstract SiteInfo[] GetAllSites(bool refresh);

        /// <summary>
        /// Checks the signature at the end of the data with the store's key.
        /// </summary>
        protected void Validate(BinaryReader reader)
        {
            byte[] data = ReadAll(reader);
            if (data.Length < sizeof(int))
            {
                throw new CorruptDataStoreException("The data store is too short to be signed.");
            }

            int signatureLength = BitConverter.ToInt32(data, data.Length - sizeof(int));
            int payloadLength = data.Length - sizeof(int) - signatureLength;
            if (signatureLength <= 0 || payloadLength < 0)
            {
                throw new CorruptDataStoreException("The data store has no signature.");
            }

            byte[] payload = new byte[payloadLength];
            byte[] signature = new byte[signatureLength];
            Array.Copy(data, 0, payload, 0, payloadLength);
            Array.Copy(data, payloadLength, signature, 0, signatureLength);
            if (!decryptionHelper.VerifyData(payload, signature))
            {
                SetInvalid();
                throw new CorruptDataStoreException("The data store's signature does not verify.");
            }
        }

        protected void SetInvalid()
        {
            isValid = false;
        }

        /// <summary>
        /// Reads the sites, and keeps the trusted addresses, of a data file already validated.
        /// </summary>
        protected SiteInfo[] GetAllSites(BinaryReader reader, bool refresh)
        {
            if (reader.ReadString() != FILE_MAGIC || reader.ReadInt32() != FILE_VERSION)
            {
                throw new InvalidDataStoreException("Not a site data file of a known version.");
            }

            int count = reader.ReadInt32();
            SiteInfo[] result = new SiteInfo[count];
            for (int i = 0; i < count; i++)
            {
                DatabaseId id = new DatabaseId(reader.ReadString());
                string displayName = reader.ReadString();
                Uri signOnUri = new Uri(reader.ReadString());
                SiteInfo.SiteCategory category = (SiteInfo.SiteCategory)reader.ReadUInt32();
                SiteInfo.SignOnNeeds needs = (SiteInfo.SignOnNeeds)reader.ReadUInt32();
                SiteInfo site = new SiteInfo(displayName, signOnUri, id, category, needs);
                string option = reader.ReadString();
                site.Option = option.Length == 0 ? null : option;
                string goodIPs = reader.ReadString();
                site.GoodIPs = goodIPs.Length == 0 ? null : goodIPs;
                site.IsTrivial = site.Option == null;
                result[i] = site;
            }

            if (refresh)
            {
                trustedIPs.Clear();
                int trustedCount = reader.ReadInt32();
                for (int i = 0; i < trustedCount; i++)
                {
                    trustedIPs.Add(reader.ReadString());
                }
            }
            return result;
        }

        /// <summary>
        /// The site with that id; null for a site the database does not hold.
        /// </summary>
        public SiteInfo GetSecureSite(DatabaseId id)
        {
            CheckValid();
            SiteInfo site;
            return sites.TryGetValue(id, out site) ? (SiteInfo)site.Clone() : null;
        }

        public bool IsTrustedIP(string ip)
        {
            CheckValid();
            return trustedIPs.Contains(ip);
        }

        private void CheckValid()
        {
            if (!isValid)
            {
                throw new InvalidDataStoreException("The data store is not valid.");
            }
        }

        private static byte[] ReadAll(BinaryReader reader)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                reader.BaseStream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }

    public class CorruptDataStoreException : ApplicationException
    {
        public CorruptDataStoreException(string msg) : base(msg) { }
        public CorruptDataStoreException(string msg, Exception innerException) : base(msg, innerException) { }
    }

    public class InvalidDataStoreException : ApplicationException
    {
        public InvalidDataStoreException(string msg) : base(msg) { }
    }

    public class IsolatedStorageCopyFailedException : ApplicationException
    {
        public IsolatedStorageCopyFailedException(string msg, Exception innerException) : base(msg, innerException) { }
    }
}
