using System;
using System.IO;
using System.Text;

namespace MellaTor.IdVaultCore.TokenModel.TokenDataFormatter
{
    /// <summary>
    /// Reads and writes the fields of the data items that hold text: a string is its UTF-8 length
    /// (int, -1 for null) followed by its bytes.
    /// </summary>
    internal static class DataItemStream
    {
        public static void WriteString(BinaryWriter writer, string value)
        {
            if (value == null)
            {
                writer.Write(-1);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        public static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            return length < 0 ? null : Encoding.UTF8.GetString(reader.ReadBytes(length));
        }

        /// <summary>
        /// Checks the version byte that starts every item of this format.
        /// </summary>
        public static BinaryReader OpenReader(byte[] data, byte version, string itemName)
        {
            if (data == null || data.Length == 0 || data[0] != version)
            {
                throw new DataItemIncompatibleFormatException("Unsupported " + itemName + " data version");
            }
            BinaryReader reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
            reader.ReadByte();
            return reader;
        }
    }
}
