/*
 * Holds one stored sign-on site: its display name, category, sign-on address, behaviour flags and
 * a list of known good IP addresses. The constructor strips empty query parameters from the
 * sign-on address before storing it, while the site hash is built from the address as passed in.
 * ReplaceIPs writes the good-address list as one space-separated string. CheckValidSignOnUri later
 * splits that string and checks each current IPv4 address of the host against it, either by exact
 * text or through IPCheckInRange, and throws on the first address that matches nothing.
 */
using System;
using System.Net;
using System.Text;
using System.Collections.Generic;
using MellaTor.IdVaultCore.DomainName;
using MellaTor.IdVaultCore.Utils;

namespace MellaTor.IdVaultCore.DataStore {
    [Serializable]
    public class SiteInfo : Cloneable, ISiteInfo {
        /// <summary>
        /// Each member is a single bit, so a site can combine any of them with bitwise OR; none
        /// means no special handling.
        /// </summary>
        [Flags]
        public enum SignOnNeeds : uint {
            none = 0,
            multiPage = 0x00000001,
            cookies = 0x00000002,
            grabWindow = 0x00000004,
            passMark = 0x00000008,
            noDomainChk= 0x00000010,
            noFlash = 0x00000020,
            unknownPageTimeout = 0x00000040,
            useFirstDocComplete = 0x00000080,
            previewDelay = 0x00000100,
            unknownFirstPageTimeout = 0x00000200,
            needsRefresh = 0x00000400,
            noHTTPScheck = 0x00000800,
            noSubmitPageOnDLE = 0x00001000
        }
        public enum SiteCategory: uint { Bank, CreditUnion, Broker, CreditCards, Shopping, Other } // this is persistent over time
#region private members
        /// <summary>
        /// Identifies the site's record; CheckValidSignOnUri only runs its IP check when this says
        /// the site is in the data store.
        /// </summary>
        DatabaseId databaseId;
        bool isTrivial;
        SiteHash hash;
        SiteCategory category;
        string displayName;
        string signOnUri;
        string option;
        SignOnNeeds signOnNeed;
        /// <summary>
        /// Space-separated entries, each either an exact IPv4 address or a "from-to" range; null or
        /// empty turns the IP check off.
        /// </summary>
        string goodIPs;
        [NonSerialized] string _domain;    // ignored in serialization/cloning

#endregion
#region ctors
        /// <summary>
        /// The stored SignOnUri has empty-valued query pairs removed, but the hash is built from
        /// the Uri exactly as given.
        /// </summary>
        public SiteInfo(string displayName, Uri signOnUri, DatabaseId did, SiteCategory category, SignOnNeeds needs) {
            this.displayName = displayName;
            this.signOnUri = RemoveNullValueQueries(signOnUri).AbsoluteUri;
            this.option = null;
            this.hash = new SiteHash(signOnUri);
            this.category = category;
            this.signOnNeed = needs;
            this.databaseId = did;
            this.goodIPs=null;
			this.isTrivial = true;
        }

        public SiteInfo(string displayName, Uri signOnUri, DatabaseId did) : this(displayName, signOnUri, did, SiteCategory.Other, SignOnNeeds.none) { }

        /// <summary>
        /// Leaves the names, the sign-on address and the hash null and IsTrivial false, unlike the
        /// full constructor, which sets IsTrivial to true.
        /// </summary>
        public SiteInfo() {
            this.category = SiteCategory.Other;
            this.signOnNeed = SignOnNeeds.none;
            this.databaseId = DatabaseId.NullId();
            this.goodIPs = null;
        }
#endregion
#region Properties
        public string GoodIPs {
            get { return goodIPs; }
            set { goodIPs = value; }
        }

        public DatabaseId DatabaseId {
            get { return databaseId; }
            set { databaseId = value; }
        }

        public SiteHash Hash {
            get { return hash; }
            set { hash = value; }
        }

        public SiteCategory Category {
            get { return category; }
            set { category = value; }
        }

        public SignOnNeeds Needs {
            get { return signOnNeed; }
            set { signOnNeed = value; }
        }

        public string SignOnUri {
            get { return signOnUri; }
            set { signOnUri = value; }
        }
        public string DisplayName {
            get { return displayName; }
            set { displayName = value; }
        }

		public virtual string Option {
			get { return option; }
			set { option = value; }
		}

        public bool IsTrivial {
            get { return isTrivial; }
            set { isTrivial = value; }
        }

        /// <summary>
        /// Built from SignOnUri on the first read and then cached; setting SignOnUri later does not
        /// clear the cache, and the cache is not serialized, so it is rebuilt after
        /// deserialization.
        /// </summary>
        public string Domain {
            get { return _domain ?? (_domain = DomainName.DomainName.GetDomainName(SignOnUri)); }
        }
        #endregion

