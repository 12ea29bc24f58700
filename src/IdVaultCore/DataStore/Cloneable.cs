using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace MellaTor.IdVaultCore.DataStore
{
    /// <summary>
    /// A serializable object whose Clone is a deep copy made through serialization, so
    /// [NonSerialized] fields are not copied.
    /// </summary>
    [Serializable]
    public abstract class Cloneable : ICloneable
    {
        public virtual object Clone()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, this);
                stream.Position = 0;
                return formatter.Deserialize(stream);
            }
        }
    }

    /// <summary>
    /// A site the vault can sign on to.
    /// </summary>
    public interface ISiteInfo
    {
        DatabaseId DatabaseId { get; }
        string DisplayName { get; }
        string SignOnUri { get; }
    }
}
