/*
 * Tests how a session's work area is judged for migrating or upgrading. The first test builds a
 * previously imported version in a session folder that has no Settings.trk, sets that session on
 * the shared client, and waits for the import, the version update and the migrating dialog being
 * shown then hidden. A repeated check afterwards must change nothing, and both flags from
 * RequestUpgradeFlags must then be false. The theory builds folders, a stored setting and an
 * ELVersion.lastrun file for each case and compares the flags reported.
 */
using System.Collections.Generic;
using System.IO;
using BribeRo.commonutils.subscriptions;
using BribeRo.datacontracts.subscriptions;
using ElveRix;
using ElveRix.applications;
using ElveRix.subscriptions;
using Xunit;

namespace QuadaRoAgent.Tests
{
    public class WorkAreaTests
    {
        [Fact]
        public void AnOldWorkAreaExpiresAndDownloadsAgainAndTheNextStartDoesNeither()
        {
            List<bool> dialog = new List<bool>();
            // The handlers add under a lock because the events may be raised off the test thread
            // while WaitUntil reads the same list.
            OperationsManager.DelegateShowMigratingDialog show = visible => { lock (dialog) dialog.Add(visible); };
            Agent.Manager.OnShowMigratingDialog += show;
            List<int> launchImports = new List<int>();
            ApplicationSingleton.OnLaunchImportCompleted launched = status => { lock (launchImports) launchImports.Add(status); };
            ApplicationSingleton.Instance.LaunchImportComplete += launched;
            // The finally block detaches both handlers so the shared singletons stop writing into
            // this test's lists after it ends.
            try
            {
                // Imported before, in a work area that has no Settings.trk
                string oldVersion = Path.Combine(Agent.SessionFolder(1301), "Migrated Kit", "Version 1_12");
                Directory.CreateDirectory(oldVersion);
                VersionUtils.SerializeComponents(oldVersion, new List<Component>() { new Component() { name = "MigratedStudy", whType = 1 } });
                Agent.WritePackage(13011, "1|MigratedStudy");
                Agent.WriteSubscriptions(1301, Agent.Subscription("Migrated Kit", Agent.Version(13011, "Migrated Kit", "1")));
                File.WriteAllBytes(Path.Combine(Agent.Store, "1301", "packageinfo.bin"), new byte[] { 13 });

                Client client = Agent.Client;
                Assert.True(client.App.setSessionID(1301));
                Assert.Null(client.Info.ObtainMissingInformation("plug-in", 1301));
                // The import for session 1301 must complete with status 1 before the version and
                // dialog checks below make sense.
                client.WaitFor("OnLaunchImportCompleted", a => (int)a[0] == 1301 && (int)a[1] == 1);
                client.WaitFor("VersionUpdated", a => ((Strategy)a[1]).StrategyID == 13011 && ((Strategy)a[1]).StatusValue == VersionStatus.Imported);
                Agent.WaitUntil(() => dialog.Count == 2, "the migrating dialog shown then hidden");
                // The order matters: the dialog is shown exactly once and then hidden, with no
                // second show.
                Assert.Equal(new[] { true, false }, dialog);
                Agent.WaitUntil(() => launchImports.Contains(1), "LaunchImportComplete");

                // The migration has ended: a later check that changes nothing ends nothing more
                client.Info.ObtainMissingInformation("plug-in", 1301);
                client.Items.processSubscriptionInformation();
                // The dialog list must still hold the same two entries, which proves the repeated
                // check and subscription pass started no second migration.
                Assert.Equal(new[] { true, false }, dialog);
                Assert.True(File.Exists(Path.Combine(oldVersion, "response.cab")));
                Agent.WaitUntil(() => File.Exists(Path.Combine(Agent.SessionFolder(1301), "Settings.trk")), "Settings.trk");

                bool migrate;
                bool upgrade;
                ItemSingleton.Instance.RequestUpgradeFlags(1301, out migrate, out upgrade);
                Assert.False(migrate);
                Assert.False(upgrade);
            }
            finally
            {
                Agent.Manager.OnShowMigratingDialog -= show;
                ApplicationSingleton.Instance.LaunchImportComplete -= launched;
            }
        }

        /// <summary>
        /// Each row gives a session id, whether a kit folder exists, the stored last ElVersion, the
        /// number in ELVersion.lastrun and the expected flags. For example, 1313 stores 12 against
        /// a recorded 9 and expects only migrate, while 1316 stores 12 against 13 and expects only
        /// upgrade.
        /// </summary>
        [Theory]
        [InlineData(1311, false, 0, 0, false, false)]
        [InlineData(1312, true, 0, 0, true, false)]
        [InlineData(1313, true, 12, 9, true, false)]
        [InlineData(1314, true, 11, 0, false, true)]
        [InlineData(1315, true, 12, 12, false, false)]
        [InlineData(1316, true, 12, 13, false, true)]
        public void TheWorkAreaMigratesOrUpgradesByItsFoldersSettingsAndElVersions(int sessionId, bool subscriptionFolders, int lastElVersion, int recordedElVersion, bool migrates, bool upgrades)
        {
            string folder = Agent.SessionFolder(sessionId);
            Directory.CreateDirectory(folder);
            if (subscriptionFolders)
            {
                Directory.CreateDirectory(Path.Combine(folder, "Some Kit"));
            }
            // A zero in the row means no setting is stored at all, not a setting with version
            // zero.
            if (lastElVersion > 0)
            {
                VersionUtils.StoreSetting(sessionId, new LocalSetting() { SessionId = sessionId, LastElversionNumber = lastElVersion });
            }
            // Likewise, zero leaves ELVersion.lastrun absent, as in session 1314, which expects
            // only an upgrade.
            if (recordedElVersion > 0)
            {
                File.WriteAllText(Path.Combine(folder, "ELVersion.lastrun"), recordedElVersion.ToString());
            }

            bool migrate;
            bool upgrade;
            ItemSingleton.Instance.RequestUpgradeFlags(sessionId, out migrate, out upgrade);
            Assert.Equal(migrates, migrate);
            Assert.Equal(upgrades, upgrade);
        }
    }
}
