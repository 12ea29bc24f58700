using System;

using System.Text;
using System.Collections.Generic;
using System.IO;

namespace MellaTor.IdVaultCore.TokenModel.Devices
{
    /// <summary>
    /// Represents an item of data stored on token device
    /// </summary>
    public class TokenDataItem : IDisposable
    {
        /// <summary>
        /// Version bytes written first in each blob; readers reject any other value, so a layout
        /// change needs a new version.
        /// </summary>
        protected const byte ITEM_BLOB_FORMAT_VERSION = 0;
        protected const byte LIST_OF_ITEMS_BLOB_FORMAT_VERSION = 0;

        /// <summary>
        /// A flag persists data in encrypted format
        /// </summary>
        protected bool secure;
        /// <summary>
        /// A flag persists data in modifiable format. 
        /// </summary>
        protected bool modifiable;

        /// <summary>
        /// The searchable string used to index the data
        /// </summary>
        protected string searchAttribute;
        protected string application;
        protected TokenDataType dataType;
        protected byte[] dataValue;

        /// <summary>
        /// Convert a list of token data items to binary format
        /// </summary>
        ///
        public static byte[] ConvertTokenDataItemsToBlob(List<TokenDataItem> items)
        {
            MemoryStream ms = new MemoryStream();
            byte[] blob;
            try
            {
                // Blob format version
                ms.WriteByte(LIST_OF_ITEMS_BLOB_FORMAT_VERSION);

                // Number of items
                blob = BitConverter.GetBytes(items.Count);
                ms.Write(blob, 0, blob.Length);

                foreach (TokenDataItem item in items)
                {
                    byte[] itemBlob = item.ToBlob();

                    //add the length of the item blob
                    blob = BitConverter.GetBytes(itemBlob.Length);
                    ms.Write(blob, 0, blob.Length);

                    //add the item blob
                    ms.Write(itemBlob, 0, itemBlob.Length);
                }
                return ms.ToArray();
            }
            finally
            {
                ms.Close();
            }
        }


        /// <summary>
        /// Convert a list of token data items in binary format into a list token data items
        /// </summary>
        ///
        public static List<TokenDataItem> ConvertBlobToTokenDataItems(byte[] blob)
        {
            if (blob == null)
            {
                throw new UnsupportedTokenDataBlobFormatException("Could not create TokenDataItem list, blob data is null");
            }

            // An empty blob fails here with IndexOutOfRangeException and not with one of the
            // conversion exceptions.
            if (blob[0] != LIST_OF_ITEMS_BLOB_FORMAT_VERSION)
            {
                throw new UnsupportedTokenDataBlobFormatException("Could not create TokenDataItem list, unsupported blob version " + blob[0].ToString());
            }

            int offset = 1;

            // A wrong count makes the list constructor throw for a negative value or reserve a
            // very large list.
            int expectedNumberOfItems = BitConverter.ToInt32(blob, offset);
            offset += 4;

            int itemCount = 0;
            int itemBlobSize;
            byte[] itemArray;

            // since we know how many items we expect, 
            // let's specify the capacity of the list from the start
            List<TokenDataItem> items = new List<TokenDataItem>(expectedNumberOfItems);

            while (itemCount < expectedNumberOfItems)
            {
                try
                {
                    //read the length of the item
                    itemBlobSize = BitConverter.ToInt32(blob, offset);
                    offset += 4;

                    //read it to a byte array and create a new token data item from it
                    itemArray = new byte[itemBlobSize];
                    // Array.Copy throws when the stated length runs past the end of the blob, so a
                    // truncated item is reported instead of read partly.
                    Array.Copy(blob, offset, itemArray, 0, itemBlobSize);
                    offset += itemBlobSize;

                    //add the token data item to the list
                    items.Add(new TokenDataItem(itemArray));

                    itemCount++;
                }
                catch (Exception ex)
                {
                    string msg = String.Format("ConvertBlobToTokenDataItems failed, parsing item #{0}", itemCount);
                    throw new TokenDataItemConversionException(msg, ex);
                }
            }

            if (itemCount < expectedNumberOfItems)
            {
                string msg = String.Format("ConvertBlobToTokenDataItems failed, expected {0} items, found {1} items", expectedNumberOfItems, itemCount);
                throw new TokenDataItemConversionException(msg);
            }

            return items;
        }


        #region C-Tors & D-Tor

        /// <summary>
        /// Represents an item of data stored on token device
        /// </summary>
        public TokenDataItem()
        {
            secure = false;
            modifiable = true;
            searchAttribute = String.Empty;
            application = String.Empty;
            dataType = TokenDataType.idSiteElements;
            dataValue = null;
        }

        /// <summary>
        /// Represents an item of data stored on token device
        /// </summary>
        /// <param name="secure">Indicates whether to crypt data</param>
        /// <param name="modifiable">Indiates whether to allow other changes of the data</param>
        /// <param name="searchAttribute">Indicates a case-sensitive searchable string</param>
        /// <param name="application">Application writes the item</param>
        /// <param name="type">Type of data item</param>
        /// <param name="data">Blob attribute</param>
        public TokenDataItem( bool secure, bool modifiable, string searchAttribute, string application, TokenDataType type, byte[] data)
        {
            this.secure = secure;
            this.modifiable = modifiable;
            this.searchAttribute = searchAttribute;
            this.application = application;
            dataType = type;
            dataValue = data;
        }

