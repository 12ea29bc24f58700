/*
 * Defines a PIN-protected token store whose device work is left to the protected abstract Internal
 * members, while the public members forward to them, adding checks and fixed search attributes.
 * The public data overloads choose the secure flag and the notification flag passed to the
 * GetData, CreateData and DeleteData internals. Well-known items are written through ReplaceData,
 * which deletes and then creates; the SO PIN instead has its secure items deleted by type before
 * creating. Progress events come from derived devices via OperationStart, OperationProgress and
 * OperationEnd, and BeginProgressSession and EndProgressSession nest around them, sharing
 * operationTotal.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using MellaTor.CommonDotNET.ClientServerComponents;
using MellaTor.CommonDotNET.HTTPServiceOperation;
using MellaTor.IdVaultCore.TokenModel.TokenDataFormatter;

namespace MellaTor.IdVaultCore.TokenModel.Devices
{
    /// <summary>
    /// A crypto token: the vault's PIN-protected store of plain and secure data items. A device
    /// implements the Internal members; the public members add the PIN rules and the well-known
    /// items (token name, SO PIN, phishing protection, token info, features) on top of them.
    /// </summary>
    public abstract class CryptoToken : IDisposable
    {
        /// <summary>
        /// Handlers receive the current progress and the shared operationTotal as total.
        /// </summary>
        public delegate void OperationProgressEventHandler(Operation operation, int progress, int total);

        #region Search attributes of the well-known items

        /// <summary>
        /// Search attribute used both to replace and to read the phishing protection item; setter
        /// and getter must agree on it.
        /// </summary>
        private const string PhishingProtectionKey = "idPhishingProtection";
        private const string TokenInfoKey = "idTokenInfo";

        #endregion

        /// <summary>
        /// Shared by sessions and operations: whichever of BeginProgressSession or OperationStart
        /// set it last supplies the total of every later event.
        /// </summary>
        private int operationTotal;
        /// <summary>
        /// Nesting count of open progress sessions; while it is above zero, OperationEnd raises
        /// nothing.
        /// </summary>
        private int progressSessionDepth;

        /// <summary>
        /// ProductType starts as IDVaultPlus; derived devices can change it through its protected
        /// setter.
        /// </summary>
        protected CryptoToken(TimeoutPolicyType policyType)
        {
            PolicyType = policyType;
            ProductType = ProductType.IDVaultPlus;
        }

        /// <summary>
        /// Raised while a long operation runs: progress goes from 0 to total.
        /// </summary>
        public event OperationProgressEventHandler OperationProgressEvent;

        #region Properties

        public TimeoutPolicyType PolicyType { get; set; }

        /// <summary>
        /// Minutes a sign-in lasts under the Duration policy.
        /// </summary>
        public int Duration { get; set; }

        public ProductType ProductType { get; protected set; }

        public AldeVioServiceConfig.SubscriptionStatus IPSCurrentStatus { get; protected set; }

        public IDServiceProductType IDServiceProductType { get; protected set; }

        /// <summary>
        /// Read from the device on every access, not cached.
        /// </summary>
        public string TokenType
        {
            get { return GetTokenTypeInternal(); }
        }

        public uint TokenCapacity
        {
            get { return GetTokenCapacityInternal(); }
        }

        public abstract int PartnerNumber { get; }
        public abstract int NumberOfSitesAllowed { get; set; }
        public abstract int NumberOfCreditCardsAllowed { get; set; }
        public abstract string CryptokiVersion { get; }
        public abstract string LibraryVersion { get; }
        public abstract string LibraryManufacturer { get; }
        public abstract string LibraryDescription { get; }
        public abstract bool IsSignedOn { get; }
        public abstract int MinUserPinLen { get; }
        public abstract int MaxUserPinLen { get; }
        public abstract int MinUserPinASCII { get; }
        public abstract int MaxUserPinASCII { get; }

        #endregion

        #region Sign in, PINs and initialization

        public abstract bool IsTokenInitialized();
        public abstract void InitializeToken(SecureString puk, string label, out Guid tokenGuid);
        public abstract void CloseStore();

        /// <summary>
        /// A backup token holds a restored copy of another vault. This device has none.
        /// </summary>
        public virtual bool IsBackupToken()
        {
            return false;
        }

        /// <summary>
        /// Signs in with the user PIN; a PIN the PIN store refuses throws the store's exception.
        /// </summary>
        public void SignIn(SecureString pin)
        {
            // Unlike ChangePIN, no signed-in check is made before calling the device.
            SignInInternal(pin);
        }

        public void SignOut()
        {
            // Any exception from the device is rethrown as SignOutFailedException, with its
            // message prefixed and the original kept as the inner exception.
            try
            {
                SignOutInternal();
            }
            catch (Exception ex)
            {
                throw new SignOutFailedException("Sign out failed: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Sets the first user PIN of a token that InitializeToken has just set up.
        /// </summary>
        public void InitUserPIN(SecureString pin)
        {
            InitUserPINInternal(pin);
        }

        /// <summary>
        /// Changes the user PIN of the signed-in token.
        /// </summary>
        public void ChangePIN(SecureString newPin)
        {
            // Checked before the device is called, so a signed-out token throws
            // TokenNotSignedInException and the PIN is left unchanged.
            if (!IsSignedOn)
                throw new TokenNotSignedInException();
            ChangePINInternal(newPin);
        }

        #endregion

        #region Data items

        public byte[] GetData(TokenDataType type, string searchAttribute)
        {
            // GetData and GetSecureData differ only in the secure flag passed to the device.
            return GetDataInternal(type, searchAttribute, false);
        }

        public byte[] GetDataEx(TokenDataType type, string searchAttribute, bool ignoreInit)
        {
            // Always reads non-secure data; ignoreInit is passed through unchanged.
            return GetDataInternalEx(type, searchAttribute, false, ignoreInit);
        }

        public byte[] GetSecureData(TokenDataType type, string searchAttribute)
        {
            return GetDataInternal(type, searchAttribute, true);
        }

        public List<TokenDataItem> GetAllData(bool includeSecureData, bool getAsMuchAsPossible)
        {
            return GetAllDataInternal(includeSecureData, getAsMuchAsPossible);
        }

        public void CreateData(TokenDataType type, string searchAttribute, byte[] data, bool secure)
        {
            CreateDataInternal(type, searchAttribute, data, secure);
        }

        public void CreateData(TokenDataItem item)
        {
            // The single-item overload never suppresses notification events.
            CreateDataInternal(item, false);
        }

        public void CreateData(List<TokenDataItem> items)
        {
            CreateDataInternal(items);
        }

        public void DeleteData(TokenDataType type, string searchAttribute, bool ignoreNotificationEvents)
        {
            DeleteDataInternal(type, searchAttribute, false, ignoreNotificationEvents);
        }

        public void DeleteData(TokenDataType type)
        {
            DeleteDataInternal(type, false);
        }

        public void DeleteSecureData(TokenDataType type, string searchAttribute, bool ignoreNotificationEvents)
        {
            DeleteDataInternal(type, searchAttribute, true, ignoreNotificationEvents);
        }

        public void DeleteSecureData(TokenDataType type)
        {
            DeleteDataInternal(type, true);
        }

        #endregion

        #region Well-known items

        public void SetTokenName(string tokenName)
        {
            ReplaceData(new TokenNameDataItem(tokenName).ToTokenDataItem());
        }

        /// <summary>
        /// Keeps the SO PIN, which is the vault's serial number, as a secure item.
        /// </summary>
        public void SetSOPINTokenData(SecureString soPIN, bool ignoreNotificationEvents)
        {
            // Secure idSOPIN items are deleted by type, with no search attribute;
            // ignoreNotificationEvents applies only to the create that follows.
            DeleteDataInternal(TokenDataType.idSOPIN, true);
            CreateDataInternal(new SerialNumberDataItem(soPIN).ToTokenDataItem(), ignoreNotificationEvents);
        }

        public string GetSOPINTokenData()
        {
            // Reads the secure idSOPIN items; with none it throws DataFailedException, otherwise
            // the first item is decoded as ASCII, the encoding SerialNumberDataItem writes.
            List<TokenDataItem> items = GetDataInternal(TokenDataType.idSOPIN, true);
            if (items.Count == 0)
                throw new DataFailedException("No SO PIN data on the token");
            return Encoding.ASCII.GetString(items[0].DataValue);
        }

        public void SetPhishingProtectionData(byte[] data)
        {
            ReplaceData(new TokenDataItem(false, true, PhishingProtectionKey, "MellaTor", TokenDataType.idPhishingProtection, data));
        }

        public byte[] GetPhishingProtectionData()
        {
            // Read as non-secure data under PhishingProtectionKey.
            return GetDataInternal(TokenDataType.idPhishingProtection, PhishingProtectionKey, false);
        }

        public void SetTokenInfoData(TokenDataItem tokenInfo)
        {
            ReplaceData(tokenInfo);
        }

        /// <summary>
        /// The feature data item, in whichever of its two slots it stands; null when there is none.
        /// </summary>
        public TokenDataItem GetFeatureData()
        {
            // When several feature items come back, the last one is returned: with two items it is
            // items[1]; with none, null.
            List<TokenDataItem> items = GetDataInternal(TokenDataType.idFeatures, false);
            return items.Count == 0 ? null : items[items.Count - 1];
        }

        public void CreateFeatureData(TokenDataItem featureData)
        {
            ReplaceData(featureData);
        }

        public void DeleteFeatureData(string searchAttribute)
        {
            DeleteDataInternal(TokenDataType.idFeatures, searchAttribute, false, false);
        }

        private void ReplaceData(TokenDataItem item)
        {
            // The existing item with the same type, search attribute and secure flag is deleted
            // with notifications suppressed; only the creation is done with notifications on.
            DeleteDataInternal(item.DataType, item.SearchAttribute, item.SecureData, true);
            CreateDataInternal(item, false);
        }

        #endregion

        #region Crypto

        public abstract bool Encrypt(byte[] data, out byte[] cipher);
        public abstract bool Decrypt(byte[] cipher, out byte[] data, SecureString pin);
        public abstract bool EasyEncrypt(byte[] data, out byte[] cipher);
        public abstract bool EasyDecrypt(byte[] cipher, out byte[] data, SecureString pin);

        #endregion

        #region Progress

        /// <summary>
        /// Groups the operations until EndProgressSession into one: their progress is reported, but
        /// the end of the session only once. A total of -1 leaves the total to the operations.
        /// </summary>
        public void BeginProgressSession(int total)
        {
            // Each call deepens the nesting by one; a negative total, such as -1, keeps the
            // current operationTotal.
            progressSessionDepth++;
            if (total >= 0)
                operationTotal = total;
        }

        public void EndProgressSession()
        {
            // Extra End calls at depth zero do nothing. Only the outermost End reports, as a
            // CreateDataObject event with progress equal to the total. Example: Begin(10), then an
            // OperationStart(..., 4) inside it, then End gives (CreateDataObject, 4, 4), because
            // OperationStart overwrote the total.
            if (progressSessionDepth > 0 && --progressSessionDepth == 0)
                RaiseProgress(Operation.CreateDataObject, operationTotal);
        }

        protected void OperationStart(Operation operation, int total)
        {
            // Sets the total and reports 0 even inside a session.
            operationTotal = total;
            RaiseProgress(operation, 0);
        }

        protected void OperationProgress(Operation operation, int progress)
        {
            RaiseProgress(operation, progress);
        }

        protected void OperationEnd(Operation operation)
        {
            // Inside a session, the end report is left to EndProgressSession.
            if (progressSessionDepth == 0)
                RaiseProgress(operation, operationTotal);
        }

        private void RaiseProgress(Operation operation, int progress)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            OperationProgressEventHandler handler = OperationProgressEvent;
            if (handler != null)
                handler(operation, progress, operationTotal);
        }

        #endregion

        #region Device members

        protected abstract string GetTokenTypeInternal();
        protected abstract uint GetTokenCapacityInternal();
        protected abstract void SignInInternal(SecureString pin);
        protected abstract void SignOutInternal();
        protected abstract void InitUserPINInternal(SecureString pin);
        protected abstract void ChangePINInternal(SecureString newPin);
        protected abstract List<TokenDataItem> GetAllDataInternal(bool includeSecureData, bool getAsMuchAsPossible);
        protected abstract byte[] GetDataInternal(TokenDataType type, string searchAttribute, bool secure);
        protected abstract byte[] GetDataInternalEx(TokenDataType type, string searchAttribute, bool secure, bool ignoreInit);
        protected abstract List<TokenDataItem> GetDataInternal(TokenDataType dataType, bool secure);
        protected abstract void CreateDataInternal(TokenDataType type, string searchAttribute, byte[] data, bool secure);
        protected abstract void CreateDataInternal(TokenDataItem item, bool ignoreNotificationEvents);
        protected abstract void CreateDataInternal(List<TokenDataItem> items);
        protected abstract void DeleteDataInternal(TokenDataType type, string searchAttribute, bool secure, bool ignoreNotificationEvents);
        protected abstract void DeleteDataInternal(TokenDataType type, bool secure);

        #endregion

        public void Dispose()
        {
            // The derived device releases its resources in Dispose(true); finalization is then
            // suppressed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void Dispose(bool disposing);
    }
}
