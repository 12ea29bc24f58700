/*
 * Holds one account's secret record and turns it to and from bytes. DataAsBytes writes a version
 * byte, the sign-on address, the needs flags as a 32-bit unsigned number, the password, the user
 * name and the option. The byte constructor reads them back in that same order, so the two must
 * change together. A null address or password is written through WriteString as null and read back
 * as null. The record's id is not among the bytes: SearchAttribute is made from it, and IsSecure
 * marks the item as holding secrets.
 */
using System;
using System.IO;
using System.Security;

using MellaTor.IdVaultCore.DataStore;
using MellaTor.IdVaultCore.TokenModel.Devices;
using MellaTor.IdVaultCore.Utils;

namespace MellaTor.IdVaultCore.TokenModel.TokenDataFormatter
{
    /// <summary>
    /// The secret part of an account, kept secure under its id: the sign-on address, the site's
    /// needs, the password, the user name and the account's options.
    /// </summary>
    public class SiteElementDataItem : IDVaultDataItem
    {
        /// <summary>
        /// DataAsBytes writes this as the first byte, and the byte constructor hands it to
        /// DataItemStream.OpenReader, so it must change whenever the field layout does.
        /// </summary>
        protected const byte CURRENT_VERSION = 1;

        private readonly DatabaseId databaseId;
        private readonly Uri uri;
        private readonly SiteInfo.SignOnNeeds needs;
        private readonly SecureString password;
        private readonly string username;
        private readonly string option;

        public SiteElementDataItem(DatabaseId databaseId, Uri uri, SiteInfo.SignOnNeeds needs, SecureString password, string username, string option)
            : base(TokenDataType.idSiteElements)
        {
            this.databaseId = databaseId;
            this.uri = uri;
            this.needs = needs;
            this.password = password;
            this.username = username;
            this.option = option;
        }

        /// <summary>
        /// The id must be passed in because the bytes don't carry it; use the one the data was
        /// stored under.
        /// </summary>
        public SiteElementDataItem(DatabaseId databaseId, byte[] data) : base(TokenDataType.idSiteElements)
        {
            this.databaseId = databaseId;
            using (BinaryReader reader = DataItemStream.OpenReader(data, CURRENT_VERSION, "site element"))
            {
                string address = DataItemStream.ReadString(reader);
                // new Uri throws on text that isn't an absolute address; DataAsBytes writes
                // AbsoluteUri, so its own output parses.
                uri = address == null ? null : new Uri(address);
                needs = (SiteInfo.SignOnNeeds)reader.ReadUInt32();
                string passwordText = DataItemStream.ReadString(reader);
                password = passwordText == null ? null : SecureStringEx.ConvertToSecureString(passwordText);
                username = DataItemStream.ReadString(reader);
                option = DataItemStream.ReadString(reader);
            }
        }

        public DatabaseId DatabaseId { get { return databaseId; } }
        public Uri Uri { get { return uri; } }
        public SiteInfo.SignOnNeeds Needs { get { return needs; } }
        public SecureString Password { get { return password; } }
        public string Username { get { return username; } }
        public string Option { get { return option; } }

        protected override bool IsSecure
        {
            get { return true; }
        }

        protected override string SearchAttribute
        {
            get { return databaseId.ToString(); }
        }

        protected override byte[] DataAsBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(CURRENT_VERSION);
                DataItemStream.WriteString(writer, uri == null ? null : uri.AbsoluteUri);
                writer.Write((uint)needs);
                // The password is turned into a plain string to be written, so the returned bytes
                // hold it in the clear.
                DataItemStream.WriteString(writer, password == null ? null : SecureStringEx.ConvertToString(password));
                DataItemStream.WriteString(writer, username);
                DataItemStream.WriteString(writer, option);
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
