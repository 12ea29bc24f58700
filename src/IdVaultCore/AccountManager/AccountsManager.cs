#region Using directives

using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;
using System.Text;

using MellaTor.IdVaultCore.Security;
using MellaTor.IdVaultCore.TokenModel.Devices;
using MellaTor.IdVaultCore.TokenModel.TokenDataFormatter;
using MellaTor.IdVaultCore.PhishingManager;
using MellaTor.IdVaultCore.DataStore;
using MellaTor.IdVaultCore.Utils;

#endregion

namespace MellaTor.IdVaultCore.AccountManager
{
    /// <summary>
    /// Provides functionality for creating Financial data in the Token.  Also provides
    /// correlation between financial display names and the actual metadata used to retrieve
    /// them from the token.
    /// </summary>
    public class AccountsManager : System.IDisposable
    {
        #region Constant declarations

        /// <summary>
        /// Define the allowed number of logins for a site.
        /// </summary>
        public const int MAX_ACCOUNTS_PER_SITE = 4;

        /// <summary>
        /// Adds the four logins per site to a string for spoken purposes.
        /// </summary>
        public const string MAX_ACCOUNTS_PER_SITE_AS_TEXT = "four";

        /// <summary>
        /// We store "partially created" user names and passwords (when an
        /// account's login dialog was cancelled before a successful login).
        /// This string appears at the front of the "options" field when 
        /// we do this so that it can be identified.
        /// </summary>
        public const string partiallyCreatedString = "partial:";

        #endregion

        #region Static instance functions

        /// <summary>
        /// Internal static instance of the accounts manager.
        /// </summary>
        private static AccountsManager instance;

        /// <summary>
        /// Gets an instance of AccountsManager
        /// </summary>
        /// <returns>
        /// If an instance of AccountsManager has been created, it will be returned
        /// otherwise, an exception is thrown.
        /// </returns>
        /// <exception cref="AccountManagerCreateFailedException">
        /// An AccountManagerCreateFailedException exception is thrown when an AccountsManager
        /// has not been initialized.
        /// </exception>
        public static AccountsManager Instance
        {
            // Throws until Initialize has run. It never creates the instance itself.
            get
            {
                lock (typeof(AccountsManager)) // Thread-safe
                {
                    if (instance == null)
                    {
                        throw new AccountManagerCreateFailedException("Cannot create accounts manager");
                    }

                    return instance;
                }
            }
        }


        /// <summary>
        /// Initialize an instance of the AccountsManager class with a
        /// list of account triads and a user token instance.
        /// </summary>
        /// <param name="bUseFileStore">
        /// Whether or not this AccountsManager is used for the File-Access Guard
        /// (as opposed to the Guard card or token).
        /// </param>
        /// <returns>
        /// void
        /// </returns>
        /// <exception cref="AccountManagerCreateFailedException">
        /// An AccountManagerCreateFailedException exception is thrown when an AccountsManager
        /// cannot be initialized.
        /// </exception>
        public static void Initialize(bool bUseFileStore)
        {
            // Only the first call builds the instance. Later calls ignore bUseFileStore.
            try
            {
                lock (typeof(AccountsManager)) // Thread-safe
                {
                    if (instance == null)
                        instance = new AccountsManager(bUseFileStore);
                }
            }
            catch (Exception e)
            {
                throw new AccountManagerCreateFailedException("Cannot create accounts manager", e);
            }
        }

        #endregion

        #region Private members

        /// <summary>
        /// Internal instance of a CryptoToken object.
        /// </summary>
        private CryptoToken cryptoToken;

        /// <summary>
        /// Maintains instance of the TriadsDataItem object.
        /// </summary>
        private TriadsDataItem favorites;

        /// <summary>
        /// Stores the source size computed
        /// from the CryptoTokenManager.TransferAllData() method.
        /// </summary>
        private uint m_nSourceSize;

        /// <summary>
        /// The last favorites before we did a create.  Used for rollback
        /// if create fails due to full token.
        /// </summary>
        private TriadsDataItem m_lastFavoritesBeforeCreate;

        /// <summary>
        /// The last DatabaseId created.  Used for rollback if
        /// create fails due to full token.
        /// </summary>
        private DatabaseId m_lastDatabaseIdCreated;

        /// <summary>
        /// The cached list of sites to ignore.
        /// </summary>
        private CachedList<IgnoredSite> ignoreSites;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets the managed list of account triads.
        /// </summary>
        /// <returns>
        /// A List of the AccountTriad objects being managed.
        /// </returns>
        public List<AccountTriad> Favorites
        {
            get { return favorites.FavoriteTriads; }
        }

