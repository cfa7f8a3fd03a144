using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace com.quadaro.commons
{
    public static class PersistanceUtility
    {
        public static void StoreObject(object obj, string fileName)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            using (FileStream stream = File.Create(fileName))
            {
                new BinaryFormatter().Serialize(stream, obj);
            }
        }

        /// <summary>
        /// Reads the object stored in the file; a missing file throws
        /// </summary>
        public static void ReadObject<T>(ref T obj, string fileName)
        {
            using (FileStream stream = File.OpenRead(fileName))
            {
                obj = (T)new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
