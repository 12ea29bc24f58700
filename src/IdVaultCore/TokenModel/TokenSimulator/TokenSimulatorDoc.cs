/*
 * Keeps one token's data in an XML file that is loaded by the constructor and checked against a
 * hash in the root's Identity attribute; when loading or the check fails, the file is replaced
 * from a sibling .bak file. Items are TokenDataItem elements under TokenData, and private ones
 * have their Data child encrypted in place with an AES key that a remote PIN-store service returns
 * RSA-wrapped, unwrapped with the client certificate's private key. Signing in keeps the PIN and
 * the wrapped key in SecureString fields, and those gate access to private items. Changes are
 * persisted through Update, which recomputes the hash, writes the backup, saves and reopens a
 * FileStream held on the file. Service calls need the root GUID attribute, which InitializeToken
 * sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using static MellaTor.IdVaultCore.TokenModel.TokenSimulator.CryptoTokenSimulator;
using System.IO;
using MellaTor.WebServiceProxies;
using MellaTor.CommonDotNET;
using MellaTor.IdVaultCore.Utils;
using MellaTor.IdVaultCore.Security;
using System.Security;
using Microsoft.Win32;


using MellaTor.IdVaultCore.TokenModel.Devices;
using MellaTor.IdVaultCore.TokenModel.TokenManager;


namespace MellaTor.IdVaultCore.TokenModel.TokenSimulator
{
    /// <summary>
    /// An instance holds an open FileStream on the token file from construction until close is
    /// called, so the owner must call close before other code can open the file.
    /// </summary>
    class TokenSimulatorDoc
    {
        //
        #region Consts

        #region Attributes
        private const string APPLICATION_NAME = "MellaTor";
        private const string NEVER = "never";
        #endregion

        /// <summary>
        /// Fallback returned by MaxCapacity and GetMaxCapacity when no capacity value is stored.
        /// </summary>
        private const uint DEFAULT_MAX_CAPACITY = UInt32.MaxValue;

        #endregion
        //
        #region members

        protected XmlDocument m_xmlDoc;
        /// <summary>
        /// Set only after the document has loaded and passed CheckDocument, which is why the
        /// constructor hands the file name to RestoreTokenFile directly.
        /// </summary>
        protected string m_fileName;

        private const int MAX_TRIES = 3;
        private const int TRIES_LEFT = 3;
        private const int MAX_PUBLIC_MEMORY = 1100;
        private const int MAX_PRIVATE_MEMORY = 20000;
        /// <summary>
        /// Set by InitializeToken and cleared only after the service accepts the PIN, so
        /// InitializeUserPin does nothing unless InitializeToken ran first on this instance.
        /// </summary>
        private bool m_bInitializeToken;
        /// <summary>
        /// Guid.Empty makes InitializeToken generate a fresh GUID; any other value is written to
        /// the file as the token id.
        /// </summary>
        private Guid m_TokenGuid = Guid.Empty;

        private SoftTokenContext m_softTokenContext;

        /// <summary>
        /// A non-null value is the signed-in state that CheckSecureDataAvailable and
        /// IsUserPinVerified test.
        /// </summary>
        private SecureString m_pin;
        /// <summary>
        /// Base64 of the wrapped data key from the service, cached so ComputeKey can skip the
        /// service call once signed in.
        /// </summary>
        private SecureString m_secureKey;

        #endregion

        //
        #region ctor
        public TokenSimulatorDoc(string fileName, SoftTokenContext softTokenContext, Guid tokenGuid)
        {
            m_softTokenContext = softTokenContext;

            m_TokenGuid = tokenGuid;
            // Any load failure, whether a missing file or malformed XML, triggers a restore
            // attempt, and both branches throw, so the caller must construct a new instance even
            // after a successful restore.
            try
            {
                m_xmlDoc = new XmlDocument();
                m_xmlDoc.Load(fileName);
            }
            catch (Exception exc)
            {
                // The name is passed explicitly because m_fileName is still null here and
                // RestoreTokenFile would otherwise fall back to it.
                if (RestoreTokenFile(fileName))
                {
                    throw new DataFileRestoredException("file restored from the backup " + exc.Message+exc.StackTrace);                    
                }
                else
                {
                    throw new DataFileCorruptException("file was corrupted. " + exc.Message + exc.StackTrace);
                }
            }
            
            // Besides validating, this strips the Identity attribute from the in-memory root,
            // which is why every later Update can append a fresh one.
            CheckDocument(fileName);
            //
            m_fileName = fileName;
            // File.Open with only a mode requests read/write access with no sharing, so the file
            // stays locked to this instance; close releases it before saves and restores.
            m_fileStream = File.Open(fileName, FileMode.Open);
        }

        #endregion
        //
        #region metadata stuff
        private const string PWD = "IDVault";
        private const string CERTIF_NAME = "MellaTorContainer";

        /// <summary>
        /// Element names used by the XPath queries below; Root and CryptoToken carry the same name.
        /// </summary>
        public class Element
        {
            public const string Root = "CryptoToken";
            public const string TokenData = "TokenData";
            public const string TokenDataItem = "TokenDataItem";
            public const string Security = "Security";
            public const string UserPin = "UserPin";
            public const string SuperPin = "SuperPin";
            public const string Capacity = "Capacity";
            public const string Data = "Data";
            public const string EncryptedData = "EncryptedData";
            public const string CryptoToken = "CryptoToken";
            
        }

        /// <summary>
        /// Attribute names; Identity holds the document hash, GUID the token id, and Private must
        /// read True or False for the Boolean parsing used throughout.
        /// </summary>
        public class Attribute
        {
            public const string Version = "Version";
            public const string Application = "Application";
            public const string Initialized = "Initialized";
            public const string Id = "Id";
            public const string Private = "Private";
            public const string Label = "Label";
            public const string Filename = "Filename";
            public const string MaxCapacity = "MaxCapacity";
            public const string Value = "Value";
            public const string MaxTries = "MaxTries";
            public const string TriesLeft = "TriesLeft";
            public const string Verified = "Verified";
            public const string Unlock = "Unlock";
            public const string PublicMemory = "PublicMemory";
            public const string PrivateMemory = "PrivateMemory";
            public const string GUID = "GUID";
            public const string Identity = "Identity";
        }


        #endregion

        //
        #region Implementation

        public bool Encrypt(byte[] data, out byte[] cipher)
        {
            cipher = null;
            // Encryption is refused unless signed in, and the signed-in PIN is the passphrase.
            if (m_pin == null)
                return false;

            cipher = Crypt(data, SecureStringEx.ConvertToStringEx(ref m_pin), true);
            if (cipher != null)
                return true;
            else
                return false;
        }

        public bool Decrypt(byte[] cypher, out byte[] data, SecureString pin)
        {
            // Decryption takes the PIN from the caller, so data encrypted under an earlier PIN can
            // be read with that PIN, but it is still refused unless a PIN is held from sign-in.
            data = null;
            if (m_pin == null)
                return false;

            data = Crypt(cypher, SecureStringEx.ConvertToStringEx(ref pin), false);
            if (data != null)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Derives a 32-byte AES key and then a 16-byte IV from one Rfc2898DeriveBytes stream;
        /// consecutive GetBytes calls continue the stream, so the IV is the 16 bytes following the
        /// key, and the same passcode always gives the same key and IV.
        /// </summary>
        static public byte[] Crypt(byte[] data, string passcode, bool bEncrypt)
        {
            byte[] salt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(passcode, salt);

            Rijndael rdjal = new RijndaelManaged();
            rdjal.Key = pdb.GetBytes(32);
            rdjal.IV = pdb.GetBytes(16);

            try
            {
                using (MemoryStream memStream = new MemoryStream())
                {
                    using (ICryptoTransform cryptTransform = (bEncrypt) ?
                                rdjal.CreateEncryptor() : rdjal.CreateDecryptor())
                    {
                        using (CryptoStream cryptStream = new CryptoStream(memStream, cryptTransform, CryptoStreamMode.Write))
                        {
                            cryptStream.Write(data, 0, data.Length);
                            // The padded final block is written only when the CryptoStream is
                            // disposed at the end of this using block, before ToArray reads the
                            // buffer; Flush alone does not write it.
                            cryptStream.Flush();
                        }
                        return memStream.ToArray();
                    }
                }
            }
            catch (CryptographicException)
            {
                // A wrong passcode usually fails the padding check on decrypt and lands here, so
                // the callers report false rather than throwing.
                return null;
            }
        }

        public bool EasyEncrypt(byte[] data, out byte[] cipher)
        {
            cipher = null;
            if (m_pin == null)
                return false;

            cipher = EasyCrypt(data, SecureStringEx.ConvertToStringEx(ref m_pin), true);

            if (cipher != null)
                return true;
            else
                return false;

        }

        public bool EasyDecrypt(byte[] cipher, out byte[] data, SecureString pin)
        {
            data = null;
            if (m_pin == null)
                return false;

            data = EasyCrypt(cipher, SecureStringEx.ConvertToStringEx(ref pin), false);
            if (data != null)
                return true;
            else
                return false;
        }

        /// <summary>
        /// The key is the passcode's UTF-8 bytes copied into a 32-byte array; for example "1234"
        /// fills 4 bytes and leaves 28 zero bytes, while a passcode longer than 32 UTF-8 bytes
        /// throws IndexOutOfRangeException before the try block.
        /// </summary>
        static public byte[] EasyCrypt(byte[] data, string passcode, bool bEncrypt)
        {
            byte[] key = System.Text.Encoding.UTF8.GetBytes(passcode);
            byte[] keykey = new byte[32];

            for (int i = 0; i < key.Length; )
                keykey[i] = key[i++];

            Rijndael rdjal = new RijndaelManaged();
            rdjal.Key = keykey;
            rdjal.IV = new byte[16];

            try
            {
                using (MemoryStream memStream = new MemoryStream())
                {
                    using (ICryptoTransform cryptTransform = (bEncrypt) ?
                                rdjal.CreateEncryptor() : rdjal.CreateDecryptor())
                    {
                        using (CryptoStream cryptStream = new CryptoStream(memStream, cryptTransform, CryptoStreamMode.Write))
                        {
                            cryptStream.Write(data, 0, data.Length);
                            // Closing the CryptoStream writes the final padded block, which must
                            // happen before memStream.ToArray.
                            cryptStream.Close();
                        }
                        return memStream.ToArray();
                    }
                }
            }
            catch (CryptographicException)
            {
                return null;
            }
        }


        #region backupfile
        /// <summary>
        /// Replaces the token file with the .bak copy and returns true only when that copy existed
        /// and parsed; the in-memory document and the file stream are not reloaded, so callers
        /// throw afterwards and the token must be reopened.
        /// </summary>
        public bool RestoreTokenFile(string fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                // An empty name falls back to m_fileName, which is null when called from the
                // constructor, hence the explicit name there.
                fileName = m_fileName;
            }

            try
            {
                // Shares the lock with Update, so a save cannot interleave with the delete and
                // copy.
                lock (m_FileLock)
                {
                    // Releases this instance's exclusive handle, otherwise the delete below would
                    // fail with a sharing violation.
                    close();
                    // The current file is deleted before the backup is examined, so with no usable
                    // backup the method returns false and leaves no token file.
                    File.Delete(fileName);
                    string backupFile = Path.ChangeExtension(fileName, ".bak");
                    #region restored from the bak file
                    try
                    {
                        if (File.Exists(backupFile))
                        {
                            XmlDocument bak = new XmlDocument();
                            // Parsing the backup first ensures only well-formed XML is copied
                            // back; a parse failure deletes the backup instead.
                            bak.Load(backupFile);
                            File.Copy(backupFile, fileName);
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        File.Delete(backupFile);
                    }
                    #endregion
                }
            }
            catch
            {
                // Failures in close or the delete end up here and report false.
                return false;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Returns the token to the uninitialized state: the application label and GUID are
        /// emptied, Initialized becomes False and items of the listed types are removed.
        /// </summary>
        public void Reset()
        {
            XmlElement rootElem = m_xmlDoc.DocumentElement;
            if (null == rootElem)
            {
                throw new MissingTokenSimulatorElement(Element.CryptoToken);
            }

            // Both the Application and Initialized attributes must already exist, otherwise this
            // throws NullReferenceException.
            rootElem.Attributes[Attribute.Application].Value = "";
            rootElem.Attributes[Attribute.Initialized].Value = Boolean.FalseString;

            XmlAttribute guid = rootElem.GetAttributeNode(Attribute.GUID);
            if (null != guid)
            {
                guid.Value = String.Empty;
            }

            // Each call removes only items whose Private flag equals the second argument, so, for
            // example, a private idAddress item survives; each call saves the file, and the calls
            // passing true throw unless signed in whenever a matching private item exists.
            DeleteTokenDataElement(TokenDataType.idAddress, false);
            DeleteTokenDataElement(TokenDataType.idCreditCard, true);
            DeleteTokenDataElement(TokenDataType.idDisplayNameTriads, false);
            DeleteTokenDataElement(TokenDataType.idInitInfo, false);
            DeleteTokenDataElement(TokenDataType.idPersonalInfoCache, false);
            DeleteTokenDataElement(TokenDataType.idPhishingProtection, false);
            DeleteTokenDataElement(TokenDataType.idSiteElements, true);
            DeleteTokenDataElement(TokenDataType.idSOPIN, true);
            DeleteTokenDataElement(TokenDataType.idTokenInfo, false);
            DeleteTokenDataElement(TokenDataType.idTokenName, false);
            DeleteTokenDataElement(TokenDataType.idFeatures, false);
        }

        #endregion
        //
        #region Device manageer part

        #region Capacity
        public uint MaxCapacity
        {
            // A missing or non-numeric attribute is swallowed and the default is returned.
            get
            {
                uint maxCap = DEFAULT_MAX_CAPACITY;

                try
                {
                    XmlElement rootElem = m_xmlDoc.DocumentElement;
                    maxCap = UInt32.Parse(rootElem.Attributes[Attribute.MaxCapacity].Value);
                }
                catch
                {
                }

                return maxCap;
            }
            set
            {
                // Creates the attribute when absent, then persists the new value immediately
                // through Update.
                XmlElement rootElem = m_xmlDoc.DocumentElement;
                XmlAttribute maxCap = rootElem.GetAttributeNode(Attribute.MaxCapacity);
                if (maxCap == null)
                {
                    maxCap = m_xmlDoc.CreateAttribute(Attribute.MaxCapacity);
                    rootElem.SetAttributeNode(maxCap);
                }
                rootElem.Attributes[Attribute.MaxCapacity].Value = value.ToString();
                this.Update();
            }
        }




        #endregion

        #region Initialization
        public bool IsInitialized
        {
            // A missing attribute or a value other than true/false reads as not initialized.
            get
            {
                bool bInitialized = false;
                try
                {
                    XmlElement rootElem = m_xmlDoc.DocumentElement;
                    bInitialized = Boolean.Parse(rootElem.Attributes[Attribute.Initialized].Value);
                }
                catch (Exception)
                {
                }
                return bInitialized;
            }
        }

        public void InitializeToken(SecureString puk, String label, out Guid tokenGuid)
        {
            // Arms InitializeUserPin, which registers the PIN with the service only after this
            // call.
            m_bInitializeToken = true;

            XmlElement rootElem = m_xmlDoc.DocumentElement;

            XmlAttribute labelElem = rootElem.GetAttributeNode(Attribute.Application);
            if (null == labelElem)
            {
                labelElem = m_xmlDoc.CreateAttribute(Attribute.Application);
                rootElem.SetAttributeNode(labelElem);
            }
            // The label parameter is stored in the Application attribute, which Reset later
            // empties.
            rootElem.Attributes[Attribute.Application].Value = label;




            XmlAttribute init = rootElem.GetAttributeNode(Attribute.Initialized);
            if (null == init)
            {
                init = m_xmlDoc.CreateAttribute(Attribute.Initialized);
                rootElem.SetAttributeNode(init);
            }

            rootElem.Attributes[Attribute.Initialized].Value = Boolean.TrueString;

            // For example, a constructor given Guid.Empty gets a new random id here, while a
            // non-empty tokenGuid is reused unchanged.
            Guid newGuid = (m_TokenGuid != Guid.Empty) ?    //if we're passed in a specific token guid, use that instead of creating a new token id.
                m_TokenGuid :
                Guid.NewGuid();

            rootElem.SetAttribute(Attribute.GUID, newGuid.ToString());

            // Persists the Initialized flag and GUID before the GUID is returned, so GetTokenID
            // can read it afterwards.
            Update();

            tokenGuid = newGuid;
        }


        public void InitializeUserPin(System.Security.SecureString pin)
        {
            // Read before the flag check, so a missing GUID attribute throws even when there is
            // nothing to do.
            string tokenId = GetTokenID();
            if (false != m_bInitializeToken)
            {
                try
                {
                    // Closing first forces GetProxy to build a fresh client for this call.
                    CloseProxy();
                    // Registers the PIN against the token GUID and the certificate's public key;
                    // new Guid throws FormatException if the stored id is empty, as it is after
                    // Reset.
                    GetProxy().CreatePIN(GetPublicKey(), new Guid(tokenId), SecureStringEx.ConvertToString(pin));
                    m_bInitializeToken = false;
                }
                catch (System.Exception)
                {
                    // Any failure wipes the token via Reset and rethrows; m_bInitializeToken stays
                    // true, but because Reset empties the GUID, InitializeToken must run again
                    // before a retry can succeed.
                    Reset();
                    throw;
                }
            }
        }

        #endregion

        #region Passwords
        /// <summary>
        /// Changes the user PIN
        /// </summary>
        /// <param name="newPin">New User PIN</param>
        public void SetUserPin(SecureString newPin)
        {
        	// Requires an initialized token and a prior UserSignIn, because the old PIN sent to
        	// the service comes from m_pin.
        	CheckInitialized();

            if (!IsUserPinVerified())
                throw new TokenNotSignedInException();

            string tokenId = GetTokenID();

            CloseProxy();
            // m_pin still holds the old PIN after this call, so the new PIN takes effect here only
            // after signing in again with it.
            GetProxy().ChangePIN(new Guid(tokenId), SignToken(tokenId),
                SecureStringEx.ConvertToString(m_pin), SecureStringEx.ConvertToString(newPin));
        }

        /// <summary>
        /// Use the given PIN to update the encryption key in case the PIN was previously changed.
        /// </summary>
        /// <param name="pin">The PIN of the token.</param>
        public void UserSignIn(SecureString pin)
        {
        	CheckInitialized();

            // Fetches the wrapped data key from the service with this PIN; a TokenLockedException
            // from the service propagates after GetKey reloads the document.
            byte[] key = GetKey(ref pin);
            // The wrapped key is kept as Base64 in a SecureString so ComputeKey can reuse it
            // without another service call.
            m_secureKey = SecurityHelper.ConvertToSecureString(Convert.ToBase64String(key));
            // Keeps a reference to the caller's SecureString, so SignOut's Clear also empties the
            // caller's instance.
            m_pin = pin;
            key = null;
        }


        public bool IsUserPinVerified()
        {
            return (m_pin != null);
        }

        public void SignOut()
        {
            // Clearing the SecureString wipes its contents before the reference is dropped.
            if (m_pin != null)
            {
                m_pin.Clear();
                m_pin = null;
            }
            if (m_secureKey != null)
            {
                // The cached key is released without Clear, unlike the PIN.
                m_secureKey = null;
            }
        }

        #endregion

        #endregion
        //
        #region Token data access

        public void CreateTokenDataElement(TokenDataItem dataItem)
        {
            bool bSuccess = true;
 
            if (true == bSuccess)
            {
                // Get TokenData node from the document, the node is defined in the schema, so this call should never fail.
                XmlNode tokenData = m_xmlDoc.SelectSingleNode(String.Format("descendant::{0}", Element.TokenData));
                if (null != tokenData)
                {
                    // A private item is rejected before anything is added when the caller is not
                    // signed in.
                    CheckSecureDataAvailable(dataItem.SecureData);

                    // Create TokenDataItem element and set the attributes: type, secure and searchAttribute (name)
                    XmlElement tokenDataItem = m_xmlDoc.CreateElement(Element.TokenDataItem);
                    
                    XmlAttribute dataItemId = m_xmlDoc.CreateAttribute(Attribute.Id);
                    // Nothing checks for an existing item with the same Id and Label, so adding
                    // twice creates two nodes, and FindTokenDataItemNode later returns the first
                    // in document order.
                    dataItemId.Value = TokenDataTypeHelper.ToString(dataItem.DataType);
                    tokenDataItem.SetAttributeNode(dataItemId);

                    XmlAttribute dataItemPrivate = m_xmlDoc.CreateAttribute(Attribute.Private);
                    dataItemPrivate.Value = dataItem.SecureData.ToString();
                    tokenDataItem.SetAttributeNode(dataItemPrivate);

                    XmlAttribute dataItemLabel = m_xmlDoc.CreateAttribute(Attribute.Label);
                    dataItemLabel.Value = dataItem.SearchAttribute;
                    tokenDataItem.SetAttributeNode(dataItemLabel);

                    // Convert the data value (byte array) to a Base64 string format
                    XmlText data = m_xmlDoc.CreateTextNode(ByteArrayConverter.ToString(dataItem.DataValue));

                    // Create a new node to hold the data
                    XmlElement dataValue = m_xmlDoc.CreateElement(Element.Data);

                    // Append data to the new node
                    dataValue.AppendChild(data);

                    // Append the value node to TokenDataItem
                    tokenDataItem.AppendChild(dataValue);

                    // Append TokenDataItem to the tree
                    tokenData.AppendChild(tokenDataItem);

                    // Encryption happens after the Data node is attached, because
                    // EncryptPrivateData derives the IV from the Label of the Data node's parent.
                    if (false != dataItem.SecureData)
                    {
                        EncryptPrivateData(dataValue);
                    }

                    // Saves once, after encryption, so the private value is not written to disk in
                    // plain text here.
                    Update();
                }
                else
                {
                    throw new MissingTokenSimulatorElement(Element.TokenData);
                }

            }

        }


        /// <summary>
        /// Reads PrivateMemory or PublicMemory from the first Capacity element; the default applies
        /// only when that element is absent, and a missing attribute on it throws
        /// NullReferenceException.
        /// </summary>
        private uint GetMaxCapacity(bool bPrivate)
        {
            uint maxCap = DEFAULT_MAX_CAPACITY;

            XmlNode Capacity = m_xmlDoc.SelectSingleNode(String.Format("descendant::{0}", Element.Capacity));
            if (null != Capacity)
            {
                maxCap = UInt32.Parse(Capacity.Attributes[(bPrivate) ? Attribute.PrivateMemory : Attribute.PublicMemory].Value);
            }
            return maxCap;
        }

        public void DeleteTokenDataElement(TokenDataType dataType, string searchAttribute, Boolean secure)
        {
            // Looks at only the first item matching type and label; if that one has the other
            // Private flag, nothing is removed and nothing is saved.
            XmlNode tokenDataItem = FindTokenDataItemNode(dataType, searchAttribute);
            // TokenDataItems are unique by dataType|SearchAttribute|Secure

            if (tokenDataItem != null && secure == Boolean.Parse(tokenDataItem.Attributes[Attribute.Private].Value))
            {
                    // Deleting a private item requires a signed-in PIN.
                    CheckSecureDataAvailable(Boolean.Parse(tokenDataItem.Attributes[Attribute.Private].Value));
                    XmlNode parentNode = tokenDataItem.ParentNode;
                    parentNode.RemoveChild(tokenDataItem);
                    Update();
            }
        }

        public void DeleteTokenDataElement(TokenDataType type, bool secure)
        {
        		// Get a list of token data items

            string xPath = string.Format("descendant::TokenData/TokenDataItem[@Id='{0}']", TokenDataTypeHelper.ToString(type));
            // Matches Id only; the Private flag is checked per node below.
            XmlNodeList tokenDataItems = m_xmlDoc.SelectNodes(xPath);

            // A copy of the list, since removing nodes from the live list would skip some.
            foreach (XmlNode node in tokenDataItems.Cast<XmlNode>().ToList())
            {
                // Boolean.Parse ignores case, so True and true both count as private here.
                bool isPrivate = Boolean.Parse(node.Attributes[Attribute.Private].Value);
                if (isPrivate == secure)
                {
                    // A throw midway leaves earlier removals applied in memory only; they reach
                    // disk with the next Update.
                    CheckSecureDataAvailable(isPrivate);
                    node.ParentNode.RemoveChild(node);
                }
            }
            // Saves even when no node matched, so each call rewrites the file and the backup.
            Update();
        }

        public List<TokenDataItem> GetAllTokenDataElements(bool includeSecureDate)
        {
            GetMemoryUsage(false);
            GetMemoryUsage(true);

            List<TokenDataItem> dataElements = new List<TokenDataItem>();

            // Find all the TokenDataItem nodes
            string xPath = String.Format("descendant::{0}/{1}", Element.TokenData, Element.TokenDataItem);
            XmlNodeList tokenDataItems = m_xmlDoc.SelectNodes(xPath);

            foreach (XmlNode node in tokenDataItems)
            {
                // Convert element node to TokenDataItem
                XmlAttribute dataItemPrivate = node.Attributes[Attribute.Private];
                // Compares the exact strings True and False, so a value such as true matches
                // neither and the item is skipped.
                if (dataItemPrivate.Value == Boolean.TrueString)
                {
                    // Each private item returned is decrypted and re-encrypted in memory by
                    // GetTokenDataElementFromXml.
                    if (includeSecureDate)
                        dataElements.Add(GetTokenDataElementFromXml(node));
                }

                if (dataItemPrivate.Value == Boolean.FalseString)
                    dataElements.Add(GetTokenDataElementFromXml(node));
            }

            return dataElements;
        }


        public TokenDataItem GetTokenDataElement(TokenDataType dataType, String searchAttribute)
        {
            TokenDataItem td = null;

            // Null when no item has this type and label; throws when the TokenData element is
            // missing.
            XmlNode tokenDataItem = FindTokenDataItemNode(dataType, searchAttribute);

            if (tokenDataItem != null)
                td = GetTokenDataElementFromXml(tokenDataItem);

            return td;

        }

        public List<TokenDataItem> GetTokenDataElements(TokenDataType dataType, bool secure)
        {
            List<TokenDataItem> td = new List<TokenDataItem>();

            // Can be several items for each type:
            XmlNodeList tokenDataItemList = FindTokenDataItemNodes(dataType);

            // Select the node with the right search attribute
            foreach (XmlNode tokenDataItem in tokenDataItemList)
            {
                // Every item of the type is converted before its flag is compared, so while signed
                // out any private item of this type makes the call throw even when secure is
                // false.
                TokenDataItem tdi = GetTokenDataElementFromXml(tokenDataItem);
                if (tdi.SecureData == secure)
                    td.Add(tdi);
            }
            return td;
        }

        #endregion

        #region Location crypt store protection
        /// <summary>
        /// Encrypts one Data node with the token's data key; the IV base is the bitwise complement
        /// of the key's first half, for example 16 bytes from a 32-byte key with 0x0F becoming
        /// 0xF0, and it serves as the salt for a label-specific IV.
        /// </summary>
        protected void EncryptPrivateData(XmlNode dataNode)
        {
            // Get symmetric key for encryption
            byte[] key = ComputeKey();

            byte[] encIv = new byte[key.Length / 2];
            for (int i = 0; i < key.Length / 2; ++i)
            {
                encIv[i] = (byte)~key[i];
            }
            // Items with different labels get different IVs under the same key.
            byte[] labelIv = GetLabelIV(dataNode, encIv);

            RijndaelManaged Alg = new RijndaelManaged();
            Alg.Key = key;
            Alg.IV = labelIv;

            XmlEncUtil.Encrypt(dataNode as XmlElement, Alg);
        }

        /// <summary>
        /// Derives 16 bytes, one AES block, from the parent's Label with the supplied bytes as
        /// salt; a missing parent or Label is rethrown as a general Exception.
        /// </summary>
        private static byte[] GetLabelIV(XmlNode dataNode, byte[] iv)
        {
            String label;
            try
            {
                label = dataNode.ParentNode.Attributes[Attribute.Label].Value;
            }
            catch (Exception e)
            {
                throw new Exception("could not find label attribute." + e);
            }
            PasswordDeriveBytes passWd = new PasswordDeriveBytes(label, iv);
            return passWd.GetBytes(128 / 8);
        }

        /// <summary>
        /// Must reproduce the encryption key and IV exactly, so the encrypted node's parent must be
        /// the same TokenDataItem whose Label was used when encrypting.
        /// </summary>
        protected void DecryptPrivateData(XmlNode encDataNode)
        {
            // Get symmetric key for encryption
            byte[] key = ComputeKey();

            byte[] encIv = new byte[key.Length / 2];
            for (int i = 0; i < key.Length / 2; ++i)
            {
                encIv[i] = (byte)~key[i];
            }

            byte[] labelIv = GetLabelIV(encDataNode, encIv);

            RijndaelManaged Alg = new RijndaelManaged();
            Alg.Key = key;
            Alg.IV = labelIv;

            XmlEncUtil.Decrypt(encDataNode as XmlElement, Alg);
        }

        /// <summary>
        /// Matches only items whose Private attribute is exactly True.
        /// </summary>
        private string privateDataXPath = String.Format("descendant::TokenDataItem[@{0}=\"True\"]", Attribute.Private);
        private string dataXPath = String.Format("{0}", Element.Data);
        /// <summary>
        /// Items without a direct Data child are skipped, and nothing is saved here; the change
        /// reaches disk with the next Update.
        /// </summary>
        protected void EncryptAllPrivateData()
        {
            // Get private data
            XmlNodeList tokenDataItemList = m_xmlDoc.SelectNodes(privateDataXPath);
            foreach (XmlNode tokenDataItem in tokenDataItemList)
            {
                XmlNode dataNode = tokenDataItem.SelectSingleNode(dataXPath);
                if (null != dataNode)
                {
                    EncryptPrivateData(dataNode);
                }
            }
        }

        private byte[] ComputeKey()
        {
            // The cached key from UserSignIn is preferred; without it the key is fetched with
            // m_pin.
            byte[] secureKey = (null != m_secureKey) ?
                Convert.FromBase64String(SecurityHelper.ConvertToString(m_secureKey)) :
                null;

            // The service key is RSA-wrapped; GetSymmetricKey unwraps it into the AES key with the
            // certificate's private key.
            byte[] symmetricKey = GetSymmetricKey(secureKey ?? GetKey(ref m_pin));
            return symmetricKey;
        }

        private byte[] GetKey(ref SecureString pin)
        {
            string tokenId = GetTokenID();

            byte[] key = null;
            try
            {
                // The service call carries the token GUID, a signature over that GUID and the PIN.
                key = GetProxy().GetDataKey(new Guid(tokenId), SignToken(tokenId),
                        SecureStringEx.ConvertToStringEx(ref pin));
            }
            catch (TokenLockedException)
            {
                // On a locked token the stream is closed, Utils.CopyFile is run on the token file
                // and the document is reloaded from disk, discarding unsaved in-memory changes;
                // the stream stays closed until the next Update.
                if (IsInitialized)
                {
                    close();
                    Utils.CopyFile(m_fileName);
                    m_xmlDoc = new XmlDocument();
                    m_xmlDoc.Load(m_fileName);
                }
                throw;
            }
            return key;
        }

        #endregion
        //
        #region Helpers

        #region TokenElements

        private TokenDataItem GetTokenDataElementFromXml(XmlNode dataNode)
        {
            TokenDataItem tokenElement = new TokenDataItem();

            bool bEnc = false;
            // Private items need a signed-in PIN before any decryption is attempted.
            Boolean secure = Boolean.Parse(dataNode.Attributes[Attribute.Private].Value);
            CheckSecureDataAvailable(secure);

            // Encrypted items are decrypted in place; a private item that still has a plain Data
            // node is marked with bEnc so it is encrypted and saved below.
            if (secure)
            {
                // Private data is encrypted and must be decrypted for this.
                XmlNode encDataNode = XmlEncUtil.GetEncryptedData(dataNode);

                if (null != encDataNode)
                {
                    DecryptPrivateData(encDataNode);
                }
                else
                {
                    XmlNode dataNodeTest = dataNode.SelectSingleNode(String.Format("descendant::{0}", Element.Data));
                    // A private item with neither encrypted nor plain data is reported as missing
                    // its EncryptedData.
                    if (null == dataNodeTest) throw new MissingTokenSimulatorElement(Element.EncryptedData);
                    bEnc = true;
                }
            }

            XmlNode data = dataNode.SelectSingleNode(String.Format("descendant::{0}", Element.Data));
            if (null != data)
            {
                tokenElement.Application = APPLICATION_NAME;
                tokenElement.DataType = TokenDataTypeHelper.ToTokenDataType(dataNode.Attributes[Attribute.Id].Value);
                // The Data text is the Base64 form written by CreateTokenDataElement.
                tokenElement.DataValue = ByteArrayConverter.ToByteArray(data.InnerText);
                tokenElement.Modifiable = true;
                tokenElement.SearchAttribute = dataNode.Attributes[Attribute.Label].Value;
                tokenElement.SecureData = Boolean.Parse(dataNode.Attributes[Attribute.Private].Value);
            }
            else
            {
                throw new MissingTokenSimulatorElement(Element.Data);
            }

            // Private data is encrypted again so the in-memory document does not keep the
            // decrypted value; a save happens only when the item had been stored unencrypted.
            if (secure)
            {
                // reencrypt the private data in the store
                EncryptPrivateData(data);
                if (bEnc) Update();
            }
            return tokenElement;
        }

        /// <summary>
        /// Searches the whole document by Id alone, regardless of label or Private flag.
        /// </summary>
        private XmlNodeList FindTokenDataItemNodes(TokenDataType dataType)
        {
            string xpath = string.Format("descendant::{0}[@{1}='{2}']", Element.TokenDataItem,
                                         Attribute.Id, TokenDataTypeHelper.ToString(dataType));
            XmlNodeList items = m_xmlDoc.SelectNodes(xpath);
            return items;
        }

        private XmlNode FindTokenDataItemNode(TokenDataType dataType, string searchAttribute)
        {
            XmlNode found = null;

            // Select the TokenData element (there can only be one, according to the schema)
            //
            // Continue only if a TokenData element is found
            XmlNode tokenData = m_xmlDoc.SelectSingleNode(String.Format("descendant::{0}", Element.TokenData));
            if (null != tokenData)
            {
                // Select the TokenDataItem node
                string xpath = String.Format("descendant::{0}[@{1}='{2}']",
                                             Element.TokenDataItem, Attribute.Id, TokenDataTypeHelper.ToString(dataType));
                // Restricted to items under TokenData, unlike FindTokenDataItemNodes.
                XmlNodeList tokenDataItemList = tokenData.SelectNodes(xpath);

                if (0 != tokenDataItemList.Count)
                {
                    // Select the node with the right search attribute
                    foreach (XmlNode tokenDataItem in tokenDataItemList)
                    {
                        XmlAttribute label = tokenDataItem.Attributes[Attribute.Label];
                        // Exact, case-sensitive label match; an item without a Label attribute
                        // throws NullReferenceException here.
                        if (label.Value == searchAttribute)
                        {
                            found = tokenDataItem;
                            break;
                        }
                    }
                }
            }
            else
            {
                // Missing TokenData is an error, whereas a missing item just returns null.
                throw new MissingTokenSimulatorElement(Element.TokenData);
            }
            return found;

        }
        #endregion

        #region Auth
        /// <summary>
        /// Hashes the document as saved to text, excluding Identity, into 32 uppercase hex digits.
        /// </summary>
        private string GetFileHash()
        {
            XmlElement root = m_xmlDoc.DocumentElement;
            XmlAttribute id = root.Attributes[Attribute.Identity];
            if (null != id)
            {
                // Removal is permanent on the in-memory root, so the hash never covers a previous
                // hash value.
                root.Attributes.Remove(id);
            }
            using (MemoryStream memStm = new MemoryStream())
            {
                m_xmlDoc.Save(memStm);
                memStm.Position = 0;

                byte[] hash = null;
                using (StreamReader rdr = new StreamReader(memStm))
                {
                    MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                    hash = md5.ComputeHash(Encoding.UTF8.GetBytes(rdr.ReadToEnd()));
                }
                return BitConverter.ToString(hash).Replace("-", string.Empty);

            }
        }

        private bool CheckDocument(string fileName)
        {
            XmlElement root = m_xmlDoc.DocumentElement;
            if (root.Name != Element.CryptoToken)
            {
                throw new NotTokenSimulatorDocument();
            }

            // A document with no Identity attribute is accepted without any hash check.
            XmlAttribute id = root.Attributes[Attribute.Identity];
            if (null != id)
            {
                // Matches when the file was last written by Update, since that appends Identity
                // only after hashing.
                if (this.GetFileHash() != id.Value)
                {
                    if (RestoreTokenFile(fileName))
                    {
                        throw new DataFileRestoredException("Token file was restored, identity did not match."); //added restore from bak file
                    }
                    else
                    {
                        throw new DataFileCorruptException("Password store is corrupted, identity did not match.");
                    }
                } 
            }
            return true;
        }

        #region Intercept SharingViolation exceptions
        FileStream m_fileStream;

        /// <summary>
        /// Closes the token file stream.
        /// </summary>
        public void close()
        {
            // Close is safe to repeat because the field is nulled, and Update reopens the stream
            // afterwards.
            if (m_fileStream != null)
            {
                m_fileStream.Close();
                m_fileStream.Dispose();
                m_fileStream = null;
            }
        }
        #endregion

        #endregion

        #region XML
        /// <summary>
        /// Writes the current document to the same path with a .bak extension, for example
        /// token.xml to token.bak, then reparses it; an unreadable backup is deleted rather than
        /// kept.
        /// </summary>
        private void BackupTokenFile()
        {
            string backupFile = Path.ChangeExtension(m_fileName, ".bak");
            m_xmlDoc.Save(backupFile);
            try
            {
                XmlDocument bak = new XmlDocument();
                bak.Load(backupFile);
            }
            catch (Exception)
            {
                File.Delete(backupFile);
            }
        }

        /// <summary>
        /// Serializes Update with RestoreTokenFile; reads of m_xmlDoc are not taken under it.
        /// </summary>
        readonly object m_FileLock = new object();

        /// <summary>
        /// Persists every change: hashes the document, stores the hash, writes the backup, saves
        /// the file and reopens the exclusive stream.
        /// </summary>
        private void Update()
        {
            // Block access to file on add/delete
            lock (m_FileLock)
            {

                // Get the new Id based on the total document
                close();

                // GetFileHash removes any old Identity first, so the hash covers exactly what
                // CheckDocument will hash after its own removal.
                string fileHash = this.GetFileHash();

                // Create new attribute for the new Id
                XmlAttribute identity = m_xmlDoc.CreateAttribute(Attribute.Identity);
                identity.Value = fileHash;

                // special save
                m_xmlDoc.DocumentElement.Attributes.Append(identity);
                // The backup is written after Identity is appended, so a restored backup passes
                // CheckDocument.
                BackupTokenFile();
                m_xmlDoc.Save(m_fileName);
                // Reopened after the save so the file stays locked while this instance lives.
                if (m_fileStream == null)
                {
                    m_fileStream = File.Open(m_fileName, FileMode.Open);
                }
            }
        }

        #endregion

        #region other helpers
        private void CheckSecureDataAvailable(bool bSecure)
        {
            // Only private access needs a signed-in PIN; public access passes through.
            if (bSecure && null == m_pin)
            {
                throw new TokenNotSignedInException();
            }
        }

        private void CheckInitialized()
        {
            if (!IsInitialized)
            {
                throw new UninitializedTokenException();
            }
        }

        private string GetTokenID()
        {
            // An empty GUID attribute, as left by Reset, is returned as an empty string, and new
            // Guid on it throws FormatException in the callers.
            string retVal = String.Empty;
            XmlElement rootElem = m_xmlDoc.DocumentElement;
            if (null != rootElem)
            {
                XmlAttribute guid = rootElem.GetAttributeNode(Attribute.GUID);
                if (null != guid)
                {
                    retVal = guid.Value;
                }
                else
                {
                    throw new MissingTokenSimulatorAttribute(Attribute.GUID, Element.CryptoToken);
                }
            }
            else
            {
                throw new MissingTokenSimulatorElement(Element.CryptoToken);
            }
            return retVal;
        }

        private string GetPublicKey()
        {
            X509Certificate2 cert = Certificate.LoadBySubjectName(
                m_softTokenContext.ClientCertName);

            if (null == cert)
            {
                throw new CertificateNotFoundException();
            }

            // Passing false exports only the public parameters of the key.
            return cert.PublicKey.Key.ToXmlString(false);
        }

        private byte[] SignToken(string tokenId)
        {
            X509Certificate2 cert = Certificate.LoadBySubjectName(
                m_softTokenContext.ClientCertName);

            if (null == cert)
            {
                throw new CertificateNotFoundException();
            }

            RSACryptoServiceProvider rsa = null;
            try
            {
                // If the private key is not an RSACryptoServiceProvider the cast yields null and
                // SignData throws NullReferenceException, which is not wrapped as
                // CertificateCorruptException.
                rsa = cert.PrivateKey as RSACryptoServiceProvider;
                // Signs the ASCII bytes of the GUID string with SHA-1, as sent with each service
                // call that carries a signature.
                return rsa.SignData(Encoding.ASCII.GetBytes(tokenId), new SHA1CryptoServiceProvider());
            }
            catch (CryptographicException e)
            {
                throw new CertificateCorruptException("Could not read private data.", e);
            }
            finally
            {
                if (null != rsa)
                {
                    // Clear releases the provider's key handle once the signature is made.
                    rsa.Clear();
                }
            }
        }

        private byte[] GetSymmetricKey(byte[] asymmetricKey)
        {
            X509Certificate2 cert = Certificate.LoadBySubjectName(
                m_softTokenContext.ClientCertName);

            if (null == cert)
            {
                throw new CertificateNotFoundException();
            }

            RSACryptoServiceProvider rsa = null;
            try
            {
                rsa = cert.PrivateKey as RSACryptoServiceProvider;
                // PKCS#1 v1.5 key-exchange decryption turns the wrapped bytes from the service
                // into the raw AES key.
                RSAPKCS1KeyExchangeDeformatter df = new RSAPKCS1KeyExchangeDeformatter(rsa);
                byte[] key = df.DecryptKeyExchange(asymmetricKey);
                return key;
            }
            catch (CryptographicException e)
            {
                throw new CertificateCorruptException("Could not read private data.", e);
            }
            finally
            {
                if (null != rsa)
                {
                    rsa.Clear();
                }
            }
        }
        #endregion

        #endregion
        //
        #region proxy stuff
        PINStoreClientAccess m_PINStoreClientAccess;
        private System.Object m_PINStoreProxyLock = new System.Object();

        private PINStoreClientAccess GetProxy()
        {
            // The client is built lazily under a lock and reused until CloseProxy drops it.
            lock (m_PINStoreProxyLock)
            {
                if (m_PINStoreClientAccess == null)
                {
                    X509Certificate cert = Certificate.LoadBySubjectName(
                        m_softTokenContext.ClientCertName);

                    if (null == cert)
                    {
                        throw new CertificateNotFoundException();
                    }

                    // check for time skew, throw "TimeOffsetTooLargerException" when too big.
                    if (WindowsTime.GetIsLocalOffsetTooLarge())
                    {
                        // Local clock skew beyond the allowed offset stops client creation.
                        throw new TimeOffsetTooLargerException();
                    }

                    String password = "dummy";
                    using (MD5 digest = new MD5CryptoServiceProvider())
                    {
                        // The service password is the Base64 of an MD5 digest over the
                        // certificate's hash string, so it changes when the certificate changes.
                        byte[] data = digest.ComputeHash(Encoding.ASCII.GetBytes(cert.GetCertHashString()));
                        password = Convert.ToBase64String(data);
                    }

                    m_PINStoreClientAccess = new PINStoreClientAccess(this.m_softTokenContext.PINServiceUsername, password, true, m_softTokenContext.ServiceSlowPerfLogger);
                }
                return m_PINStoreClientAccess;
            }
        }

       private void CloseProxy()
        {
            lock (m_PINStoreProxyLock)
            {
                if (null != m_PINStoreClientAccess)
                {
                    try
                    {
                        // The field is nulled in the finally block even if Close throws, so the
                        // next GetProxy always builds a new client.
                        m_PINStoreClientAccess.Close();
                    }
                    finally
                    {
                        m_PINStoreClientAccess = null;
                    }
                }
            }
        }
        #endregion
        //

        /// <summary>
        /// Returns the memory being used by this token.
        /// </summary>
        /// <param name="bPrivate">true if private</param>
        /// <returns></returns>
        public int GetMemoryUsage(bool bPrivate)
        {
            // Only retrieve the data elements that have either a secure or non-secure attribute
            string xPath = string.Format("descendant::{0}/{1}[@{2}='{3}']",
                Element.TokenData, Element.TokenDataItem, Attribute.Private, bPrivate.ToString());
            // Counts only items whose Private value is exactly True or False, as bPrivate.ToString
            // produces.
            XmlNodeList nodeList = m_xmlDoc.DocumentElement.SelectNodes(xPath);

            int iCharUsage = 0;
            foreach (XmlNode node in nodeList)
            {
                string searchAttribute = node.Attributes[Attribute.Label].Value;
                // Usage is label length plus half the Data text length; for example, label "home"
                // with data "AAECAw==" gives 4 + 8/2 = 8.
                iCharUsage += searchAttribute.Length;

                // Calculate the size of the base 64 string value
                XmlNode value = node.SelectSingleNode(Element.Data);
                // Items whose data is encrypted have no direct Data child, so only their label is
                // counted.
                if (value != null)
                {
                    string sValue = value.InnerText;
                    iCharUsage += sValue.Length/2;
                }
            }

            return iCharUsage;
        }

    }
}
