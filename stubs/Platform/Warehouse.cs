// Stand-in for the trading platform's EasyLanguage warehouse: <platform>/warehouse.xml, one Component element a
// component (attributes whType, name, ProgId and those the agent sets: DllPath, BinaryVersion, SubscriptionName, StrategyID).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using QuadaRoStubs;

namespace QuadaRoNetworkLibrary.EasyLanguage
{
    public static class Warehouse
    {
        private static readonly object fileLock = new object();

        public static void SetAttribute(string name, int whType, string attribute, string value, bool overwrite)
        {
            Change(root =>
            {
                foreach (XElement component in Find(root, name, whType))
                {
                    if (overwrite || component.Attribute(attribute) == null)
                    {
                        component.SetAttributeValue(attribute, value);
                    }
                }
            });
        }

        public static void Remove(string name, int whType)
        {
            Change(root => Find(root, name, whType).Remove());
        }

        internal static void Add(int whType, string name, string progId)
        {
            Change(root =>
            {
                Find(root, name, whType).Remove();
                root.Add(new XElement("Component", new XAttribute("whType", whType), new XAttribute("name", name), new XAttribute("ProgId", progId)));
            });
        }

        /// <summary>
        /// Removes the components whose key is not kept; returns the keys of those that stay
        /// </summary>
        internal static HashSet<string> Keep(HashSet<string> keys)
        {
            HashSet<string> stored = new HashSet<string>();
            Change(root =>
            {
                root.Elements("Component").Where(c => !keys.Contains(Key((string)c.Attribute("name"), (int)c.Attribute("whType")))).Remove();
                stored.UnionWith(root.Elements("Component").Select(c => Key((string)c.Attribute("name"), (int)c.Attribute("whType"))));
            });
            return stored;
        }

        internal static string Key(string name, int whType)
        {
            return name + "||" + whType;
        }

        private static IEnumerable<XElement> Find(XElement root, string name, int whType)
        {
            return root.Elements("Component").Where(c => (string)c.Attribute("name") == name && (int)c.Attribute("whType") == whType).ToList();
        }

        private static void Change(Action<XElement> change)
        {
            string fileName = Path.Combine(StubSettings.Folder("PlatformFolder"), "warehouse.xml");
            lock (fileLock)
            {
                XElement root = File.Exists(fileName) ? XElement.Load(fileName) : new XElement("Warehouse");
                change(root);
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                root.Save(fileName);
            }
        }
    }
}
