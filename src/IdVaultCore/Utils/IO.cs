using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace MellaTor.IdVaultCore.Utils
{
    public static class IO
    {
        /// <summary>
        /// Reads the object binary-serialized in filePath; a missing or unreadable file gives a new T.
        /// </summary>
        public static T BinaryDeserializeOrCreate<T>(string filePath) where T : new()
        {
            if (File.Exists(filePath))
            {
                try
                {
                    using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        return (T)new BinaryFormatter().Deserialize(stream);
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("BinaryDeserializeOrCreate failed for " + filePath + ": " + ex.Message);
                }
            }
            return new T();
        }

        /// <summary>
        /// Writes the object binary-serialized to filePath, creating its folder when needed.
        /// </summary>
        public static void BinarySerialize(object value, string filePath)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
            Directory.CreateDirectory(folder);
            using (FileStream stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                new BinaryFormatter().Serialize(stream, value);
            }
        }

        /// <summary>
        /// The vault's folder in the user's local application data.
        /// </summary>
        public static string GetIDVaultAppDataFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ID Vault");
        }
    }
}
