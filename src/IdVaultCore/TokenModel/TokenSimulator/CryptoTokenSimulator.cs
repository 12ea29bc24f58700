/*
 * Implements a CryptoToken in software on top of a TokenSimulatorDoc, which owns the token data
 * file; most overrides simply forward to that document. The constructor opens the file and then
 * reads the comma-separated idSub permission record to set the partner number and product limits,
 * using defaults for fields the record lacks. Any failure while loading triggers a backup restore
 * and still ends in an exception, so a constructed instance always has a loaded document. Bulk
 * reads and writes report progress through the base class Operation events, and a nested helper
 * converts TokenDataType values to and from string names.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Security;
using System.Collections.Generic;

using MellaTor.IdVaultCore.TokenModel.Devices;
using MellaTor.IdVaultCore.TokenModel.TokenManager;
using MellaTor.IdVaultCore.Interfaces;
using MellaTor.CommonDotNET.ClientServerComponents;
using MellaTor.CommonDotNET.HTTPServiceOperation;

namespace MellaTor.IdVaultCore.TokenModel.TokenSimulator
{
    /// <summary>
    /// Software simulation of a crypto token backed by a data file.
    /// </summary>
    internal class CryptoTokenSimulator : CryptoToken
    {

        /// <summary>
        /// Owns the data file; both CloseStore and Dispose close it through this reference.
        /// </summary>
        private TokenSimulatorDoc m_tokenDoc;

        protected uint? m_currentSlotId = 0;

        // User Login state        
        private const int MinUserPINLength = 4;
        private const int MaxUserPINLength = 8;

        private const int MaxUserPINTries = 3;

        private const int MinUserPINAscii = 48;//'0'
        private const int MaxUserPINAscii = 57;//'9'

        private const string CryptokiVersionSimu = "1.0";
        private const string LibraryVersionSimu = "1.0";

        private const string Manufacturer = "Sample Vendor, Inc.";
        private const string Description = "Sample Vendor Soft Token";

        private int partnerNumber = -1;

        /// <summary>
        /// Constructor for the simulator token
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="softTokenContext"></param>
        /// <param name="tokenGuid"></param>
        public CryptoTokenSimulator(string fileName, SoftTokenContext softTokenContext, Guid tokenGuid)
            : base(TimeoutPolicyType.ExplicitLogout)
        {
            try
            {
                //Open or create the file and initialize the file.
                m_tokenDoc = new TokenSimulatorDoc(fileName, softTokenContext, tokenGuid);

                // Reading the PermData from TokenElement and using it here.

                byte[] idSub   = GetDataEx(TokenDataType.idPermData, "idSub", true);
                // The record is ASCII text split on commas. Field 0 is not read; fields 1 to 6
                // hold partner number, product type, sites allowed, credit cards allowed,
                // subscription status and ID service product type. Example: "a,21,3,10" gives
                // partner 21, product type 3 and 10 sites, then defaults of 1 card, status 0 and
                // service type 0.
                string strData = System.Text.Encoding.ASCII.GetString(idSub);
                string[] dataArray = strData.Split(',');

                if (dataArray.Length > 0)
                {
                    // A non-numeric field makes int.Parse throw, which lands in the catch below
                    // and is handled as a corrupt file.
                    partnerNumber = ParsePartnerID(dataArray);
                    
                    //For IDVault getting Product type from the Token.
                    if (partnerNumber == 21)
                    {
                        // Product type is read only for partner number 21; for any other partner
                        // ProductType is left as it is.
                        this.ProductType = (ProductType)ParseProductType(dataArray);
                    }
                    
                    //Setting Default values if it is not there in dataToken at the Time of creation. (For backward Compatibility)
                    NumberOfSitesAllowed = ParseDefaultNumberofSites(dataArray);
                    NumberOfCreditCardsAllowed = ParseDefaultNumberofCreditCard(dataArray);
                    // Raw integers are cast to the enums without range checks, so an out-of-range
                    // number becomes an unnamed enum value rather than an error.
                    IPSCurrentStatus = (AldeVioServiceConfig.SubscriptionStatus)ParseSubscriptionStatusState(dataArray);
                    IDServiceProductType = (IDServiceProductType)ParseIDServiceProductType(dataArray);
                }
           }
            catch (Exception e)
            {
                // The file might have gotten corrupted, we need to restore it from the backup that we have.
                if (m_tokenDoc == null) throw;

                // We will check for the backup in this call. For detailed usage, refer to function.
                if (m_tokenDoc.RestoreTokenFile(null))
                {
                    // Both branches throw, so this instance is never returned even after a
                    // successful restore, and reading the restored file needs a new instance. The
                    // original message and stack trace are folded into the new message. If the
                    // document constructor itself failed, the original exception propagates
                    // unchanged.
                    throw new DataFileRestoredException("file restored from the backup :" + e.Message + e.StackTrace);
                }
                else
                {
                    throw new DataFileCorruptException("file was corrupted" + e.Message + e.StackTrace);
                }
            }
        }

        #region private methods
        /// <summary>
        /// Each Parse helper reads one fixed position and returns a default only when the record is
        /// too short to reach it; a field that is present but empty still throws.
        /// </summary>
        private int ParsePartnerID(string[] tokProp)
        {
            if (tokProp.Length < 2)
                return 1;//Admin partner ID
            else 
                return int.Parse(tokProp[1]);
        }

        private int ParseProductType(string[] tokProp)
        {
            if (tokProp.Length < 3)
                return 1;//IDVaultPlusProductType
            else
                return int.Parse(tokProp[2]);
        }

        private int ParseDefaultNumberofSites(string[] tokProp)
        {
            if (tokProp.Length < 4)
                return 5;//5 sites
            else
                return int.Parse(tokProp[3]);
        }

        private int ParseDefaultNumberofCreditCard(string[] tokProp)
        {
            if (tokProp.Length < 5)
                return 1;
            else
                return int.Parse(tokProp[4]);
        }

        private int ParseSubscriptionStatusState(string[] tokProp)
        {
            if (tokProp.Length < 6)
                return 0;
            else
                return int.Parse(tokProp[5]);
        }

        private int ParseIDServiceProductType(string[] tokProp)
        {
            if (tokProp.Length < 7)
                return 0;
            else
               return int.Parse(tokProp[6]);
        }
        #endregion

        protected override string GetTokenTypeInternal()
        {
            return "IPS Token";
        }
        public override int PartnerNumber
        {
            get
            {
                return partnerNumber;//For Token API Calls
            }
        }

        public override void CloseStore()
        {
            if (m_tokenDoc != null) m_tokenDoc.close();
        }

        /// <summary>
        /// Auto-properties seeded by the constructor from the permission record; setting them
        /// changes only this object, because nothing here writes them back to the file.
        /// </summary>
        public override int NumberOfSitesAllowed
        {
            get;
            set;
        }

        public override int NumberOfCreditCardsAllowed
        {
            get;
            set;
        }

        protected override uint GetTokenCapacityInternal()
        {
            return m_tokenDoc.MaxCapacity;
        }

        /// <summary>
        /// PIN sign-in, sign-out, initialisation and changes are delegated to the document, which
        /// also answers IsSignedOn.
        /// </summary>
        protected override void SignInInternal(SecureString pin)
        {
            m_tokenDoc.UserSignIn(pin);
        }

        protected override void SignOutInternal()
        {
            m_tokenDoc.SignOut();
        }

        protected override void InitUserPINInternal(SecureString pin)
        {
            m_tokenDoc.InitializeUserPin(pin);
        }

        protected override void ChangePINInternal(SecureString newPin)
        {
            m_tokenDoc.SetUserPin(newPin);
        }

        protected override List<TokenDataItem> GetAllDataInternal(bool includeSecureData, bool getAsMuchAsPossible)
        {
            // All elements are fetched before any progress is reported. The loop then raises one
            // progress event per element, 1 through Count, so progress follows completion instead
            // of tracking it. getAsMuchAsPossible is not used.
            List<TokenDataItem> tokenElements = m_tokenDoc.GetAllTokenDataElements(includeSecureData);

            OperationStart(Operation.GetAllDataObject, tokenElements.Count);
            for (int index = 0; index < tokenElements.Count; ++index)
            {
                OperationProgress(Operation.GetAllDataObject, index + 1);
            }
            OperationEnd(Operation.GetAllDataObject);

            return tokenElements;
        }

        protected override byte[] GetDataInternal(TokenDataType type, string searchAttribute, bool secure)
        {
            byte[] tokenData = null;
            var tokenItem = m_tokenDoc.GetTokenDataElement(type, searchAttribute);

            // A missing element throws DataFailedException, but an element whose SecureData flag
            // differs from secure returns null, so callers must handle both outcomes.
            if (tokenItem != null)
            {
                if (tokenItem.SecureData == secure)
                    tokenData = tokenItem.DataValue;
                // Else data is not matched.
            }
            else
            {
                throw new DataFailedException();
            }

            return tokenData;
        }

        protected override byte[] GetDataInternalEx(TokenDataType type, string searchAttribute, bool secure,bool ignoreInit)
        {
            // ignoreInit has no effect here; the result is the same as GetDataInternal.
            return GetDataInternal(type,searchAttribute,secure);
        }

        protected override List<TokenDataItem> GetDataInternal(TokenDataType dataType, bool secure)
        {
            return m_tokenDoc.GetTokenDataElements(dataType, secure);
        }

        protected override void CreateDataInternal(TokenDataType type, string searchAttribute, byte[] data, bool secure)
        {
            // Wraps the raw bytes in a new TokenDataItem labelled "ID Vault" before storing it.
            m_tokenDoc.CreateTokenDataElement(new TokenDataItem(secure, true, searchAttribute,
                "ID Vault", type, data));
        }

        protected override void CreateDataInternal(TokenDataItem item, bool ignoreNotificationEvents)
        {
            // ignoreNotificationEvents is not consulted here.
            m_tokenDoc.CreateTokenDataElement(item);
        }

        protected override void CreateDataInternal(List<TokenDataItem> items)
        {
            int ndx = 0;
            OperationStart(Operation.CreateDataObject, items.Count);

            try
            {
                foreach (var item in items)
                {
                    // Progress is raised before each create, so a failure on item k has already
                    // reported k.
                    OperationProgress(Operation.CreateDataObject, ++ndx);
                    m_tokenDoc.CreateTokenDataElement(item);
                }
            }
            finally
            {
                // The finally block reports the full count and ends the operation even if a create
                // threw, and the items after the failing one are not created. Example: with three
                // items and a failure on the second, listeners see 1, 2, then 3 and the end before
                // the exception propagates.
                OperationProgress(Operation.CreateDataObject, items.Count);
                OperationEnd(Operation.CreateDataObject);
            }
        }

        protected override void DeleteDataInternal(TokenDataType type, string searchAttribute, bool secure, bool ignoreNotificationEvents)
        {
            // ignoreNotificationEvents is not consulted; secure is handed to the document along
            // with type and attribute.
            m_tokenDoc.DeleteTokenDataElement(type, searchAttribute, secure);
        }

        protected override void DeleteDataInternal(TokenDataType type, bool secure)
        {
            m_tokenDoc.DeleteTokenDataElement(type, secure);
        }

        protected override void Dispose(bool disposing)
        {
            if (m_tokenDoc != null)
                m_tokenDoc.close();
        }

        public override string CryptokiVersion
        {
            get { return CryptokiVersionSimu; }
        }

        public override string LibraryVersion
        {
            get { return LibraryVersionSimu; }
        }

        public override string LibraryManufacturer
        {
            get { return Manufacturer; }
        }

        public override string LibraryDescription
        {
            get { return Description; }
        }

        public override bool IsTokenInitialized()
        {
            return (m_tokenDoc.IsInitialized);
        }


        public override bool IsSignedOn
        {
            get
            {
                return m_tokenDoc.IsUserPinVerified();
            }
        }

        public override bool Encrypt(byte[] data, out byte[] cipher)
        {
            // Each crypto method clears the out buffer first, so a missing document returns false
            // with a null buffer.
            cipher = null;
            return (m_tokenDoc != null && m_tokenDoc.Encrypt(data, out cipher));
        }

        public override bool Decrypt(byte[] cipher, out byte[] data, SecureString pin)
        {
            data = null;
            return (m_tokenDoc != null && m_tokenDoc.Decrypt(cipher, out data, pin));
        }

        public override bool EasyEncrypt(byte[] data, out byte[] cipher)
        {
            cipher = null;
            return (m_tokenDoc != null && m_tokenDoc.EasyEncrypt(data, out cipher));
        }

        public override bool EasyDecrypt(byte[] cipher, out byte[] data, SecureString pin)
        {
            data = null;
            return (m_tokenDoc != null && m_tokenDoc.EasyDecrypt(cipher, out data, pin));
        }

        public override void InitializeToken(SecureString puk, string label, out Guid tokenGuid)
        {
            m_tokenDoc.InitializeToken(puk, label, out tokenGuid);
        }

        /// <summary>
        /// Limits reported to callers: PINs of 4 to 8 characters with character codes 48 to 57, the
        /// digits. This class does not enforce them itself.
        /// </summary>
        public override int MinUserPinLen
        {
            get { return MinUserPINLength; }
        }

        public override int MaxUserPinLen
        {
            get { return MaxUserPINLength; }
        }

        public override int MinUserPinASCII
        {
            get { return MinUserPINAscii; }
        }

        public override int MaxUserPinASCII
        {
            get { return MaxUserPINAscii; }
        }

        #region class TokenDataTypeHelper
        /// <summary>
        /// Maps TokenDataType to names by position: each enum value equals its array index plus
        /// one.
        /// </summary>
        public class TokenDataTypeHelper
        {
            private static readonly string[] DataTypeValue =
            {
                "DisplayNameTriads",
                "SiteElements",
                "TokenName",       //Blob or String.
                "SOPIN",                    //Blob or String.
                "PhishingProtection",       //integer.
                "InitInfo",                 //Blob or String.
                "PermData",                 //Blob or String.
                "TokenInfo",                //Blob or String.
                "PersonalInfoCache",        //Blob, A Set of personal info key-name pairs
                "CreditCard",               
                "Address",
                "Features"                  //Blob or String, Product feature data.
            };


            public static string ToString(TokenDataType tokenType)
            {
                int ndx = (int)tokenType;

                // Values below idDisplayNameTriads or above the array length throw. The upper test
                // lets ndx equal Length because the lookup subtracts one. Example: value 2 reads
                // index 1, "SiteElements".
                if (ndx < (int)TokenDataType.idDisplayNameTriads || ndx > DataTypeValue.Length)
                    throw new IndexOutOfRangeException();


                return DataTypeValue[ndx - 1];
            }

            public static TokenDataType ToTokenDataType(string tokenTypeValue)
            {
                int ndx = 0;
                // Linear, case-sensitive search that returns the index plus one, so "SiteElements"
                // at index 1 becomes value 2, the inverse of ToString. An unknown name throws
                // rather than returning a default.
                foreach (var tokenType in DataTypeValue)
                {
                    if (tokenType == tokenTypeValue)
                    {
                        return ((TokenDataType)(ndx + 1));
                    }

                    ndx++;
                }

                throw new IndexOutOfRangeException("Unknown TokenDataType value");
            }
        }
        #endregion class TokenDataTypeHelper

    }
}
