using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace MellaTor.CommonDotNET.Tracking
{
    /// <summary>
    /// One tracked value: the column it goes to and its text.
    /// </summary>
    [Serializable]
    public class LogValue
    {
        public int ColumnId { get; set; }
        public string TrackValue { get; set; }
    }

    /// <summary>
    /// The values of one tracking category.
    /// </summary>
    [Serializable]
    public class CategoryEntity
    {
        public int CategoryId { get; set; }
        public LogValue[] LogValueList { get; set; }
    }

    /// <summary>
    /// The categories tracked for one device (a vault or a machine) of one partner.
    /// </summary>
    [Serializable]
    public class LogValueEntity
    {
        public int DeviceKeyTypeId { get; set; }
        public string DeviceKey { get; set; }
        public int DeviceTypeId { get; set; }
        public int PartnerId { get; set; }
        public CategoryEntity[] CategoryList { get; set; }
    }

    /// <summary>
    /// What is sent to the tracking service: a LogValueEntity as XML.
    /// </summary>
    public class TrackingEntity
    {
        private readonly LogValueEntity logValueEntity;

        public TrackingEntity(LogValueEntity logValueEntity)
        {
            this.logValueEntity = logValueEntity;
        }

        public string GetXmlString()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(LogValueEntity));
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, logValueEntity);
                return writer.ToString();
            }
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// The string without the characters that XML 1.0 cannot hold.
        /// </summary>
        public static string RemoveInvalidXmlChars(this string text)
        {
            StringBuilder valid = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (XmlConvert.IsXmlChar(c) || char.IsSurrogate(c))
                    valid.Append(c);
            }
            return valid.ToString();
        }
    }
}
