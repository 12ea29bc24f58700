using System;
using System.Text;
using System.IO;

using MellaTor.CommonDotNET.Encryption;
using MellaTor.IdVaultCore.TokenModel.Devices;
using MellaTor.IdVaultCore.Features;
using MellaTor.IdVaultCore.Utils;

namespace MellaTor.IdVaultCore.TokenModel.TokenDataFormatter
{
    /// <summary>
    /// Feature bitvector stored on the token under slot key A or B, together with a salted hash of
    /// that bitvector.
    /// </summary>
    public class FeaturesDataItem : IDVaultDataItem
    {
        const EncryptionUtil.HashType DEFAULT_HASH_ALGORITHM = EncryptionUtil.HashType.SHA1;
        /// <summary>
        /// The hash algorithm name is stored as exactly 10 ASCII chars, space-padded, for example
        /// "SHA1" plus six spaces.
        /// </summary>
        const int HASH_STRING_LEN = 10;
        const int GUID_BYTES_LEN = 16;
        const byte CURRENT_FORMAT_VERSION = 1;

        private string objectKey; //token data key (A or B)
        private Guid guid; //token guid
        private byte[] hash; //hash of the data array field

        private byte[] featuresData; //actual features data

        // metadata fields
        private EncryptionUtil.HashType hashType;
        private byte formatVersion;

        /// <summary>
        /// Constructor for token data with token data from the token
        /// </summary>
        /// <param name="objectKey">token data key</param>
        /// <param name="tokenData">byte array with data from the token</param>
        public FeaturesDataItem(string objectKey, byte[] tokenData) : base(TokenDataType.idFeatures)
        {
            this.objectKey = objectKey;
            ParseFeatureData(tokenData);
        }

        /// <summary>
        /// Constructor for new token data
        /// </summary>
        /// <param name="objectKey">token data key</param>
        /// <param name="guid">token guid</param>
        /// <param name="featuresData">features stored in token</param>
        public FeaturesDataItem(string objectKey, Guid guid, byte[] featuresData) : base(TokenDataType.idFeatures)
        {
            this.objectKey = objectKey;
            this.formatVersion = CURRENT_FORMAT_VERSION;
            this.hashType = DEFAULT_HASH_ALGORITHM;
            this.guid = guid;
            this.featuresData = featuresData;
            GenerateHash();
        }


        #region Public Members

        public string ObjectKey
        {
            get
            {
                return objectKey;
            }
        }

        /// <summary>
        /// Gets the bitvector of token features
        /// </summary>
        public byte[] Features
        {
            get
            {
                return featuresData;
            }
        }

        /// <summary>
        /// Gets the token guid associated with this feature data
        /// </summary>
        public Guid TokenGuid
        {
            get
            {
                return guid;
            }
        }

        /// <summary>
        /// Checks whether this data structure contains an appropriate hash of the features bitvector (i.e not tampered)
        /// </summary>
        /// <returns>true if the hash is valid</returns>
        public bool IsValidHash()
        {
            // Uses the hash type read from the token rather than DEFAULT_HASH_ALGORITHM, so items
            // written with another listed algorithm still verify.
            byte[] salt = GetSaltFromGuid();
            byte[] checkHash = EncryptionUtil.ComputeHash(featuresData, hashType, salt);
            return Misc.ByteArraysMatch(hash, checkHash);
        }
        #endregion

        #region Private Members

        /// <summary>
        /// Gets the last 6 characters of token guid.
        /// This is used as salt for hash.
        /// </summary>
        /// <returns>6 salt characters</returns>
        protected byte[] GetSaltFromGuid()
        {
            // Default "D" format, 36 chars. For a guid ending in 0123456789ab, the salt is the
            // ASCII bytes of "6789ab".
            string guidString = guid.ToString();
            string lastSix = guidString.Substring(guidString.Length - 6);
            byte[] hashSalt = System.Text.Encoding.ASCII.GetBytes(lastSix);
            return hashSalt;
        }

        /// <summary>
        /// Creates a hash of the features bitvector
        /// </summary>
        protected void GenerateHash()
        {
            if (featuresData!=null)
            {
                byte[] salt = GetSaltFromGuid();
                hash = EncryptionUtil.ComputeHash(featuresData, hashType, salt);
            }
            else
            {
                // Placeholder so that hash is never null and its length prefix becomes 1.
                hash = new byte[1];
                hash[0] = (byte)0x00;
            }
        }

