/*
 * Turns names into valid folder names, forces a garbage collection, and records per session which
 * EL version and agent assembly version were present at the last run. Each record is a small text
 * file in the session folder. Writers create the folder first, and readers return null when the
 * file is missing. GetElVersions and HasSNVersionChanged compare these records against the current
 * values.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using QuadaRoNetworkLibrary.EasyLanguage;

namespace com.quadaro.commons
{
    public static class GeneralUtils
    {
        private const string STR_InvalidFileNameChars = "<>:\"/\\|?*";
        private const string STR_ELVersionLastRun = "ELVersion.lastrun";
        private const string STR_SNVersionLastRun = "SNVersion.lastrun";

        /// <summary>
        /// The name with the characters not allowed in a Windows file name replaced by '_'
        /// </summary>
        public static string CreateDecoratedPathNameEx(string name)
        {
            // Control characters below space are replaced as well. Example: "A/B: v1" becomes
            // "A_B_ v1". The result keeps the input length, and a null name throws.
            return new string(name.Select(c => c < ' ' || STR_InvalidFileNameChars.IndexOf(c) >= 0 ? '_' : c).ToArray());
        }

        public static void CollectGarbage()
        {
            GC.Collect();
            // WaitForPendingFinalizers blocks until the finalizers queued by that collection have
            // run.
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// localVersion: the platform's EL version; wsVersion: the one recorded at the session's last run, else lastVersion
        /// </summary>
        public static void GetElVersions(int sessionId, int lastVersion, ref int wsVersion, ref int localVersion)
        {
            localVersion = Interop.GetELVersion();
            string recorded = ReadLastRun(sessionId, STR_ELVersionLastRun);
            // A recorded file is parsed as an invariant-culture integer and throws if its text is
            // not one; with no file, lastVersion is used.
            wsVersion = recorded != null ? int.Parse(recorded, CultureInfo.InvariantCulture) : lastVersion;
        }

        public static void SetELVersionLastRun(int sessionId)
        {
            WriteLastRun(sessionId, STR_ELVersionLastRun, Interop.GetELVersion().ToString(CultureInfo.InvariantCulture));
        }

        public static void SetSNVersionLastRun(int sessionId)
        {
            WriteLastRun(sessionId, STR_SNVersionLastRun, AgentVersion);
        }

        public static bool HasSNVersionChanged(int sessionId)
        {
            // Also true when no record exists yet, since null never equals the assembly version
            // string.
            return ReadLastRun(sessionId, STR_SNVersionLastRun) != AgentVersion;
        }

        private static string AgentVersion
        {
            get { return typeof(GeneralUtils).Assembly.GetName().Version.ToString(); }
        }

        private static string ReadLastRun(int sessionId, string name)
        {
            string fileName = Path.Combine(DirectoryUtil.getSessionDirectory("Session", sessionId), name);
            return File.Exists(fileName) ? File.ReadAllText(fileName) : null;
        }

        private static void WriteLastRun(int sessionId, string name, string value)
        {
            string sessionDirectory = DirectoryUtil.getSessionDirectory("Session", sessionId);
            Directory.CreateDirectory(sessionDirectory);
            File.WriteAllText(Path.Combine(sessionDirectory, name), value);
        }
    }
}
