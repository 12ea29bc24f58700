/*
 * Identifies a sign-on page by hashing its host and path, so addresses that differ only in scheme,
 * port, query or fragment share one value. The hash is kept as upper-case hex text, and ToString,
 * Parse, equality, hashing and both operators all work on that text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MellaTor.IdVaultCore.DataStore
{
    /// <summary>
    /// Identifies a sign-on page: the SHA-1 of its lower-case host and path, in hex.
    /// </summary>
    [Serializable]
    public class SiteHash
    {
        private readonly string hash;

        public SiteHash(Uri signOnUri)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] digest = sha1.ComputeHash(Encoding.UTF8.GetBytes((signOnUri.Host + signOnUri.AbsolutePath).ToLowerInvariant()));
                // BitConverter gives "AB-CD-…"; dropping the dashes leaves 40 upper-case hex
                // digits for the 20-byte digest.
                hash = BitConverter.ToString(digest).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Keeps the text as given, so it equals a computed hash only when it matches ToString's
        /// upper-case form exactly.
        /// </summary>
        private SiteHash(string hash)
        {
            this.hash = hash;
        }

        /// <summary>
        /// Reads back the text of ToString.
        /// </summary>
        public static SiteHash Parse(string hash)
        {
            return new SiteHash(hash);
        }

        public override string ToString()
        {
            return hash;
        }

        public override bool Equals(object obj)
        {
            SiteHash other = obj as SiteHash;
            // The cast yields null for null or any other type, which makes the result false; the
            // text comparison is ordinal and case-sensitive.
            return !ReferenceEquals(other, null) && other.hash == hash;
        }

        public override int GetHashCode()
        {
            return hash.GetHashCode();
        }

        public static bool operator ==(SiteHash left, SiteHash right)
        {
            // Two nulls are equal, and one null is unequal to any instance.
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(SiteHash left, SiteHash right)
        {
            return !(left == right);
        }
    }
}