        /// <summary>
        /// Gets the managed list of ignored sites.
        /// </summary>
        /// <returns>
        /// A list of Site objects indicating sites that are not forms
        /// based sign on sites.
        /// </returns>
        public List<IgnoredSite> IgnoreSites
        {
            get { return ignoreSites.List; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="bUseFileStore">Whether or not this AccountsManager object
        /// is used for File-Access Guard (as opposed to Guard card / security token)</param>
        private AccountsManager(bool bUseFileStore)
        {
            favorites = new TriadsDataItem();
            // The ignore list is kept in its own file and is not stored on the token.
            ignoreSites = new CachedList<IgnoredSite>("da.dat", false);
        }

        #endregion

        #region Public methods for dealing with AccountsManager

        public delegate void FavoritesChangedEventHandler(object sender, List<AccountTriad> favorites);
        
        // Event that is raised when token is plugged in, and there are favorites initialized.
        // Also raised when user creates favorite, and updates id/name triads in the token.
        public event FavoritesChangedEventHandler FavoritesChanged;

        /// <summary>
        /// Detach a token, from it's DataStore.
        /// </summary>
        /// <returns>
        /// void
        /// </returns>
        public void DetatchToken(bool isDisposing)
        {
            // The ignore list is saved before the token reference is dropped, so changes made
            // while attached are kept.
            lock (this)
            {
                ignoreSites.Save();

                cryptoToken = null; // Guard Token Removed

                // NOTE: Don't hold anything in memory when the token is removed, for security.

                if (!isDisposing) // We should dispose a shared AccountsManager instance after each OpenDataStore() call
                {
                    favorites = new TriadsDataItem();

                    if (FavoritesChanged != null)
                        FavoritesChanged(this, favorites.FavoriteTriads);
                }
            } // End lock (this)
        }

        /// <summary>
        /// Attach a token, to it's DataStore.
        /// </summary>
        /// <param name="token">
        /// A CryptoToken object that will be attached to this DataStore.
        /// </param>
        /// <returns>
        /// void
        /// </returns>
        public void AttachToken(CryptoToken token)
        {
            lock (this)
            {
                try
                {
                    // If reading the token fails, favorites becomes empty, and subscribers are
                    // still notified in the finally.
                    cryptoToken = token; // New Guard Token Attached

                    UpdateAccountsFromToken();
                }
                finally
                {
                    if (FavoritesChanged != null)
                        FavoritesChanged(this, favorites.FavoriteTriads);
                }
            }
        }

        private void UpdateAccountsFromToken()
        {
            try
            {
                // A missing or unreadable triad record gives an empty list instead of an error.
                byte[] buffer = cryptoToken.GetData(TokenDataType.idDisplayNameTriads, IdTriadKey);
                // e.g., "abc.bca.cab.bac;def.ded.fed.dfe;ghi.ihg.ghi.igh;";
                favorites = new TriadsDataItem(buffer);
            }
            catch (Exception)
            {
                favorites = new TriadsDataItem(); // No favorites!
            }
        }

        /// <summary>
        /// Attach a token to its DataStore.
        /// </summary>
        /// <param name="token">
        /// A CryptoToken object that will be attached to this DataStore.
        /// </param>
        /// <param name="triadsDataItem">
        /// A TriadsDataItem object to manage.
        /// </param>
        /// <returns>
        /// void
        /// </returns>
        public void AttachToken(CryptoToken token, TriadsDataItem triadsDataItem)
        {
            lock (this)
            {
                cryptoToken = token;
               
                // A null item is replaced by an empty list, so favorites is never null after
                // attaching.
                if (triadsDataItem == null)
                    favorites = new TriadsDataItem();
                else
                    favorites = triadsDataItem;                

                if (FavoritesChanged != null)
                    FavoritesChanged(this, favorites.FavoriteTriads);
            }
        }

        /// <summary>
        /// Called by AuxiliarFunctionality whenever a TN or MN account is created or deleted
        /// </summary>
        public void OnAccountsChanged()
        {
            //notify subscribers of changed accounts            
            if (FavoritesChanged != null)
                FavoritesChanged(this, favorites.FavoriteTriads);
        }

        /// <summary>
        /// Rename a financial account to the specified name.
        /// </summary>
        /// <param name="dbid">
        /// The DatabaseId of the account to rename.
        /// </param>
        /// <param name="newDisplayName">
        /// The display name to change the account to.
        /// </param>
        /// <param name="sendEvents">Whether or not to send
        /// appropriate Windows event log messages when
        /// renaming is done. (Default is true).</param>
        /// <returns>
        /// void
        /// </returns>
        public void RenameAccount(DatabaseId dbid, string newDisplayName, bool sendEvents)
        {
            // An unknown id is ignored silently. The name is not checked for uniqueness here.
            int i = favorites.FavoriteTriads.FindIndex(delegate(AccountTriad triad)
            {
                return triad.databaseId == dbid;
            });

            if (i != -1)
            {
                favorites.FavoriteTriads[i].displayName = newDisplayName;

                UpdateTokenIdTriads();
            }
        }

        /// <summary>
        /// Create a new financial account.
        /// </summary>
        /// <param name="newFavorite"></param>
        /// <param name="password"></param>
        /// <param name="username"></param>
        /// <param name="option"></param>
        /// <param name="favDbId">This variable is IN value to store the value of the account before creation.
        /// The username may be (and will be by the time this function ends) reassigned.  Before this function
        /// is called, the favDbId value will determine with which database Id we will attempt to create the account.</param>
        /// <returns>
        /// void
        /// </returns>
        /// <exception cref="MellaTor.IdVaultCore.TokenModel.Devices.TokenNotPresentException">
        /// The guard card token is not present.
        /// </exception>
        /// <exception cref="MellaTor.IdVaultCore.FavoriteExistsException">
        /// A unique favorite with the given data cannot be found.
        /// </exception>
        /// <exception cref="MellaTor.IdVaultCore.AccountManager.InvalidDisplayNameException">
        /// Thrown when the given display name is invalid.  Use IsUniqueDisplayName() to check validity first.
        /// </exception>
        /// <exception cref="MellaTor.IdVaultCore.TokenModel.Devices.CryptoTokenCreateDataFailedException">
        /// thrown when the CryptoToken.CreateData() Method fails.
        /// </exception>
        /// <exception cref="MellaTor.IdVaultCore.TokenModel.AccountNotEmptyException">
        /// thrown when the token is not empty.
        /// </exception>
        public void CreateTNAccount(SiteInfo newFavorite, SecureString password, string username, string option, ref DatabaseId favDbId)
        {
            // favDbId is both input and output. If non-null and unused by any matching account, it
            // becomes the new id, and on success it holds the id actually used.
            lock (this)
            {
                // These are cleared first, so a RollbackAccounts after an early failure finds
                // nothing to undo.
                m_lastFavoritesBeforeCreate = null;
                m_lastDatabaseIdCreated = null;

                if (cryptoToken == null)
                    throw new TokenNotPresentException("Create Secure Favorite - Token Not Present");

                // If we're called by Open logic, then "option" will be null, and we need to encode an 
                // unsuccessful partially logged in state into that field so that we can identify it at the
                // next token login when the user has a chance (re-open the site and fill in the correct
                // username and password)
                string optionsField = option;

                // A null option means the account is stored as partially created, with the user
                // name and password packed into the options field.
                if (option == null)
                {
                    optionsField = EncodePartiallyCreatedUNPW(username, password);
                }
                // If the site is in the DataStore, change it from trivial if needed
                // IMPORTANT, when we did this below, we lost the password value because
                // option was null when we had to call ToOptions().
                else if (newFavorite.DatabaseId.IsSiteInDataStore())
                {
                    // Create an old-style non-trivial site just like our previous entry.
                    // The following could be as easy as doing option.Replace("trivial=1", "trivial=0"), except option might not have a trivial key in it.  So, this is a safer way.

                    FavoriteInfoNS.FavoriteInfo tempFI = new FavoriteInfoNS.FavoriteInfo("", option, SiteInfo.SignOnNeeds.none, null, newFavorite.DatabaseId);
                    optionsField = tempFI.ToOptions(newFavorite.IsTrivial);
                }

                // Throw an exception if display name is not unique
                if (!IsUniqueDisplayName(newFavorite.DisplayName.Trim()))
                {
                    throw new FavoriteNameExistsException(
                        string.Format("An account named \"{0}\" already exists. Please use a different name for this account.",
                        newFavorite.DisplayName));
                }
                
                
                DatabaseId dbID = newFavorite.DatabaseId;
                // Id selection order: no site id gives the first free number; a free
                // caller-supplied id is used as is; otherwise the next free id among the site's
                // possible ids is used.
                if (dbID == DatabaseId.NullId())
                    dbID = this.GenerateNonNTId();
                else if (favDbId != null && instance.GetMatchingAccounts(favDbId).Count == 0)
                    dbID = favDbId;
                else
                    dbID = this.GenerateAccountId(newFavorite.DatabaseId);
                // The element is written with no password or user name. Those are kept only
                // through optionsField.
                SiteElementDataItem siteElement = new SiteElementDataItem(
                                    dbID,
                                    new Uri(newFavorite.SignOnUri),
                                    newFavorite.Needs,
                                    null, // We will use the password from the cryptotoken (if entered),
                                          // and if we did one, it will include all needed fields.
                                    null, // Username to use when setting up robo data in Token.
                                    optionsField // Options the user desires to associate with this account.
                                    );

                TokenDataItem dataItem = siteElement.ToTokenDataItem();

                // When we create the data, save the current favorites list
                // so that we can rollback the favorites list on a failed create
                // because the Create() not only did we partially add to the public favorites
                // list, but we also partially add to the private SiteElements.

                // Need to make a copy for preservation, otherwise, it's just a reference.
                m_lastFavoritesBeforeCreate = new TriadsDataItem(favorites.ToTokenDataItem().DataValue);
                m_lastDatabaseIdCreated = dbID;

                // Create the password entry in the private sector
                bool dataCreated = false;
                try
                {
                    // The private element is written before the public triad. dataCreated tells
                    // which of the two writes ran out of room.
                    cryptoToken.CreateData(dataItem);
                    dataCreated = true;

                    // The account is marked partial when option was null or holds the partial
                    // marker.
                    favorites.FavoriteTriads.Add(new AccountTriad(newFavorite.Hash, dbID,
                            newFavorite.DisplayName, option == null || option.Contains(partiallyCreatedString), new Uri(newFavorite.SignOnUri).Host));

                    // use this variable to pass the value out to back to the caller
                    favDbId = dbID;

                    // Add the password entry in the public sector
                    UpdateTokenIdTriads();
                }
                catch (InsufficientMemoryException)
                {
                    // Only when the private write has succeeded is there something to undo.
                    // Rollback restores the snapshot and deletes the new element.
                    if (dataCreated)
                    {
                        RollbackAccounts();
                        throw new InsufficientMemoryException("Create Secure Favorite - Insufficient Public Memory");
                    }

                    throw new InsufficientMemoryException("Create Secure Favorite - Insufficient Private Memory");
                }
                catch (TokenNotPresentException)
                {
                    throw new TokenNotPresentException("Create Secure Favorite - Token Not Present");
                }
            } // End lock( this )
        }

        /// <summary>
        /// To create an account that is NOT for our own use (i.e., any site the user does not want us to monitor)
        /// </summary>
        /// <param name="si"></param>
        /// <param name="password">if this is null, CreateOtherAccount() does nothing and just returns true</param>
        /// <param name="username"></param>
        /// <param name="siteOptions">If non-null, this is the option string to pass</param>
        /// <param name="dbID">This parameter is IN value only that is used to look
        /// for comparisions in the AccountsManager
        /// </param>
        /// <returns></returns>
        /// <exception cref="MellaTor.IdVaultCore.TokenModel.Devices.TokenNotPresentException">
        /// The guard card token is not present.
        /// </exception>
        /// <exception cref="MellaTor.IdVaultCore.FavoriteExistsException">
        /// A unique favorite with the given data cannot be found.
        /// </exception>
        /// <exception cref="MellaTor.IdVaultCore.AccountManager.InvalidDisplayNameException">
        /// Thrown when the given display name is invalid.  Use IsUniqueDisplayName() to check validity first.
        /// </exception>
        /// <exception cref="MellaTor.IdVaultCore.TokenModel.Devices.CryptoTokenCreateDataFailedException">
        /// thrown when the CryptoToken.CreateData() Method fails.
        /// </exception>
        /// <exception cref="MellaTor.IdVaultCore.TokenModel.AccountNotEmptyException">
        /// thrown when the token is not empty.
        /// </exception>
        public bool CreateOtherAccount(SiteInfo si,
                                        SecureString password,
                                        string username,
                                        string siteOptions, DatabaseId dbID )
        {
            // A null site or password makes this a no-op that returns false.
            bool bResult = false;

            if (si != null && password != null)
            {
                // If we get here, we are creating an account that we will not monitor for the user,
                // so we need to mark it as a partial login if it's not already a form based sign on site
                if (string.IsNullOrEmpty(siteOptions))
                {
                    siteOptions = EncodePartiallyCreatedUNPW(username, password);
                }

                CreateTNAccount(si, password, username, siteOptions, ref dbID);

                bResult = true;
            }

            return bResult;
        }

        /// <summary>
        /// Undoes the last CreateTNAccount. It does nothing unless both snapshot fields were set by
        /// a create that reached the write stage.
        /// </summary>
        public void RollbackAccounts()
        {
            if ((m_lastDatabaseIdCreated != null) && (m_lastFavoritesBeforeCreate != null))
            {
                lock (this) // Thread-safe
                {
                    try
                    {
                        favorites = m_lastFavoritesBeforeCreate;

                        // There is a chance that CreateTNAccount() put us in a "sweet spot" where
                        // the CreateData() to the token's priavte sector succeeded (which places a
                        // real, but not yet completed, account on the token), but that the CreateData()
                        // to the token's public sector failed.  Here we could attempt to delete the account.
                        // We need to try this one but ignore failures -- if in a sweet spot, what we generally
                        // expect, this delete will succeed.
                        try
                        {
                            // The delete can fail if the element was never written. That case is
                            // expected and ignored.
                            cryptoToken.DeleteSecureData(TokenDataType.idSiteElements, m_lastDatabaseIdCreated.ToString(), true);
                        }
                        // Ignore what might be a normal failure in the above if we're not in the sweet spot
                        catch (Exception) { }

                        // The restored list is written back to the token and the change event
                        // fires.
                        UpdateTokenIdTriads(); // This function fires an event, too.
                    }
                    catch (TokenNotPresentException)
                    {
                        throw new TokenNotPresentException("Rollback Secure Favorite - Token Not Present");
                    }
                } // End lock (this)
            }
        }

        /// <summary>
        /// Returns the smallest positive whole-number id not already used by an account outside the
        /// DataStore. Accounts whose ids are in the DataStore are skipped, so they never block a
        /// number. For example, used ids {1, 2, 4} give "3", used ids {1, 2, 3} give "4", and no
        /// accounts give "1".
        /// </summary>
        public DatabaseId GenerateNonNTId()
        {
            List<DatabaseId> activeSiteIds = new List<DatabaseId>();
            foreach (AccountTriad favorite in Favorites)
            {
                if (!favorite.databaseId.IsSiteInDataStore())
                {
                    // Duplicate ids are dropped here. Otherwise the same id would take two places
                    // in the sorted list, and the gap scan below would stop too early.
                    if (!activeSiteIds.Exists(did => (favorite.databaseId == did)))
                    {
                        activeSiteIds.Add(favorite.databaseId);
                    }
                }
            }
            // The gap scan depends on this sort. It walks the list in order and expects id i at
            // position i-1.
            activeSiteIds.Sort();
            DatabaseId firstAvailableDID = new DatabaseId("1");
            for (int i = 1; i <= activeSiteIds.Count; ++i)
            {
                // The first place where the expected id differs from the stored one is a free
                // number. If every position matches, the loop ends with Count + 1.
                if (firstAvailableDID != activeSiteIds[i - 1])
                    break;
                firstAvailableDID = new DatabaseId((i + 1).ToString());
            }

            return firstAvailableDID;
        }
        /// <summary>
        /// Get a copy of the information for a given Financial Account.
        /// </summary>
        /// <param name="did">
        /// The DatabaseId of the account for which to get information.
        /// </param>
        /// <param name="data">
        /// A List of data for the account requested.
        /// </param>
        /// <returns>
        /// void
        /// </returns>
        public void GetTNAccount(DatabaseId did, ArrayList data)
        {
            // The byte buffer is cleared in the finally, so the secret data does not stay in
            // memory after parsing, even on failure.
            lock(this) // Thread-safe
            {
                // Check out the token
                if( cryptoToken == null )
                    throw new TokenNotPresentException("Change Secure Favorite - Token Not Present");

                byte[] siteElementsBytes = cryptoToken.GetSecureData(TokenDataType.idSiteElements, did.ToString());
                
                try
                {
                    // Reads in data from the buffer.
                    SiteElementDataItem siteElement = new SiteElementDataItem(did, siteElementsBytes); // start at 0!

                    // data always gets two entries on success: the URI (or empty) and then the
                    // user name.
                    if (siteElement.Uri != null)
                        data.Add(siteElement.Uri.AbsoluteUri);
                    else
                        data.Add(string.Empty);

                    data.Add(siteElement.Username);
                }
                finally
                {
                    if(siteElementsBytes != null)
                    {
                        Array.Clear(siteElementsBytes, 0, siteElementsBytes.Length);
                        siteElementsBytes = null;
                    }
                }
            }
        }

        /// <summary>
        /// Delete the information for a given Financial Account
        /// </summary>
        /// <param name="did">
        /// The DatabaseId of the financial account to delete.
        /// </param>
        /// <returns>
        /// void
        /// </returns>
        public void DeleteAccount(DatabaseId did)
        {
            DeleteAccount(did, true);
        }

        /// <summary>
        /// Delete the information for a given Financial Account.
        /// </summary>
        /// <param name="did">
        /// The DatabaseId of the financial account to delete.
        /// </param>
        /// <param name="fireFavoritesChangedEvent"></param>
        /// <returns>
        /// void
        /// </returns>
        public void DeleteAccount(DatabaseId did, bool fireFavoritesChangedEvent)
        {
            lock(this)
            {
                try
                {
                    // The token element is deleted before the list entry. An id missing from
                    // the list leaves the list as it is.
                    cryptoToken.DeleteSecureData(TokenDataType.idSiteElements, did.ToString(), false);

                    int favoriteIndex = favorites.FavoriteTriads.FindIndex(delegate(AccountTriad triad)
                    {
                        return triad.databaseId == did;
                    });

                    if (favoriteIndex != -1)
                        favorites.FavoriteTriads.RemoveAt(favoriteIndex);

                    UpdateTokenIdTriads(fireFavoritesChangedEvent);
                }
                catch (TokenNotPresentException)
                {
                    throw new TokenNotPresentException("Delete Secure Favorite - Token Not Present");
                }
            }
        }

        /// <summary>
        /// Always fires FavoritesChanged.
        /// </summary>
        private void UpdateTokenIdTriads()
        {
            UpdateTokenIdTriads(true);
        }

        private void UpdateTokenIdTriads(bool fireFavoritesChanged)
        {
            // Write the dataitem into the token.
            try
            {                
                // First, delete the existing data item from the private sector, if it exists.
                try
                {
                    // Delete and then create replaces the record. A missing record is ignored.
                    cryptoToken.DeleteData(TokenDataType.idDisplayNameTriads, IdTriadKey, false);
                }
                catch (DataFailedException) { }

                // Second, attempt to create a new TriadsDataItem in the public sector
                TokenDataItem triadItem = favorites.ToTokenDataItem();
                cryptoToken.CreateData(triadItem);
            }
            finally  // We need to fire the FavoritesChanged event even if we suffered exception while trying to update the token entries
            {
                // The event fires even when the token write throws.
                if (FavoritesChanged != null)
                {
                    if (fireFavoritesChanged)
                        FavoritesChanged(this, favorites.FavoriteTriads);
                }                
            }
        }

        /// <summary>
        /// Gets the internal IdNamePair key identifier.
        /// </summary>
        /// <returns>
        /// Returns an id for an ID NAME triad.
        /// </returns>
        //e.g., "abc.bca.cab.bac;def.ded.fed.dfe;ghi.ihg.ghi.igh;";
        public static string IdTriadKey
        {
            // The fixed key under which the triad list is stored on the token.
            get { return "idNamePairs"; }
        }

        /// <summary>
        /// Add an ignore (auto-detect) to the list.
        /// </summary>
        /// <param name="siteUrl">
        /// The host Uri to ignore.
        /// </param>
        /// <returns>
        /// void
        /// </returns>
        /// <exception cref="IgnoreFailedException">
        /// Thrown if the site cannot be added.
        /// </exception>
        public void AddIgnore(Uri siteUrl)
        {
            // Duplicates are not added. The list is saved in every case.
            if (!ShouldIgnore(siteUrl))
            {                
                ignoreSites.List.Add(new IgnoredSite(siteUrl, IgnoredSite.IgnoreScope.Domain));                
            }

            ignoreSites.Save();
        }

        /// <summary>
        /// Test if we should ignore this site.
        /// </summary>
        /// <param name="siteUrl">
        /// An Uri to a web site.
        /// </param>
        /// <param name="timeToPrompt">whether or not it's time to prompt the user to add
        /// this site to the list of prompt on every visit sites.</param>
        /// <returns>
        /// void
        /// </returns>
        /// <exception cref="IgnoreFailedException">
        /// Thrown if unable to determine if ignore is needed.
        /// </exception>
        public bool ShouldIgnore(Uri siteUrl, out bool timeToPrompt)
        {
            Predicate<IgnoredSite> match = ignored => ignored.WithinScope(siteUrl);

            // The first matching entry decides.
            IgnoredSite ignoredSite = ignoreSites.List.Find(match);

            if (ignoredSite != null)
            {                
                timeToPrompt = ignoredSite.LastCheck < DateTime.Now.Date;

                return true;
            }

            timeToPrompt = false;

            return false;
        }

        /// <summary>
        /// Test if we should ignore this site.
        /// </summary>
        /// <param name="siteUrl">The Uri of the site to test.</param>
        /// <returns></returns>
        public bool ShouldIgnore(Uri siteUrl)
        {
            Predicate<IgnoredSite> match = ignored => ignored.WithinScope(siteUrl);

            IgnoredSite ignoredSite = ignoreSites.List.Find(match);

            return ignoredSite != null;
        }

        /// <summary>
        /// Remove a site from the ignore list.
        /// </summary>
        /// <param name="site">
        /// The site to remove.
        /// </param>
        /// <returns>
        /// void
        /// </returns>
        public void RemoveIgnoreSite(string site)
        {
            // The match ignores case. A site not in the list leaves Remove(null), which changes
            // nothing.
            Predicate<IgnoredSite> match = ignored => site.Equals(ignored.Site, StringComparison.InvariantCultureIgnoreCase);

            IgnoredSite ignoredSite = ignoreSites.List.Find(match);

            ignoreSites.List.Remove(ignoredSite);

            ignoreSites.Save();
        }

        /// <summary>
        /// Remove all ignore sites in the list
        /// </summary>
        public void RemoveAllIgnore()
        {
            ignoreSites.List.Clear();
            ignoreSites.Save();
        }

        /// <summary>
        /// Transfer all data to/from the token.
        /// </summary>
        /// <param name="fromToken">
        /// Indicates the direction of the transfer. True = Transfer the data from
        /// the token and return it in the BufferedInputStream.  False = Transfer
        /// the data into the token, using what is specified in the BufferedInputStream.
        /// </param>
        /// <param name="eraseData">
        /// When restoring to a token, indicate whether or not it's OK to erase the
        /// data in the token.  It's OK to erase data when we call this function from
        /// Auxilliary, since the user explicitly asked to restore the backup.</param>
        /// <param name="backupData">The backup to restore, as an earlier backup returned it.</param>
        /// <returns>
        /// void
        /// </returns>
        public byte[] TransferAllData(bool fromToken, bool eraseData, byte[] backupData = null)
        {
            lock (this)
            {
                // Check out the token
                if (cryptoToken == null)
                    throw new TokenNotPresentException("Token Not Present");

                byte[] source = fromToken ? null : backupData;

                if (fromToken)
                {
                    // Backup direction: reads every data item and packs them into one blob.
                    List<TokenDataItem> data = cryptoToken.GetAllData(true, true);

                    byte[] blob = TokenDataItem.ConvertTokenDataItemsToBlob(data);
                    // The caller gets its own copy of the blob.
                    source = new byte[blob.Length];
                    Array.Copy(blob, source, blob.Length);

                    // The size of the last backup made through this instance. The restore branch
                    // checks capacity against it, so a restore without an earlier backup in this
                    // instance compares against 0.
                    m_nSourceSize = (uint)blob.Length;
                }
                else
                {
                    // Calculate whether or not we have enough token space available to backup
                    // this account.
                    try
                    {
                        // Capacity is checked before anything on the token is erased.
                        if (m_nSourceSize > cryptoToken.TokenCapacity)
                        {
                            throw new BackupFailedInsufficientMemoryException();
                        }

                        // Every path out of this try reaches EndProgressSession in the finally
                        // below.
                        cryptoToken.BeginProgressSession(-1);

                        // In ALL cases, don't restore a backup to a token that is the same one
                        // that it was backed up from.
                        string currentSOPIN = string.Empty;

                        try
                        {
                            // A token without this data leaves currentSOPIN empty. The same-token
                            // check is then skipped.
                            currentSOPIN = cryptoToken.GetSOPINTokenData();
                        }
                        catch (DataFailedException) { }

                        string sourceSOPIN = GetSerialNumber(source);
                        // The restore is refused only when both values are present and equal.
                        if (!string.IsNullOrEmpty(currentSOPIN) && sourceSOPIN == currentSOPIN)
                        {
                            throw new BackupFailedSameTokenException("Source and destination tokens are the same token");
                        }

                        // Specify that we don't need the idTriads retrieved since now we only
                        // deal with the idNameTriads.
                        cryptoToken.GetData(TokenDataType.idDisplayNameTriads, IdTriadKey);

                        // In a token restore, the properly of erasing the data is left to the caller
                        if (eraseData)
                        {
                            try
                            {
                                // We have enough room, so wipe the existing data.
                                cryptoToken.DeleteSecureData(TokenDataType.idSiteElements);
                                // The four data types are erased in this order. If any one of them
                                // fails, the error is reported as an erase failure, and the types
                                // before it stay erased.
                                cryptoToken.DeleteData(TokenDataType.idDisplayNameTriads);
                                cryptoToken.DeleteSecureData(TokenDataType.idCreditCard);
                                cryptoToken.DeleteData(TokenDataType.idPersonalInfoCache);
                            }
                            catch (DataFailedException)
                            {
                                throw new BackupFailedEraseFailedException("Erase Data Failed");
                            }
                        }
                        else
                        {
                            throw new BackupFailedTokenNotEmptyException("Token Not Empty");
                        }
                    }
                    catch (DataFailedException) { }
                    finally
                    {
                        cryptoToken.EndProgressSession();
                    }

                    // Don't erase the phishing data if nonexistent
                    try
                    {
                        // These are removed so the restored copies can be created without clashing
                        // with existing ones. A missing item is not an error.
                        cryptoToken.DeleteData(TokenDataType.idPhishingProtection);
                    }
                    catch (DataFailedException) { }

                    // Don't erase the token info data if nonexistent
                    try
                    {
                        cryptoToken.DeleteData(TokenDataType.idTokenInfo);
                    }
                    catch { }


                    // We have enough room, so write the backup data.
                    List<TokenDataItem> dataItems = TokenDataItem.ConvertBlobToTokenDataItems(source);

                    // We only want our standard data types (not TokenInfo (which only exists on the source token
                    // when backing up from a token), and not ChangeSOPININfo)
                    List<TokenDataItem> filteredDataItems = new List<TokenDataItem>();
                    foreach (TokenDataItem tokenDataItem in dataItems)
                    {
                        // Only these six data types are restored. Any other type in the blob, such
                        // as the SOPIN item, is left off the target token.
                        if (tokenDataItem.DataType == TokenDataType.idDisplayNameTriads ||
                            tokenDataItem.DataType == TokenDataType.idSiteElements ||
                            tokenDataItem.DataType == TokenDataType.idPhishingProtection ||
                            tokenDataItem.DataType == TokenDataType.idTokenInfo ||
                            tokenDataItem.DataType == TokenDataType.idCreditCard ||
                            tokenDataItem.DataType == TokenDataType.idPersonalInfoCache)
                        {
                            filteredDataItems.Add(tokenDataItem);
                        }
                    }

                    try
                    {
                        cryptoToken.CreateData(filteredDataItems);

                        // favorites is reloaded from the token after the write, so the list
                        // matches what was restored.
                        UpdateAccountsFromToken();
                    }
                    finally
                    {
                        // Subscribers are notified even when the write fails.
                        if (FavoritesChanged != null)
                            FavoritesChanged(this, favorites.FavoriteTriads);
                    }
                }

                return source;
            }
        }

        /// <summary>
        /// Returns the SOPIN item of a blob as ASCII text. The result is empty if the blob does not
        /// parse or has no SOPIN item, because the null item throws inside the try below.
        /// </summary>
        private string GetSerialNumber(byte[] blob)
        {
            List<TokenDataItem> items;
            try
            {
                items = TokenDataItem.ConvertBlobToTokenDataItems(blob);
            }
            catch (Exception)
            {
                return string.Empty;
            }

            TokenDataItem soPinItem = null;
            foreach (TokenDataItem item in items)
            {
                if (item.DataType == TokenDataType.idSOPIN)
                {
                    soPinItem = item;
                    break;
                }
            }

            string serialNumber = string.Empty;
            try
            {
                serialNumber = System.Text.Encoding.ASCII.GetString(soPinItem.DataValue);
            }
            catch (Exception) { }
            return serialNumber;
        }

        /// <summary>
        /// Builds a display name that no triad in idNameTriadItem uses, ignoring case. It starts
        /// from the name derived from the URL or host and then tries "&lt;name&gt; 2",
        /// "&lt;name&gt; 3", and so on. For example, if "bank" and "bank 2" are taken, it returns
        /// "bank 3". A null triad item gives null.
        /// </summary>
        private string GetUniqueDisplayName(string url, string requestedName, ref TriadsDataItem idNameTriadItem)
        {             
            if (idNameTriadItem == null)
                return null;

            // requestedName is used as the source only when no URL is given. Otherwise the URL
            // alone sets the base name, and requestedName is only trimmed.
            if (string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(requestedName))
            {
                url = requestedName;
            }

            string host = string.Empty;
            Uri uri = null;
            bool bIsUri = false;

            // A string that is not an absolute URI is treated as a bare domain name and used as
            // the base name as it is.
            if (Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                host = uri.Host;
                bIsUri = true;
            }
            else
            {
                host = url; // The url is a Domain name
            }

            string urlDisplayName = bIsUri ? Misc.DisplayNameFromUri(new Uri(url)) : host;

            // requestedName must not be null here. Trim on null throws.
            requestedName = requestedName.Trim();

            int numIters = 2;
            
            string desiredDisplayName = urlDisplayName.Trim();// Use host portion for starting display name

            bool unique = false;
            while (!unique)
            {
                int index = idNameTriadItem.FavoriteTriads.FindIndex(delegate(AccountTriad t)
                {
                    // A stored name with one trailing space also counts as taken, so "bank "
                    // blocks "bank".
                    return string.Compare(t.displayName, desiredDisplayName, StringComparison.OrdinalIgnoreCase) == 0 ||
                           string.Compare(t.displayName, desiredDisplayName + " ", StringComparison.OrdinalIgnoreCase) == 0;
                });

                if (index == -1)
                {
                    unique = true;
                }
                else
                {
                    // The suffix is always built from the untrimmed base name plus the counter. It
                    // is never stacked onto a previous try, so the result is never something like
                    // "bank 2 3".
                    desiredDisplayName = string.Format("{0} {1}", urlDisplayName.Trim(), numIters.ToString());
                    ++numIters;
                }
            }

            return desiredDisplayName;
        }

        /// <summary>
        /// Repair the triad and the token. (Designed after RF-1541)
        /// </summary>
        /// <param name="tokenBlob">
        /// The blob of data pulled off the token (i.e. Managers.AccountManager.TransferAllData()).
        /// </param>
        /// <returns>
        /// true - certain duplicates were detected and repaired.
        /// false - no repairs were made.
        /// </returns>
        public bool RepairTriads(byte[] tokenBlob, MellaTor.IdVaultCore.DataStore.DataStore financialDS, PhishingProtectionMgr phishingMgr)
        {
            // Rebuilds consistency between the public triad list and the private site elements in
            // a backup blob, and treats the site elements as the source of truth. Steps run in
            // this order: parse, remove duplicate elements, rewrite DataStore elements as
            // non-trivial, drop triads that have no element, add triads for elements that have
            // none, then write the triads back with retries.
            List<TokenDataItem> tokenDataItems = TokenDataItem.ConvertBlobToTokenDataItems(tokenBlob);
            List<DatabaseId> privateSectorIds = new List<DatabaseId>();
            List<SiteElementDataItem> siteItems = new List<SiteElementDataItem>();
            TriadsDataItem triadItem = null;

            bool financialAdded = false;
            bool triadsChanged = false;
            bool repaired = false;

            // An item that fails to parse is skipped by the outer catch. It then appears in
            // neither siteItems nor privateSectorIds, so later steps treat it as absent.
            for (int i = 0 ; i < tokenDataItems.Count ; ++i)
            {
                // DataItemFactory does not properly create instances of TriadsDataItem and SiteElementDataItem for strings not of the expected format (e.g. from firefox 3).					
                try
                {
                    switch (tokenDataItems[i].DataType)
                    {
                        case TokenDataType.idDisplayNameTriads:                            					
                            try
                            {
                                // If the triad record does not parse, an empty list is used. The
                                // later steps then rebuild a triad for every site element.
                                IDVaultDataItem dataItem = IDVaultDataItemFactory.CreateDataItem(tokenDataItems[i]);
                                triadItem = (TriadsDataItem)dataItem;
                            }
                            catch (Exception)
                            {
                                triadItem = new TriadsDataItem();
                            }
                            
                            break;
                        case TokenDataType.idSiteElements:
                            IDVaultDataItem sitedataItem = IDVaultDataItemFactory.CreateDataItem(tokenDataItems[i]);
                            privateSectorIds.Add(((SiteElementDataItem)sitedataItem).DatabaseId);
                            siteItems.Add((SiteElementDataItem)sitedataItem);								
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception)
                {
                    
                }
            } // End for() each tokenDataItems

            // Without a triad record in the blob, an empty list is used, so every element gets a
            // new triad.
            if (triadItem == null)
                triadItem = new TriadsDataItem();

            // This must run before the checks below, because it removes duplicate entries from
            // siteItems, and those checks iterate that list.
            repaired = RepairAccountDuplicates(cryptoToken, siteItems, triadItem.FavoriteTriads);

            // Every DataStore site element is rewritten with trivial set off: its old entry is
            // deleted and a new one created. Any failure leaves that element as it was.
            foreach (SiteElementDataItem siteElement in siteItems)
            {
                if (siteElement.DatabaseId.IsSiteInDataStore())
                {
                    // Create an old-style non-trivial site just like our previous entry.
                    // The following could be as easy as doing option.Replace("trivial=1", "trivial=0"), except option might not have a trivial key in it.  So, this is a safer way.

                    FavoriteInfoNS.FavoriteInfo tempFI = new FavoriteInfoNS.FavoriteInfo("", siteElement.Option, SiteInfo.SignOnNeeds.none, null, siteElement.DatabaseId);
                    try
                    {
                        SiteElementDataItem seElements = new SiteElementDataItem(siteElement.DatabaseId, siteElement.Uri,
                            siteElement.Needs, siteElement.Password, siteElement.Username, tempFI.ToOptions(false));

                        // The delete comes before the create, because creating an entry whose id
                        // already exists would leave two elements with the same id.
                        cryptoToken.DeleteSecureData( TokenDataType.idSiteElements, siteElement.DatabaseId.ToString(), true );
                        cryptoToken.CreateData(seElements.ToTokenDataItem());
                    }
                    catch { } // No big deal if we could not convert to non-trivial. We can try the next time.
                }
            }

            {
                // Second check
                // This check was created because the QA device had a token in state where the
                // triads had an id that the site elements did not have, but the site elements had id's
                // that the triads did not have.
                //
                // The first check only searched for completely duplicated entries in the triads -- not where
                // ids didn't match up.
                //
                // By design, we are going to consider the site elements as "source of truth"
                {
                    // This is the same list object as triadItem.FavoriteTriads. Removals are
                    // collected first and applied after the loop, because removing while the
                    // foreach runs would throw.
                    List<AccountTriad> temporaryFavoritesList = triadItem.FavoriteTriads;
                    List<AccountTriad> removedFavoritesList = new List<AccountTriad>();
                    foreach (AccountTriad favorite in temporaryFavoritesList)
                    {
                        // The lookup uses privateSectorIds, which still includes ids of duplicates
                        // removed above. So a triad that lost only its duplicate elements is kept.
                        int foundIndex = privateSectorIds.FindIndex(did => (favorite.databaseId == did));

                        // A triad exists on token that does not exist in the list of site elements
                        if (foundIndex == -1)
                        {
                            removedFavoritesList.Add(favorite);
                        }
                    }

                    if (removedFavoritesList.Count > 0)
                    {
                        foreach (AccountTriad removedFavorite in removedFavoritesList)
                        {
                            // Remove it from the triads
                            triadItem.FavoriteTriads.Remove(removedFavorite);
                            triadsChanged = true;

                            if (removedFavorite.databaseId.IsSiteInDataStore())
                            {
                                try
                                {
                                    // financialAdded marks that the phishing data changed and has
                                    // to be written to the token before the triads are saved.
                                    phishingMgr.Remove(removedFavorite.databaseId);
                                    financialAdded = true;
                                }
                                catch (Exception) { }
                            }
                        }
                    }
                } // End if checking for triads residing on token but not among the list of site elements

                {
                    // 3) list private sector entries to find out which entries are in private sector but do not have a public sector triad (or partial private sector entries that don't use NT vault API)
                    List<SiteElementDataItem> siteItemsMissingAnIdTriad = new List<SiteElementDataItem>();
                    foreach (SiteElementDataItem siteItem in siteItems)
                    {
                        int foundIndex = triadItem.FavoriteTriads.FindIndex(delegate(AccountTriad triad)
                        {
                            return siteItem.DatabaseId == triad.databaseId;
                        });
                        if (foundIndex == -1)
                        {
                            siteItemsMissingAnIdTriad.Add(siteItem);
                        }
                    }

                    if (siteItemsMissingAnIdTriad.Count > 0)
                    {
                        foreach (SiteElementDataItem siteItem in siteItemsMissingAnIdTriad)
                        {
                            // account should not be initiated with Guard card for partial login
                            if (!siteItem.DatabaseId.IsSiteInDataStore())
                            {
                                // hard corruption to work around.
                                string displayName = GetUniqueDisplayName(siteItem.Uri.ToString(), Misc.DisplayNameFromUri(siteItem.Uri), ref triadItem);
                                AccountTriad newTriad = new AccountTriad(new SiteHash(siteItem.Uri),
                                    siteItem.DatabaseId, displayName, siteItem.Uri.Host);

                                triadItem.FavoriteTriads.Add(newTriad);
                                triadsChanged = true;
                            }
                            else
                            {
                                SiteInfo si = financialDS.GetSecureSite(siteItem.DatabaseId);
                                string displayName = string.Empty;

                                // A DataStore element with no matching site record is deleted from
                                // the token instead of getting a triad. A missing token is still
                                // reported to the caller.
                                if (si == null)
                                {
                                    // If the financial site on the PC got corrupted,
                                    // we need to remove it from the token
                                    try
                                    {
                                        cryptoToken.DeleteSecureData(TokenDataType.idSiteElements, siteItem.DatabaseId.ToString(), true);

                                        phishingMgr.Remove(siteItem.DatabaseId);
                                        financialAdded = true;
                                    }
                                    catch (TokenNotPresentException) { throw; }
                                    catch (Exception) { }

                                    continue;
                                }

                                // The name is made unique against triadItem, which already holds
                                // the triads added earlier in this loop, so two new triads never
                                // share a name.
                                displayName = GetUniqueDisplayName(siteItem.Uri.ToString(), si.DisplayName.Trim(), ref triadItem);
                                
                                AccountTriad newTriad = new AccountTriad(si.Hash, siteItem.DatabaseId, displayName, siteItem.Uri.Host);
                                triadItem.FavoriteTriads.Add(newTriad);
                                triadsChanged = true;

                                try
                                {
                                    phishingMgr.Add(siteItem.DatabaseId, siteItem.Password);
                                    financialAdded = true;
                                }
                                catch (Exception ex)
                                {
                                    Trace.TraceError("AccountsManager.cs -> failed to add to PhishingProtectionMgrInstance -> " + ex);
                                }
                            }
                        }
                    }


                    if (triadsChanged)
                    {
                        // Update private store
                        try
                        {
                            // The old triad record is deleted before the rebuilt list is created,
                            // since the create below expects no record to be present.
                            cryptoToken.DeleteData(TokenDataType.idDisplayNameTriads, IdTriadKey, true);
                            repaired = true;
                        }
                        catch (TokenNotPresentException) { throw; }
                        catch { }

                        bool created = false;
                        int retries = 0;
                        // At most 10 tries. Each failure caused by lack of room deletes one site
                        // element to free space, so a full token can cost up to 10 accounts.
                        while (!created && retries < 10)
                        {
                            if (financialAdded)
                            {
                                try
                                {
                                    phishingMgr.WritePhishingDataToToken();
                                }
                                catch (Exception) { }
                            }

                            // The rebuilt list becomes the live favorites before the write, so
                            // callers see it even if every try fails.
                            this.favorites = triadItem;

                            // Create it (again if we just deleted it!)
                            try
                            {
                                ++retries;

                                TokenDataItem tokenItem = favorites.ToTokenDataItem();
                                cryptoToken.CreateData(tokenItem); // token should have been deleted above

                                created = true;
                                repaired = true;
                            }
                            catch( Exception ex )
                            {
                                // Only these two exact exception types lead to freeing space. Any
                                // other exception, including subclasses, goes to the caller.
                                if (ex.GetType() == typeof(DataFailedException) ||
                                    ex.GetType() == typeof(System.InsufficientMemoryException))
                                {
                                    // If we had to repair the  triads but we can't save because the private store
                                    // is full (possibly because duplicate Site Element Data Item was erroneously added),
                                    // as when the Token was full du to RF-2694, then, try deleting the last-saved site element.
                                    // This will create room so we can save the triads back--and hopefully fix the
                                    // token's data and also make Guard knows about it.

                                    // We're looking for a Site Element which does not exist 
                                    // in the user's datastore.
                                    SiteElementDataItem itemToDelete = null;
                                    // The element outside the DataStore with the highest numeric
                                    // id is deleted first. A higher id marks a newer entry.
                                    foreach (SiteElementDataItem siteItem in siteItems)
                                    {
                                        if (!siteItem.DatabaseId.IsSiteInDataStore())
                                        {
                                            if (itemToDelete == null)
                                            {
                                                itemToDelete = siteItem;
                                                continue;
                                            }

                                            // Look for latest entry (Newer will have highest number in database id)
                                            if (siteItem.DatabaseId.ID > itemToDelete.DatabaseId.ID)
                                            {
                                                itemToDelete = siteItem;
                                            }
                                        }
                                    } // End foreach (SiteElementsDataItem siteItem in siteItems)

                                    // If we couldn't find any financials to remove, look for a Site Element in the main db to remove
                                    if (itemToDelete == null)
                                    {
                                        // We'll let the user try to find the conflict this time.
                                        // Possibly, the user has NN multple accounts to the same site, yet
                                        // We're trying to save NN multple accounts to the same site.
                                        //
                                        // We'll first try deleting a site element that's in the main db, because
                                        // there's probably more chance of a conflict there.
                                        foreach (SiteElementDataItem siteItem in siteItems)
                                        {
                                            // Only when no element outside the DataStore is left
                                            // is the first DataStore element chosen instead.
                                            if (siteItem.DatabaseId.IsSiteInDataStore())
                                            {
                                                itemToDelete = siteItem;
                                                break;
                                            }
                                        }                                        
                                    }

                                    if (itemToDelete != null)
                                    {
                                        // It is removed from siteItems before the token delete, so
                                        // the next try picks a different element even if this
                                        // delete fails.
                                        siteItems.Remove(itemToDelete);

                                        // Try deleting the Site Element item
                                        DatabaseId didToDelete = itemToDelete.DatabaseId;
                                        try
                                        {
                                            cryptoToken.DeleteSecureData(TokenDataType.idSiteElements, didToDelete.ToString(), true);

                                            // remove corresponding triad if still in list
                                            int foundIndex = triadItem.FavoriteTriads.FindIndex(delegate(AccountTriad triad)
                                            {
                                                return triad.databaseId == didToDelete;
                                            });
                                            if (foundIndex != -1)
                                                triadItem.FavoriteTriads.RemoveAt(foundIndex);

                                            // remove site from phishing list
                                            if (itemToDelete.DatabaseId.IsSiteInDataStore())
                                            {
                                                try
                                                {
                                                    phishingMgr.Remove(didToDelete);
                                                    financialAdded = true;
                                                }
                                                catch (Exception) { }
                                            }
                                        }
                                        catch (Exception) { } // Don't show a dialog here because the operator will not know where the data to remove came from, and
                                        // the token will be left in a corrupt state and await a second repair attempt.
                                        // We're trying to "auto-repair" here.
                                    } // End if itemToDelete != null
                                    else
                                    {
                                        // Do nothing, we have no financial logins
                                        break;
                                    }
                                } // End if (ex.GetType() == typeof(DataFailedException) ||
                                else
                                {
                                    throw;
                                }
                            } // End catch
                        } // End while !created
                                                
                        // This runs whether or not the triads were saved, as long as they changed.
                        if (FavoritesChanged != null)
                            FavoritesChanged(this, favorites.FavoriteTriads);
                    } // End if (triadsChanged)
                } // End second check
            }
            
            return repaired;
        }

        /// <summary>
        /// Repair the site data by repairing duplicates that turn up in token data.
        /// This is likely a problem with MySafe 3.9 and an early revision of Guard 4.
        /// </summary>
        /// <param name="cryptoToken"></param>
        /// <param name="siteItems"></param>
        /// <param name="publicFavorites"></param>
        /// <returns>true if the site data was repaired</returns>
        private bool RepairAccountDuplicates(CryptoToken cryptoToken, List<SiteElementDataItem> siteItems, List<AccountTriad> publicFavorites)
        {
            // Site elements are grouped by the numeric ID of each triad. The first element with
            // that ID is kept, and every later one counts as a duplicate.
            bool repaired = false;

            //step 2) find public sector entries that have more than one site element
            bool needRepair = false;

            List<SiteElementDataItem> duplicateSites = new List<SiteElementDataItem>();

            foreach (AccountTriad triad in publicFavorites)
            {
                int matchesFound = 0;
                foreach (SiteElementDataItem item in siteItems)
                {
                    // Matching uses .ID, not full DatabaseId equality, so elements that differ
                    // only outside the numeric part still count as duplicates.
                    if (item.DatabaseId.ID == triad.databaseId.ID)
                    {
                        matchesFound++;
                        if (matchesFound > 1)
                        {
                            duplicateSites.Add(item);
                            needRepair = true;
                        }
                    }
                }
            }

            // remove all dupes
            foreach (SiteElementDataItem item in duplicateSites)
            {
                siteItems.Remove(item);
            }

            //step 3) repair the site data (in token)
            if (needRepair)
            {
                try
                {
                    // All site elements are wiped and then rewritten from the deduplicated list.
                    // If a create fails partway, the elements not yet written are gone from the
                    // token, and only a missing token is reported.
                    cryptoToken.DeleteSecureData(TokenDataType.idSiteElements); // occasionally fails...

                    foreach (SiteElementDataItem item in siteItems)
                    {
                        cryptoToken.CreateData(item.ToTokenDataItem());
                    }

                    repaired = true;
                }
                catch (TokenNotPresentException)
                {
                    throw; // back to caller for UI to handle properly
                }
                catch
                {
                    // give up
                }
            }

            return repaired;
        }

        /// <summary>
        /// Format: "partial:" + user name + newline + password, as plain text in the options field.
        /// </summary>
        public string EncodePartiallyCreatedUNPW(string username, SecureString password)
        {
            return partiallyCreatedString + username + "\n" + SecurityHelper.ConvertToString(password);
        }

        public static bool IsAccountPartiallyCreated(string options, out string username, out SecureString password)
        {
            username = null;
            password = null;

            // Returns true for any marked string, even when it cannot be split into two parts. In
            // that case both outputs stay null.
            if (!string.IsNullOrEmpty(options) && options.StartsWith(partiallyCreatedString))
            {
                // Empty pieces are dropped, so an empty user name shifts the password into item 0
                // and fails the length check. Only the first two pieces are used.
                string[] items = options.Substring(partiallyCreatedString.Length).Split(new String[] { "\n" }, 
                                                StringSplitOptions.RemoveEmptyEntries);
                if (items.Length > 1)
                {
                    username = items[0];
                    password = SecurityHelper.ConvertToSecureString(items[1]);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if the given account exists
        /// </summary>
        public bool AccountExists(DatabaseId did)
        {           
            int foundIndex = this.Favorites.FindIndex(delegate(AccountTriad triad)
            {
                return triad.databaseId == did;
            });
            return foundIndex != -1;
        }

        /// <summary>
        /// Gets all accounts that match the search id
        /// </summary>
        /// <param name="searchId">the id of the site you're satisfying</param>
        /// <returns></returns>
        public List<AccountTriad> GetMatchingAccounts(DatabaseId searchId)
        {
            List<AccountTriad> matchingAccounts = new List<AccountTriad>();
            foreach (AccountTriad favorite in this.favorites.FavoriteTriads)
            {
                // Matches by site through IsSameSecureSite, not by exact id, so all accounts of
                // one site count.
                if (favorite.databaseId.IsSameSecureSite(searchId))
                {
                    matchingAccounts.Add(favorite);
                }
            }
            return matchingAccounts;
        }

        public bool MaxMultipleAccountsReached(DatabaseId searchId)
        {
            return MaxMultipleAccountsReached(GetMatchingAccounts(searchId));
        }

        public bool MaxMultipleAccountsReached(List<AccountTriad> matches)
        {
            if (matches == null)
            {
                throw new ArgumentNullException("matches");
            }

            // Exact equality with the limit of 4 (MAX_ACCOUNTS_PER_SITE).
            return matches.Count == MAX_ACCOUNTS_PER_SITE;
        }

        /// <summary>
        /// Determines if the id/name pair has an associated database id
        /// </summary>
        /// <param name="displayName"></param>
        /// <returns></returns>
        public bool IsUniqueDisplayName(string displayName)
        {
            // A null name counts as not unique.
            if (null == displayName)
            {
                return false;
            }

            string nameTrimmed = displayName.Trim();

            int foundIndex = this.favorites.FavoriteTriads.FindIndex(
                delegate(AccountTriad triad)
                {
                    string compare = triad.displayName.Trim();
                    return (0 == string.Compare(compare, nameTrimmed, StringComparison.OrdinalIgnoreCase));
                } // End of anonymous method
            );

            return (-1 == foundIndex);
        }

        /// <summary>
        /// Determines if the id/name pair has an associated database id
        /// </summary>
        /// <param name="displayName"></param>
        /// <returns></returns>
        public bool IsUniqueDisplayName(string displayName, DatabaseId databaseId)
        {
            if (null == displayName)
            {
                return false;
            }

            string nameTrimmed = displayName.Trim();

            int foundIndex = this.favorites.FavoriteTriads.FindIndex(
                delegate(AccountTriad triad)
                {
                    // The account's own entry is skipped, so renaming to the same name counts as
                    // unique.
                    if (triad.databaseId == databaseId)
                        return false;

                    string compare = triad.displayName.Trim();
                    return (0 == string.Compare(compare, nameTrimmed, StringComparison.OrdinalIgnoreCase));
                } // End of anonymous method
            );

            return (-1 == foundIndex);
        }

        public string GetUniqueDisplayName(string url, string displayName)
        {
            return GetUniqueDisplayName(url, displayName, ref this.favorites);
        }

        /// <summary>
        /// Get the database ID associated with an id/name pair.
        /// </summary>
        /// <param name="displayName">
        /// The name of the id/name triad to get the database ID for.
        /// </param>
        /// <returns>
        /// DatabaseId describing the RoboForm URI associated with this account.  For a site
        /// that requires only a password, it is the site URI, and for a site that requires
        /// username, password and possibly more, it's directly associated with the dialog that appears.
        /// </returns>
        public DatabaseId GetAccountDatabaseId(string displayName)
        {            
            AccountTriad account = this.GetAccountInfo(displayName);

            if (account != null)
            {
                return account.databaseId;
            }

            return null;
        }

        /// <summary>
        /// Get the id/name display name associated with a particular database ID.
        /// </summary>
        /// <param name="databaseId">
        /// The database id that describes the zone.
        /// </param>
        /// <returns>
        /// The display name associated with a given id/name pair and database id.
        /// </returns>
        public string GetAccountDisplayName(DatabaseId databaseId)
        {
            AccountTriad account = this.GetAccountInfo(databaseId);

            if (account != null)
            {
                return account.displayName;
            }
            
            return null;
        }
        /// <summary>
        /// Get the triad for a particular secure account
        /// </summary>
        /// <param name="uri">
        /// The uri of the secure site.
        /// </param>
        /// <returns></returns>
        public AccountTriad GetSecureAccountInfo(Uri uri)
        {
            SiteHash sid = new SiteHash(uri);

            int foundIndex = favorites.FavoriteTriads.FindIndex(delegate(AccountTriad triad)
            {
                return triad.siteId == sid;
            });

            if (foundIndex != -1)
            {
                return favorites.FavoriteTriads[foundIndex];
            }

            return null;
        }
        public AccountTriad GetAccountInfo(string displayName)
        {            
            int foundIndex = favorites.FavoriteTriads.FindIndex(delegate(AccountTriad triad)
            {
                // Exact and case-sensitive, unlike the uniqueness checks.
                return triad.displayName == displayName;
            });

            if (foundIndex != -1)
            {
                return favorites.FavoriteTriads[foundIndex];
            }

            return null;
        }

        public AccountTriad GetAccountInfo(DatabaseId databaseId)
        {
            int foundIndex = favorites.FavoriteTriads.FindIndex(delegate(AccountTriad triad)
            {
                // Only the numeric ID is compared.
                return triad.databaseId.ID == databaseId.ID;
            });

            if (foundIndex != -1)
            {
                return favorites.FavoriteTriads[foundIndex];
            }

            return null;
        }

        public static AccountTriad GetAccountInfo(DatabaseId databaseId, TriadsDataItem triads)
        {
            // Any exception, including a null argument, gives null.
            try
            {
                int foundIndex = triads.FavoriteTriads.FindIndex(delegate(AccountTriad triad)
                {
                    return triad.databaseId.ID == databaseId.ID;
                });

                if (foundIndex != -1)
                {
                    return triads.FavoriteTriads[foundIndex];
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Generates a database id for a new favorite
        /// given the id of the site
        /// </summary>
        /// <param name="siteId"></param>
        /// <returns></returns>
        public DatabaseId GenerateAccountId(DatabaseId siteId)
        { 
            DatabaseId generatedId = null;

            //generate all possible ids for the site
            List<DatabaseId> possibleIds = DatabaseId.GeneratePossibleIds(siteId);

            //find matches in the lookup table for all
            //favorites which have the same (shares a substring) matching database id as the one passed in
            List<AccountTriad> matchesForSite = GetMatchingAccounts(siteId);

            // With no accounts on this site, the first possible id is used.
            if (matchesForSite.Count == 0) // fast path
            {
                generatedId = possibleIds[0];
            }
            else
            {
                foreach (DatabaseId choice in possibleIds)
                {
                    int foundIndex = matchesForSite.FindIndex(delegate(AccountTriad triad)
                    {
                        return triad.databaseId == choice;
                    });

                    if (foundIndex == -1)
                    {
                        generatedId = choice;
                        break;
                    }
                }
            }

            // null when every possible id is taken.
            return generatedId;
        }

        /// <summary>
        /// Given a FavoriteInfo hybrid object, build a new FavoriteInfo using
        /// the uri and login options from the current site element in the token,
        /// but the displayname from the matching token id triad.
        /// </summary>
        /// <param name="dbID"></param>
        /// <param name="si"></param>
        /// <param name="sdi"></param>
        /// <returns></returns>
        public FavoriteInfoNS.FavoriteInfo CreateFavoriteInfoWithOptions(DatabaseId dbID, SiteInfo si, SiteElementDataItem sdi)
        {
            string displayName;            
            int foundIndex = favorites.FavoriteTriads.FindIndex(delegate(AccountTriad triad)
            {
                return triad.databaseId == dbID;
            });

            // An id without a triad gives null before the token is read.
            if (foundIndex != -1)
            {
                displayName = favorites.FavoriteTriads[foundIndex].displayName;
            }
            else
            {
                return null;
            }

            if (sdi == null)
            {
                // When no element is passed, it is read from the token. This needs an attached
                // token.
                byte[] buffer = cryptoToken.GetSecureData(TokenDataType.idSiteElements, dbID.ToString());
                sdi = new SiteElementDataItem(dbID, buffer);
            }

            if (si != null)
            {
                // si could be either a full fledged favorite that includes everything there is to know about how to navigate the site,
                // or just a partial site where we know only the site and uri, with si.needs = none

                // We must consider the site's needs to get things right.  Consider the following cases:
                // 1) Banking site where "needsCE=1" is already in the options.  We've successfully
                //    logged in once, so now we have data in the "options".  The "needs" variable should become 26 from the options,
                //    NOT 24 from the si, and it must become needs & 26 so we don't clear trivial = 1 and make it non-trivial!
                // 2) A normal site which has no option field at all (null) nor knowledge from a prior saved profile.  In this case,
                //    si.Needs should contain whatever needsCE and whatever other bits are needed to log in this time.
                // 3) A logged in site already, (as in (1), but whose "needs" value now yields TRIVIAL = 1 so that it does not alert the user.
                
                // Set new needs variable to the needs from java + whatever was in the options (which we don't overwrite by
                // "need" settings in "si".)  
                si.Needs |= FavoriteInfoNS.FavoriteInfo.NeedsFromOptions(si.Option);

                {
                    string options = null;
                    // Stored options of two characters or fewer are treated as absent.
                    if (!String.IsNullOrEmpty(sdi.Option) && sdi.Option.Length > 2)
                    {
                        options = sdi.Option;
                    }

                    FavoriteInfoNS.FavoriteInfo tempFI = new FavoriteInfoNS.FavoriteInfo(si.SignOnUri, // si.uri could be a partial uri, so we need the full uri!
                    (options != null && options.Contains(partiallyCreatedString)) ? si.Option : options,
                    si.Needs, displayName, dbID);

                    FavoriteInfoNS.FavoriteInfo result = tempFI;

                    if (!si.IsTrivial)
                    {
                        // A failed merge returns null and falls back to the unmerged info.
                        result = tempFI.Merge(si.Option);

                        // If the options are bad for merging don't use them
                        if (result == null)
                        {
                            result = tempFI;
                        }
                    }

                    return result;
                }
            }

            return null;
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // The token is detached without clearing favorites or firing the event.
            DetatchToken(true);
        }

        #endregion

        /// <summary>
        /// Entry in the ignore list. A Domain entry stores only the host, and an ExactPath entry
        /// stores the whole URI text, so the same site can match one way and not the other.
        /// </summary>
        public class IgnoredSite
        {
            public enum IgnoreScope
            {
                ExactPath,
                Domain
            };

            public string Site
            {
                get { return site; }
            }

            /// <summary>
            /// This getter has a side effect. It returns DateTime.MinValue on the first read of
            /// each calendar day and the stored date on later reads that day, and every read stamps
            /// today's date. ShouldIgnore compares the result with today, so timeToPrompt is true
            /// at most once per day per entry. For example, a site last checked yesterday gives
            /// MinValue (prompt), and a second read today gives today (no prompt).
            /// </summary>
            internal DateTime LastCheck
            {
                get
                {
                    DateTime t;

                    if (lastCheck.Date < DateTime.Now.Date)
                    {
                        t = DateTime.MinValue;
                    }
                    else
                    {
                        t = lastCheck;
                    }

                    // The stamp is written after the old value was captured, so the caller still
                    // sees whether this is the first read today.
                    lastCheck = DateTime.Now.Date;

                    return t;
                }
            }

            private string site;

            private DateTime lastCheck = DateTime.MinValue;            

            private IgnoredSite.IgnoreScope scope;

            public IgnoredSite()
            {
                scope = IgnoredSite.IgnoreScope.Domain;
            }

            public IgnoredSite(Uri site, IgnoredSite.IgnoreScope scope)
            {
                this.scope = scope;

                if (scope == IgnoredSite.IgnoreScope.Domain)
                {
                    this.site = site.Host;
                }
                else
                {
                    this.site = site.ToString();
                }
            }

            public bool WithinScope(Uri site)
            {
                if (scope == IgnoredSite.IgnoreScope.ExactPath)
                {
                    return this.site == site.ToString();
                }

                return this.site == site.Host;
            }
        }

    }
}
