using System.IO;
using System.Xml.Serialization;

namespace MellaTor.CommonDotNET.Utils
{
    public static class Serialization
    {
        /// <summary>
        /// Reads an object of type T from its XmlSerializer form.
        /// </summary>
        public static T DeSerializeXML<T>(string xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
