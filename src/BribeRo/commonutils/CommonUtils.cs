/*
 * Persists the cross-session GlobalSetting to one fixed file under the Session data root, and
 * builds the name-plus-type key that identifies a warehouse component. ReadGlobalSetting falls
 * back to a fresh object when the file is absent, so callers never get null from it.
 * StoreGlobalSetting writes to that same path.
 */
using System;
using System.IO;
using BribeRo.datacontracts.subscriptions;
using com.quadaro.commons;

namespace BribeRo.commonutils
{
    public static class CommonUtils
    {
        private const string STR_GlobalSettingtrk = "GlobalSetting.trk";

        public enum FeedStatus
        {
            eOk = 0,
            eNoFeedSelected
        }

        /// <summary>
        /// The settings of all the sessions, a new one when none was stored
        /// </summary>
        public static GlobalSetting ReadGlobalSetting()
        {
            GlobalSetting setting = new GlobalSetting();
            string fileName = GlobalSettingFile;
            if (File.Exists(fileName))
            {
                PersistanceUtility.ReadObject(ref setting, fileName);
            }
            return setting;
        }

        public static void StoreGlobalSetting(GlobalSetting setting)
        {
            PersistanceUtility.StoreObject(setting, GlobalSettingFile);
        }

        public static string getComponentSignature(Component component)
        {
            // Example: Name "Avg" and Type 3 give "Avg||3". RemovePreviousComponents compares
            // components by this string, so two components match only when both name and type
            // agree.
            return string.Format("{0}||{1}", component.Name, component.Type);
        }

        private static string GlobalSettingFile
        {
            get { return Path.Combine(DirectoryUtil.GetTargetRoot("Session"), STR_GlobalSettingtrk); }
        }
    }

    [Serializable]
    public class GlobalSetting
    {
        public int LastSessionId { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
