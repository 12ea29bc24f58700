/*
 * Stores a date and a guid as a token data item: a version byte 0 followed by ASCII text of the
 * short date and the guid, each ending in a newline. The parameterless constructor stamps the
 * current local time and a fresh guid, and the byte constructor parses through ParseInfoData. Only
 * the date part survives a write, since ToShortDateString drops the time. Both the write and
 * DateTime.Parse follow the current culture's date format.
 */
using System;
using System.Text;

using MellaTor.IdVaultCore.TokenModel.Devices;
using System.IO;

namespace MellaTor.IdVaultCore.TokenModel.TokenDataFormatter
{
    public class InitInfoDataItem : IDVaultDataItem
    {
        /// <summary>
        /// Written as the first byte; the parser accepts no other value.
        /// </summary>
        protected const byte CURRENT_VERSION = 0;

        protected DateTime date;
        protected Guid guid;

        public InitInfoDataItem() : base(TokenDataType.idInitInfo)
        {
            date = DateTime.Now;
            guid = Guid.NewGuid();
        }

        public InitInfoDataItem(byte[] data) : base(TokenDataType.idInitInfo)
        {
            ParseInfoData(data);
        }

        public InitInfoDataItem(DateTime date, Guid guid) : base(TokenDataType.idInitInfo) 
        {
            this.date = date;
            this.guid = guid;
        }
     
        public DateTime Date { get { return date; } }
        public Guid Guid { get { return guid; } }

        protected override bool IsSecure
        {
            get { return false; }
        }
        
        protected override string SearchAttribute
        {
            // A fixed search attribute, so every init info item shares the same key.
            get { return "idInitInfo"; }
        }

        protected override byte[] DataAsBytes()
        {
            MemoryStream stream = new MemoryStream();
            try
            {
               stream.WriteByte(CURRENT_VERSION);
               
               byte[] bytes;
               string dateString = date.ToShortDateString();
               // If the short date is 10 characters, the 36-character guid makes the record 1 + 10
               // + 1 + 36 + 1 = 49 bytes.
               string retVal = string.Format("{0}\n{1}\n", dateString, guid.ToString());
               bytes = System.Text.Encoding.ASCII.GetBytes(retVal);
               stream.Write(bytes, 0, bytes.Length);

               byte[] result = stream.ToArray();
               return result;
            }
            catch (Exception ex)
            {
                throw new DataItemToTokenItemConversionException("Error converting to TokenDataItem", ex);
            }
        }

        protected void ParseInfoData(byte[] data)
        {
            // This check is outside the try, so an empty array fails here with
            // IndexOutOfRangeException, not DataItemCreationException.
            if (data[0] != CURRENT_VERSION)
            {
                throw new DataItemIncompatibleFormatException("Unsupported init info data version");
            }

            try
            {
                // Skips the version byte and the last byte, which is the trailing newline; a
                // 49-byte record yields 47 characters. A 1-byte record gives a negative count,
                // which throws and is wrapped below.
                string stringData = System.Text.Encoding.ASCII.GetString(data, 1, data.Length-2);
                using (System.IO.TextReader reader = new System.IO.StringReader(stringData))
                {
                    string stringValue = reader.ReadLine();
                    //Get the date
                    if (stringValue != null)
                    {
                        try
                        {
                            // A guid failure thrown inside this try is caught by the date catch
                            // below, so its message quotes the guid line after "Could not parse
                            // init date".
                            date = DateTime.Parse(stringValue);
                        
                            // Get the guid
                            stringValue = reader.ReadLine();
                            if (stringValue != null)
                            {
                                try
                                {
                                    guid = new Guid(stringValue);
                                }
                                catch(Exception ex)
                                {
                                    throw new DataItemCreationException(string.Format("Could not parse guid from init data: {0}", stringValue), ex);
                                }
                            }
                            else
                            {
                                throw new DataItemCreationException("No guid included in init data");
                            }
                        }
                        catch(Exception ex)
                        {
                            throw new DataItemCreationException(string.Format("Could not parse init date from text: {0}", stringValue), ex);
                        }
                    }
                    else
                    {
                        throw new DataItemCreationException("No init date included in init data");
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the nested ones, reaches callers as
                // DataItemCreationException "Could not read init info", with the detail in the
                // inner exception chain.
                throw new DataItemCreationException("Could not read init info", ex);
            }
        }
    }
}
