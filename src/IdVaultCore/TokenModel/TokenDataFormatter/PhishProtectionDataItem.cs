/*
 * Keeps salted password hashes for site-database accounts, keyed by DatabaseId, and converts them
 * to and from the byte layout the vault stores. A new item gets a fresh random 16-byte salt and
 * SHA2_256 as its hash type. An item built from bytes restores the hash type, salt and pairs from
 * that layout. DataAsBytes writes the same layout back: version byte, hash-type byte, salt length
 * and salt, count, then each id as a DataItemStream string followed by the hash length and hash
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

using MellaTor.CommonDotNET.Encryption;
using MellaTor.IdVaultCore.DataStore;
using MellaTor.IdVaultCore.TokenModel.Devices;

namespace MellaTor.IdVaultCore.TokenModel.TokenDataFormatter
{
    /// <summary>
    /// The salted hashes of the passwords of the vault's site-database accounts, by account id,
    /// which phishing protection compares what a page sends with. Stored as a version byte, the
    /// hash type, the salt, and the id and hash of each account.
    /// </summary>
    public class PhishProtectionDataItem : IDVaultDataItem
    {
        /// <summary>
        /// Checked as the first byte by DataItemStream.OpenReader; any other first byte, as well as
        /// null or empty data, throws DataItemIncompatibleFormatException.
        /// </summary>
        protected const byte CURRENT_VERSION = 1;
        private const int SALT_LENGTH = 16;

        private readonly Dictionary<DatabaseId, byte[]> dbIdPasswordPairs = new Dictionary<DatabaseId, byte[]>();
        private readonly EncryptionUtil.HashType hashType;
        private readonly byte[] salt;

        /// <summary>
        /// An empty list with a new random salt.
        /// </summary>
        public PhishProtectionDataItem() : base(TokenDataType.idPhishingProtection)
        {
            hashType = EncryptionUtil.HashType.SHA2_256;
            salt = new byte[SALT_LENGTH];
            // The salt comes from the cryptographic random number generator, not System.Random.
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
        }

        public PhishProtectionDataItem(byte[] data) : base(TokenDataType.idPhishingProtection)
        {
            using (BinaryReader reader = DataItemStream.OpenReader(data, CURRENT_VERSION, "phishing protection"))
            {
                hashType = (EncryptionUtil.HashType)reader.ReadByte();
                // The salt length is read from the data, so an item stored with a different salt
                // size still loads.
                salt = reader.ReadBytes(reader.ReadInt32());
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    DatabaseId databaseId = new DatabaseId(DataItemStream.ReadString(reader));
                    // A duplicate id in the data overwrites the earlier entry, so the last hash
                    // for that id wins.
                    dbIdPasswordPairs[databaseId] = reader.ReadBytes(reader.ReadInt32());
                }
            }
        }

        public Dictionary<DatabaseId, byte[]> DbIdPasswordPairs { get { return dbIdPasswordPairs; } }
        public EncryptionUtil.HashType HashType { get { return hashType; } }
        public byte[] Salt { get { return salt; } }

        /// <summary>
        /// Adding an id that is already present replaces its hash. The array is stored by
        /// reference, so Dispose will zero the caller's array too.
        /// </summary>
        public void Add(DatabaseId databaseId, byte[] passwordHash)
        {
            dbIdPasswordPairs[databaseId] = passwordHash;
        }

        public void Remove(DatabaseId databaseId)
        {
            // Removing an id that is not present does nothing.
            dbIdPasswordPairs.Remove(databaseId);
        }

        public override void Dispose()
        {
            // Every hash array is zeroed in place, including arrays callers still hold through
            // DbIdPasswordPairs or passed to Add; the dictionary is then emptied.
            foreach (byte[] hash in dbIdPasswordPairs.Values)
            {
                Array.Clear(hash, 0, hash.Length);
            }
            dbIdPasswordPairs.Clear();
        }

        protected override bool IsSecure
        {
            get { return false; }
        }

        protected override string SearchAttribute
        {
            get { return "idPhishingProtection"; }
        }

        protected override byte[] DataAsBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // An empty item serializes to 26 bytes: 1 version + 1 hash type + 4 salt length +
                // 16 salt + 4 count. One account with id "ab" and a 32-byte hash adds 4+2 for the
                // id and 4+32 for the hash, giving 68.
                writer.Write(CURRENT_VERSION);
                writer.Write((byte)hashType);
                writer.Write(salt.Length);
                writer.Write(salt);
                writer.Write(dbIdPasswordPairs.Count);
                // Pairs are written in the dictionary's enumeration order; reading rebuilds the
                // dictionary, so the order does not matter.
                foreach (KeyValuePair<DatabaseId, byte[]> pair in dbIdPasswordPairs)
                {
                    DataItemStream.WriteString(writer, pair.Key.ToString());
                    writer.Write(pair.Value.Length);
                    writer.Write(pair.Value);
                }
                // Flushed so all written bytes are in the stream before ToArray copies it.
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
