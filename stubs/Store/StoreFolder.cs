// Stand-in for the TradingApp Store's web services: their answers are the files of the store folder (setting StoreFolder).
using System.IO;
using System.ServiceModel;
using System.Xml.Serialization;

namespace QuadaRoStubs
{
    internal static class StoreFolder
    {
        internal static string PathOf(string relativePath)
        {
            return Path.Combine(StubSettings.Folder("StoreFolder"), relativePath);
        }

        /// <summary>
        /// The bytes of the store's file; a missing file fails like an unreachable service
        /// </summary>
        internal static byte[] ReadBytes(string relativePath)
        {
            string fileName = PathOf(relativePath);
            if (!File.Exists(fileName))
            {
                throw new EndpointNotFoundException("The TradingApp Store cannot be reached: no " + fileName);
            }
            return File.ReadAllBytes(fileName);
        }

        internal static T Read<T>(string relativePath)
        {
            using (MemoryStream stream = new MemoryStream(ReadBytes(relativePath)))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