        /// <summary>
        /// Parses the data stored on token into local variables
        /// </summary>
        /// <param name="data"></param>
        protected void ParseFeatureData(byte[] data)
        {
            int offset = 0;

            // A version mismatch gives DataItemIncompatibleFormatException. An unknown hash name
            // further on gives DataItemCreationException.
            if (data[offset] != CURRENT_FORMAT_VERSION)
            {
                throw new DataItemIncompatibleFormatException("Unsupported features data version");
            }
            formatVersion = data[offset];
            offset++;

            string retrievedHashAlgo = Encoding.ASCII.GetString(data, offset, HASH_STRING_LEN);
            try
            {
                // Trim removes the padding added by PadRight. Enum.Parse is case-sensitive and
                // throws on a name it does not know.
                retrievedHashAlgo = retrievedHashAlgo.Trim();
                hashType = (EncryptionUtil.HashType) Enum.Parse(typeof(EncryptionUtil.HashType), retrievedHashAlgo);
            }
            catch(Exception e)
            {
                throw new DataItemCreationException("Error getting hash type", e);
            }
            offset = offset + HASH_STRING_LEN;

            byte[] guidBytes = new byte[GUID_BYTES_LEN];
            Array.Copy(data, offset, guidBytes, 0, GUID_BYTES_LEN);
            // new Guid(byte[]) takes the same byte order that Guid.ToByteArray writes, so the guid
            // round-trips.
            guid = new Guid(guidBytes);
            offset = offset + GUID_BYTES_LEN;

            // Offsets: version 0, hash name 1-10, guid 11-26, hash length 27-30, hash from 31.
            // Both length prefixes are 4-byte ints in machine byte order.
            int hashLength = BitConverter.ToInt32(data, offset);
            offset = offset + 4;
            hash = new byte[hashLength];
            Array.Copy(data, offset, hash, 0, hash.Length);
            offset = offset + hashLength;

            int featuresDataLength = BitConverter.ToInt32(data, offset);
            offset = offset + 4;
            featuresData = new byte[featuresDataLength];
            // Any bytes after the features data are ignored.
            Array.Copy(data, offset, featuresData, 0, featuresData.Length);
        }

        #endregion

        public override string ToString()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Not marked secure, unlike credit card data.
        /// </summary>
        protected override bool IsSecure
        {
            get { return false; }
        }
        protected override string SearchAttribute
        {
            // The object key, A or B, tells which of the two feature slots this item occupies.
            get { return objectKey.ToString(); }
        }

        protected override byte[] DataAsBytes()
        {
            // this data must match up with the ParseFeatureData() parsing code above

            MemoryStream stream = new MemoryStream();
            try
            {
                // Both constructors leave this at CURRENT_FORMAT_VERSION, because parsing rejects
                // any other value.
                stream.WriteByte(formatVersion);

                string hashTypeString = hashType.ToString();
                hashTypeString = hashTypeString.PadRight(HASH_STRING_LEN);
                byte[] hashTypeBytes = Encoding.ASCII.GetBytes(hashTypeString);
                stream.Write(hashTypeBytes, 0, hashTypeBytes.Length);
                
                byte[] guidBytes = guid.ToByteArray();
                stream.Write(guidBytes, 0, guidBytes.Length);

                byte[] hashLength = BitConverter.GetBytes(hash.Length); //hash array size here
                stream.Write(hashLength, 0, hashLength.Length);
                stream.Write(hash, 0, hash.Length);

                byte[] featuresLength = BitConverter.GetBytes(featuresData.Length);
                stream.Write(featuresLength, 0, featuresLength.Length);
                stream.Write(featuresData, 0, featuresData.Length);

                // ToArray takes the result before the finally block overwrites the stream's
                // buffer.
                return stream.ToArray();
            }
            catch (Exception ex)
            {
                throw new DataItemToTokenItemConversionException("Error converting to FeaturesDataItem", ex);
            }
            finally
            {
                try
                {
                    // Overwrites every written byte in the stream with zero. Errors here are
                    // swallowed so they cannot replace the return value or the conversion
                    // exception.
                    stream.Seek(0, SeekOrigin.Begin);
                    int remainingBytes = (int)stream.Length;
                    while (remainingBytes > 0)
                    {
                        stream.WriteByte(0x00);
                        remainingBytes--;
                    }
                    stream.Flush();
                    stream.Close();
                    stream.Dispose();
                    stream = null;
                }
                catch { }
            }
        }
    }
}
