using System;

namespace MellaTor.CommonDotNET
{
    /// <summary>
    /// Converts byte arrays to and from their Base64 text.
    /// </summary>
    public static class ByteArrayConverter
    {
        public static string ToString(byte[] value)
        {
            return value == null ? string.Empty : Convert.ToBase64String(value);
        }

        public static byte[] ToByteArray(string value)
        {
            return string.IsNullOrEmpty(value) ? new byte[0] : Convert.FromBase64String(value);
        }
    }
}
