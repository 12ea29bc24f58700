using System;
using System.Collections.Generic;
using System.Globalization;

namespace MellaTor.IdVaultCore.DataStore
{
    /// <summary>
    /// The id of an account. Its text is the site's id, "1768", and for the second to fourth
    /// account of one site the site's id with the account's number, "1768.2". Ids from the site
    /// database are DataStoreIdBase and above; the vault numbers the accounts of other sites 1, 2,
    /// 3 ... below it. ID is a number that differs for every account: the site's id, plus
    /// AccountNumberFactor for each account after the first.
    /// </summary>
    [Serializable]
    public class DatabaseId : IComparable<DatabaseId>, IComparable
    {
        public const int DataStoreIdBase = 100;
        public const int AccountNumberFactor = 1000000;
        private const char AccountSeparator = '.';

        private readonly int siteId;
        private readonly int accountNumber;

        public DatabaseId(string id)
        {
            string[] parts = id.Trim().Split(AccountSeparator);
            siteId = int.Parse(parts[0], CultureInfo.InvariantCulture);
            accountNumber = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 1;
        }

        private DatabaseId(int siteId, int accountNumber)
        {
            this.siteId = siteId;
            this.accountNumber = accountNumber;
        }

        /// <summary>
        /// The id of no account.
        /// </summary>
        public static DatabaseId NullId()
        {
            return new DatabaseId(0, 1);
        }

        public int ID
        {
            get { return siteId + (accountNumber - 1) * AccountNumberFactor; }
        }

        public bool IsSiteInDataStore()
        {
            return siteId >= DataStoreIdBase;
        }

        /// <summary>
        /// True when both ids are accounts of one site.
        /// </summary>
        public bool IsSameSecureSite(DatabaseId other)
        {
            return !ReferenceEquals(other, null) && other.siteId == siteId;
        }

        /// <summary>
        /// The ids the accounts of siteId's site may have, the site's own first.
        /// </summary>
        public static List<DatabaseId> GeneratePossibleIds(DatabaseId siteId)
        {
            List<DatabaseId> ids = new List<DatabaseId>();
            for (int account = 1; account <= AccountManager.AccountsManager.MAX_ACCOUNTS_PER_SITE; account++)
            {
                ids.Add(new DatabaseId(siteId.siteId, account));
            }
            return ids;
        }

        public override string ToString()
        {
            return accountNumber == 1
                ? siteId.ToString(CultureInfo.InvariantCulture)
                : siteId.ToString(CultureInfo.InvariantCulture) + AccountSeparator + accountNumber.ToString(CultureInfo.InvariantCulture);
        }

        public override bool Equals(object obj)
        {
            DatabaseId other = obj as DatabaseId;
            return !ReferenceEquals(other, null) && other.siteId == siteId && other.accountNumber == accountNumber;
        }

        public override int GetHashCode()
        {
            return ID;
        }

        public int CompareTo(DatabaseId other)
        {
            if (ReferenceEquals(other, null))
                return 1;
            int bySite = siteId.CompareTo(other.siteId);
            return bySite != 0 ? bySite : accountNumber.CompareTo(other.accountNumber);
        }

        int IComparable.CompareTo(object obj)
        {
            return CompareTo(obj as DatabaseId);
        }

        public static bool operator ==(DatabaseId left, DatabaseId right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(DatabaseId left, DatabaseId right)
        {
            return !(left == right);
        }
    }
}
