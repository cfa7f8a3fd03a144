/*
 * Covers how the agent turns a session's store subscriptions and trials into items and versions,
 * takes them through download and import, and keeps or removes them on later checks. Each test
 * writes store files and packages through Agent, switches the shared client to a session of its
 * own, and then waits on recorded item and version callbacks or reads the .trk caches in the
 * session folder. Error paths are reached by deleting store files, truncating components.xml or
 * lowering ItemSingleton.MaxRetries. Any scheduler handler, reason status file or static value
 * that a test changes is put back in finally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using BribeRo.commonutils.subscriptions;
using BribeRo.datacontracts.subscriptions;
using com.quadaro.commons;
using ElveRix;
using ElveRix.subscriptions;
using StrategyNetworkProxy.proxies.trialservice;
using Xunit;

namespace QuadaRoAgent.Tests
{
    public class SubscriptionTests
    {
        [Fact]
        public void SubscriptionsAndTrialsBecomeItemsAndARemovedOneIsDeleted()
        {
            // The trial's end is later compared exactly with the item's TrialFinalization.
            DateTime trialEnd = new DateTime(2031, 3, 1);
            Agent.WritePackage(6011, "1|AlphaStudy");
            Agent.WritePackage(6012, "1|BetaStudy");
            // The trials file is written before WriteSubscriptions, which then keeps it instead of
            // writing an empty one.
            Agent.WriteStore("601/trials.xml", new[] { new Trial() { Name = "Beta Trial", EndDate = trialEnd, Versions = new[] { Agent.Version(6012, "Beta Trial", "1") } } });
            // Alpha Kit lists version 1 as 6010, which has no package, and version 2 as 6011.
            Agent.WriteSubscriptions(601, Agent.Subscription("Alpha Kit", Agent.Version(6010, "Alpha Kit", "1"), Agent.Version(6011, "Alpha Kit", "2")));

            Client client = Agent.Client;
            Agent.UseSession(client, 601);
            // A subscription becomes a SystemMaintained item, and a trial becomes a Trial item
            // that carries its end date.
            Assert.Equal(AssociationType.SystemMaintained, client.WaitForItem("ItemAdded", "Alpha Kit", i => true).Association);
            Item trial = client.WaitForItem("ItemAdded", "Beta Trial", i => true);
            Assert.Equal(AssociationType.Trial, trial.Association);
            Assert.Equal(trialEnd, trial.TrialFinalization);
            client.WaitFor("VersionUpdated", a => ((Strategy)a[1]).StrategyID == 6011 && ((Strategy)a[1]).StatusValue == VersionStatus.Imported);
            client.WaitFor("VersionUpdated", a => ((Strategy)a[1]).StrategyID == 6012 && ((Strategy)a[1]).StatusValue == VersionStatus.Imported);

            // The older version, never imported, is disabled: neither added nor downloaded
            Assert.Empty(client.Received("VersionAdded", a => ((Strategy)a[1]).StrategyID == 6010));
            // Only version 6011 is left on the item.
            Assert.Equal(new[] { 6011 }, client.Items.getItemByName("Alpha Kit").Versions.Select(v => v.StrategyID));

            // Signature.trk caches the session's products; here it must hold Alpha Kit and then
            // Beta Trial.
            object cache = null;
            PersistanceUtility.ReadObject(ref cache, Path.Combine(Agent.SessionFolder(601), "Signature.trk"));
            Assert.Equal(new[] { "Alpha Kit", "Beta Trial" }, ((CacheContainer)cache).associatedProducts.Select(p => p.Name));

            // With the trials emptied, the next check must remove the trial item, its version and
            // its product folder.
            Agent.WriteStore("601/trials.xml", new Trial[0]);
            client.Items.processSubscriptionInformation();
            client.WaitForItem("ItemRemoved", "Beta Trial", i => true);
            client.WaitFor("VersionRemoved", a => ((Strategy)a[1]).StrategyID == 6012);
            Assert.Null(client.Items.getItemByName("Beta Trial"));
            Assert.False(Directory.Exists(Path.Combine(Agent.SessionFolder(601), "Beta Trial")));
        }

        [Fact]
        public void AnUnreachableStoreFallsBackOnTheSignatureCacheElseAConnectionProblemIsReported()
        {
            List<string> prompts = new List<string>();
            // Records the caption of every user prompt the scheduler raises while the handler is
            // attached.
            Schedueler.UserPromptError prompt = (caption, content, advancedContent) => prompts.Add(caption);
            Agent.Manager.scheduler.OnUserPromptError += prompt;
            try
            {
                Client client = Agent.Client;
                Agent.ImportedSession(client, 602, "Cached Kit", 6021, "1|CachedStudy");
                // With subscriptions.xml gone, the store cannot answer for 602, yet the imported
                // version must stay Imported, as the test name says, from the Signature.trk cache.
                File.Delete(Path.Combine(Agent.Store, "602", "subscriptions.xml"));
                client.Items.processSubscriptionInformation();
                Assert.Equal(VersionStatus.Imported, client.Items.getItemByName("Cached Kit").Versions.Single().StatusValue);

                // Neither the store nor a cache
                Agent.UseSession(client, 603);
                // Session 603 has neither store files nor a cache, so switching to it raises the
                // connection prompt, and an explicit check faults over the channel.
                Assert.Contains("Connection Problem", prompts);
                Assert.ThrowsAny<FaultException>(() => client.Items.processSubscriptionInformation());

                // Nor a cache that holds what the agent does not store
                string signature = Path.Combine(Agent.SessionFolder(603), "Signature.trk");
                // ReadObject itself rejects the ArrayList that was written as Signature.trk,
                // throwing SerializationException without involving the agent.
                PersistanceUtility.StoreObject(new ArrayList() { "Cached Kit" }, signature);
                object cache = null;
                Assert.Throws<SerializationException>(() => PersistanceUtility.ReadObject(ref cache, signature));
            }
            finally
            {
                Agent.Manager.scheduler.OnUserPromptError -= prompt;
            }
        }

        [Fact]
        public void ANewProductWhoseComponentsTheWarehouseLacksIsDownloaded()
        {
            // Session 606 already has a version folder whose components.xml names GhostStudy, but
            // the warehouse has no entry for it, so the package must still be downloaded and
            // imported.
            string version = Path.Combine(Agent.SessionFolder(606), "Ghost Kit", "Version 1_12");
            Directory.CreateDirectory(version);
            VersionUtils.SerializeComponents(version, new List<Component>() { new Component() { name = "GhostStudy", whType = 1 } });
            // The stored setting with LastElversionNumber 12 matches the _12 folder, and the
            // last-run mark is set for 606.
            VersionUtils.StoreSetting(606, new LocalSetting() { SessionId = 606, LastElversionNumber = 12 });
            GeneralUtils.SetELVersionLastRun(606);
            Agent.WritePackage(6061, "1|GhostStudy");
            Agent.WriteSubscriptions(606, Agent.Subscription("Ghost Kit", Agent.Version(6061, "Ghost Kit", "1")));

            Client client = Agent.Client;
            Agent.UseSession(client, 606);
            client.WaitFor("VersionUpdated", a => ((Strategy)a[1]).StrategyID == 6061 && ((Strategy)a[1]).StatusValue == VersionStatus.Imported);
            Assert.NotNull(Agent.WarehouseEntry("GhostStudy"));
        }

        [Fact]
        public void AProductThatCannotBeProcessedKeepsItsItemAndFolder()
        {
            Client client = Agent.Client;
            Agent.ImportedSession(client, 607, "Damaged Kit", 6071, "1|DamagedStudy");
            // Cutting components.xml off in mid-element makes it unreadable; the next check must
            // keep both the item and its folder.
            File.WriteAllText(Path.Combine(Agent.SessionFolder(607), "Damaged Kit", "Version 1_12", "components.xml"), "<ArrayOfComponent><Comp");

            client.Items.processSubscriptionInformation();
            Assert.NotNull(client.Items.getItemByName("Damaged Kit"));
            Assert.True(Directory.Exists(Path.Combine(Agent.SessionFolder(607), "Damaged Kit")));
        }

        [Fact]
        public void NoSubscriptionsIsPromptedOnce()
        {
            List<string> prompts = new List<string>();
            Schedueler.UserPromptError prompt = (caption, content, advancedContent) => prompts.Add(caption);
            Agent.Manager.scheduler.OnUserPromptError += prompt;
            // Turns on the signup prompt for a session without subscriptions.
            Agent.Manager.scheduler.ShowPromptSignup = true;
            try
            {
                Agent.WriteSubscriptions(604);
                Client client = Agent.Client;
                Agent.UseSession(client, 604);
                // An extra scheduler run after the switch must not prompt again, so exactly one
                // prompt is recorded in total.
                Agent.Manager.scheduler.Execute();
                Assert.Equal(new[] { "No subscriptions found" }, prompts);
            }
            finally
            {
                Agent.Manager.scheduler.OnUserPromptError -= prompt;
            }
        }

        [Fact]
        public void FailuresPastMaxRetriesRevokeTheSubscriptions()
        {
            // MaxRetries is static, so the old value is saved here and restored in finally.
            int maxRetries = ItemSingleton.MaxRetries;
            ItemSingleton.MaxRetries = 0;
            try
            {
                Client client = Agent.Client;
                Agent.ImportedSession(client, 605, "Revoked Kit", 6051, "1|RevokedStudy");
                File.Delete(Path.Combine(Agent.Store, "605", "subscriptions.xml"));

                // With zero retries, the first failed check still keeps the item.
                client.Items.processSubscriptionInformation();
                Assert.NotNull(client.Items.getItemByName("Revoked Kit"));

                // The second failed check exceeds the zero retries, so the item must be removed
                // and the product folder deleted.
                client.Items.processSubscriptionInformation();
                client.WaitForItem("ItemRemoved", "Revoked Kit", i => true);
                Assert.False(Directory.Exists(Path.Combine(Agent.SessionFolder(605), "Revoked Kit")));
            }
            finally
            {
                ItemSingleton.MaxRetries = maxRetries;
            }
        }

        [Fact]
        public void ItemQueriesAnswerTheSessionsItems()
        {
            Client client = Agent.Client;
            // Session 701 has no store files yet, so no subscription is received and there are no
            // items.
            Agent.UseSession(client, 701);
            Assert.False(client.Items.SubscriptionReceived());
            Assert.Empty(client.Items.getCurrentItems());

            Agent.WritePackage(7011, "1|QueryStudy");
            Agent.WriteSubscriptions(701, Agent.Subscription("Query Kit", Agent.Version(7011, "Query Kit", "1")));
            // Once the files are written, an explicit check loads the subscription and imports its
            // version without a session switch.
            client.Items.processSubscriptionInformation();
            client.WaitForItem("ItemUpdated", "Query Kit", i => i.Status == "Ready");

            Assert.True(client.Items.SubscriptionReceived());
            Assert.Equal(new[] { "Query Kit" }, client.Items.getCurrentItems().Select(i => i.Name));
            Assert.Equal(7011, client.Items.getItemByName("Query Kit").Versions.Single().StrategyID);
            Assert.Null(client.Items.getItemByName("Unknown Kit"));
        }

        [Fact]
        public void ReasonStatusesComeFromTheStoreElseFromStatusTrk()
        {
            Client client = Agent.Client;
            try
            {
                Agent.UseSession(client, 801);
                // The static constructor wrote reason types 1 to 3, so type 2 is found.
                Assert.Equal("Reason 2", client.Items.LookupStatus(2).Label);

                // Rewriting the store with type 9 makes 9 visible without a session switch, while
                // 99 is in neither list and faults.
                Agent.WriteReasonStatuses(1, 2, 3, 9);
                Assert.Equal("Reason 9", client.Items.LookupStatus(9).Label);
                Assert.ThrowsAny<FaultException>(() => client.Items.LookupStatus(99));

                // With the store file gone, unknown 98 faults, but getAllStatuses still returns
                // type 9, per the test name from Status.trk in the sessions folder.
                File.Delete(Path.Combine(Agent.Store, "reasonstatuses.xml"));
                Assert.ThrowsAny<FaultException>(() => client.Items.LookupStatus(98));
                Assert.Contains(client.Items.getAllStatuses(), s => s.ID == 9 && s.Content == "Content 9");

                // With Status.trk removed as well, both the lookup and the full list fault.
                File.Delete(Path.Combine(Agent.Sessions, "Status.trk"));
                Assert.ThrowsAny<FaultException>(() => client.Items.LookupStatus(97));
                Assert.ThrowsAny<FaultException>(() => client.Items.getAllStatuses());
            }
            finally
            {
                // Restores types 1 to 3 for the tests that follow.
                Agent.WriteReasonStatuses(1, 2, 3);
            }
        }

        [Fact]
        public void ComponentValidationAnswersForImportedAndUnknownComponents()
        {
            Client client = Agent.Client;
            Agent.ImportedSession(client, 901, "Valid Kit", 9011, "1|ValidStudy", "2|ValidStrategy");

            // A component validates only with its own whType: ValidStudy is type 1, so asking for
            // it as type 2 answers false.
            Assert.True(client.Items.validateComponent("ValidStudy", 1));
            Assert.True(client.Items.validateComponent("ValidStrategy", 2));
            Assert.False(client.Items.validateComponent("ValidStudy", 2));
            Assert.False(client.Items.validateComponent("Unknown", 1));
            // Returns the version that holds the component, or null for an unknown one.
            Assert.Equal(9011, client.Items.getVersionOfComponent("ValidStrategy", 2).StrategyID);
            Assert.Null(client.Items.getVersionOfComponent("Unknown", 1));
        }

        [Fact]
        public void RemoveCacheDeletesTheTrkFilesAndSettingsOnlyWhenAsked()
        {
            string folder = Agent.SessionFolder(1601);
            Directory.CreateDirectory(folder);
            // The folder holds three .trk files and a components.xml with plain text, none of them
            // created by the agent.
            foreach (string file in new[] { "Signature.trk", "Validation.trk", "Settings.trk", "components.xml" })
            {
                File.WriteAllText(Path.Combine(folder, file), "cache");
            }

            // With false, Signature.trk and Validation.trk are deleted while Settings.trk and
            // components.xml stay; ordinal sorting makes the expected order independent of the
            // file system.
            ItemSingleton.Instance.RemoveCache(1601, false);
            Assert.Equal(new[] { "Settings.trk", "components.xml" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));

            // With true, Settings.trk is deleted as well, and components.xml stays after both
            // calls.
            ItemSingleton.Instance.RemoveCache(1601, true);
            Assert.Equal(new[] { "components.xml" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }
    }
}
