/*
 * Records the software version and the UTC time at which a token's data was written, as one
 * version byte followed by ASCII text. The parameterless constructor takes the version of the
 * assembly holding this class and the current time; the byte constructor parses what DataAsBytes
 * wrote.
 */
using System;
using System.Text;

using MellaTor.IdVaultCore.TokenModel.Devices;

namespace MellaTor.IdVaultCore.TokenModel.TokenDataFormatter
{
    /// <summary>
    /// Which software version wrote the token's data last, and when. Stored as a version byte and
    /// the ASCII text "version\ndate\n".
    /// </summary>
    public class TokenInfoDataItem : IDVaultDataItem
    {
        protected const byte CURRENT_VERSION = 0;

        protected string softwareVersion;
        protected DateTime date;

        public TokenInfoDataItem() : base(TokenDataType.idTokenInfo)
        {
            softwareVersion = typeof(TokenInfoDataItem).Assembly.GetName().Version.ToString();
            date = DateTime.UtcNow;
        }

        public TokenInfoDataItem(byte[] data) : base(TokenDataType.idTokenInfo)
        {
            // Null, empty, or any first byte other than 0 is refused before parsing.
            if (data == null || data.Length == 0 || data[0] != CURRENT_VERSION)
            {
                throw new DataItemIncompatibleFormatException("Unsupported token info data version");
            }

            // After the version byte is skipped, text such as "v\nd\n" splits into three fields,
            // the last one empty and ignored; text with no newline leaves only one field, and
            // fields[1] throws.
            string[] fields = Encoding.ASCII.GetString(data, 1, data.Length - 1).Split('\n');
            softwareVersion = fields[0];
            // RoundtripKind keeps the UTC kind that the "o" format records with its trailing Z.
            date = DateTime.Parse(fields[1], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
        }

        public string SoftwareVersion { get { return softwareVersion; } }
        public DateTime Date { get { return date; } }

        protected override bool IsSecure
        {
            get { return false; }
        }

        protected override string SearchAttribute
        {
            get { return "idTokenInfo"; }
        }

        protected override byte[] DataAsBytes()
        {
            byte[] text = Encoding.ASCII.GetBytes(string.Format("{0}\n{1}\n", softwareVersion, date.ToString("o")));
            byte[] result = new byte[text.Length + 1];
            result[0] = CURRENT_VERSION;
            Array.Copy(text, 0, result, 1, text.Length);
            return result;
        }
    }
}
