/*
 * Builds the on-disk layout of data folder, root, session id, item and version, each level derived
 * from the one above, and deletes superseded version folders. Item and version names pass through
 * GeneralUtils.CreateDecoratedPathNameEx so they are valid folder names.
 */
using System;
using System.Globalization;
using System.IO;

namespace com.quadaro.commons
{
    public static class DirectoryUtil
    {
        /// <summary>
        /// The folder of the root under the data folder (setting DataFolder, relative to the agent's folder)
        /// </summary>
        public static string GetTargetRoot(string root)
        {
            // A null DataFolder setting makes Path.Combine throw. An absolute DataFolder replaces
            // the base directory, since Path.Combine discards earlier parts when a later one is
            // rooted.
            string dataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ApplicationSettings.getApplicationSetting("DataFolder"));
            return Path.Combine(dataFolder, root);
        }

        public static string getSessionDirectory(string root, int sessionId)
        {
            // Invariant culture keeps the folder name as plain digits; for example, root Session
            // and id 42 give Session/42 under the data folder.
            return Path.Combine(GetTargetRoot(root), sessionId.ToString(CultureInfo.InvariantCulture));
        }

        public static string getItemDirectory(string root, int sessionId, string itemName)
        {
            return Path.Combine(getSessionDirectory(root, sessionId), GeneralUtils.CreateDecoratedPathNameEx(itemName));
        }

        public static string getVersionDirectory(string root, int sessionId, string itemName, string versionName)
        {
            return Path.Combine(getItemDirectory(root, sessionId, itemName), GeneralUtils.CreateDecoratedPathNameEx(versionName));
        }

        /// <summary>
        /// Deletes the version folders of the item but the kept one
        /// </summary>
        public static void RemovePreviousVersionDirectories(string itemDirectory, string keptVersionDirectory)
        {
            foreach (string versionDirectory in Directory.GetDirectories(itemDirectory))
            {
                if (versionDirectory != keptVersionDirectory)
                {
                    // Deletes recursively. The item folder must exist, as GetDirectories throws
                    // otherwise.
                    Directory.Delete(versionDirectory, true);
                }
            }
        }
    }
}
