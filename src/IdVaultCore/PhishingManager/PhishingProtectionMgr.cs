using System;
using System.Collections.Generic;
using MellaTor.IdVaultCore.TokenModel.Devices;
using MellaTor.IdVaultCore.TokenModel.TokenDataFormatter;
using MellaTor.CommonDotNET.Encryption;

using System.Security;

using MellaTor.IdVaultCore.DataStore;
using System.Net;


namespace MellaTor.IdVaultCore.PhishingManager
{
    /// <summary>
    /// Keeps salted hashes of saved site passwords and decides whether a password may be sent to a
    /// site. Methods that need the hash data throw MissingPhishingProtectionDataException until
    /// data is attached, read or created.
    /// </summary>
    public class PhishingProtectionMgr : IDisposable
    {
        /// <summary>
        /// The constructor is public, so managers other than this shared one can also exist.
        /// </summary>
        private static PhishingProtectionMgr instance = null;

        #region DataMembers

        private CryptoToken cryptoToken = null;
        private PhishProtectionDataItem protectionData = null;

        /// <summary>
        /// Singleton instance, created on first use under a lock
        /// </summary>
        public static PhishingProtectionMgr Instance
        {
            get
            {
                lock (typeof(PhishingProtectionMgr))
                {
                    if (instance == null)
                        instance = new PhishingProtectionMgr();
                    return instance;
                }
            }
        }
        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public PhishingProtectionMgr()
        {
            protectionData = null;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Detach token from pm
        /// </summary>
        public void DetachToken()
        {
            lock (this)
            {
                cryptoToken = null;
            }
        }

        /// <summary>
        /// Attach token to pm
        /// </summary>
        public void AttachToken(CryptoToken token)
        {
            lock (this)
            {
                // Only missing data and incompatible format errors reach the caller, and any other
                // failure is swallowed. The read disposes the old data first, so a swallowed
                // failure can leave no data, and later calls then throw.
                try
                {
                    cryptoToken = token;
                    ReadPhishingDataFromToken();
                }
                catch (MissingPhishingProtectionDataException)
                {
                    throw;
                }
                catch (PhishingProtectionDataFormatException)
                {
                    throw;
                }
                catch (Exception)
                {
                    //any other problem reading the data is ignored
                }
            }
        }

        /// <summary>
        /// Attach to a token using a specific phishDataItem. Should only be used for testing
        /// </summary>
        public void AttachToken(CryptoToken token, PhishProtectionDataItem phishDataItem)
        {
            // The null check runs before the lock, so a null item leaves the current token and
            // data unchanged.
            if (phishDataItem == null)
            {
                throw new ArgumentNullException("PhisingProtectionMgr.AttachToken PhishProtectionDataItem cannot be null");
            }

            lock (this)
            {
                cryptoToken = token;
                // The manager takes over the given item. It disposes the previous one now and will
                // dispose this one on replace, Clear or Dispose.
                if (protectionData != null)
                    protectionData.Dispose();
                protectionData = phishDataItem;
            }
        }

        /// <summary>
        /// Determines if it is safe to send data to a given site Uri.
        /// This is determined by examining where the data will go versus where
        /// it is known to go to.  To do this, a series of steps are taken.
        /// 	1. Hash the set of strings to compare
        /// 	2. See if the hash values match with this.DbIdPasswordPairs
        /// 	3. If there is a match, get the destination Ip Address and see if
        ///	   it is a trusted Ip address.
        ///	4. If the actually is a trusted Ip address, then return true, otherwise
        ///	   we have a possible attack.
        /// </summary>
        public bool SafeToSendDataToSite(Uri destUri, List<string> stringsToCompare, DataStore.DataStore tnDatabase)
        {
            // Throws when no hash data is loaded, even if there is nothing to compare.
            CheckExists();
            // Only passwords the vault already knows are guarded. With no candidates, no stored
            // hashes or no match, sending is allowed.
            if (stringsToCompare == null || stringsToCompare.Count == 0)
            {
                return true;
            }

            Dictionary<DatabaseId, byte[]> matchPairs = protectionData.DbIdPasswordPairs;
            if (matchPairs.Count == 0)
            {
                return true;
            }

            SortedList<DatabaseId, DatabaseId> matchingDbIds = new SortedList<DatabaseId, DatabaseId>();
            byte[] encryptedPwd;

            //--- compare the hashes of passwords in the token
            foreach (string strPwd in stringsToCompare)
            {
                // Hashing with the stored hash type and salt is what makes the result comparable
                // with the saved hashes.
                encryptedPwd = EncryptionUtil.ComputeHash(strPwd, protectionData.HashType, protectionData.Salt);
                foreach (KeyValuePair<DatabaseId, byte[]> pair in matchPairs)
                {
                    if (EncryptedPasswordsMatch(encryptedPwd, pair.Value))
                    {
                        // SortedList.Add throws on a duplicate key, which happens when two
                        // candidate strings match the same entry. The catch drops the repeat.
                        try
                        {
                            matchingDbIds.Add(pair.Key, pair.Key);
                        }
                        catch (Exception)
                        {
                            continue; //do nothing. We will just ignore duplicates
                        }
                    }
                }
            }

            if (matchingDbIds.Count == 0)
            {
                return true; //if none of the passwords match, then we are done
            }

            //---- Get the Ip Address of the destUri.  We have to loop through all IP addresses and check them all
            //--- then see if all the IP addresses associated with the host are safe
            IPAddress[] ips;
            // A null destUri also ends here, because reading DnsSafeHost throws inside the try.
            try
            {
                ips = Dns.GetHostEntry(destUri.DnsSafeHost).AddressList;
            }
            catch (Exception)
            {
                return false; //the destination cannot be verified, so a known password must not go there
            }

            // No resolved address means the destination cannot be checked, so it is refused.
            if (ips == null || ips.Length == 0)
            {
                return false;
            }

            // Every address the host resolves to must be trusted. A host with 2 addresses, 1 of
            // them untrusted, is refused.
            foreach (IPAddress ip in ips)
            {
                if (!tnDatabase.IsTrustedIP(ip.ToString()))
                {
                    return false; //if one of them fails, the entire thing fails
                }
            }

            return true; //we passed all test. 
        }


        #endregion

        #region Protected Methods

        /// <summary>
        /// Compare two arrays of byte (each is an encrypted hash)
        /// </summary>
        protected bool EncryptedPasswordsMatch(byte[] pwd1, byte[] pwd2)
        {
            if (pwd1 == null || pwd2 == null)
            {
                return false;
            }

            if (pwd1.Length != pwd2.Length)
            {
                return false;
            }

            for (int i = 0; i < pwd1.Length; i++)
            {
                if (pwd1[i] != pwd2[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Add a password
        /// </summary>
        public void Add(DatabaseId dbid, SecureString pwd)
        {
            CheckExists();
            // Add never stores a hash of an empty password.
            if (dbid == null || pwd == null || pwd.Length == 0)
            {
                throw new ArgumentException("Invalid argument. DatabaseId cannot be null.  Password cannot be null or empty.");
            }

            // Removing first lets Add replace the hash of an id that is already stored, and the
            // whole set is then rewritten to the token.
            protectionData.Remove(dbid);   //this removes only if the value exists
            byte[] hashValue = EncryptionUtil.ComputeHash(pwd, protectionData.HashType, protectionData.Salt);
            protectionData.Add(dbid, hashValue);
            WritePhishingDataToToken();
        }

        /// <summary>
        /// Remove info
        /// </summary>
        public void Remove(DatabaseId dbid)
        {
            CheckExists();
            // This changes only the data in memory. The token keeps the entry until the next
            // write, such as one made by Add.
            protectionData.Remove(dbid);
        }

        /// <summary>
        /// If there is a token, then make sure there is phishing data
        /// </summary>
        public void CheckAvailable()
        {
            // With no token attached nothing is checked. With a token but no data this throws
            // MissingPhishingProtectionDataException.
            if (cryptoToken != null)
            {
                CheckExists();
            }
        }

        /// <summary>
        /// Clear all info
        /// </summary>
        public void Clear()
        {
            // The token stays attached, and calls needing data throw until it is read or created
            // again.
            if (protectionData != null)
            {
                protectionData.Dispose();
                protectionData = null;
            }
        }

        /// <summary>
        /// Create phishing protection data
        /// </summary>
        public void CreatePhishingProtectionData(CryptoToken token)
        {
            if (token == null)
                throw new TokenNotPresentException("CreatePhishingProtectionData - Token not present"); //no token is present

            //------------- create a new PhishProtectionDataItem from all the data in current token

            cryptoToken = token; //note that this doesn't save data in the token, it just attaches the token (we aren't switching tokens)

            //dispose any existing data
            if (protectionData != null)
            {
                // Old data is discarded first, so the rebuilt set replaces it rather than being
                // merged.
                protectionData.Dispose();
                protectionData = null;
            }

            try
            {
                List<TokenDataItem> tokenDataItems = cryptoToken.GetAllData(true, true); //passwords only!
                protectionData = new PhishProtectionDataItem();
                SiteElementDataItem siteElementDataItem;
                byte[] passwordHash;
                foreach (TokenDataItem item in tokenDataItems)
                {
                    // Only site elements whose id is in the data store and that have a password
                    // are hashed. An entry that fails to convert is skipped without stopping the
                    // rebuild.
                    if (item.DataType == TokenDataType.idSiteElements)
                    {
                        try
                        {
                            siteElementDataItem = (SiteElementDataItem)IDVaultDataItemFactory.CreateDataItem(item);
                            if (siteElementDataItem.DatabaseId.IsSiteInDataStore()) //must be in database
                            {
                                if (siteElementDataItem.Password != null)
                                {
                                    passwordHash = EncryptionUtil.ComputeHash(siteElementDataItem.Password, protectionData.HashType, protectionData.Salt);
                                    protectionData.Add(siteElementDataItem.DatabaseId, passwordHash);
                                }
                            }
                        }
                        catch (System.Exception)
                        {
                            //problem with this one, just skip it
                        }
                    }
                }

                WritePhishingDataToToken();
            }
            catch (TokenNotPresentException)
            {
                throw new TokenNotPresentException("CreatePhishingProtectionData - Token not present");
            }

        }

        /// <summary>
        /// Write hash info into token
        /// </summary>
        public void WritePhishingDataToToken()
        {
            CheckExists();
            TokenDataItem phishDataTokenItem = null;
            try
            {
                // The serialized item is disposed in the finally whether or not the write
                // succeeds. Only conversion failures become DataFailedException.
                phishDataTokenItem = protectionData.ToTokenDataItem();
                cryptoToken.SetPhishingProtectionData(phishDataTokenItem.DataValue);
            }
            catch (DataItemToTokenItemConversionException e)
            {
                throw new DataFailedException("Could not write phishing data to token", e);
            }
            finally
            {
                if (phishDataTokenItem != null)
                {
                    phishDataTokenItem.Dispose();
                    phishDataTokenItem = null;
                }
            }
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Check if data really exists
        /// </summary>
        private void CheckExists()
        {
            if (protectionData == null)
            {
                throw new MissingPhishingProtectionDataException("The phishing protection data does not exist or has not been read from the token");
            }
        }

        /// <summary>
        /// Read data from token if available
        /// </summary>
        private void ReadPhishingDataFromToken()
        {
            // The current data is disposed before reading, so after any failure below no data
            // remains.
            if (protectionData != null)
            {
                protectionData.Dispose();
                protectionData = null;
            }

            byte[] phishingData = null;

            // A token read failure surfaces as MissingPhishingProtectionDataException, while
            // unusable content surfaces as PhishingProtectionDataFormatException.
            try
            {
                phishingData = cryptoToken.GetPhishingProtectionData();
            }
            catch (DataFailedException e)
            {
                throw new MissingPhishingProtectionDataException("Could not read phishing protection data from token", e);
            }

            try
            {
                protectionData = new PhishProtectionDataItem(phishingData);
            }
            catch (DataItemIncompatibleFormatException e)
            {
                throw new PhishingProtectionDataFormatException("Error reading phishing data from token", e);
            }
            catch (DataItemCreationException e)
            {
                throw new PhishingProtectionDataFormatException("Error reading phishing data from token", e);
            }

        }
        #endregion

        #region IDisposable overrides

        void IDisposable.Dispose()
        {
            DetachToken();
            if (protectionData != null)
            {
                protectionData.Dispose();
                protectionData = null;
            }
        }

        #endregion


    }
}
