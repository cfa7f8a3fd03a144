/*
 * Drives the package pipeline through the shared client and the in-process ItemSingleton. A
 * session's subscription names a version, the agent fetches its CAB from the store into the
 * session's version folder, imports its components into the platform warehouse and copies the
 * sample workspaces. The tests follow progress through recorded callbacks, status events hooked on
 * ItemSingleton and the files left on disk, then cover errors, versions that wait for the user,
 * sample workspace handling and where package information comes from. Handlers added to singletons
 * are removed, and static flags are reset, in finally blocks, so later tests see the shared state
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using BribeRo.commonutils.subscriptions;
using BribeRo.datacontracts.subscriptions;
using BribeRo.serviceinterfaces.packageinfo;
using com.quadaro.commons;
using ElveRix.packageProcess;
using ElveRix.subscriptions;
using TsShareNet;
using Xunit;

namespace QuadaRoAgent.Tests
{
    public class PackageTests
    {
        [Fact]
        public void ANewVersionsPackageIsDownloadedImportedAndItsWorkspaceCopied()
        {
            List<VersionStatus> statuses = new List<VersionStatus>();
            // Only statuses of strategy 10011 are kept, because the singleton reports versions
            // from every session; the list is locked because the event is raised on agent threads.
            ItemSingleton.VersionStatusChanged record = (version, status) => { if (version.StrategyID == 10011) lock (statuses) statuses.Add(status); };
            ItemSingleton.Instance.VersionStatusUpdated += record;
            try
            {
                Client client = Agent.Client;
                Agent.ImportedSession(client, 1001, "Import Kit", 10011, "1|ImportStudy", "2|ImportStrategy");
                // ImportedSession waits for the item to be Ready, not for this event, so the test
                // also polls until Imported has been recorded.
                Agent.WaitUntil(() => statuses.Contains(VersionStatus.Imported), "the version imported");
                // The full sequence must be exactly Processing, Downloaded, Imported, with no
                // repeats and no other status in between.
                Assert.Equal(new List<VersionStatus>() { VersionStatus.Processing, VersionStatus.Downloaded, VersionStatus.Imported }, statuses);
            }
            finally
            {
                ItemSingleton.Instance.VersionStatusUpdated -= record;
            }

            // Version folders are named "Version <number>_12", so version "1" lands in "Version
            // 1_12".
            string versionFolder = Path.Combine(Agent.SessionFolder(1001), "Import Kit", "Version 1_12");
            Assert.True(File.Exists(Path.Combine(versionFolder, "response.cab")));
            // components.xml in the version folder lists the components in the order of the .eld,
            // as bare names without the whType prefix or the "|Prog.10011" suffix.
            Assert.Equal(new[] { "ImportStudy", "ImportStrategy" }, VersionUtils.DeserializeComponents(versionFolder).Select(c => c.Name));
            // The warehouse line for ImportStrategy carries whType 2 from "2|ImportStrategy", the
            // version folder as DllPath, the product name and the strategy id.
            string entry = Agent.WarehouseEntry("ImportStrategy");
            Assert.Contains("whType=\"2\"", entry);
            Assert.Contains("DllPath=\"" + versionFolder + "\"", entry);
            Assert.Contains("SubscriptionName=\"Import Kit\"", entry);
            Assert.Contains("StrategyID=\"10011\"", entry);
            string workspaces = Path.Combine(Agent.Platform, "TSWorkspaces");
            // The sample workspace is copied as "<product> ( Version <number> )_<session id>.tsw",
            // here "Import Kit ( Version 1 )_1001.tsw", while the help file keeps its own name.
            Assert.True(File.Exists(Path.Combine(workspaces, "Import Kit ( Version 1 )_1001.tsw")));
            Assert.True(File.Exists(Path.Combine(workspaces, "Sample10011.mht")));
        }

        [Fact]
        public void APackageTheStoreLacksOrThePlatformCannotImportEndsInError()
        {
            // No package is written for 10021, so the store has no CAB: the version must end in
            // Error and leave no response.cab behind.
            Agent.WriteSubscriptions(1002, Agent.Subscription("Missing Kit", Agent.Version(10021, "Missing Kit", "1")));
            Client client = Agent.Client;
            Agent.UseSession(client, 1002);
            client.WaitFor("VersionUpdated", a => ((Strategy)a[1]).StrategyID == 10021 && ((Strategy)a[1]).StatusValue == VersionStatus.Error);
            Assert.False(File.Exists(Path.Combine(Agent.SessionFolder(1002), "Missing Kit", "Version 1_12", "response.cab")));

            // The .eld holds a line that is no component
            Agent.WritePackage(10031, "1|BrokenStudy", "Broken");
            Agent.WriteSubscriptions(1003, Agent.Subscription("Broken Kit", Agent.Version(10031, "Broken Kit", "1")));
            Agent.UseSession(client, 1003);
            // The extra line fails the import, so the version ends in Error.
            client.WaitFor("VersionUpdated", a => ((Strategy)a[1]).StrategyID == 10031 && ((Strategy)a[1]).StatusValue == VersionStatus.Error);
            // Received searches every recorded call, so an Imported update at any earlier point
            // would also fail this test.
            Assert.Empty(client.Received("VersionUpdated", a => ((Strategy)a[1]).StrategyID == 10031 && ((Strategy)a[1]).StatusValue == VersionStatus.Imported));
        }

        [Fact]
        public void ANewerVersionWaitsForTheUserThenReplacesThePreviousOne()
        {
            // Counted with Interlocked because the event is raised on agent threads and read on
            // the test thread.
            int pendingUpdates = 0;
            Action pending = () => Interlocked.Increment(ref pendingUpdates);
            ItemSingleton.Instance.PendingUpdatesAvailable += pending;
            try
            {
                Client client = Agent.Client;
                // Version 1 holds UpdateStudy and OldStudy, and version 2 holds UpdateStudy and
                // NewStudy. After the replacement, OldStudy must leave the warehouse and
                // UpdateStudy must point at 15012.
                Agent.ImportedSession(client, 1501, "Update Kit", 15011, "1|UpdateStudy", "1|OldStudy");
                Agent.WritePackage(15012, "1|UpdateStudy", "1|NewStudy");
                Agent.WriteSubscriptions(1501, Agent.Subscription("Update Kit", Agent.Version(15011, "Update Kit", "1"), Agent.Version(15012, "Update Kit", "2")));
                // Two checks in a row must still leave the item PendingUserUpdate and version 2
                // NEW, and the final count of 1 shows that the second check does not announce the
                // pending update again.
                client.Items.processSubscriptionInformation();
                client.Items.processSubscriptionInformation();

                Item item = client.Items.getItemByName("Update Kit");
                Assert.Equal("PendingUserUpdate", item.Status);
                Assert.Equal(VersionStatus.NEW, item.Versions.Single(v => v.StrategyID == 15012).StatusValue);
                Agent.WaitUntil(() => pendingUpdates > 0, "PendingUpdatesAvailable");

                // The count is taken before the update, so the wait below ends only on an
                // OnSubscriptionsProcessed raised after it.
                int processed = client.Received("OnSubscriptionsProcessed", a => true).Count;
                // The client only receives copies over the channel, so the in-process Strategy
                // objects are taken instead; that way the later StatusValue check sees the agent's
                // change.
                List<Strategy> latest = ItemSingleton.Instance.getItemByName("Update Kit").Versions.Where(v => v.StrategyID == 15012).ToList();
                // Accepts the latest version for session 1501, as the user would.
                ItemSingleton.Instance.FireAllLatestVersionUpdate(1501, latest);
                Agent.WaitUntil(() => client.Received("OnSubscriptionsProcessed", a => true).Count > processed, "OnSubscriptionsProcessed");

                Assert.Equal(VersionStatus.Imported, latest[0].StatusValue);
                // Only Version 2_12 is left under the product, so the previous version's folder
                // must be deleted.
                Assert.Equal(new[] { "Version 2_12" }, Directory.GetDirectories(Path.Combine(Agent.SessionFolder(1501), "Update Kit")).Select(Path.GetFileName));
                // The warehouse removal may finish after OnSubscriptionsProcessed, so the test
                // polls for it.
                Agent.WaitUntil(() => Agent.WarehouseEntry("OldStudy") == null, "the previous version's component removed");
                Assert.NotNull(Agent.WarehouseEntry("NewStudy"));
                Assert.Contains("StrategyID=\"15012\"", Agent.WarehouseEntry("UpdateStudy"));
                Assert.Equal(1, pendingUpdates);
            }
            finally
            {
                ItemSingleton.Instance.PendingUpdatesAvailable -= pending;
            }
        }

        [Fact]
        public void OfTwoNewVersionsTheHigherNumberIsAnnounced()
        {
            // Session 1502 imports version 9, so its folder exists when the next session is set
            // up.
            Agent.WritePackage(15029, "1|NineStudy");
            Agent.WriteSubscriptions(1502, Agent.Subscription("Nine Kit", Agent.Version(15029, "Nine Kit", "9")));
            Client client = Agent.Client;
            Agent.UseSession(client, 1502);
            client.WaitForItem("ItemUpdated", "Nine Kit", i => i.Status == "Ready");

            // The next session gets version 9 from the previous one's folder, and the store adds version 10
            VersionUtils.StoreSetting(1503, new LocalSetting() { SessionId = 1503, LastElversionNumber = 12 });
            // Session 1503 gets a LocalSetting matching the _12 folders, a last-run mark and an
            // empty Nine Kit folder, so no version of its own is present.
            GeneralUtils.SetELVersionLastRun(1503);
            Directory.CreateDirectory(Path.Combine(Agent.SessionFolder(1503), "Nine Kit"));
            Agent.WriteSubscriptions(1503, Agent.Subscription("Nine Kit", Agent.Version(15029, "Nine Kit", "9"), Agent.Version(15030, "Nine Kit", "10")));
            Agent.UseSession(client, 1503);
            // Version 10 must be added from the store.
            client.WaitFor("VersionAdded", a => ((Strategy)a[1]).StrategyID == 15030);
            // No VersionAdded for version 9 may point into 1503's own folder.
            Assert.Empty(client.Received("VersionAdded", a => ((Strategy)a[1]).StrategyID == 15029 && ((Strategy)a[1]).Directory.StartsWith(Agent.SessionFolder(1503))));
            // The item waits for the user to take 10, which must count as higher than 9 even
            // though "9" sorts after "10" as text.
            Assert.Equal("PendingUserUpdate", client.Items.getItemByName("Nine Kit").Status);
        }

        [Fact]
        public void SampleWorkspacesAreOpenedDetectedAndDeleted()
        {
            // The version folder lies outside any session; the calls below only depend on its
            // Workspaces/Sample.tsw.
            string versionFolder = Path.Combine(Path.GetTempPath(), "Sample Kit 1");
            Directory.CreateDirectory(Path.Combine(versionFolder, "Workspaces"));
            File.WriteAllText(Path.Combine(versionFolder, "Workspaces", "Sample.tsw"), "sample");
            Strategy version = new Strategy() { Name = "Sample Kit ( Version 1 )", StrategyID = 1101, Directory = versionFolder };
            // Forces Agent's static constructor, and so starts the agent, without going through
            // the client.
            GC.KeepAlive(Agent.Manager);

            // HasWorkspace must turn true only after OpenSampleWorkspace, so opening has to place
            // the workspace where HasWorkspace looks.
            Assert.False(PackageDownloader.HasWorkspace(version));
            PackageDownloader.OpenSampleWorkspace(version);
            Assert.True(PackageDownloader.HasWorkspace(version));

            string myWorkspaces = QuadaRoEnvironment.GetFolderPath(SpecialFolder.MyWorkspaces);
            File.WriteAllText(Path.Combine(myWorkspaces, "Sample Kit ( Version 1 )_5.tsw"), "sample");
            File.WriteAllText(Path.Combine(myWorkspaces, "Sample.mht"), "help");
            File.WriteAllText(Path.Combine(myWorkspaces, "Mine.tsw"), "mine");
            // Only Mine.tsw may survive. The .tsw named after a sample with a session suffix, the
            // .mht and the workspace opened above must all be deleted.
            Agent.Manager.scheduler.DeleteSampleWorkspaces();
            Assert.Equal(new[] { "Mine.tsw" }, Directory.GetFiles(myWorkspaces).Select(Path.GetFileName));
        }

        [Fact]
        public void PackageInformationComesFromTheStoreElseFromValidationTrk()
        {
            // The bytes are only compared as given, byte for byte.
            byte[] tokens = { 1, 2, 3, 4 };
            // An empty subscription list plus packageinfo.bin makes the store the source of
            // package information for session 1201.
            Agent.WriteSubscriptions(1201);
            File.WriteAllBytes(Path.Combine(Agent.Store, "1201", "packageinfo.bin"), tokens);
            string validation = Path.Combine(Agent.SessionFolder(1201), "Validation.trk");
            Client client = Agent.Client;
            Agent.UseSession(client, 1201);
            // The first answer comes from the store, and the same call must write Validation.trk
            // into the session folder.
            Assert.Equal(tokens, client.Info.ObtainMissingInformation("plug-in", 1201));
            Assert.True(File.Exists(validation));
            Assert.False(client.Info.IsWaitingForRequest());

            // A plug-in request goes out to the subscribers as RequestInfo, and the answer comes
            // back as ReceivedInfo under the same id, carrying the store's bytes.
            client.Info.Request("plug-in request");
            client.WaitFor("RequestInfo", a => (string)a[0] == "plug-in request");
            Assert.Equal(tokens, client.WaitFor("ReceivedInfo", a => (string)a[0] == "plug-in request")[1]);

            // With the store file gone and the subscriptions reloaded, the same bytes must still
            // come back, now from Validation.trk.
            File.Delete(Path.Combine(Agent.Store, "1201", "packageinfo.bin"));
            ItemSingleton.setNewSubscriptions(1201);
            Assert.Equal(tokens, client.Info.ObtainMissingInformation("plug-in", 1201));

            // While the flag is set, the call answers null; the flag is static, so finally clears
            // it for the other tests.
            PackageInfoSingleton.IsUpdateInProgress = true;
            try
            {
                Assert.Null(client.Info.ObtainMissingInformation("plug-in", 1201));
            }
            finally
            {
                PackageInfoSingleton.IsUpdateInProgress = false;
            }

            // With neither the store file nor Validation.trk left, the call must fault over the
            // channel.
            File.Delete(validation);
            ItemSingleton.setNewSubscriptions(1201);
            Assert.ThrowsAny<FaultException>(() => client.Info.ObtainMissingInformation("plug-in", 1201));
        }
    }
}
