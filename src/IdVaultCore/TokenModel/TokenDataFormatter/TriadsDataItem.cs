/*
 * Keeps the public list of accounts and turns it to and from bytes. DataAsBytes writes a version
 * byte, the entry count, then five fields per entry: site hash text, account id text, display
 * name, partial flag and host. The byte constructor reads the same sequence back into AccountTriad
 * objects. The list is handed out through FavoriteTriads and can be changed there, so the bytes
 * reflect its contents at the moment DataAsBytes runs.
 */
using System;
using System.Collections.Generic;
using System.IO;

using MellaTor.IdVaultCore.DataStore;
using MellaTor.IdVaultCore.TokenModel.Devices;

namespace MellaTor.IdVaultCore.TokenModel.TokenDataFormatter
{
    /// <summary>
    /// The public list of the vault's accounts ("idNamePairs"): for each, the sign-on page's hash,
    /// the account id, its display name, whether it was only partly created, and the site's host.
    /// </summary>
    public class TriadsDataItem : IDVaultDataItem
    {
        protected const byte CURRENT_VERSION = 1;
        /// <summary>
        /// Also the SearchAttribute of every instance.
        /// </summary>
        public const string Key = "idNamePairs";

        /// <summary>
        /// Only the byte constructor fills this here; the empty constructor leaves it empty.
        /// </summary>
        private readonly List<AccountTriad> favoriteTriads = new List<AccountTriad>();

        public TriadsDataItem() : base(TokenDataType.idDisplayNameTriads)
        {
        }

        public TriadsDataItem(byte[] data) : base(TokenDataType.idDisplayNameTriads)
        {
            using (BinaryReader reader = DataItemStream.OpenReader(data, CURRENT_VERSION, "account list"))
            {
                // Read as the 32-bit signed count that DataAsBytes writes; zero or a negative
                // number reads no entries.
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string hash = DataItemStream.ReadString(reader);
                    DatabaseId databaseId = new DatabaseId(DataItemStream.ReadString(reader));
                    string displayName = DataItemStream.ReadString(reader);
                    bool isPartial = reader.ReadBoolean();
                    string host = DataItemStream.ReadString(reader);
                    // A null hash string gives a null siteId; any other string goes through
                    // SiteHash.Parse.
                    favoriteTriads.Add(new AccountTriad(hash == null ? null : SiteHash.Parse(hash), databaseId, displayName, isPartial, host));
                }
            }
        }

        public List<AccountTriad> FavoriteTriads { get { return favoriteTriads; } }

        protected override bool IsSecure
        {
            get { return false; }
        }

        protected override string SearchAttribute
        {
            get { return Key; }
        }

        protected override byte[] DataAsBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(CURRENT_VERSION);
                writer.Write(favoriteTriads.Count);
                foreach (AccountTriad triad in favoriteTriads)
                {
                    DataItemStream.WriteString(writer, triad.siteId == null ? null : triad.siteId.ToString());
                    // databaseId has no null check here, unlike siteId, so every triad in the list
                    // needs one.
                    DataItemStream.WriteString(writer, triad.databaseId.ToString());
                    DataItemStream.WriteString(writer, triad.displayName);
                    writer.Write(triad.isPartial);
                    DataItemStream.WriteString(writer, triad.host);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }
    }

    /// <summary>
    /// One account in the public list.
    /// </summary>
    public class AccountTriad
    {
        /// <summary>
        /// Public fields, read directly by TriadsDataItem.DataAsBytes.
        /// </summary>
        public SiteHash siteId;
        public DatabaseId databaseId;
        public string displayName;
        public bool isPartial;
        public string host;

        public AccountTriad(SiteHash siteId, DatabaseId databaseId, string displayName, bool isPartial, string host)
        {
            this.siteId = siteId;
            this.databaseId = databaseId;
            this.displayName = displayName;
            this.isPartial = isPartial;
            this.host = host;
        }

        /// <summary>
        /// For an account that is not partial.
        /// </summary>
        public AccountTriad(SiteHash siteId, DatabaseId databaseId, string displayName, string host)
            : this(siteId, databaseId, displayName, false, host)
        {
        }
    }
}