        /// <summary>
        /// Example: "?a=1&amp;b=&amp;c" becomes "a=1&amp;c", because "b=" has nothing after '='
        /// while "c" has no '=' at all and is kept. A Uri with no query is returned unchanged.
        /// </summary>
        internal static Uri RemoveNullValueQueries(Uri signOnUri) {
            // strip out queries that have nothing to the right of the '='
            UriBuilder b = new UriBuilder(signOnUri);
            string query = b.Query;
            if (query.Length == 0) return signOnUri;
            // the query assigned back to the builder must not have a leading question mark
            if (query[0] == '?') query = query.Substring(1);
            string newQuery = "";
            string[] pairs = query.Split('&');
            foreach (string pair in pairs) {
                int eq = pair.IndexOf('=');
                // Keeps a pair with no '=' or with at least one character after it.
                if (eq == -1 || pair.Length>eq+1) {
                    if (newQuery.Length != 0) newQuery += '&';
                    newQuery += pair;
                }
            }
            b.Query = newQuery;
            return b.Uri;
        }

        #region bad ip stuff

        /// <summary>
        /// Each entry is trimmed and the entries are joined with single spaces, which matches the
        /// Split(' ') in CheckValidSignOnUri; an empty list stores an empty string, which disables
        /// the check.
        /// </summary>
        public void ReplaceIPs(List<string> ips) {
            StringBuilder ipsb = new StringBuilder(256);
            foreach (string ipstr in ips) ipsb.Append(ipstr.Trim() + " ");
            goodIPs = ipsb.ToString().TrimEnd();
        }

        // One or more of the IPs of this site has changed since the last check.
        public class InvalidSignOnUriException : ApplicationException {
            readonly DatabaseId did;
            /// <summary>
            /// The one resolved address that matched no good entry.
            /// </summary>
            readonly string ips;
            public InvalidSignOnUriException(DatabaseId did, string ips) { this.did = did; this.ips = ips; }
            public DatabaseId Did { get { return did; } }
            public string IPs { get { return ips; } }
            public override string ToString() { return ips + " (dbid=" + did + ")"; }
        }

        /// <summary>
        /// Passing addresses in avoids a DNS lookup. With null, the host of SignOnUri is resolved
        /// here, and any failure to parse or resolve ends the check without an error.
        /// </summary>
        public void CheckValidSignOnUri(IPAddress[] ips) {
            // The IP check is only meant to happen to sites that exist in the data store.
            if (!databaseId.IsSiteInDataStore()) return;

            // there are no known good values
            if (string.IsNullOrEmpty(goodIPs)) return;
            string[] goodstrs = goodIPs.Split(' ');
            // call to dns can tie up system (and is not necessary) so allow ips to be passed in, 
            // or retrieve the current ips here.
            if (ips == null) {
                try {
                    Uri uri = new Uri(signOnUri);
                    ips = Dns.GetHostEntry(uri.DnsSafeHost).AddressList;
                } catch { return; }
            }
            
            foreach (IPAddress ip in ips) {
                // IPv6 addresses are skipped because both the good entries and the range check are
                // in dotted IPv4 form.
                if (ip.ToString().Contains(":"))
                {
                    continue; // Skip ipv6 address
                }
                bool isMatched = false;
                foreach (string goodstr in goodstrs) {
                    if (!goodstr.Contains("-")) {
                        if (goodstr != ip.ToString()) continue;
                        isMatched = true; break;
                    }
                    else if (IPCheckInRange(ip.ToString(), goodstr)) {
                        isMatched = true; break;
                    }
                }
                if (!isMatched) throw new InvalidSignOnUriException(databaseId, ip.ToString());
            }
        }

        public bool IPCheckInRange(string ip, string range)
        {
            string[] FromToIP = range.Split("-".ToCharArray());
            string[] FromSplit = FromToIP[0].Split(".".ToCharArray());
            string[] ToSplit = FromToIP[1].Split(".".ToCharArray());
            string[] IPSplit = ip.Split(".".ToCharArray());
            bool retVal = false;
            try
            {
                for (int i = 0; i < FromSplit.Length; i++)
                {
                    int[] FromRange = new int[FromSplit.Length];
                    int[] ToRange = new int[ToSplit.Length];
                    int[] p_IP = new int[IPSplit.Length];

                    FromRange[i] = int.Parse(FromSplit[i]);
                    ToRange[i] = int.Parse(ToSplit[i]);
                    p_IP[i] = int.Parse(IPSplit[i]);

                    if ((FromRange[i] == ToRange[i]) && p_IP[i] == FromRange[i])
                    {
                        retVal = true;
                    }
                    else
                    {
                        if (p_IP[i] >= FromRange[i])
                        {
                            retVal = true;
                            if (p_IP[i] <= ToRange[i])
                            {
                                retVal = true;
                                break;
                            }
                            else
                            {
                                retVal = false;
                                break;
                            }
                        }
                        else
                        {
                            retVal = false;
                            break;
                        }
                    }
                }
            }
            catch
            {
                retVal = false;
            }
            return retVal;

        }

        /// <summary>
        /// Same check, with the host's addresses looked up through DNS.
        /// </summary>
        public void CheckValidSignOnUri() { CheckValidSignOnUri(null); }
        #endregion

        /// <summary>
        /// Depends only on the argument, not on this instance; Shopping and Other count as
        /// non-financial.
        /// </summary>
        public bool IsFinancialSiteCategory(SiteCategory siteCategory) {
            switch (siteCategory) {
                case SiteCategory.Bank:
                case SiteCategory.Broker:
                case SiteCategory.CreditCards:
				case SiteCategory.CreditUnion:
                    return true;
                default:
                    return false;
            }
        }
    }
}
