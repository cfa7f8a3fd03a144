/*
 * Writes objects to files with BinaryFormatter and reads them back through a binder that admits
 * only a fixed list of types. ReadObject fails on a missing file, on any type outside the list and
 * on a stored type other than T.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using BribeRo.commonutils;
using BribeRo.commonutils.subscriptions;
using BribeRo.datacontracts.subscriptions;
using BribeRo.serviceinterfaces.packageinfo;
using StrategyNetworkProxy.proxies.commons;

namespace com.quadaro.commons
{
    public static class PersistanceUtility
    {
        public static void StoreObject(object obj, string fileName)
        {
            // For a bare file name, GetDirectoryName gives an empty string and CreateDirectory
            // throws ArgumentException.
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            using (FileStream stream = File.Create(fileName))
            {
                new BinaryFormatter().Serialize(stream, obj);
            }
        }

        /// <summary>
        /// Reads the object stored in the file; a missing file throws, and so does a type that the agent does not store
        /// </summary>
        public static void ReadObject<T>(ref T obj, string fileName)
        {
            using (FileStream stream = File.OpenRead(fileName))
            {
                // obj is assigned only when both the read and the cast succeed; otherwise it keeps
                // its value.
                obj = (T)new BinaryFormatter() { Binder = new StoredTypesBinder() }.Deserialize(stream);
            }
        }

        /// <summary>
        /// Binds only the types of the objects that the agent stores
        /// </summary>
        private class StoredTypesBinder : SerializationBinder
        {
            private static readonly Type[] StoredTypes =
            {
                typeof(GlobalSetting), typeof(LocalSetting), typeof(PackageInfoContainer), typeof(StatusContainer), typeof(Status),
                typeof(CacheContainer), typeof(List<AssociatedProduct>), typeof(AssociatedProduct), typeof(AssociationType), typeof(VersionInfo), typeof(int?)
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Compared by full name only, so the assembly name recorded in the file is
                // ignored.
                Type stored = StoredTypes.FirstOrDefault(t => t.FullName == typeName);
                if (stored == null)
                {
                    // The check applies to every type in the stored object graph, not only to the
                    // top object.
                    throw new SerializationException("Not a type that the agent stores: " + typeName);
                }
                return stored;
            }
        }
    }
}
