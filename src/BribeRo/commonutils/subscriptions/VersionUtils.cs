/*
 * Reads and writes per-session LocalSetting files, saves and loads a version folder's component
 * list as components.xml, and pushes attributes of those components into the platform's Warehouse.
 * A version folder counts as imported when it holds components.xml, so SerializeComponents,
 * DeserializeComponents and the folder-based AreProductComponentsImported all depend on that one
 * file name. The Update methods share UpdateWarehouse, which writes one named attribute with the
 * same value to every component in the list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BribeRo.datacontracts.subscriptions;
using com.quadaro.commons;
using QuadaRoNetworkLibrary.EasyLanguage;

namespace BribeRo.commonutils.subscriptions
{
    public static class VersionUtils
    {
        private const string STR_Settingstrk = "Settings.trk";
        private const string STR_Componentsxml = "components.xml";

        public static LocalSetting ReadSetting(int sessionId)
        {
            // The found flag is discarded, so callers of this overload cannot tell a stored
            // setting from a fresh default.
            bool found;
            return ReadSetting(sessionId, out found);
        }

        /// <summary>
        /// The stored settings of the session, or new ones (found = false) when there are none
        /// </summary>
        public static LocalSetting ReadSetting(int sessionId, out bool found)
        {
            LocalSetting setting = new LocalSetting();
            string fileName = SettingFile(sessionId);
            // found reflects only whether the file exists; the new LocalSetting is handed to
            // ReadObject only in that case.
            found = File.Exists(fileName);
            if (found)
            {
                PersistanceUtility.ReadObject(ref setting, fileName);
            }
            return setting;
        }

        public static void StoreSetting(int sessionId, LocalSetting setting)
        {
            PersistanceUtility.StoreObject(setting, SettingFile(sessionId));
        }

        public static void SerializeComponents(string directory, List<Component> components)
        {
            // StreamWriter replaces any existing components.xml, and the directory must already
            // exist.
            using (StreamWriter writer = new StreamWriter(Path.Combine(directory, STR_Componentsxml)))
            {
                new XmlSerializer(typeof(List<Component>)).Serialize(writer, components);
            }
        }

        /// <summary>
        /// The components imported for the version folder, empty when there are none
        /// </summary>
        public static List<Component> DeserializeComponents(string directory)
        {
            string fileName = Path.Combine(directory, STR_Componentsxml);
            // A missing file yields an empty list rather than null, so callers can iterate the
            // result directly.
            if (!File.Exists(fileName))
            {
                return new List<Component>();
            }
            using (StreamReader reader = new StreamReader(fileName))
            {
                return (List<Component>)new XmlSerializer(typeof(List<Component>)).Deserialize(reader);
            }
        }

        /// <summary>
        /// Whether another version folder of the item holds imported components
        /// </summary>
        public static bool AreProductComponentsImported(string itemDirectory, string versionDirectory, ref string otherVersionDirectory)
        {
            if (Directory.Exists(itemDirectory))
            {
                foreach (string directory in Directory.GetDirectories(itemDirectory))
                {
                    // This is plain string equality, so versionDirectory must be in the same form
                    // that Directory.GetDirectories returns, or it will not be skipped; the first
                    // matching folder in enumeration order wins.
                    if (directory != versionDirectory && File.Exists(Path.Combine(directory, STR_Componentsxml)))
                    {
                        otherVersionDirectory = directory;
                        return true;
                    }
                }
            }
            // Also false when the item folder does not exist; otherVersionDirectory is then left
            // as the caller passed it.
            return false;
        }

        /// <summary>
        /// Whether a version has its components imported; notDisabled is the imported one that is not disabled
        /// </summary>
        public static bool AreProductComponentsImported(List<Strategy> versions, ref Strategy notDisabled)
        {
            // A version counts as imported when its Components list is non-empty, so Components
            // must not be null on any version.
            List<Strategy> imported = versions.Where(v => v.Components.Count > 0).ToList();
            // notDisabled becomes null when every imported version is DISABLED, while the method
            // still returns true. Example: one DISABLED and one READY imported version give true,
            // with the READY one.
            notDisabled = imported.FirstOrDefault(v => v.StatusValue != VersionStatus.DISABLED);
            return imported.Count > 0;
        }

        public static void UpdateDllPath(bool overwrite, string directory, List<Component> components)
        {
            UpdateWarehouse(overwrite, "DllPath", directory, components);
        }

        public static void UpdateBinaryVersion(bool overwrite, string number, List<Component> components)
        {
            UpdateWarehouse(overwrite, "BinaryVersion", number, components);
        }

        public static void UpdateSubscriptionName(bool overwrite, string name, List<Component> components)
        {
            UpdateWarehouse(overwrite, "SubscriptionName", name, components);
        }

        public static void UpdateStrategyID(bool overwrite, string strategyID, List<Component> components)
        {
            UpdateWarehouse(overwrite, "StrategyID", strategyID, components);
        }

        /// <summary>
        /// Removes the previous version's components from the warehouse, but those the current one keeps when keepCurrent
        /// </summary>
        public static void RemovePreviousComponents(bool keepCurrent, List<Component> previous, List<Component> current)
        {
            // With keepCurrent false the kept set is empty and every previous component is
            // removed. Example: previous {A||1, B||2}, current {B||2}, keepCurrent true: only A is
            // removed.
            HashSet<string> kept = new HashSet<string>(keepCurrent ? current.Select(CommonUtils.getComponentSignature) : Enumerable.Empty<string>());
            foreach (Component component in previous.Where(c => !kept.Contains(CommonUtils.getComponentSignature(c))))
            {
                Warehouse.Remove(component.Name, component.Type);
            }
        }

        private static void UpdateWarehouse(bool overwrite, string attribute, string value, List<Component> components)
        {
            foreach (Component component in components)
            {
                // overwrite is passed through to the warehouse for each component; what happens to
                // an existing value is decided there.
                Warehouse.SetAttribute(component.Name, component.Type, attribute, value, overwrite);
            }
        }

        private static string SettingFile(int sessionId)
        {
            // Settings.trk sits directly in the session folder, for example Session/7/Settings.trk
            // under the data folder for session 7.
            return Path.Combine(DirectoryUtil.getSessionDirectory("Session", sessionId), STR_Settingstrk);
        }
    }
}
