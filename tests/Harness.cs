/*
 * Provides the shared test harness. The static Agent class clears the data, store and platform
 * folders, writes the reason statuses, starts the agent in process and connects one shared Client;
 * its helpers write the XML store files and CAB packages that the agent reads, and switch
 * sessions. Client acts as a platform plug-in: it opens duplex net.tcp channels to the
 * application, item and package information services, subscribes to each, and records every
 * callback into one list under a lock. Tests call a service and then block in WaitFor, which
 * searches the list again each time Record pulses the monitor, so calls recorded before the wait
 * began count as well.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Xml.Serialization;
using BribeRo.datacontracts.subscriptions;
using BribeRo.serviceinterfaces;
using BribeRo.serviceinterfaces.packageinfo;
using BribeRo.serviceinterfaces.subscriptions;
using ElveRix;
using StrategyNetworkProxy.proxies.commons;
using StrategyNetworkProxy.proxies.reasonstatusservice;
using StrategyNetworkProxy.proxies.subscriptionservice;
using StrategyNetworkProxy.proxies.trialservice;
using Xunit;

// The agent's singletons are process-wide: the tests run one after the other, each with its own session ids
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuadaRoAgent.Tests
{
    /// <summary>
    /// The agent, started once as Program starts it, with the store and platform folders that the tests write
    /// </summary>
    internal static class Agent
    {
        internal static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Parent of the per-session folders that SessionFolder builds; the static constructor
        /// clears it together with the rest of the data folder.
        /// </summary>
        internal static readonly string Sessions = Path.Combine(Folder, "data", "Session");
        /// <summary>
        /// Where the agent reads its inputs, laid out as &lt;session id&gt;/subscriptions.xml,
        /// &lt;session id&gt;/trials.xml, &lt;session id&gt;/packageinfo.bin, reasonstatuses.xml
        /// and packages/&lt;strategy id&gt;.cab.
        /// </summary>
        internal static readonly string Store = Path.Combine(Folder, "store");
        /// <summary>
        /// The platform folder, whose warehouse.xml and TSWorkspaces the tests inspect.
        /// </summary>
        internal static readonly string Platform = Path.Combine(Folder, "platform");
        /// <summary>
        /// Set only by the static constructor; code that needs the agent running without a client
        /// reads it through GC.KeepAlive, which triggers that constructor.
        /// </summary>
        internal static readonly OperationsManager Manager;

        /// <summary>
        /// The plug-in of the test run: connected once, as a platform's plug-in is
        /// </summary>
        internal static Client Client;

        /// <summary>
        /// Runs once, on the first access to any Agent member, so the folders are wiped only before
        /// the agent starts and never between tests.
        /// </summary>
        static Agent()
        {
            // Deleting the whole data folder removes every session folder and cache left by an
            // earlier run.
            foreach (string folder in new[] { Path.Combine(Folder, "data"), Store, Platform })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            WriteReasonStatuses(1, 2, 3);
            Manager = Program.Start();
            // The Client constructor reads Agent.Manager; because that read happens inside Agent's
            // static constructor on the same thread, the constructor does not run again and
            // Manager is already set.
            Client = new Client();
            // Waiting for the callback ensures that every test starts after feed status 0 has
            // reached both the agent and the client.
            Client.App.setFeedStatus(0);
            Client.WaitFor("OnFeedStatusChanged", a => (int)a[0] == 0);
        }

        /// <summary>
        /// Sets the session as the platform does; the agent has handled it (its first subscription check included) when the client hears of it
        /// </summary>
        internal static bool UseSession(Client client, int sessionId)
        {
            // The flag from setSessionID is passed back unchanged; the shown tests do not use it.
            bool invalid = client.App.setSessionID(sessionId);
            // WaitFor searches the whole history, so an earlier OnSessionChanged carrying the same
            // id would also end this wait.
            client.WaitFor("OnSessionChanged", a => (int)a[0] == sessionId);
            return invalid;
        }

        /// <summary>
        /// A session whose one subscription's version is imported
        /// </summary>
        internal static Item ImportedSession(Client client, int sessionId, string itemName, int strategyId, params string[] components)
        {
            // The package is written before the subscription, so the store already holds the CAB
            // when the agent first checks the session.
            WritePackage(strategyId, components);
            WriteSubscriptions(sessionId, Subscription(itemName, Version(strategyId, itemName, "1")));
            UseSession(client, sessionId);
            // Returns the first recorded ItemUpdated for the product whose status is Ready.
            return client.WaitForItem("ItemUpdated", itemName, i => i.Status == "Ready");
        }

        internal static string SessionFolder(int sessionId)
        {
            return Path.Combine(Sessions, sessionId.ToString());
        }

        internal static VersionInfo Version(int strategyId, string name, string number)
        {
            // Every version gets the same fixed expiration, far in the future.
            return new VersionInfo() { StrategyID = strategyId, Name = name, Number = number, Expiration = new DateTime(2030, 1, 1) };
        }

        internal static Subscription Subscription(string name, params VersionInfo[] versions)
        {
            return new Subscription() { Name = name, Versions = versions };
        }

        internal static void WriteSubscriptions(int sessionId, params Subscription[] subscriptions)
        {
            // Called with no subscriptions, it writes an empty list, which tests use for a session
            // that has nothing.
            WriteStore(Path.Combine(sessionId.ToString(), "subscriptions.xml"), subscriptions);
            // An empty trials file is written only if none exists, so a trials.xml that a test
            // wrote earlier for the session is kept.
            if (!File.Exists(Path.Combine(Store, sessionId.ToString(), "trials.xml")))
            {
                WriteStore(Path.Combine(sessionId.ToString(), "trials.xml"), new Trial[0]);
            }
        }

        internal static void WriteReasonStatuses(params int[] types)
        {
            // Each type t becomes a status labelled "Reason t" with content "Content t" and time
            // t; types 1, 2 and 3 give Reason 1 to Reason 3.
            WriteStore("reasonstatuses.xml", types.Select(t => new ReasonStatus() { Type = t, Label = "Reason " + t, Time = t, Content = "Content " + t }).ToArray());
        }

        /// <summary>
        /// Serializes content with XmlSerializer to Store/relativePath, creating folders as needed
        /// and overwriting any file already there; T sets the XML shape, such as Trial[] or
        /// Subscription[].
        /// </summary>
        internal static void WriteStore<T>(string relativePath, T content)
        {
            string fileName = Path.Combine(Store, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, content);
            }
        }

        /// <summary>
        /// The store's package of the version: a CAB holding Program/<id>.eld with the components ("whType|name") and a sample workspace
        /// </summary>
        internal static void WritePackage(int strategyId, params string[] components)
        {
            // Staged under the temp folder; files from an earlier run with the same id are
            // overwritten, not cleared.
            string source = Path.Combine(Path.GetTempPath(), "package" + strategyId);
            Directory.CreateDirectory(Path.Combine(source, "Program"));
            Directory.CreateDirectory(Path.Combine(source, "Workspaces"));
            // Each component line gets "|Prog.<id>" appended, so "1|ImportStudy" in package 10011
            // becomes "1|ImportStudy|Prog.10011".
            File.WriteAllLines(Path.Combine(source, "Program", strategyId + ".eld"), components.Select(c => c + "|Prog." + strategyId));
            File.WriteAllText(Path.Combine(source, "Workspaces", "Sample.tsw"), "workspace " + strategyId);
            File.WriteAllText(Path.Combine(source, "Workspaces", "Sample" + strategyId + ".mht"), "help " + strategyId);
            string cab = Path.Combine(Store, "packages", strategyId + ".cab");
            Directory.CreateDirectory(Path.GetDirectoryName(cab));
            // gcab -c builds the cabinet at the store path from three paths relative to the
            // working directory, so inside the cabinet they keep their Program/ and Workspaces/
            // folders.
            ProcessStartInfo gcab = new ProcessStartInfo("gcab", string.Format("-c \"{0}\" Program/{1}.eld Workspaces/Sample.tsw Workspaces/Sample{1}.mht", cab, strategyId))
            {
                WorkingDirectory = source,
                UseShellExecute = false
            };
            using (Process process = Process.Start(gcab))
            {
                process.WaitForExit();
                // A non-zero exit code from the tool fails the calling test.
                Assert.Equal(0, process.ExitCode);
            }
        }

        internal static string WarehouseEntry(string name)
        {
            // Reads warehouse.xml as text and returns the first line with the exact name
            // attribute, or null if there is none; this works only while every entry sits on a
            // line of its own.
            string warehouse = File.ReadAllText(Path.Combine(Platform, "warehouse.xml"));
            return warehouse.Split('\n').FirstOrDefault(line => line.Contains("name=\"" + name + "\""));
        }

        internal static void WaitUntil(Func<bool> condition, string what)
        {
            // Polls every 50 ms on the calling thread and fails the test once 60 seconds have
            // passed.
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// A platform plug-in: connected over net.tcp to the three services, subscribed to their callbacks, which it records
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    internal class Client : IApplicationCallback, IItemCallback, IPackageInfoCallback, IDisposable
    {
        /// <summary>
        /// A new Guid per client serves as its subscriber id on all three services.
        /// </summary>
        internal readonly string Id = Guid.NewGuid().ToString();
        internal readonly IApplicationServer App;
        internal readonly IItemServer Items;
        internal readonly IPackageInfoServer Info;
        /// <summary>
        /// Every callback received, in arrival order; the list is also the monitor that WaitFor
        /// waits on and Record pulses.
        /// </summary>
        private readonly List<KeyValuePair<string, object[]>> calls = new List<KeyValuePair<string, object[]>>();

        internal Client()
        {
            // The first client starts the agent
            GC.KeepAlive(Agent.Manager);
            // Each channel uses this client as its callback instance, and the subscriptions are
            // made only after all three channels are open.
            App = Open<IApplicationServer>("net.tcp://localhost:8703/ApplicationServer");
            Items = Open<IItemServer>("net.tcp://localhost:8701/ItemServer");
            Info = Open<IPackageInfoServer>("net.tcp://localhost:8702/PackageInfoServer");
            // If any Subscribe fails, the constructor throws, which ApplicationTests expects while
            // the services are closed.
            App.Subscribe(Id);
            Items.Subscribe(Id);
            Info.Subscribe(Id);
        }

        private T Open<T>(string address)
        {
            // No transport security, and a message limit of 16 MiB for large package information
            // or item lists.
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = 16777216 };
            return new DuplexChannelFactory<T>(new InstanceContext(this), binding, address).CreateChannel();
        }

        internal object[] WaitFor(string callback, Func<object[], bool> match)
        {
            // The deadline is set once, so repeated wake-ups that find no match cannot stretch the
            // wait past 60 seconds.
            DateTime deadline = DateTime.Now.AddSeconds(60);
            lock (calls)
            {
                while (true)
                {
                    // A match recorded before the call began is returned at once, without waiting.
                    object[] found = Received(callback, match).FirstOrDefault();
                    if (found != null)
                    {
                        return found;
                    }
                    TimeSpan left = deadline - DateTime.Now;
                    // Monitor.Wait releases the lock so that Record can add and pulse. It returns
                    // false on timeout, and the && skips waiting once the deadline has passed;
                    // either way the assert fails.
                    Assert.True(left > TimeSpan.Zero && Monitor.Wait(calls, left), "Timed out waiting for " + callback);
                }
            }
        }

        internal Item WaitForItem(string callback, string itemName, Func<Item, bool> match)
        {
            // Casts the first argument to Item, matches it by name and by the caller's predicate,
            // and returns that Item; use it only for callbacks whose first argument is an Item.
            return (Item)WaitFor(callback, a => ((Item)a[0]).Name == itemName && match((Item)a[0]))[0];
        }

        internal List<object[]> Received(string callback, Func<object[], bool> match)
        {
            lock (calls)
            {
                // Builds a snapshot list under the lock, so callers can enumerate it while
                // callbacks keep arriving. WaitFor calls this while already holding the lock,
                // which works because Monitor locks are re-entrant.
                return calls.Where(c => c.Key == callback && match(c.Value)).Select(c => c.Value).ToList();
            }
        }

        private void Record(string callback, params object[] args)
        {
            // With ConcurrencyMode.Multiple, callbacks can arrive on several threads at once, so
            // the list is touched only under its lock.
            lock (calls)
            {
                calls.Add(new KeyValuePair<string, object[]>(callback, args));
                // PulseAll wakes every waiting WaitFor, and each one checks its own predicate
                // again.
                Monitor.PulseAll(calls);
            }
        }

        /// <summary>
        /// Each callback only records its name and arguments; tests read them back through WaitFor
        /// and Received.
        /// </summary>
        public void OnLaunchImportCompleted(int sessionId, int status) { Record("OnLaunchImportCompleted", sessionId, status); }
        public void OnFeedStatusChanged(int feedStatus) { Record("OnFeedStatusChanged", feedStatus); }
        public void OnApplicationClosing() { Record("OnApplicationClosing"); }
        public void OnSessionChanged(int newID) { Record("OnSessionChanged", newID); }
        public void OnSubscriptionsProcessed() { Record("OnSubscriptionsProcessed"); }
        public void ExpireAllItems() { Record("ExpireAllItems"); }
        public void ItemAdded(Item item) { Record("ItemAdded", item); }
        public void ItemUpdated(Item item) { Record("ItemUpdated", item); }
        public void ItemRemoved(Item item) { Record("ItemRemoved", item); }
        public void VersionAdded(Item item, Strategy version) { Record("VersionAdded", item, version); }
        public void VersionProductUpdating(Item item, Strategy version) { Record("VersionProductUpdating", item, version); }
        public void VersionUpdated(Item item, Strategy version) { Record("VersionUpdated", item, version); }
        public void VersionRemoved(Item item, Strategy version) { Record("VersionRemoved", item, version); }
        public void ReceivedInfo(string uniqueID, byte[] information) { Record("ReceivedInfo", uniqueID, information); }
        public void ReceivedError(string uniqueID, string error) { Record("ReceivedError", uniqueID, error); }
        public void RequestInfo(string uniqueID) { Record("RequestInfo", uniqueID); }

        public void Dispose()
        {
            // Each service is unsubscribed and aborted in turn; Close aborts the channel even when
            // Unsubscribe throws.
            Close(App, () => App.Unsubscribe(Id));
            Close(Items, () => Items.Unsubscribe(Id));
            Close(Info, () => Info.Unsubscribe(Id));
        }

        /// <summary>
        /// Unsubscribes and drops the channel (under Mono a duplex channel's Close waits for its timeout)
        /// </summary>
        private static void Close(object channel, Action unsubscribe)
        {
            try
            {
                // Any exception from Unsubscribe still reaches the caller after the finally has
                // aborted the channel.
                unsubscribe();
            }
            finally
            {
                ((ICommunicationObject)channel).Abort();
            }
        }

        /// <summary>
        /// The plug-in is gone without unsubscribing
        /// </summary>
        internal void Abort()
        {
            ((ICommunicationObject)App).Abort();
            ((ICommunicationObject)Items).Abort();
            ((ICommunicationObject)Info).Abort();
        }
    }
}