        /// <summary>
        /// Represents an item of data stored on token device
        /// </summary>
        /// <param name="blob">Binary blob of data, in the same format returned by ToBlob()</param>
        public TokenDataItem( byte[] blob)
        {
            // This check sits outside the try, so an empty blob throws IndexOutOfRangeException,
            // not the format exception.
            if (blob[0] != ITEM_BLOB_FORMAT_VERSION)
            {
                throw new UnsupportedTokenDataBlobFormatException("Could not create TokenDataItem, unsupported blob version " + blob[0].ToString());
            }

            int offset = 1;
            try
            {
                secure = blob[offset] != 0;
                offset++;

                modifiable = blob[offset] != 0;
                offset++;

                int dataType = BitConverter.ToInt32(blob, offset);
                // Enum.ToObject accepts any integer, so an unknown type value loads without error.
                this.dataType = (TokenDataType)Enum.ToObject(typeof(TokenDataType), dataType);
                offset += 4;

                int length = BitConverter.ToInt32(blob, offset);
                offset += 4;
                application = Encoding.ASCII.GetString(blob, offset, length);
                offset += length;

                length = BitConverter.ToInt32(blob, offset);
                offset += 4;
                searchAttribute = Encoding.ASCII.GetString(blob, offset, length);
                offset += length;

                length = BitConverter.ToInt32(blob, offset);
                offset += 4;
                this.dataValue = new byte[length];
                Array.Copy(blob, offset, dataValue, 0, length);
            }
            catch (Exception ex)
            {
                throw new UnsupportedTokenDataBlobFormatException("Error converting blob to TokenDataItem", ex);
            }
        }
        #endregion C-Tors & D-Tor


        #region public Methods
        /// <summary>
        /// Converts the token data item to binary form. 
        /// </summary>
        /// <returns>A binary representation of the item</returns>
        public byte[] ToBlob()
        {
            MemoryStream ms = new MemoryStream();

            try
            {
                ms.WriteByte(ITEM_BLOB_FORMAT_VERSION);
                // Convert.ToByte on a bool writes 1 or 0; the reader treats any nonzero byte as
                // true.
                ms.WriteByte(Convert.ToByte(secure));
                ms.WriteByte(Convert.ToByte(modifiable));

                byte[] dtype = BitConverter.GetBytes((int)dataType);
                ms.Write(dtype, 0, dtype.Length);

                byte[] app = Encoding.ASCII.GetBytes(application);
                byte[] applen = BitConverter.GetBytes(app.Length);
                ms.Write(applen, 0, applen.Length);
                ms.Write(app, 0, app.Length);

                byte[] sattrib = Encoding.ASCII.GetBytes(searchAttribute);
                byte[] sattriblen = BitConverter.GetBytes(sattrib.Length);
                ms.Write(sattriblen, 0, sattriblen.Length);
                ms.Write(sattrib, 0, sattrib.Length);

                // An item whose value was never set is written with an empty value.
                byte[] value = dataValue ?? new byte[0];
                byte[] data = BitConverter.GetBytes(value.Length);
                ms.Write(data, 0, data.Length);
                ms.Write(value, 0, value.Length);

                return ms.ToArray();
            }
            finally
            {
                ms.Close();
            }

        }

        /// <summary>
        /// Determines whether to crypt data.
        /// </summary>
        public virtual bool SecureData
        {
            get { return secure; }
            set { secure = value; }
        }

        /// <summary>
        /// Allow other changes of the data item
        /// </summary>
        public virtual bool Modifiable
        {
            get { return modifiable; }
            set { modifiable = value; }
        }

        /// <summary>
        /// Indicates a case-sensitive searchable string
        /// </summary>
        public virtual string SearchAttribute
        {
            get { return searchAttribute; }
            set { searchAttribute = value; }
        }

        /// <summary>
        /// Application writes the item
        /// </summary>
        public virtual string Application
        {
            get { return application; }
            set { application = value; }
        }

        /// <summary>
        /// Type of data item
        /// </summary>
        public virtual TokenDataType DataType
        {
            get { return dataType; }
            set { dataType = value; }
        }

        /// <summary>
        /// Data payload
        /// </summary>
        public virtual byte[] DataValue
        {
            get { return dataValue; }
            set { dataValue = value; }
        }

        /// <summary>
        /// Zeroes the payload in place so secret bytes do not stay in memory; the array is kept, so
        /// a DataValue reference taken earlier now sees zeros.
        /// </summary>
        public void Dispose()
        {
            application = String.Empty;
            searchAttribute = String.Empty;
            if (dataValue != null)
            {
                Array.Clear( dataValue, 0, dataValue.Length);
            }
        }
        #endregion public Methods

    }

    /// <summary>
    /// Raised when a list blob cannot be parsed; unlike the device errors above it derives from
    /// Exception directly.
    /// </summary>
    public class TokenDataItemConversionException : Exception
    {
        public TokenDataItemConversionException() : base() { }
        public TokenDataItemConversionException(string msg) : base(msg) { }
        public TokenDataItemConversionException(string msg, Exception innerException) : base(msg, innerException) { }
    }

    public class UnsupportedTokenDataBlobFormatException : Exception
    {
        public UnsupportedTokenDataBlobFormatException() : base() { }
        public UnsupportedTokenDataBlobFormatException(string msg) : base(msg) { }
        public UnsupportedTokenDataBlobFormatException(string msg, Exception innerException) : base(msg, innerException) { }
    }

}
