/*
 * Keeps the per-session catalog of subscribed products (Item) and their versions (Strategy),
 * rebuilds it from the subscription and trial services or from an on-disk cache, and broadcasts
 * every change. ProcessSubscriptionInformation fetches the product list and checks it against the
 * keys accepted last time. It then hands the list to SusbcriptionsResponseHandler, which diffs it
 * against the stored items, prunes session folders, synchronizes EL components, installs the new
 * items and fires events. Work is tied to lastSessionID: stages compare their sessionID with it
 * and drop stale work. Shared state includes a per-session "changed" flag, a
 * component-signature-to-version map and cached reason statuses, and notifications run on the
 * thread pool before reaching callback queues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using StrategyNetworkProxy.proxies.commons;
using BribeRo.commonutils.subscriptions;
using BribeRo.commonutils;
using QuadaRoNetworkLibrary;
using BribeRo.datacontracts.subscriptions;
using com.quadaro.commons;
using com.quadaro.strategynetwork.proxies.subscriptionservice;
using com.quadaro.strategynetwork.proxies.trialservice;
using com.quadaro.strategynetwork.proxies.reasonstatusservice;
using ElveRix.callbacksubscriptions;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using QuadaRoNetworkLibrary.EasyLanguage;
using System.Threading;
using System.Collections.Concurrent;
using System.ServiceModel;
using ElveRix.Logging;
using BribeRo.serviceinterfaces.subscriptions;
using ElveRix.applications;
using BribeRo.serviceinterfaces.packageinfo;
using ElveRix.packageProcess;

namespace ElveRix.subscriptions
{

    public class ItemSingleton
    {
        /// <summary>
        /// Callback shape for OnSubscriptionProcessed, which SusbcriptionsResponseHandler invokes
        /// right after dispatching the processed notification to the application.
        /// </summary>
        public delegate void DelegateVoid();


        /// <summary>
        /// Invoked synchronously, with lockkey held, when a processed list is flagged as changed
        /// and the EL workarea is ready or a migration or upgrade is running.
        /// </summary>
        public DelegateVoid OnSubscriptionProcessed;
        public delegate void DelegateNoSubscriptionsChanged();

        /// <summary>
        /// Invoked in place of OnSubscriptionProcessed when that dispatch condition fails; all
        /// items then have their Processing flag cleared.
        /// </summary>
        public DelegateNoSubscriptionsChanged OnNoSubscriptionsChanged;
        /// <summary>
        /// Queried with the session id during subscription handling; when it returns true, the
        /// processed dispatch goes ahead even if the EL workarea is not marked ready. Left null, no
        /// migration or upgrade is assumed.
        /// </summary>
        public OperationsManager.DelegateMigrationOrUpgradeRunning IsMigrationOrUpgradeRunning;

        /// <summary>
        /// Lets a host report, through two out flags, whether a migration or an upgrade is running
        /// for a session; CheckELWorkarea reads both.
        /// </summary>
        public delegate void DelegateRequestUpgradeFlags(int sessionId, out bool migrate, out bool upgrade);

        public DelegateRequestUpgradeFlags RequestUpgradeFlags;
        /// <summary>
        /// Passed to UpdateRetryInformation as the cap on failed subscription fetches counted
        /// across runs; past it, subscriptions are revoked and the count starts over.
        /// </summary>
        public static int MaxRetries = 2880;


        /// <summary>
        /// The shared instance, created lazily by Instance under lockkey.
        /// </summary>
        protected static ItemSingleton m_Instance = null;
        /// <summary>
        /// Serializes ProcessSubscriptionInformation and CheckStatusForDownloadedItems, so only one
        /// fetch-and-process cycle runs at a time.
        /// </summary>
        private static object keylock = new object();
        /// <summary>
        /// Per-session "subscriptions changed" flag; static and locked on itself. A session with no
        /// entry counts as changed, so the first pass for a new session always takes the full path.
        /// </summary>
        private static Dictionary<int, bool> m_newSubscriptions = new Dictionary<int, bool>();
        /// <summary>
        /// Items per session, keyed by product name; during a refresh the inner dictionary is
        /// replaced as a whole by setItems rather than edited in place.
        /// </summary>
        private Dictionary<int, Dictionary<string, Item>> m_Items = new Dictionary<int, Dictionary<string, Item>>();
        /// <summary>
        /// Per-session map from a component signature (name||type) to the version that supplies it;
        /// validateComponent and getVersionOfComponent read it.
        /// </summary>
        private Dictionary<int, Dictionary<string,Strategy>> m_VersionByComponentBySession =new Dictionary<int, Dictionary<string, Strategy>>();
        /// <summary>
        /// Guards individual writes to a session's component map in setComponent and
        /// resetComponent.
        /// </summary>
        private object componentLock = new object();
        /// <summary>
        /// File in the session directory holding the cached product list that is read back when the
        /// service cannot be reached.
        /// </summary>
        private const string STR_Signaturetrk = "Signature.trk";
        /// <summary>
        /// File under the target root where the reason-status list is saved after each successful
        /// fetch and read back on failure.
        /// </summary>
        private const string STR_Statustrk = "Status.trk";
        private const string STR_Global = "Global.trk";
        private const string STR_Pending = "Pending";
        private const string STR_Downloading = "Downloading";
        private const string STR_Importing = "Importing";
        private const string STR_Ready = "Ready";
        private const string STR_Extended = "Extended";
        private const string StrPendingUserUpdate = "PendingUserUpdate";
        /// <summary>
        /// Guards singleton creation, session switches and subscription processing. Monitor locks
        /// are re-entrant, so the nested acquisition in SusbcriptionsResponseHandler calling
        /// processSubscriptions on the same thread does not block.
        /// </summary>
        private static System.Object lockkey = new System.Object();
        /// <summary>
        /// Signatures of components that the last EL synchronization reported missing; exposed
        /// through missingComponents.
        /// </summary>
        private HashSet<string> m_missingComponents;

        /// <summary>
        /// Versions still waiting for an import result after FireAllLatestVersionUpdate; each
        /// imported or failed version counts down, and zero triggers completion.
        /// </summary>
        public static int versionsToUpdate = 0;

        /// <summary>
        /// The session currently active; -1 until the first SessionChanged arrives. Nearly every
        /// stage compares its own sessionID with this value and stops when they differ.
        /// </summary>
        private int lastSessionID = -1;

        /// <summary>
        /// Keys (StrategyID_Association) of the list last accepted as changed; each fetched list is
        /// compared with them to detect additions or removals.
        /// </summary>
        protected HashSet<string> loadedSubscriptionIds = new HashSet<string>();

        /// <summary>
        /// Attempts in the fetch loop of ProcessSubscriptionInformation; at 1, a single failure
        /// goes straight to the local cache.
        /// </summary>
        private int maxTries = 1;

        /// <summary>
        /// Protected, so instances come through Instance, which also wires the session and
        /// pending-subscription handlers.
        /// </summary>
        protected ItemSingleton()
        {
        }

        public static ItemSingleton Instance
        {
            get
            {
                // Double-checked: the unlocked test skips the lock once the instance exists, and
                // the second test under lockkey stops two threads from both constructing it and
                // both subscribing handlers.
                if (m_Instance == null)
                {
                        lock(lockkey)
                    {
                        if (m_Instance == null)
                        {
                            m_Instance = new ItemSingleton();
                            // Hooked once, at creation, so every session switch updates
                            // lastSessionID and flags the new session's subscriptions as changed.
                            ApplicationSingleton.Instance.SessionChanged += new ApplicationSingleton.OnSessionChanged(m_Instance.Instance_SessionChanged);
                            // Lets the package-info component ask for the current session's items.
                            PackageInfoSingleton.Instance.OnRequestPendingSubscriptions += m_Instance.Instance_OnRequestPendingSubscriptions;
                        }
                    }
                }
                return m_Instance;
            }
        }

        /// <summary>
        /// Answers the package-info request with a fresh list of the active session's items, empty
        /// when none are stored.
        /// </summary>
        private List<Item> Instance_OnRequestPendingSubscriptions()
        {
            return m_Instance.getCurrentItems();
        }

        private int getLastSessionID()
        {
            return lastSessionID; 
        }



        /// <summary>
        /// Flags the incoming session first and only then publishes it as current, both under
        /// lockkey, so processing that holds lockkey never sees a half-switched session.
        /// </summary>
        private void Instance_SessionChanged(int newID)
        {
            lock (lockkey)
            {
                setNewSubscriptions(newID);
                lastSessionID = newID;
            }
        }

        /// <summary>
        /// Installs an empty item dictionary for the session. setItems only adds component
        /// mappings, so entries already in the component map are not removed here.
        /// </summary>
        private void clearItems(int sessionID)
        {
            Dictionary<string, Item> newItems = new Dictionary<string, Item>();
            setItems(sessionID, newItems);
            setComponents(sessionID, newItems);

        }


        /// <summary>
        /// Expires the items and also clears EL components.
        /// </summary>
        internal void ExpireAllItems(int sessionID)
        {
            ExpireAllItems(sessionID, true);
        }

        /// <summary>
        /// Deletes every item folder of the session and overwrites Signature.trk with an empty
        /// list, so a later offline start loads no products. The in-memory items are left
        /// unchanged.
        /// </summary>
        internal void RevokeSubscriptions(int sessionId)
        {
            lock (lockkey)
            {
                Log4NetHelper.LogInstance.Debug("Revoking all Items ");          
                UpdateSubscriptionFolders(sessionId, new Item[] { });
                storeSubscriptions(sessionId, new List<AssociatedProduct>());
            }

        }
        /// <summary>
        /// Empties the session's items and deletes every item folder. With clearEasyLanguage set,
        /// it also runs an EL synchronization with no active components, tagged ExpireAll.
        /// </summary>
        internal  void ExpireAllItems(int sessionID, bool clearEasyLanguage)
        {
            lock (lockkey)
            {
                Log4NetHelper.LogInstance.Debug("Expiring all Items ");
                clearItems(sessionID);
                setItems(sessionID, new Dictionary<string, Item>());
                UpdateSubscriptionFolders(sessionID, new Item[] { });
                if (clearEasyLanguage) ExpireAll(sessionID);
            }
        }
        /// <summary>
        /// Returns the live dictionary stored for the session, not a copy, or null when the session
        /// has none; lookup errors are logged and reported as null.
        /// </summary>
        public Dictionary<string, Item> getItems(int sessionID)
        {
            try
            {
                if (m_Items.ContainsKey(sessionID))
                {
                    return m_Items[sessionID];
                }
                else
                {
                    return null;
                }
            }
            catch(Exception Ex)
            {
                Log4NetHelper.LogInstance.Error(Ex.Message, Ex);
                return null;
            }
        }
        
        /// <summary>
        /// Counts UpdateStatus calls so that the message loop is pumped on every fifth one.
        /// </summary>
        int cnt = 0;
        /// <summary>
        /// Cached reason-status list. getAllStatuses fills it on first use, and getStatusByID
        /// resets it when an ID is missing.
        /// </summary>
        private BribeRo.datacontracts.subscriptions.Status[] m_Statuses = null;
        /// <summary>
        /// Callback queues, one per kind of change; each _Fire* method notifies its queue after the
        /// local event handlers have run.
        /// </summary>
        SubscriptionQueue<IItemCallback> expireAllItemsQueue = new SubscriptionQueue<IItemCallback>("ExpireAllItems");
        SubscriptionQueue<IItemCallback> ItemsAddedQueue = new SubscriptionQueue<IItemCallback>("ItemAdded");
        SubscriptionQueue<IItemCallback> ItemsUpdatedQueue = new SubscriptionQueue<IItemCallback>("ItemUpdated");
        SubscriptionQueue<IItemCallback> ItemsRemovedQueue = new SubscriptionQueue<IItemCallback>("ItemRemoved");
        SubscriptionQueue<IItemCallback> VersionsAddedQueue = new SubscriptionQueue<IItemCallback>("VersionAdded");
        SubscriptionQueue<IItemCallback> ProductVersionsUpdatingQueue = new SubscriptionQueue<IItemCallback>("VersionProductUpdating");
        SubscriptionQueue<IItemCallback> VersionsUpdatedQueue = new SubscriptionQueue<IItemCallback>("VersionUpdated");
        SubscriptionQueue<IItemCallback> VersionsRemovedQueue = new SubscriptionQueue<IItemCallback>("VersionRemoved");



        /// <summary>
        /// Pushes the pending notifications of the seven change queues; the expire-all queue is not
        /// among them.
        /// </summary>
        public void pushNotifications()
        {
            ItemsAddedQueue.pushNotifications();
            ItemsRemovedQueue.pushNotifications();
            ItemsUpdatedQueue.pushNotifications();
            VersionsAddedQueue.pushNotifications();
            VersionsUpdatedQueue.pushNotifications();
            ProductVersionsUpdatingQueue.pushNotifications();
            VersionsRemovedQueue.pushNotifications();
        }



        /// <summary>
        /// For the current session only, removes each of the version's component signatures from
        /// the component map, whatever version the entry points to at that moment.
        /// </summary>
        private void resetComponent(int sessionID, Strategy version)
        {
            // Work for a stale session must not touch the map of the session now active.
            if (sessionID.Equals(getLastSessionID()))
            {
                lock (version)
                {
                    foreach (Component component in version.Components)
                    {
                        string componentSignature = getComponentSignature(component.Name, component.whType);
                        if (getVersionsByComponent(sessionID).ContainsKey(componentSignature))
                            lock (componentLock)
                            {
                                getVersionsByComponent(sessionID).Remove(componentSignature);
                            }
                    }
                }
            }
        }
        /// <summary>
        /// Maps every component of the version to it in the current session's map. An absent entry,
        /// or one from a different association, is written under componentLock; an entry of the
        /// same association is overwritten directly. Either way, the last version processed for a
        /// shared component wins.
        /// </summary>
        public void setComponent(int sessionID, Strategy version)
        {
            if (sessionID.Equals(getLastSessionID()))
            {
                lock (version)
                {
                    foreach (Component component in version.Components)
                    {
                        string componentSignature = getComponentSignature(component.Name, component.whType);
                        Dictionary<string, Strategy> curVersions = getVersionsByComponent(sessionID);
                        if ((!curVersions.ContainsKey(componentSignature)) || (curVersions[componentSignature].Association != version.Association))
                            lock (componentLock)
                            {
                                if (curVersions.ContainsKey(componentSignature))
                                    curVersions[componentSignature] = version;
                                else
                                    getVersionsByComponent(sessionID).Add(componentSignature, version);
                            }
                        else
                            if (curVersions.ContainsKey(componentSignature) && curVersions[componentSignature].Association == version.Association)
                                curVersions[componentSignature] = version;
                    }
                }
            }
        }
        /// <summary>
        /// Maps components for all versions of all the given items; an empty dictionary leaves the
        /// map untouched.
        /// </summary>
        public void setComponents(int sessionID, Dictionary<string, Item> items)
        {
            if (sessionID.Equals(getLastSessionID()))
            {
                // Locks the session's map object for the whole pass; setComponent also takes
                // componentLock for its guarded writes.
                lock (getVersionsByComponent(sessionID))
                {
                    foreach (Item item in items.Values)
                        foreach (Strategy version in item.Versions)
                        {
                            setComponent(sessionID, version);
                        }
                }
            }
        }

        /// <summary>
        /// Replaces the session's item dictionary and maps its components. Passing null removes the
        /// session's items and clears its component map. Errors are logged and rethrown.
        /// </summary>
        private void setItems(int sessionID, Dictionary<string, Item> items)
        {
            lock (m_Items)
            {
                try
                {
                    if (items != null)
                    {
                        m_Items[sessionID] = items;
                        setComponents(sessionID, items);
                    }
                    else if (m_Items.ContainsKey(sessionID))
                    {
                        m_Items.Remove(sessionID);
                        lock (getVersionsByComponent(sessionID))
                        {
                            getVersionsByComponent(sessionID).Clear();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Error(ex.Message, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Items of the current session (lastSessionID), or null when none are stored.
        /// </summary>
        protected Dictionary<string, Item> Items
        {
            get
            {
                return getItems(getLastSessionID());
            }
        }

        private bool isReady(Strategy version)
        {
            return version.StatusValue == VersionStatus.READY;
        }

        /// <summary>
        /// Compares by StrategyID, then Number as a string, StatusID, Expiration ticks, status
        /// value (only when neither is READY), Association and TrialFinalization. getVersions only
        /// tests for zero, so any differing field marks the version as changed. Example: same ID,
        /// number, reason and expiry, with one DOWNLOADING and the other IMPORTING, gives a nonzero
        /// result.
        /// </summary>
        private int CompareVersions(Strategy versionA, Strategy versionB)
        {
            int result = versionA.StrategyID - versionB.StrategyID;
            if (result == 0)
            {
                result = versionA.Number.CompareTo(versionB.Number);
            }
            if (result == 0)
            {
                result = versionA.StatusID - versionB.StatusID;
            }
            if (result == 0)
            {
                result = (int)(versionA.Expiration.Ticks - versionB.Expiration.Ticks);
            }
            if ((result == 0) && (!isReady(versionA)) && (!isReady(versionB)))
            {
                result = (int)versionA.StatusValue - (int)versionB.StatusValue;
            }
            if (result == 0)
            {
                result = versionA.Association.CompareTo(versionB.Association);
            }
            if (result == 0)
            {
                result = versionA.TrialFinalization.CompareTo(versionB.TrialFinalization);
            }
            return result;
        }

        /// <summary>
        /// Adds the version under its StrategyID and returns true. A second version with the same
        /// ID is dropped with a warning and returns false, so the first one seen wins.
        /// </summary>
        private bool addVersionToMap(Dictionary<int, Strategy> map, Strategy version)
        {
            bool result = false;
            if (!map.ContainsKey(version.StrategyID))
            {
                map.Add(version.StrategyID, version);
                result = true;
            }
            else
            {
                Log4NetHelper.LogInstance.Warn("Version duplication from the server on Strategy " + version.StrategyID);
            }
            return result;
        }

        /// <summary>
        /// Diffs the server's versioninfos against the item's currentVersions and returns the
        /// versions to keep, keyed by StrategyID, while filling the three change lists. DISABLED
        /// versions are skipped and never reported as new. Any error is logged and rethrown.
        /// </summary>
        private Dictionary<int, Strategy> getVersions(int sessionID, Dictionary<int, Strategy> currentVersions, Item item, VersionInfo[] versioninfos, List<Strategy> newVersions, List<Strategy> updatedVersions, List<Strategy> removedVersions)
        {
            Dictionary<int, Strategy> versions = new Dictionary<int, Strategy>();
            try
            {

                // Working copy of the current versions; whatever is still in it after the loop was
                // not matched and is reported as removed. A null currentVersions (a new item)
                // starts it empty.
                Dictionary<int, Strategy> currentVersionsToDelete =null ;
                if (currentVersions!=null)
                {
                    currentVersionsToDelete = new Dictionary<int, Strategy>(currentVersions);
                }
                else
                {
                    currentVersionsToDelete = new Dictionary<int, Strategy>();
                }

                // This will be the latest version from the server
                VersionInfo firstVersionIfEnabled = versioninfos.OrderByDescending(c => int.Parse(c.Number)).Take(1).SingleOrDefault();

                // Each server version is rebuilt from disk by GetVersionOfVersionInfo. Only the
                // one with the highest numeric Number counts as latest: with Numbers "2" and "10",
                // version 10 is latest. A non-numeric Number makes the ordering throw.
                foreach (VersionInfo versionInfo in versioninfos)
                {
                    // This version is the latest one on the server...
                    bool isLatestVersion = firstVersionIfEnabled != null && firstVersionIfEnabled.StrategyID == versionInfo.StrategyID;
                    Strategy version = GetVersionOfVersionInfo(sessionID, item, versionInfo, isLatestVersion);
                    if (version.StatusValue != VersionStatus.DISABLED)
                    {
                        // First we are going to test for new or updated versions
                        if (currentVersionsToDelete.ContainsKey(version.StrategyID))
                        {
                            Strategy currentVersion = currentVersionsToDelete[version.StrategyID];

                            // An unchanged version keeps the existing object, so its components
                            // and status carry over.
                            if (CompareVersions(currentVersion, version) != 0)
                            {
                                bool added = false;
                                // Same reason-status: the server's fields are taken, but the
                                // components and status already set up locally are kept.
                                if (currentVersion.StatusID.Equals(version.StatusID))
                                {
                                    version.Components = currentVersion.Components;
                                    version.StatusID = currentVersion.StatusID;
                                    version.StatusValue = currentVersion.StatusValue;
                                    added = addVersionToMap(versions, version);
                                }
                                else if (!currentVersion.Association.Equals(version.Association))
                                {
                                    // A change over a product
                                    added = addVersionToMap(versions, version);
                                }
                                else
                                {
                                    // Reason-status changed within the same association: the
                                    // existing object stays in the map, while the rebuilt version
                                    // is what goes into updatedVersions.
                                    added = addVersionToMap(versions, currentVersion);
                                }
                                if (added)
                                {
                                    updatedVersions.Add(version);
                                }
                            }
                            else
                            {
                                addVersionToMap(versions, currentVersion);
                            }

                            // Regardless of changes or no changes, it's still there so
                            // we should not include it in the list of versions to be deleted
                            currentVersionsToDelete.Remove(currentVersion.StrategyID);
                        }
                        else if (addVersionToMap(versions, version))
                        {
                            // Because it's new, it can't be part of the versions to be deleted
                            newVersions.Add(version);

                            // Also clears from the deletion set every StrategyID that the new
                            // version's owning item lists at this point.
                            foreach (int id in version.Item.Versions.ToList().Select(c => c.StrategyID))
                                currentVersionsToDelete.Remove(id);
                        }
                    }
                }

                // What remains was either not sent by the server or was sent as DISABLED, and is
                // reported as removed.
                foreach (Strategy version in currentVersionsToDelete.Values)
                {
                    removedVersions.Add(version);
                }
            }
            catch (Exception Ex)
            {
                Log4NetHelper.LogInstance.Error(Ex.Message, Ex);
                throw Ex;
            }

            return versions;
        }

        /// <summary>
        /// Builds a Strategy from server data, deriving name, directory and builds locally, and
        /// sets its status from disk. Components in its directory make it READY. Otherwise it
        /// becomes DISABLED unless it is the latest; the latest becomes NEW when another version's
        /// components are installed. A latest version with nothing installed keeps the Strategy
        /// default status.
        /// </summary>
        internal Strategy GetVersionOfVersionInfo(int sessionId, Item item, VersionInfo versionInfo, bool isLatestVersion)
        {
            Strategy version = new Strategy()
            {
                StrategyID = versionInfo.StrategyID,
                StatusID = getVersionStatusID(versionInfo),
                Expiration = versionInfo.Expiration,
                Name = GetVersionUniqueName(versionInfo.Name, versionInfo.Number),
                ItemName = item.Name,
                Number = versionInfo.Number,
                Builds = getListOfBuilds(versionInfo),
                Directory = GetDirectoryOfVersionInfo(sessionId, item.Name, versionInfo),
                Association = item.Association,
                TrialFinalization = item.TrialFinalization,
                Item = item,
                MinorVersion=versionInfo.MinorVersion
            };

            // Components come from what was previously imported into the version directory, so
            // on-disk state decides whether the version is READY.
            version.Components = VersionUtils.DeserializeComponents(version.Directory);
            if (version.Components.Count > 0)
            {
                version.StatusValue = VersionStatus.READY;
                // Reports the EL import as done whenever a version is found already imported.
                Import easyLanguageImport = new Import();
                easyLanguageImport.ImportELISDone();
            }
            else
            {
                string productWorkareaWithoutThisVersion = "";
                // Asks whether the product's components sit in some other version directory,
                // returned through the ref string; an empty string means none were found.
                if (VersionUtils.AreProductComponentsImported(version.Item.Directory, version.Directory, ref productWorkareaWithoutThisVersion)
                    && productWorkareaWithoutThisVersion.Length > 0 && version.Directory != productWorkareaWithoutThisVersion)
                {
                    // The components exist but are from another version
                    version.StatusValue = isLatestVersion ? VersionStatus.NEW : VersionStatus.DISABLED;
                }
                else if (!isLatestVersion)
                {
                    version.StatusValue = VersionStatus.DISABLED;
                }
            }
            return version;
        }

        /// <summary>
        /// Maps READY to NOT_WORKING_EXTENDEDLICENSE when a nonzero reason-status ID is attached.
        /// For example, (READY, 7) gives NOT_WORKING_EXTENDEDLICENSE and (READY, 0) stays READY;
        /// any other status passes through.
        /// </summary>
        internal VersionStatus getVersionStatus(VersionStatus status, int statusID) {
            VersionStatus versionStatus = status;
            if (status == VersionStatus.READY) {
                if (statusID != 0) {
                    versionStatus = VersionStatus.NOT_WORKING_EXTENDEDLICENSE;
                }
            }
            Log4NetHelper.LogInstance.Debug("Version Status of " + statusID + " is mapped to " + versionStatus);
                return versionStatus;        
        }
        /// <summary>
        /// Display name of a version: name "Alpha" with number "3" gives "Alpha ( Version 3 )".
        /// </summary>
        public string GetVersionUniqueName(string name, string number)
        {
            StringBuilder sbVersionName = new StringBuilder();
            sbVersionName.Append(name);
            sbVersionName.Append(" ( ");
            sbVersionName.Append(getDecoratedNumber(number));
            sbVersionName.Append(" )");
            return sbVersionName.ToString();
        }
        internal string getDecoratedNumber(string number)
        {
            return string.Format("Version {0}", number);
        }
        /// <summary>
        /// Folder name of a version for the running EL version: number "3" with EL version 10 gives
        /// "Version 3_10", so each EL version gets its own copy of a version's files.
        /// </summary>
        internal string getDecoratedVersionELName(string number)
        {
            int elVersion = ApplicationSingleton.Instance.getELVersion();
            return getDecoratedNumber(number) + "_" + elVersion;
        }
        /// <summary>
        /// Session-scoped directory of a version, named from the decorated number and EL version;
        /// the overload below does the same from a VersionInfo.
        /// </summary>
        public string GetDirectoryOfVersionInfo(int sessionId, string itemName, string versionNumber)
        {
            string itemRoot = DirectoryUtil.getVersionDirectory("Session", sessionId, itemName, getDecoratedVersionELName(versionNumber));
            return itemRoot;
        }
        public string GetDirectoryOfVersionInfo(int SessionID, string itemName, VersionInfo versionInfo)
        {
            string version = getDecoratedVersionELName(versionInfo.Number);
            string itemRoot = DirectoryUtil.getVersionDirectory("Session", SessionID, itemName, version);
            return itemRoot;
        }

        /// <summary>
        /// Always two entries: minimum build first, maximum build second.
        /// </summary>
        private List<string> getListOfBuilds(VersionInfo versionInfo)
        {
            List<string> versionBuilds = new List<string>();
            versionBuilds.Add(versionInfo.MinimumBuildNumber);
            versionBuilds.Add(versionInfo.MaximumBuildNumber);
            return versionBuilds;
        }

        /// <summary>
        /// Reason-status IDs of null, 0 and 1 collapse to 0; any other value is kept, so 5 stays 5.
        /// </summary>
        private int getVersionStatusID(VersionInfo versionInfo)
        {
            int result = 0;
            if ((versionInfo.ReasonStatusID != null) && (versionInfo.ReasonStatusID.Value != 0) && (versionInfo.ReasonStatusID.Value != 1))
            {
                result = versionInfo.ReasonStatusID.Value;
            }
            return result;
        }

        /// <summary>
        /// Session-scoped directory of a product, also used for the Item's Directory.
        /// </summary>
        internal string getDirectoryOfItem(int sessionID, string itemName)
        {
            return DirectoryUtil.getItemDirectory("Session", sessionID, itemName);          
        }
        /// <summary>
        /// Derives an item's status from its versions; later checks override earlier ones.
        /// Precedence rises from Downloading (any PENDING), through Ready (all READY or all ERROR),
        /// Extended (any extended-license while not Downloading) and Importing (any IMPORTING), to
        /// PendingUserUpdate. An empty list meets both "all" checks and yields Ready. One READY and
        /// one IMPORTING version give Importing.
        /// </summary>
        private string getItemStatus(List<Strategy> versions)
        {
            string itemStatus = STR_Pending;

            int count = versions.Count;
            int pendingVersions = versions.Where(version => version.StatusValue == VersionStatus.PENDING).Count();
            int downloadedVersions = versions.Where(version => version.StatusValue == VersionStatus.READY).Count();
            int extendedLicenseVersions = versions.Where(version => version.StatusValue == VersionStatus.NOT_WORKING_EXTENDEDLICENSE).Count();
            int importingVersions = versions.Where(version => version.StatusValue == VersionStatus.IMPORTING).Count();
            int downloadingVersions = versions.Where(version => version.StatusValue == VersionStatus.DOWNLOADING).Count();

            Strategy versionNotDisabled = null;
            bool hasPendingUpdateOptions = false;
            // Finds a version whose components are installed and returns it through the ref
            // argument.
            if (VersionUtils.AreProductComponentsImported(versions, ref versionNotDisabled))
            {
                if (versionNotDisabled != null)
                {
                    // If the installed version is not the numerically latest, and the latest is
                    // NEW or DOWNLOADING, the user has an update waiting. int.Parse needs numeric
                    // Numbers here too.
                    Strategy latestVersion = versions.OrderByDescending(c => int.Parse(c.Number)).Take(1).SingleOrDefault();
                    if (latestVersion != null && latestVersion.Name != versionNotDisabled.Name)
                    {
                        if (latestVersion.StatusValue == VersionStatus.NEW ||
                            latestVersion.StatusValue == VersionStatus.DOWNLOADING)//it searches for the last version
                        {
                            hasPendingUpdateOptions = true;
                        }
                    }
                }
            }

            int errorVersions = versions.Where(version => version.StatusValue == VersionStatus.ERROR).Count();

            if (pendingVersions > 0)
            {
                itemStatus = STR_Downloading;
            }

            if (downloadedVersions == count)
            {
                itemStatus = STR_Ready;
            }

            if (errorVersions == count)
            {
                itemStatus = STR_Ready;
            }

            // Extended does not replace Downloading, but Importing and PendingUserUpdate below do
            // replace Extended.
            if (extendedLicenseVersions > 0 && itemStatus != STR_Downloading)
            {
                itemStatus = STR_Extended;
            }

            if (importingVersions > 0)
            {
                itemStatus = STR_Importing;
            }

            if (hasPendingUpdateOptions)
            {
                itemStatus = StrPendingUserUpdate;
            }

            return itemStatus;
        }

        /// <summary>
        /// Builds a fresh Item for the product from its server data, diffing against the existing
        /// item (null for a new product). The caller decides from the three out lists whether the
        /// item counts as new or updated.
        /// </summary>
        internal Item getItemOfSubscription(int sessionID, Item item, AssociatedProduct associatedProduct, out List<Strategy> newVersions, out List<Strategy> updatedVersions, out List<Strategy> removedVersions)
        {
            newVersions = new List<Strategy>();
            updatedVersions = new List<Strategy>();
            removedVersions = new List<Strategy>();

            Dictionary<int, Strategy> currentVersions = null;
            if (item != null)
            {
                currentVersions = item.Versions.ToDictionary(p => p.StrategyID);
            }

            // Only trials carry an end date. Other associations get DateTime.MaxValue, so
            // TrialFinalization never differs between their versions in CompareVersions.
            Item result = new Item()
            {
                Name = associatedProduct.Name,
                Directory = getDirectoryOfItem(sessionID, associatedProduct.Name),
                Association = associatedProduct.Association,
                TrialFinalization = (associatedProduct.Association == AssociationType.Trial) ? ((ITrial)associatedProduct).EndDate : DateTime.MaxValue
            };

            Dictionary<int, Strategy> versions = getVersions(sessionID, currentVersions, result, associatedProduct.Versions, newVersions, updatedVersions, removedVersions);

            result.Versions = new List<Strategy>(versions.Values);

            // Status is recomputed only when something changed or the item is new. Otherwise the
            // previous status carries over, including any status set since then by UpdateStatus.
            if ((newVersions.Count + updatedVersions.Count + removedVersions.Count) > 0 || item == null)
            {
                result.Status = getItemStatus(result.Versions);
            }
            else if (item != null)
            {
                result.Status = item.Status;
            }

            // Guarantees a non-empty status, with Pending as the fallback.
            if (string.IsNullOrEmpty(result.Status))
            {
                Log4NetHelper.LogInstance.ErrorFormat("Status was null for {0}", associatedProduct.Name);
                result.Status = STR_Pending;
            }

            return result;
        }

        /// <summary>
        /// Converts one product into an Item and appends its version changes to the caller's lists.
        /// An existing item counts as updated only when it gained, changed or lost a version.
        /// </summary>
        private Item processSubscription(int sessionID, AssociatedProduct associatedProduct, List<Item> newItems, List<Item> updatedItems, List<Strategy> newVersions, List<Strategy> updatedVersions, List<Strategy> deletedVersions)
        {
            Log4NetHelper.LogInstance.DebugFormat("processing subscription: {0}", associatedProduct.Name);
            List<Strategy> newItemVersions = null;
            List<Strategy> updatedItemVersions = null;
            List<Strategy> deletedItemVersions = null;

            // The existing item is looked up by product name in the current session's items
            // (Items).
            Item currentItem = getItemByName(associatedProduct.Name);
            Item newItem = getItemOfSubscription(sessionID, currentItem, associatedProduct, out newItemVersions, out updatedItemVersions, out deletedItemVersions);

            if (currentItem != null)
            { 
                if ( (updatedItemVersions.Count+ newItemVersions.Count+ deletedItemVersions.Count>0) )
                {
                    updatedItems.Add(newItem);
                }
            }
            else
            {
                newItems.Add(newItem);
            }

            newVersions.AddRange(newItemVersions);
            updatedVersions.AddRange(updatedItemVersions);
            deletedVersions.AddRange(deletedItemVersions);
            return newItem;

        }

        /// <summary>
        /// Fetches the session's subscription list from the subscription service; errors propagate
        /// to the retry loop.
        /// </summary>
        private StrategyNetworkProxy.proxies.subscriptionservice.Subscription[] getSubscriptions(int SessionID)
        {
            Log4NetHelper.LogInstance.Debug("Acquiring subscriptions for the server for  " + SessionID);
            UserID userID = new UserID();
            return SubscriptionServiceClient.getInstance(SessionID).getSubscriptionList(userID);
        }
        /// <summary>
        /// Fetches the session's trials; errors propagate and mark the attempt as failed.
        /// </summary>
        private StrategyNetworkProxy.proxies.trialservice.Trial[] getTrials(int SessionID)
        {
            Log4NetHelper.LogInstance.Debug("Acquiring trials for the server for  " + SessionID);
            UserID userID = new UserID();
            return TrialServiceClient.getInstance(SessionID).getTrialList(userID);
        }

        /// <summary>
        /// Reads a status container from Global.trk under the target root.
        /// </summary>
        private Status[] readLocalCache()
        {
            Log4NetHelper.LogInstance.Debug("Local Cache will be read");
            Status[] statuses;
            StatusContainer container = new StatusContainer();
            string fileName = Path.Combine(DirectoryUtil.GetTargetRoot("Session"), STR_Global);
            object objectToFill = container;
            PersistanceUtility.ReadObject(ref objectToFill, fileName);
            statuses = (objectToFill as StatusContainer).Content;
            return statuses;
        }

        /// <summary>
        /// Writes the reason-status list to Status.trk under the target root, one file shared by
        /// all sessions.
        /// </summary>
        private void storeStatusList(int sessionID, Status[] statuses)
        {
            StatusContainer container = new StatusContainer();
            container.Content = statuses;
            string fileName = Path.Combine(DirectoryUtil.GetTargetRoot("Session"), STR_Statustrk);
            PersistanceUtility.StoreObject(container, fileName);
            Log4NetHelper.LogInstance.Debug("status list has been stored");
        }

        private Status[] readStatusList(int sessionID)
        {
            Log4NetHelper.LogInstance.Debug("status list will be read");
            Status[] statuses;
            StatusContainer container = new StatusContainer();
            string fileName = Path.Combine(DirectoryUtil.GetTargetRoot("Session"), STR_Statustrk);
            object objectToFill = container;
            PersistanceUtility.ReadObject(ref objectToFill, fileName);
            statuses = (objectToFill as StatusContainer).Content;
            return statuses;
        } 
 
        /// <summary>
        /// Returns the reason statuses. It gives null when sessionID is not positive. Otherwise it
        /// returns the service list, also saved to disk (a save failure is only logged), or on
        /// failure the list saved earlier. With neither source available, it throws
        /// CriticalException.
        /// </summary>
        private Status[] GetStatusReasonsList(int sessionID)
        {
            Status[] statuses = null;
            if (sessionID > 0)
            {
                using (ReasonStatusServiceClient client = new ReasonStatusServiceClient())
                {
                    try
                    {
                        StrategyNetworkProxy.proxies.reasonstatusservice.ReasonStatus[] reasonStatuses = client.getAllReasonStatuses();
                        statuses = new Status[reasonStatuses.Length];
                        for (int i = 0; i < reasonStatuses.Length; i++)
                        {
                            Status status = getStatusOfReasonStatus(reasonStatuses[i]);
                            statuses[i] = status;
                        }

                        try
                        {
                            storeStatusList(sessionID, statuses);
                        }
                        catch (Exception ex)
                        {
                            Log4NetHelper.LogInstance.Error(ex.Message, ex);
                        }
                    }
                    catch (Exception Ex)
                    {
                        // The saved copy is the fallback for any failure in fetching or mapping
                        // the list.
                        Log4NetHelper.LogInstance.Error("Error retrieving status reasons list", Ex);
                        bool isReadOk = false;
                        try
                        {
                            statuses = readStatusList(sessionID);
                            isReadOk = true;
                        }
                        catch (Exception ex)
                        {
                            Log4NetHelper.LogInstance.Error(ex.Message, ex);
                            isReadOk = false;
                        }

                        if (!isReadOk)
                        {
                            throw new CriticalException("Unable to connect to the TradingApp Store.");
                        }
                    }
                }
            }
            return statuses;
        }
        /// <summary>
        /// True when the session has no flag yet or its flag is set, meaning the list must be
        /// treated as changed.
        /// </summary>
        internal static bool newSubscriptions(int sessionID)
        {
            lock (m_newSubscriptions)
            {
                return (!m_newSubscriptions.ContainsKey(sessionID)) || (m_newSubscriptions[sessionID]);
            }
        }

        /// <summary>
        /// Marks the session's list as changed; called on a session switch, on cache fallback and
        /// whenever a change is detected.
        /// </summary>
        public static void setNewSubscriptions(int sessionID)
        { 
            Log4NetHelper.LogInstance.DebugFormat("Resetting 'newSubscriptions' for session {0}", sessionID);
            lock (m_newSubscriptions)
            {
                m_newSubscriptions[sessionID] = true;
            }
        }


        /// <summary>
        /// Clears the flag, so a later identical list is treated as unchanged.
        /// </summary>
        public static void resetNewSubscriptions(int sessionID)
        { 
            Log4NetHelper.LogInstance.Debug("Resetting 'newSubscriptions' for session " + sessionID);
            lock (m_newSubscriptions)
            {
                m_newSubscriptions[sessionID] = false;
            }
        }

        /// <summary>
        /// Under lockkey, builds the new item dictionary from the products and fills the change
        /// lists. A product whose name was already processed is skipped, so the first occurrence
        /// wins. Old items whose names are gone go to removedItems, and their versions to
        /// deletedVersions.
        /// </summary>
        private Dictionary<string, Item> processSubscriptions(int sessionID, List<AssociatedProduct> associatedProducts, List<Item> newItems, List<Item> updatedItems, List<Item> removedItems, List<Strategy> newVersions, List<Strategy> updatedVersions, List<Strategy> deletedVersions)
        {
            Dictionary<string, Item> result = null;
            lock (lockkey)
            {

                Log4NetHelper.LogInstance.DebugFormat("Processing Subscriptions for, {0}", sessionID);
                // Makes sure the current session has a dictionary, so the lookups below never see
                // null.
                Dictionary<string, Item> currentItems = this.Items;
                if (this.Items == null)
                { 
                    this.setItems(sessionID, new Dictionary<string, Item>());
                    currentItems = this.Items;
                }

                Dictionary<string, Item> allNewItems = new Dictionary<string, Item>();
                foreach (AssociatedProduct associatedProduct in associatedProducts)
                {
                    try
                    {
                        if (allNewItems.ContainsKey(associatedProduct.Name))
                        {
                            continue;
                        }
                        Item newItem = processSubscription(sessionID, associatedProduct, newItems, updatedItems, newVersions, updatedVersions, deletedVersions);
                        allNewItems.Add(newItem.Name, newItem);
                    }
                    catch (Exception ex)
                    {
                        // Errors are handled per product, so one bad product does not stop the
                        // rest. A failed product with no stored item simply stays out of the
                        // result.
                        Log4NetHelper.LogInstance.Error(string.Format("Error Processing Subscriptions for, {0}: {1}", sessionID, associatedProduct.Name), ex);
                        // The product is still subscribed: it keeps its current item
                        if (currentItems.ContainsKey(associatedProduct.Name))
                        {
                            allNewItems.Add(associatedProduct.Name, currentItems[associatedProduct.Name]);
                        }
                    }
                }
                // Old items whose names are not in the new set are removed.
                foreach (KeyValuePair<string, Item> oldItem in currentItems.Where(oI => !allNewItems.ContainsKey(oI.Key)))
                {
                    Log4NetHelper.LogInstance.DebugFormat("Item {0} to be removed", oldItem.Value.Name);
                    removedItems.Add(oldItem.Value);
                    foreach (Strategy version in oldItem.Value.Versions)
                    {
                        // Skips versions that getVersions already reported as deleted.
                        if (!deletedVersions.Contains(version))
                        {
                            deletedVersions.Add(version);
                        }
                    }
                }
                result = allNewItems;
            }

            if (result == null)
                result = new Dictionary<string, Item>();
                
            return result;
        }

        /// <summary>
        /// True only when the session directory exists and has at least one subfolder; any error is
        /// logged as a warning and answered false.
        /// </summary>
        public bool SubscriptionsFoldersPresent(int sessionID)
        {
            bool result = false;
            try
            {
                
                string currentSubscriptionsRoot =
                 DirectoryUtil.getSessionDirectory("Session", sessionID);

                if (Directory.Exists(currentSubscriptionsRoot))
                {
                    result = Directory.GetDirectories(currentSubscriptionsRoot).Length != 0;
                }
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.WarnFormat("Exception msg:\"{0}\" for session:{1}", ex.Message, sessionID);
            }
            return result;
        
        }
        /// <summary>
        /// Deletes the session's *.trk files, keeping Settings.trk unless remSettings is true.
        /// Errors are logged and rethrown.
        /// </summary>
        public void RemoveCache(int sessionId, bool remSettings)
        {
            try
            {
                Log4NetHelper.LogInstance.Debug("removing subscription cache  " + sessionId);

                string[] files = Directory.GetFiles(DirectoryUtil.getSessionDirectory("Session", sessionId), "*.trk");

                foreach (string file in files)
                {
                    
                    if(Path.GetFileName(file) != "Settings.trk" || remSettings)
                        File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.ErrorFormat("Error removing cache for sessionId: {0}:{1}", sessionId, ex.Message);

                throw ex;
            }
        }        
        /// <summary>
        /// Creates the session directory if absent, then deletes every subfolder whose name matches
        /// no item's decorated path name. An empty items array therefore removes all item folders.
        /// Errors are logged and rethrown.
        /// </summary>
        protected void UpdateSubscriptionFolders(int sessionID, Item[] items)
        {
            try
            {
                Log4NetHelper.LogInstance.Debug("Updating subscription folders  " + sessionID);
                string currentSubscriptionsRoot =
                 DirectoryUtil.getSessionDirectory("Session", sessionID);
                if (!Directory.Exists(currentSubscriptionsRoot))
                {
                    Directory.CreateDirectory(currentSubscriptionsRoot);
                }
                string[] itemFolders = Directory.GetDirectories(currentSubscriptionsRoot);
                foreach (string itemFolder in itemFolders)
                {
                    // The last path segment is the folder's name.
                    int folderLastSlash = itemFolder.LastIndexOf(Path.DirectorySeparatorChar);
                    string itemFolderWithitemName = itemFolder.Substring(folderLastSlash + 1);
                    Item theItem = null;
                    foreach (Item item in items)
                    {
                        string key =  GeneralUtils.CreateDecoratedPathNameEx(item.Name);
                        if (itemFolderWithitemName.Equals(key))
                        {
                            theItem = item;
                            break;
                        }
                    }
                    if (theItem == null)
                    {
                        Directory.Delete(itemFolder, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Error deleting folder for Subscription Item", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Writes the product list to Signature.trk in the session directory;
        /// ProcessSubscriptionInformation falls back to this cache when offline.
        /// </summary>
        private void storeSubscriptions(int sessionID, List<AssociatedProduct> associatedProducts)
        {
            CacheContainer container = new CacheContainer();
            container.associatedProducts = associatedProducts;

            string fileName = Path.Combine( DirectoryUtil.getSessionDirectory("Session", sessionID), STR_Signaturetrk);
            PersistanceUtility.StoreObject(container, fileName);
            Log4NetHelper.LogInstance.Debug("subs has been stored");
        }

        /// <summary>
        /// Reads back the list written by storeSubscriptions; read errors propagate.
        /// </summary>
        private List<AssociatedProduct> GetAssociatedProductsFromLocalCache(int sessionID)
        {
            Log4NetHelper.LogInstance.Debug("subs will be read");
            string fileName = Path.Combine(DirectoryUtil.getSessionDirectory("Session", sessionID), STR_Signaturetrk);
            object container = new CacheContainer();
            PersistanceUtility.ReadObject(ref container, fileName);
            List<AssociatedProduct> associatedProducts = (container as CacheContainer).associatedProducts;
            return associatedProducts;
        }
        /// <summary>
        /// Flattens every component of every version of the items into new Component objects that
        /// carry only name and type.
        /// </summary>
        private List<Component> GetActiveComponents(Item[] items)
        {
            List<Component> toReturn = new List<Component>();
            foreach (Item item in items)
            {
                foreach (Strategy version in item.Versions)
                {
                    foreach (Component component in version.Components)
                    {
                        Component comp = new Component();
                        comp.name = component.Name;
                        comp.whType = component.Type;
                        toReturn.Add(comp);
                    }
                }
            }
            return toReturn;
        }
        /// <summary>
        /// Runs an EL synchronization with no active components and the expire-all flag; errors are
        /// logged and rethrown.
        /// </summary>
        internal void ExpireAll(int sessionID)
        {
            Log4NetHelper.LogInstance.Debug("Expiring all the items for  " + sessionID);
            try
            {
                SynchronizeELComponents(sessionID, new Item[] { }, true);
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Error Synchronizing EasyLanguage Components", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Tells the EL side which components are active and returns the signatures of those it
        /// reports missing; their versions are set to DOWNLOADING. The active list is serialized to
        /// ASCII XML. The ref eventName goes in as "ExpireAll" or null and comes back holding the
        /// missing-components XML. Memory is collected at the end in every case.
        /// </summary>
        private HashSet<string> SynchronizeELComponents(int sessionID, Item[] items, bool expireAll)
        {
            Log4NetHelper.LogInstance.DebugFormat("synchronizing EL Components, sessionID: {0}", sessionID);
            HashSet<string> missingComponents = new HashSet<string>();
            string activeComponents = string.Empty;
            try
            {
                List<Component> activeList = GetActiveComponents(items);
                XmlSerializer serializerActive = new XmlSerializer(activeList.GetType());
                MemoryStream streamActive = new MemoryStream();
                XmlTextWriter xmlWriterActive = new XmlTextWriter(streamActive, Encoding.ASCII);

                string eventName = null;
                if (expireAll)
                {
                    eventName = "ExpireAll";
                }

                try
                {
                    serializerActive.Serialize(xmlWriterActive, activeList);
                    xmlWriterActive.Flush();
                    byte[] buffer = new byte[streamActive.Length];
                    streamActive.Position = 0;
                    streamActive.Read(buffer, 0, (int)streamActive.Length);
                    activeComponents = Encoding.ASCII.GetString(buffer);
                }
                finally
                {
                    xmlWriterActive.Close();
                }

                // Locking on the Services type lets only one synchronization talk to the EL side
                // at a time.
                lock (typeof(Services))
                {
                    new Services().SynchronizeStrategyNetworkItemsELIS(activeComponents, ref eventName, "Components", "whType", "name", expireAll);
                }
                missingComponents = SynchronizeELMissingComponents(sessionID, items, eventName);
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(string.Format("Error Synchronizing EasyLanguage Components, activeLanguaje: {0}", activeComponents), ex);
                throw ex;
            }
            finally
            {
                GeneralUtils.CollectGarbage();
            }
            return missingComponents;
        }
        /// <summary>
        /// Deserializes an ASCII XML list of components.
        /// </summary>
        protected List<Component> GetComponentsListFromXml(int sessionID, string xmlComponents)
        {
            Log4NetHelper.LogInstance.DebugFormat("reading the components, sessionID: {0}", sessionID);

            List<Component> list = new List<Component>();

            XmlSerializer serializerReader = new XmlSerializer(list.GetType());
            MemoryStream streamMissing = new MemoryStream();
            byte[] dataMissing = Encoding.ASCII.GetBytes(xmlComponents);
            
            try
            {
                // Writes xmlComponents.Length bytes, which equals the byte count because ASCII
                // encoding emits one byte per character.
                streamMissing.Write(dataMissing, 0, xmlComponents.Length);
                streamMissing.Position = 0;
                XmlTextReader xmlReader = new XmlTextReader(streamMissing);
                // With a null resolver, external resources referenced by the XML are not fetched.
                xmlReader.XmlResolver = null;
                try
                {
                    list = (List<Component>)serializerReader.Deserialize(xmlReader);
                }
                finally
                {
                    xmlReader.Close();
                }
            }
            finally
            {
                streamMissing.Close();
            }
            return list;
        }

        /// <summary>
        /// Returns the first version, in item and version order, that contains a component with
        /// this name and type, or null when there is none.
        /// </summary>
        protected Strategy FindVersion(Item[] items, string componentName, int componentType)
        {
            foreach (Item item in items)
            {

                foreach (Strategy version in item.Versions)
                {
                    foreach (Component component in version.Components)
                    {
                        if (component.Name == componentName && component.Type == componentType)
                        {
                            return version;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Parses the missing-components XML (an empty string gives an empty list), collects their
        /// signatures and marks the version supplying each one as DOWNLOADING. Two missing
        /// components with the same signature make ToDictionary throw.
        /// </summary>
        protected HashSet<string> SynchronizeELMissingComponents(int sessionID, Item[] items, string xmlMissingComponents)
        {
            Log4NetHelper.LogInstance.DebugFormat("synchronizing EL missing components for: {0}", sessionID);
            HashSet<string> missingSignatures = null;

                List<Component> missingList = new List<Component>();
                if (xmlMissingComponents.Length > 0)
                {
                    missingList = GetComponentsListFromXml(sessionID, xmlMissingComponents);
                }

                missingSignatures = new HashSet<string>(missingList.ToDictionary(p => PackageDownloader.getComponentSignature(p)).Keys);

                foreach (Component component in missingList)
                {
                    Strategy version = FindVersion(items, component.Name, component.Type);
                    UpdateStatus(version, VersionStatus.DOWNLOADING);
                }

            return missingSignatures;
        }

        /// <summary>
        /// Under keylock, asks the package downloader about every version of the items, stopping as
        /// soon as the session is no longer current. Errors are logged and rethrown.
        /// </summary>
        private void CheckStatusForDownloadedItems(int sessionID, Item[] items, HashSet<string> missingComponents)
        {
            lock (keylock)
            {
                try
                {
                    foreach (Item item in items)
                    {
                        if (!sessionID.Equals(getLastSessionID()))
                            break;
                        foreach (Strategy version in item.Versions)
                        {
                            if (!sessionID.Equals(getLastSessionID()))
                                break;
                            PackageDownloader.Instance.needToDownload(sessionID,version);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Error("Error Updating Status for Downloaded Version", ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Updates the DLL path of each version's components in its directory, stopping when the
        /// session changes. Errors are logged and rethrown.
        /// </summary>
        private void UpdateDllPaths(int sessionID, Item[] items)
        {
            try
            {
                Import easyLanguageImport = new Import();
                foreach (Item item in items)
                {
                    if (!sessionID.Equals(getLastSessionID()))
                        break;
                    foreach (Strategy version in item.Versions)
                    {
                        if (!sessionID.Equals(getLastSessionID()))
                            break;

                        VersionUtils.UpdateDllPath(false, version.Directory, version.Components);
                    }
                }
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Error updating DLL path for Subscribed Items", ex);
                throw ex;
            }
            finally
            {
            }
        }


        /// <summary>
        /// Dispatches the collected changes in this order: removed versions, removed items, added
        /// items, the latest new version per item, updated items, updated versions. Each Fire* only
        /// queues its handler on the thread pool, so this is dispatch order, not delivery order.
        /// </summary>
        private void FireAllChangeEvents(int sessionID,IEnumerable<Item> newItems, IEnumerable<Item> updatedItems, IEnumerable<Item> removedItems, IEnumerable<Strategy> newVersions, IEnumerable<Strategy> updatedVersions, IEnumerable<Strategy> deletedVersions)
        {
            try
            {
                Log4NetHelper.LogInstance.DebugFormat("Firing all the changes that occured {0}", sessionID);
                foreach (Strategy version in deletedVersions)
                {
                    // Each removed version is announced with its own item.
                    FireVersionRemoved(sessionID, version.Item, version);
                }
                foreach (Item item in removedItems)
                {
                    FireItemRemoved(item);
                }
                foreach (Item item in newItems)
                {
                    FireItemAdded(item);
                }

                // Only the highest-numbered new version of each item is announced.
                foreach (Strategy version in GetLatestVersionsOnly(newVersions))
                {
                    FireVersionAdded(sessionID, version.Item, version);
                }
                foreach (Item item in updatedItems)
                {
                    FireItemUpdated(item);
                }
                foreach (Strategy version in updatedVersions)
                {
                    FireVersionUpdated(sessionID,version.Item, version);
                }
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Fatal(ex.Message, ex);
                throw ex;
            }
        }

        /// <summary>
        /// This function should make sure that the there is only one instance per item
        /// </summary>
        /// <param name="newVersions"></param>
        /// <returns></returns>
        private static IEnumerable<Strategy> GetLatestVersionsOnly(IEnumerable<Strategy> newVersions)
        {
            // Sorts by item name, then by numeric Number. Each time a version shares the previous
            // one's item name, the previous StrategyID is marked to drop, so only the last,
            // highest-numbered version per item survives. Item A with numbers 1, 2, 3 and IDs 10,
            // 11, 12 marks 10 and 11 and yields 12.
            IOrderedEnumerable<Strategy> newVersionsOrdered = newVersions
                .OrderBy(c => c.ItemName).ThenBy(c => int.Parse(c.Number));

            string itemNamePrev = "";
            int sidPrev = 0;


            List<int> sids = new List<int>();
            foreach (Strategy v in newVersionsOrdered)
            {
                if (!string.IsNullOrEmpty(itemNamePrev) && v.Item.Name == itemNamePrev)
                    sids.Add(sidPrev);
                else
                    itemNamePrev = v.ItemName;

                sidPrev = v.StrategyID;
            }

            // The filtered result is evaluated lazily over the sorted sequence.
            return newVersionsOrdered.Where(c => !sids.Contains(c.StrategyID));

        }
        /// <summary>
        /// Missing-component signatures from the last synchronization; null until one has run.
        /// </summary>
        public HashSet<string> missingComponents
        {
            get
            {
                return m_missingComponents;
            }
        }

        /// <summary>
        /// Applies a received list under lockkey. It diffs the list, prunes folders, syncs EL
        /// components on change and updates DLL paths. It then re-maps components, installs items,
        /// raises the ref flags, chooses the processed or no-change callback and fires change
        /// events. It returns early once the session is stale. The ref flags are only ever set true
        /// here.
        /// </summary>
        private void SusbcriptionsResponseHandler(int sessionID, List<AssociatedProduct> associatedProducts, ref bool arePendingUpdates, ref bool arePendingDownloads)
        {
            try
            {
                lock (lockkey)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Subscriptions were received, {0}", sessionID);
                    List<Item> newItems = new List<Item>();
                    List<Item> updatedItems = new List<Item>();
                    List<Item> removedItems = new List<Item>();
                    List<Strategy> newVersions = new List<Strategy>();
                    List<Strategy> updatedVersions = new List<Strategy>();
                    List<Strategy> deletedVersions = new List<Strategy>();
                    try
                    {
                        // Items and versions to be notified to the rest of the application
                        Dictionary<string, Item> allNewItems = processSubscriptions(sessionID, associatedProducts, newItems, updatedItems, removedItems, newVersions, updatedVersions, deletedVersions);
                        // Array copy of the new items, reused by the folder, EL and DLL steps.
                        Item[] allNewItemsArray = new List<Item>(allNewItems.Values).ToArray();

                        // Folders of items no longer present are deleted from disk before any
                        // session check.
                        UpdateSubscriptionFolders(sessionID, allNewItemsArray);

                        if (sessionID.Equals(getLastSessionID()))
                        {
                            // EL synchronization runs only when items were added or removed, or
                            // versions were added, updated or deleted.
                            if (newItems.Count > 0 || removedItems.Count > 0 || newVersions.Count > 0 || updatedVersions.Count > 0 || deletedVersions.Count > 0)
                            {

                                // The result replaces the set exposed by missingComponents.
                                m_missingComponents = SynchronizeELComponents(sessionID, allNewItemsArray, false);
                            }
                        }
                        else
                            return;

                        UpdateDllPaths(sessionID, allNewItemsArray);
                        foreach (Strategy version in deletedVersions)
                        {
                            // Deleted versions' components are unmapped before setItems re-maps
                            // the current ones, so a component that moved to another version ends
                            // up pointing at the surviving version.
                            this.resetComponent(sessionID, version);
                        }

                        foreach (Item item in newItems)
                        {
                            // New items stay marked Processing until a status update clears the
                            // flag or the no-change branch below resets it.
                            item.Processing = true;

                        }

                        // From here on, Items returns the new dictionary, and setItems has mapped
                        // its components.
                        setItems(sessionID, allNewItems);

                        foreach (Item item in allNewItems.Values)
                        {
                            // Any item with a NEW version signals pending updates; any with a
                            // DOWNLOADING version signals pending downloads.
                            if (!arePendingUpdates)
                                arePendingUpdates = item.Versions.Any(c => c.StatusValue == VersionStatus.NEW);

                            if (!arePendingDownloads)
                                arePendingDownloads = item.Versions.Any(c => c.StatusValue == VersionStatus.DOWNLOADING);
                        }
                        Log4NetHelper.LogInstance.Info("analyzing if we should dispatch subscriptions processed");
                                    

                        if (sessionID.Equals(getLastSessionID()))
                        {

                        // A list previously flagged as unchanged is flagged again when this pass
                        // found any change.
                        if(!newSubscriptions(sessionID)){
                                        if (
                                            newItems.Count > 0 ||
                                            updatedItems.Count > 0 ||
                                            removedItems.Count > 0 ||
                                            newVersions.Count > 0 ||
                                            updatedVersions.Count > 0 ||
                                            deletedVersions.Count > 0)
                                        {
                                             setNewSubscriptions(sessionID);
                                        }
                                    }
                        Log4NetHelper.LogInstance.InfoFormat("Analyzing if we should dispatch subscriptions processed and the sessions are the same {0} {1}", IsELWorkareaReady(), newSubscriptions(sessionID));               
                    bool migrationOrUpgradeRunning = false;
                    if (IsMigrationOrUpgradeRunning != null)
                        migrationOrUpgradeRunning = IsMigrationOrUpgradeRunning(sessionID);
                    // The processed notification goes out only for a changed list, and only when
                    // the EL workarea is ready or a migration or upgrade is under way.
                    if ((IsELWorkareaReady() || migrationOrUpgradeRunning) && newSubscriptions(sessionID))

                        {
                                Log4NetHelper.LogInstance.Info("dispatching subscription processed: SusbcriptionsResponseHandler");
                                ApplicationSingleton.Instance.DispatchSubscriptionsProcessed();
                                if (OnSubscriptionProcessed != null)
                                    OnSubscriptionProcessed();
                        }
                        else
                        {
                            // Otherwise listeners learn that nothing changed, and every item
                            // leaves the Processing state.
                            if (OnNoSubscriptionsChanged != null)
                                OnNoSubscriptionsChanged();
                            foreach (KeyValuePair<string, Item> pair in allNewItems)
                            {
                                pair.Value.Processing = false;
                            }
                        }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Error(ex.Message, ex);
                        throw;
                    }

                    if (sessionID.Equals(getLastSessionID()))
                    {

                        // Events are fired while lockkey is still held and after the new items are
                        // installed.
                        FireAllChangeEvents(sessionID,newItems, updatedItems, removedItems, newVersions, updatedVersions, deletedVersions);
                    }
                } 
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Error processing subscription list", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Asks the package-info component for fresh information for the session; failures are only
        /// logged.
        /// </summary>
        public void requestRoguePackageInfo(int sessionID)
        {
            Log4NetHelper.LogInstance.Info("requesting rogue PI " + sessionID);
            try
            {
                PackageInfoSingleton.Instance.Request(sessionID, "Not really important");
            }
            catch (System.Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Error ordering to request the package info.", ex);
            }
        }

        /// <summary>
        /// Runs a full refresh for the current session.
        /// </summary>
        public void processSubscriptionInformation()
        {
            int sessionID = getLastSessionID();
            ProcessSubscriptionInformation(sessionID);
        }

        private const string KEY_TEMPLATE = "{0}_{1}";

        /// <summary>
        /// Key of one subscribed version: StrategyID 42 under Trial gives "42_Trial".
        /// </summary>
        private static string CreateKey(int id, AssociationType association)
        {
            return string.Format(KEY_TEMPLATE, id, association);
        }

        /// <summary>
        /// Fires PendingUpdatesAvailable unless daily display is disabled or it was shown within
        /// the last 24 hours, then stores a new setting with this session and the current time.
        /// </summary>
        private void FireShowVersionsView(int sessionId)
        {
            LocalSetting setting = VersionUtils.ReadSetting(sessionId);
            if (setting.DisableDailyDisplay)
                return;
            DateTime lastDatePendingItemShown = setting.LastDatePendingItemShown;

            // Elapsed hours are rounded: 24.4 hours rounds to 24 and is still suppressed, while
            // 24.6 rounds to 25 and fires.
            if (Convert.ToInt32((DateTime.Now.Subtract(lastDatePendingItemShown).TotalHours)) <= 24)
                return;

            FirePendingUpdatesAvailable(sessionId);
            setting = new LocalSetting() { SessionId = sessionId, LastDatePendingItemShown = DateTime.Now };
            VersionUtils.StoreSetting(sessionId, setting);

        }
        /// <summary>
        /// Full refresh for a session, only when the feed is OK and sessionID is positive,
        /// serialized by keylock. It fetches subscriptions and trials, falls back to the cache on
        /// failure, detects changes against loadedSubscriptionIds, applies the list, saves it when
        /// changed and may show the pending-updates view. The finally block requests package info
        /// whenever the session is current and flagged as changed, even after a return or an
        /// exception.
        /// </summary>
        public void ProcessSubscriptionInformation(int sessionID)
        {
            Log4NetHelper.LogInstance.Info("Connecting to the subscription service...");

            if (ElveRix.applications.ApplicationSingleton.Instance.getFeedStatus() == (int)CommonUtils.FeedStatus.eOk && sessionID > 0)// isLoggedIn()
            {
                Log4NetHelper.LogInstance.DebugFormat("It's connected... {0}.", sessionID);

                lock (keylock)
                {
                    Log4NetHelper.LogInstance.InfoFormat("It's not requesting and sessions are different twice...{0}.", sessionID);

                    bool arePendingUpdates = false;
                    bool arePendingDownloads = false;
                    try
                    {
                        if (sessionID > 0)
                        {
                            Log4NetHelper.LogInstance.InfoFormat("Attempting to acquire the subscription list for user: {0}", sessionID);

                            try
                            {
                                HashSet<string> subscriptionIds = new HashSet<string>();
                                List<AssociatedProduct> associatedProducts = new List<AssociatedProduct>();

                                int tries = 0;
                                bool done = false;
                                // Up to maxTries attempts, with a 250 ms pause after each failed
                                // one.
                                while ((!done) && (tries < maxTries))
                                {
                                    done = false;
                                    try
                                    {
                                        // Subscriptions come in as SystemMaintained products with
                                        // no end date.
                                        getSubscriptions(sessionID).ToList().ForEach(c => associatedProducts.Add(new AssociatedProduct()
                                        {
                                            Association = AssociationType.SystemMaintained,
                                            EndDate = DateTime.MinValue,
                                            m_ReplicationAction = c.m_ReplicationAction,
                                            Name = c.Name,
                                            Versions = c.Versions
                                        }));
                                        done = true;
                                    }
                                    catch (Exception Ex)
                                    {
                                        FireConnectionIssue(string.Format("{0} {1}", Ex.Message, Ex.StackTrace));
                                        done = false;
                                        Log4NetHelper.LogInstance.Error("Error getting subscriptions.", Ex);

                                        // Each failed fetch counts toward MaxRetries across runs
                                        // and may revoke subscriptions.
                                        UpdateRetryInformation(sessionID, MaxRetries);
                                    }
                                    if (done)
                                    {
                                        try
                                        {
                                            bool trialSubscriptionsAvailable = true;
                                            // Trials are fetched unless the setting
                                            // TrialSubscriptionsAvailable parses to false; an
                                            // absent or empty setting means they are fetched.
                                            string trialSubscriptions = ApplicationSettings.getApplicationSetting("TrialSubscriptionsAvailable");
                                            if (!string.IsNullOrEmpty(trialSubscriptions))
                                            {
                                                trialSubscriptionsAvailable = Convert.ToBoolean(trialSubscriptions);
                                            }
                                            if (trialSubscriptionsAvailable)
                                            {
                                                StrategyNetworkProxy.proxies.trialservice.Trial[] trials = getTrials(sessionID);
                                                List<AssociatedProduct> tmpList = new List<AssociatedProduct>();
                                                trials.ToList().ForEach(c => tmpList.Add(new AssociatedProduct()
                                                {
                                                    Association = AssociationType.Trial,
                                                    EndDate = c.EndDate,
                                                    Name = c.Name,
                                                    Versions = c.Versions
                                                }));

                                                // Adds only trials not already in the list, as
                                                // judged by AssociatedProduct equality.
                                                IEnumerable<AssociatedProduct> toBeAdded = tmpList.Except(associatedProducts);
                                                associatedProducts.AddRange(toBeAdded);
                                            }
                                        }
                                        catch (Exception Ex)
                                        {
                                            FireConnectionIssue(string.Format("{0} {1}", Ex.Message, Ex.StackTrace));
                                            // A trial failure also fails the attempt. If no
                                            // attempt succeeds, the whole list, subscriptions
                                            // included, comes from the cache instead.
                                            done = false;
                                            Log4NetHelper.LogInstance.Error("Error getting trials.", Ex);
                                        }
                                    }
                                    if (!done)
                                    {
                                        Thread.Sleep(250);
                                        tries++;
                                    }
                                }
                                if (!done)
                                {

                                    // The cached list is flagged as changed so that it is applied
                                    // in full.
                                    setNewSubscriptions(sessionID);

                                    try
                                    {
                                        associatedProducts = GetAssociatedProductsFromLocalCache(sessionID);
                                    }
                                    catch (Exception Ex)
                                    {
                                        FireConnectionIssue(string.Format("{0} {1}", Ex.Message, Ex.StackTrace));
                                        Log4NetHelper.LogInstance.Error("Error reading subscriptions.", Ex);
                                        throw new CriticalException("Unable to retrieve subscriptions.");
                                    }
                                }

                                try
                                {
                                    foreach (AssociatedProduct associatedProduct in associatedProducts)
                                    {
                                        foreach (VersionInfo versionInfo in associatedProduct.Versions)
                                        {
                                            // One key per (StrategyID, association) pair across
                                            // all products.
                                            subscriptionIds.Add(CreateKey(versionInfo.StrategyID, associatedProduct.Association));
                                        }
                                    }
                                    // A different key count means the list changed.
                                    if (newSubscriptions(sessionID) || subscriptionIds.Count != loadedSubscriptionIds.Count)
                                    {
                                        setNewSubscriptions(sessionID);
                                    }

                                    // With equal counts, the list changed if some fetched key was
                                    // not loaded before. For example, loaded {1_Trial, 2_Trial}
                                    // and fetched {1_Trial, 3_Trial} both have 2 keys, but only
                                    // one fetched key is known, and 1 ≠ 2, so the list is flagged.
                                    if (
                                    (!newSubscriptions(sessionID)) &&
                                    (subscriptionIds.Where(newloaded => loadedSubscriptionIds.Contains(newloaded)).Count() !=
                                        loadedSubscriptionIds.Count)
                                    )
                                    {
                                        setNewSubscriptions(sessionID);
                                    }
                                    if (newSubscriptions(sessionID))
                                    {
                                        Log4NetHelper.LogInstance.DebugFormat("The subscription list has changed {0}", associatedProducts.Count);
                                        // The new keys become the reference for the next
                                        // comparison.
                                        loadedSubscriptionIds = subscriptionIds;
                                    }

                                    try
                                    {
                                        // The list is handed over only for the current session. A
                                        // stale session returns here, and the finally block still
                                        // runs.
                                        if (sessionID.Equals(getLastSessionID()))
                                            SusbcriptionsResponseHandler(sessionID, associatedProducts, ref arePendingUpdates, ref arePendingDownloads);
                                        else
                                            return;
                                        if (sessionID.Equals(getLastSessionID()))
                                        {
                                            try
                                            {
                                                // The cache is rewritten only when the list is
                                                // flagged as changed; a save failure is only logged.
                                                if (newSubscriptions(sessionID))
                                                    storeSubscriptions(sessionID, associatedProducts);
                                            }
                                            catch (Exception Ex)
                                            {
                                                Log4NetHelper.LogInstance.Error("Error saving the subscriptions cache", Ex);
                                            }
                                        }
                                        else
                                            return;
                                    }
                                    catch (Exception Ex)
                                    {
                                        Log4NetHelper.LogInstance.Error(Ex.Message, Ex);
                                        // Forgetting the loaded keys makes the next run see a
                                        // count change and process the list again.
                                        loadedSubscriptionIds = new HashSet<string>();
                                        throw new CriticalException("Unable to import the packages to TradingApp Store.");
                                    }
                                    // The view is offered only when updates are pending and
                                    // nothing is still downloading.
                                    if (sessionID.Equals(getLastSessionID()))
                                        if (arePendingUpdates && !arePendingDownloads)
                                        {
                                            try
                                            {
                                                FireShowVersionsView(sessionID);
                                            }
                                            catch (Exception Ex)
                                            {
                                                Log4NetHelper.LogInstance.Error("Error saving the subscriptions cache", Ex);
                                            }
                                        }
                                    //end of the process
                                }
                                catch (Exception Ex)
                                {
                                    throw Ex;
                                }

                            }
                            catch (Exception Ex)
                            {
                                Log4NetHelper.LogInstance.Error("Error retrieving subscription list", Ex);
                                throw Ex;
                            }
                        }
                        else
                        {
                            Log4NetHelper.LogInstance.Warn("No session ID specified.");
                        }
                    }
                    finally
                    {
                        if(sessionID.Equals(getLastSessionID()))
                        if (newSubscriptions(sessionID))
                            requestRoguePackageInfo(sessionID);
                    }
                }
            }
            else
            {
                string msg = "no refreshing for subscriptions since the user is offline";
                Log4NetHelper.LogInstance.Warn(msg);
            }
        }

        /// <summary>
        /// Tracks failed fetches in the session's stored setting. Two dates offset by minutes from
        /// the same start reduce the comparison to NumRetries &gt; maxRetries. With 2880, the
        /// stored count climbs to 2881, and the next failure resets it to zero and calls
        /// RevokeSubscriptions. The start date is set whenever the new count equals 1.
        /// </summary>
        protected void UpdateRetryInformation(int sessionId, int maxRetries)
        {
            LocalSetting setting = VersionUtils.ReadSetting(sessionId);

            int numRetries = setting.NumRetries;
            Log4NetHelper.LogInstance.DebugFormat("Updating Retry Information for sessionid: sessionId; {0}:{1}", sessionId, numRetries);
            DateTime accumDate = setting.NumRetriesInitDate.AddMinutes(numRetries);
            DateTime maxDate = setting.NumRetriesInitDate.AddMinutes(maxRetries);

            if (accumDate > maxDate)
            {
                numRetries = 0;
                setting.NumRetriesInitDate = DateTime.MinValue;
                // Revoking deletes the item folders and empties the cached product list for the
                // session.
                ItemSingleton.Instance.RevokeSubscriptions(sessionId);
            }
            else
            {
                numRetries++;
            }
            if (numRetries == 1)
            {
                setting.NumRetriesInitDate = DateTime.Now;
            }
            setting.NumRetries = numRetries;
            setting.SessionId = sessionId;
            VersionUtils.StoreSetting(sessionId, setting);
        }
        /// <summary>
        /// Copies the version's status onto the matching entry of the item (the stored item when
        /// present, otherwise the version's own) and clears Processing when the status is READY or
        /// NEW. Returns that item.
        /// </summary>
        public Item SetCollectionVersionItemStatus(string itemName, Strategy version)
        {
            // An item not stored yet is the version's own
            Item item = Items.ContainsKey(itemName) ? Items[itemName] : version.Item;
            if (item != null)
            {
                for (int i = 0; i < item.Versions.Count; i++)
                {
                    if (item.Versions[i].StrategyID == version.StrategyID)
                    {
                        item.Versions[i].StatusValue = version.StatusValue;
                        break;
                    }
                }
                if (version.StatusValue.Equals(VersionStatus.READY) || version.StatusValue.Equals(VersionStatus.NEW))
                {
                    item.Processing = false;
                }
            }
            return item;
        }
        /// <summary>
        /// Sets a version's status under a lock on the version. On a real change, it stores the
        /// item, recomputes the item status and notifies version and item status listeners, but
        /// only for items of the current session. An ERROR status also clears Processing on the
        /// stored item. Errors are logged and rethrown.
        /// </summary>
        public void UpdateStatus(Strategy version, VersionStatus status)
        {
            lock (version)
            {
                Log4NetHelper.LogInstance.DebugFormat("updating strategy {0} from {1} to {2}", version.StrategyID, version.StatusValue, status);
                try
                {
                    Item item = version.Item;

                    // Only items present in the current session's dictionary produce
                    // notifications.
                    bool notifiable = Items != null && Items.ContainsKey(item.Name);

                    Log4NetHelper.LogInstance.DebugFormat("{0} is notifiable: {1}", item.Name, notifiable);
                    VersionStatus previousStatus = version.StatusValue;

                    if (status.Equals(VersionStatus.ERROR))
                    {
                        if (version.Item.Versions.Contains(version))
                        {
                            Log4NetHelper.LogInstance.Warn(string.Format("Version is removed due error status {0}/{1} ", item.Name, version.DecoratedNumber));

                        }
                        Item currentItem = Items[item.Name];
                        if (currentItem != null)
                            currentItem.Processing = false;
                    }
                    if (!previousStatus.Equals(status))
                    {
                        Log4NetHelper.LogInstance.Debug(string.Format("Set the new status {2} to the version  {0}/{1} ", item.Name, version.DecoratedNumber, status));

                        version.StatusValue = status;

                        // The stored entry is refreshed with the item returned by
                        // SetCollectionVersionItemStatus.
                        Items[item.Name] = SetCollectionVersionItemStatus(item.Name, version);

                        if (notifiable && item.Versions != null)
                        {
                            // A version that is no longer part of its item is not announced.
                            if (item.Versions.Where(vrs => vrs.StrategyID == version.StrategyID).SingleOrDefault() != null)
                            {
                                FireVersionStatusUpdated(version, version.StatusValue);
                            }
                            else
                            {
                                Log4NetHelper.LogInstance.Error(string.Format("the new status {2} was not notified to the version  {0}/{1} because it is not part of the item anymore", item.Name, version.DecoratedNumber, status));
                            }
                        }

                        //check for Item Status update
                        string itemStatus = item.Status;
                        // The item status is recomputed from all of its versions after each
                        // change; listeners hear only a real change.
                        string currStatus = getItemStatus(item.Versions);

                        if (!itemStatus.Equals(currStatus))
                        {
                            Log4NetHelper.LogInstance.Debug(string.Format("Set the new status {2} to the version  {0}/{1} ", item.Name, version.DecoratedNumber, currStatus));

                            item.Status = currStatus;
                            if (notifiable)
                            {
                                FireItemStatusUpdated(item, currStatus);
                            }
                        }

                    }
                    else
                    {
                        Log4NetHelper.LogInstance.Debug("EQUALS already: strategy " + version.StrategyID + " from " + version.StatusValue + " to " + status);
                    }
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Error("updating strategy " + version.StrategyID + " to " + status + " failed ", ex);
                    throw;
                }
            }
            cnt++;
            // Calls 1, 6, 11 and so on pump the Windows Forms message queue, so a UI thread
            // running this stays responsive.
            if (cnt % 5 == 1)
                System.Windows.Forms.Application.DoEvents();
        }

        /// <summary>
        /// Loads the reason statuses once and caches them; getStatusByID clears the cache to force
        /// a reload.
        /// </summary>
        public Status[] getAllStatuses()
        {
            if (m_Statuses == null)
            {
                m_Statuses = GetStatusReasonsList(getLastSessionID());
            }
            return m_Statuses;
        }
        Dictionary<int, Status> _mapStatus = null;
        /// <summary>
        /// Reason statuses keyed by ID, built lazily; ToDictionary throws if the service returns
        /// the same ID twice.
        /// </summary>
        Dictionary<int, Status> mapStatus
        {
            get
            {
                if (_mapStatus == null)
                {
                    List<Status> lsStatus = new List<Status>(getAllStatuses());
                    _mapStatus = lsStatus.ToDictionary(p => p.ID);
                }
                return _mapStatus;
            }
        }
        public Status LookupStatus(int statusID)
        {
            return getStatusByID(statusID);
        }
        /// <summary>
        /// Copies type, label, time and content of a service reason status into a local Status,
        /// with the type becoming the ID.
        /// </summary>
        private Status getStatusOfReasonStatus(StrategyNetworkProxy.proxies.reasonstatusservice.ReasonStatus status)
        {
            Status reasonStatus = new Status()
            {
                ID = status.Type,
                Label = status.Label,
                DisplayTime = status.Time,
                Content = status.Content
            };
            return reasonStatus;
        }

        /// <summary>
        /// Looks the ID up. On a miss, both caches are dropped and the list is reloaded once; a
        /// second miss throws IndexOutOfRangeException.
        /// </summary>
        public Status getStatusByID(int reasonStatusID)
        {
            Status status = null;
            Dictionary<int, Status> statuses = mapStatus;

            if (statuses != null)
            {
                if (statuses.ContainsKey(reasonStatusID))
                {
                    status = statuses[reasonStatusID];
                }
                else
                {
                    // We need to update the statuses
                    Log4NetHelper.LogInstance.Warn(string.Format("Status ID {0} not in the list, trying to update the list", reasonStatusID));
                    m_Statuses = null;
                    _mapStatus = null;

                    statuses = mapStatus;
                    if (statuses.ContainsKey(reasonStatusID))
                    {
                        status = statuses[reasonStatusID];
                    }
                    else
                    {
                        string error = string.Format("Status ID {0} is not in the server list!!", reasonStatusID);
                        Log4NetHelper.LogInstance.Error(error);
                        throw new IndexOutOfRangeException(error);
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Null when the current session has no items or no item with that name.
        /// </summary>
        public Item getItemByName(string name)
        {
            Item result = null;
            Dictionary<string, Item> currentItems = Items;

            if (currentItems != null && currentItems.ContainsKey(name))
            {
                result = currentItems[name];

            }
            return result;
        }
        /// <summary>
        /// Returns a new list, so callers can enumerate while items are replaced; never null.
        /// </summary>
        public List<Item> getCurrentItems()
        {
            

            List<Item> results = null;
            Dictionary<string, Item> currentItems = Items;

            if (currentItems != null)
            {
                results = new List<Item>(currentItems.Values);
            }
            if (results == null)
                results = new List<Item>();
            return results;
        }

        public delegate void OnExpireAllItems();
        public event OnExpireAllItems ExpiredAllItems;
        /// <summary>
        /// Raises ExpiredAllItems on a thread-pool thread, then notifies the expire-all queue.
        /// </summary>
        private void FireItemsExpired()
        {
            new OnExpireAllItems(_FireItemsExpired).BeginInvoke(null, null);
        }

        private void _FireItemsExpired()
        {
            try
            {
                Log4NetHelper.LogInstance.Debug("Status ID not in the list, trying to update the list");
                if (ExpiredAllItems != null)
                {
                    try
                    {
                        ExpiredAllItems();
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Error(ex.Message, ex);
                    }
                }
                expireAllItemsQueue.notifyCallbacks();
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(ex.Message, ex);
            }
        }

        public delegate void ItemChanged(Item item);
        public event ItemChanged ItemAdded;
        /// <summary>
        /// The Fire* methods below share one pattern. BeginInvoke runs the _Fire* counterpart on
        /// the thread pool and returns at once. The counterpart calls the local event, logging
        /// handler exceptions, then notifies its callback queue, logging anything else.
        /// </summary>
        private void FireItemAdded(Item item)
        {
            new ItemChanged(_FireItemAdded).BeginInvoke(item, null, null);
        }

        private void _FireItemAdded(Item item)
        {
            try
            {
                Log4NetHelper.LogInstance.DebugFormat("Notifying on Item Added {0} ", item.Name);
                if (ItemAdded != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Notifying local events on Item Added {0} ", item.Name);
                    try
                    {
                        ItemAdded(item);
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Error(ex.Message, ex);
                    }
                }
                ItemsAddedQueue.notifyCallbacks(item);
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(ex.Message, ex);
            }
        }

        public delegate void delItemStatusChanged(Item item, string status);
        public event delItemStatusChanged ItemStatusUpdated;
        private void FireItemStatusUpdated(Item item, string status)
        {
            // Item status changes reach the same queue as item updates.
            new delItemStatusChanged(_FireItemStatusUpdated).BeginInvoke(item, status, null, null);
        }

        private void _FireItemStatusUpdated(Item item, string status)
        {
            try
            {
                Log4NetHelper.LogInstance.DebugFormat("Notifying on Item Updated {0} ", item.Name);
                if (ItemStatusUpdated != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Notifying local events on Item Updated {0} ", item.Name);
                    try
                    {
                        ItemStatusUpdated(item, status);
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Error("Error on local notifications.", ex);
                    }
                }
                ItemsUpdatedQueue.notifyCallbacks(item);
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(ex.Message, ex);
            }
        }
        
        public event ItemChanged ItemUpdated;
        private void FireItemUpdated(Item item)
        {
            new ItemChanged(_FireItemUpdated).BeginInvoke(item, null, null);
        }

        private void _FireItemUpdated(Item item)
        {
            try
            {
                Log4NetHelper.LogInstance.DebugFormat("Notifying on Item Updated {0} ", item.Name);
                if (ItemUpdated != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Notifying local events on Item Updated {0} ", item.Name);
                    try
                    {
                        ItemUpdated(item);
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Error(ex.Message + " on local notifications", ex);
                    }
                }
                ItemsUpdatedQueue.notifyCallbacks(item);
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(ex.Message, ex);
            }
        }
        public event ItemChanged ItemRemoved;
        private void FireItemRemoved(Item item)
        {
            new ItemChanged(_FireItemRemoved).BeginInvoke(item, null, null);
        }

        private void _FireItemRemoved(Item item)
        {
            try
            {
                Log4NetHelper.LogInstance.Debug(string.Format("Notifying on Item Removed {0} ", item.Name));
                if (ItemRemoved != null)
                {
                    Log4NetHelper.LogInstance.Debug(string.Format("Notifying local events on Item Removed {0} ", item.Name));
                    try
                    {
                        ItemRemoved(item);
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Debug(ex.Message + " " + item.Name, ex);
                    }
                }
                ItemsRemovedQueue.notifyCallbacks(item);
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(ex.Message, ex);
            }
        }
        public delegate void VersionDownload(int sessionID, Item sender, Strategy version);

        public event VersionDownload VersionDownloadAdded;
        public event VersionDownload VersionDownloadUpdated;
        public event VersionDownload VersionDowloadRemoved;

        public delegate void VersionChanged(Item sender, Strategy version);
        public event VersionChanged VersionAdded;
        public event Action PendingUpdatesAvailable;
        public delegate void FireConnectionIssueDelegate(string message);
        public event FireConnectionIssueDelegate ActionFireConnectionIssue;

        /// <summary>
        /// Starts updating pending versions; an empty list does nothing. It registers the import
        /// handlers once (removing first avoids double subscription), marks an update in progress
        /// and sets the countdown. Each version's item becomes Pending and the version DOWNLOADING;
        /// then missing info is reset and the version is announced as updating and added.
        /// </summary>
        public void FireAllLatestVersionUpdate(int sessionId, List<Strategy> versionsPending)
        {
            if (versionsPending.Count == 0)
            {
                return;
            }
            PackageDownloader.Instance.OnVersionImportedEvent -= Instance_OnVersionImportedEvent;
            PackageDownloader.Instance.OnVersionNotImportedEvent -= Instance_OnVersionImportedEvent;
            PackageDownloader.Instance.OnVersionImportedEvent += Instance_OnVersionImportedEvent;
            PackageDownloader.Instance.OnVersionNotImportedEvent += Instance_OnVersionImportedEvent;
            PackageInfoSingleton.IsUpdateInProgress = true;
            versionsToUpdate = versionsPending.Count;
            foreach (Strategy version in versionsPending)
            {
                version.Item.Status = STR_Pending;
                version.StatusValue = VersionStatus.DOWNLOADING;
                PackageInfoSingleton.Instance.ResetMissingInfoAfterVersionUpdated(sessionId);
                Instance.FireProductVersionUpdating(sessionId, version.Item, version);
                Instance.FireLatestVersionUpdate(sessionId, version.Item, version);
            }
        }

        /// <summary>
        /// Handles both imported and not-imported results, so a failure also counts down. When the
        /// last result arrives, for example the third of three, it resets missing info, ends the
        /// update, requests package info, dispatches subscriptions processed and unsubscribes
        /// itself.
        /// </summary>
        private void Instance_OnVersionImportedEvent(Strategy version)
        {
            versionsToUpdate--;
            if (versionsToUpdate.Equals(0))
            {
                int sessionID = getLastSessionID();

                    PackageInfoSingleton.Instance.ResetMissingInfoAfterVersionUpdated(sessionID);
                    PackageInfoSingleton.IsUpdateInProgress = false;
                    PackageInfoSingleton.Instance.Request(sessionID, "Not Really Important");
                    Log4NetHelper.LogInstance.Info("dispatching subscription processed: Instance_OnVersionImportedEvent");
                    ElveRix.applications.ApplicationSingleton.Instance.DispatchSubscriptionsProcessed();
                    PackageDownloader.Instance.OnVersionImportedEvent -= Instance_OnVersionImportedEvent;
                    PackageDownloader.Instance.OnVersionNotImportedEvent -= Instance_OnVersionImportedEvent;
            }
        }

        /// <summary>
        /// Re-announces the item and version as added, so listeners pick up the new version.
        /// </summary>
        public void FireLatestVersionUpdate(int sessionId, Item item, Strategy version)
        {
            FireItemAdded(item);
            FireVersionAdded(sessionId, item, version);
        }
        /// <summary>
        /// Raises PendingUpdatesAvailable asynchronously; the session id is not passed on.
        /// </summary>
        public void FirePendingUpdatesAvailable(int sessionId)
        {
            new Action(TriggerFirePendingUpdatesAvailable).BeginInvoke(null, null);
        }

        /// <summary>
        /// Raises ActionFireConnectionIssue with the message asynchronously; handler exceptions are
        /// logged.
        /// </summary>
        public void FireConnectionIssue(string message)
        {
            new FireConnectionIssueDelegate(TriggerFireConnectionIssue).BeginInvoke(message, null, null);
        }

        private void TriggerFireConnectionIssue(string message)
        {
            try
            {
                Log4NetHelper.LogInstance.Debug(string.Format("Display connection issue dialog"));
                if (ActionFireConnectionIssue != null)
                {
                    ActionFireConnectionIssue(message);
                }
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(ex.Message, ex);
            }
        }

        private void TriggerFirePendingUpdatesAvailable()
        {
            try
            {
                Log4NetHelper.LogInstance.Debug(string.Format("Notifying Pending Updates are available"));
                if (PendingUpdatesAvailable != null)
                {
                    try
                    {
                        PendingUpdatesAvailable();
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Error(ex.Message, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(ex.Message, ex);
            }

        }
        private void FireVersionAdded(int sessionID, Item item, Strategy version)
        {
            new VersionDownload(_FireVersionAdded).BeginInvoke(sessionID, item, version, null, null);
        }

        private void _FireVersionAdded(int sessionID, Item item, Strategy version)
        {
            try
            {
                Log4NetHelper.LogInstance.Debug(string.Format("Notifying on Version Added {0}/{1} ", item.Name, version.DecoratedNumber));
                if (VersionAdded != null)
                {
                    Log4NetHelper.LogInstance.Debug(string.Format("Notifying local events on Version Added {0}/{1} ", item.Name, version.DecoratedNumber));
                    try
                    {
                        VersionAdded(item, version);
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Error(ex.Message, ex);
                    }
                }
                if (VersionDownloadAdded != null)
                {
                    Log4NetHelper.LogInstance.Debug(string.Format("Notifying local events on Version Added {0}/{1} ", item.Name, version.DecoratedNumber));
                    try
                    {
                        VersionDownloadAdded(sessionID, item, version);
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Error(ex.Message, ex);
                    }
                }
                VersionsAddedQueue.notifyCallbacks(item, version);
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(ex.Message, ex);
            }
        }
        public  event VersionChanged ProductVersionUpdating;
        /// <summary>
        /// Under lockkey, stores the updated status in the current items and flags the session as
        /// changed before the asynchronous notification.
        /// </summary>
        public void FireProductVersionUpdating(int sessionId, Item item, Strategy version)
        {
            lock (lockkey)
            {
                Items[item.Name] = this.SetCollectionVersionItemStatus(item.Name, version);
                ItemSingleton.setNewSubscriptions(sessionId);
            }
            new VersionDownload(_FireProductVersionUpdating).BeginInvoke(sessionId, item, version, null, null);
        }
        private void _FireProductVersionUpdating(int sessionId, Item item, Strategy version)
        {
            try
            {
                Log4NetHelper.LogInstance.Debug(string.Format("Notifying on Version Updated {0}/{1} ", item.Name, version.DecoratedNumber));
                if (ProductVersionUpdating != null)
                {
                    Log4NetHelper.LogInstance.Debug(string.Format("Notifying local events on Version Updated {0}/{1} ", item.Name, version.DecoratedNumber));
                    try
                    {

                        ProductVersionUpdating(item, version);
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Error(ex.Message, ex);
                    }
                }
                ProductVersionsUpdatingQueue.notifyCallbacks(item, version);
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(ex.Message, ex);
            }
        }
        public event VersionChanged VersionUpdated;
        public delegate void VersionStatusChanged(Strategy version, VersionStatus status);
        public event VersionStatusChanged VersionStatusUpdated;
        private void FireVersionUpdated(int sessionID,Item item, Strategy version)
        {
            new VersionDownload(_FireVersionUpdated).BeginInvoke(sessionID, item, version, null, null);
        }
        /// <summary>
        /// Version status changes go to the version-updated queue.
        /// </summary>
        private void FireVersionStatusUpdated(Strategy version, VersionStatus status)
        {
            new VersionStatusChanged(_FireVersionStatusUpdated).BeginInvoke(version, status, null, null);
        }
        private void _FireVersionStatusUpdated(Strategy version, VersionStatus status)
        {
            try
            {
                Log4NetHelper.LogInstance.Debug(string.Format("Notifying on Version Status Updated {0}/{1} ", version.DecoratedNumber, status));
                if (VersionStatusUpdated != null)
                {
                    Log4NetHelper.LogInstance.Debug(string.Format("Notifying local events on Version Status Updated {0}/{1} ", version.DecoratedNumber, status));
                    try
                    {
                        VersionStatusUpdated(version, status);
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Error(ex.Message, ex);
                    }
                }
                VersionsUpdatedQueue.notifyCallbacks(version.Item, version);
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(ex.Message, ex);
            }
        }

        private void _FireVersionUpdated(int sessionID, Item item, Strategy version)
        {
            try
            {
                Log4NetHelper.LogInstance.Debug(string.Format("Notifying on Version Updated {0}/{1} ", item.Name, version.DecoratedNumber));
                if (VersionUpdated != null)
                {
                    Log4NetHelper.LogInstance.Debug(string.Format("Notifying local events on Version Updated {0}/{1} ", item.Name, version.DecoratedNumber));
                    try
                    {
                        VersionUpdated(item, version);
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Error(ex.Message, ex);
                    }
                }
                if (VersionDownloadUpdated != null)
                {
                    Log4NetHelper.LogInstance.Debug(string.Format("Notifying local events on Version Updated {0}/{1} ", item.Name, version.DecoratedNumber));
                    try
                    {
                        VersionDownloadUpdated(sessionID, item, version);
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Error(ex.Message, ex);
                    }
                }
                // Version updates reach the same queue as version status changes.
                VersionsUpdatedQueue.notifyCallbacks(item, version);
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(ex.Message, ex);
            }
        }

        public event VersionChanged VersionRemoved;
        private void FireVersionRemoved(int sessionID, Item item, Strategy version)
        {
            new VersionDownload(_FireVersionRemoved).BeginInvoke(sessionID, item, version, null, null);
        }

        private void _FireVersionRemoved(int sessionID, Item item, Strategy version)
        {
            try
            {
                Log4NetHelper.LogInstance.Debug(string.Format("Notifying on Version Removed {0}/{1} ", item.Name, version.DecoratedNumber));
                if (VersionRemoved != null)
                {
                    Log4NetHelper.LogInstance.Debug(string.Format("Notifying local events on Version Removed {0}/{1} ", item.Name, version.DecoratedNumber));
                    try
                    {
                        VersionRemoved(item, version);
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Error(ex.Message, ex);
                    }
                }
                if (VersionDowloadRemoved != null)
                {
                    Log4NetHelper.LogInstance.Debug(string.Format("Notifying local events on Version Removed {0}/{1} ", item.Name, version.DecoratedNumber));
                    try
                    {
                        VersionDowloadRemoved(sessionID, item, version);
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Error(ex.Message, ex);
                    }
                }
                // The removed-version queue gets the version's own item rather than the item
                // argument.
                VersionsRemovedQueue.notifyCallbacks(version.Item, version);
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Component key: name "Trend" with type 2 gives "Trend||2".
        /// </summary>
        private string getComponentSignature(string name, int type)
        {
            return string.Format("{0}||{1}", name, type);
        }
        /// <summary>
        /// Returns the session's component map, creating it on first use with a second check under
        /// a lock on the outer dictionary.
        /// </summary>
        private Dictionary<string, Strategy> getVersionsByComponent(int SessionID)
        {
            Dictionary<string, Strategy> versionsByComponent = null;
            if (!m_VersionByComponentBySession.TryGetValue(SessionID, out versionsByComponent))
            {
                lock (m_VersionByComponentBySession)
                {
                    if (!m_VersionByComponentBySession.TryGetValue(SessionID, out versionsByComponent))
                    {
                        versionsByComponent = new Dictionary<string, Strategy>();
                        m_VersionByComponentBySession[SessionID] = versionsByComponent;
                    }
                }
            }
            return versionsByComponent;
        }

        /// <summary>
        /// True when some version of the current session supplies the component.
        /// </summary>
        public bool validateComponent(string Name, int Type)
        {
            string componentSignature = getComponentSignature(Name, Type);
            int SessionID = getLastSessionID();
            Dictionary<string, Strategy> componentsBySession = getVersionsByComponent(SessionID);
            return componentsBySession.ContainsKey(componentSignature);
        }
        /// <summary>
        /// Version that supplies the component in the current session, or null.
        /// </summary>
        public Strategy getVersionOfComponent(string Name, int Type)
        {
            Strategy result = null;
            string componentSignature = getComponentSignature(Name, Type);
            int SessionID = getLastSessionID();
            Dictionary<string, Strategy> componentsBySession = getVersionsByComponent(SessionID);
            if (componentsBySession.ContainsKey(componentSignature))
            {
                try
                {
                    result =componentsBySession[componentSignature];
                }
                catch (Exception Ex)
                {
                    Log4NetHelper.LogInstance.Error(Ex.Message, Ex);
                    result = null;
                }
            }
            return result;
        }

        /// <summary>
        /// True once the current session has an item dictionary and the EL workarea is marked
        /// ready.
        /// </summary>
        public bool SubscriptionReceived()
        {
            bool result = false;
            lock (m_newSubscriptions)
            {
                int SessionID = getLastSessionID();
                result = (getItems(SessionID) != null); 
            }
            result = result && workareaReady;
            return result;
        }

        /// <summary>
        /// Set by CheckELWorkarea and SetELWorkareaReady; gates the processed dispatch in
        /// SusbcriptionsResponseHandler.
        /// </summary>
        private bool workareaReady = false;
        public bool IsELWorkareaReady()
        {
            return workareaReady;
        }

        /// <summary>
        /// Records the current EL version and the last-run versions in the session's settings,
        /// creating the setting when missing. Only on the first change to ready does it dispatch
        /// subscriptions processed.
        /// </summary>
        public void SetELWorkareaReady()
        {
            int SessionID = getLastSessionID();
            LocalSetting setting = VersionUtils.ReadSetting(SessionID);
            int elVersion = Interop.GetELVersion();
            if (setting == null)
            {
                setting = new LocalSetting();
            }
            setting.SessionId = SessionID;
            setting.LastElversionNumber = elVersion;
            VersionUtils.StoreSetting(SessionID, setting);
            GeneralUtils.SetELVersionLastRun(SessionID);
            GeneralUtils.SetSNVersionLastRun(SessionID);
            Log4NetHelper.LogInstance.Info("dispatching subscription processed: SetELWorkareaReady : workareaReady = true");
            if (!workareaReady)
            {
                Log4NetHelper.LogInstance.Info("dispatching subscription processed: SetELWorkareaReady");
                workareaReady = true;

                ElveRix.applications.ApplicationSingleton.Instance.DispatchSubscriptionsProcessed();
            }
        }

        /// <summary>
        /// Decides whether the EL workarea is usable. When a migration or upgrade is reported,
        /// existing subscription folders are expired and the workarea is marked not ready; EL
        /// components are cleared only when HasSNVersionChanged returns true. Otherwise the
        /// workarea is ready. Any error leaves it not ready.
        /// </summary>
        public void CheckELWorkarea()
        {
            try
            {
                bool migrationRunning = false;
                bool upgradeRunning = false;
                // Check the EL environment
                if (RequestUpgradeFlags != null)
                    RequestUpgradeFlags(getLastSessionID(), out migrationRunning, out upgradeRunning);

                // Read before branching, because it decides whether expiring also clears EL
                // components.
                bool snVersionChanged = GeneralUtils.HasSNVersionChanged(getLastSessionID());
                if (migrationRunning || upgradeRunning)
                {
                    Logging.StatusInformation status = new StatusInformation(Logging.StatusInformation.StatusInformationType.Processing);
                    Log4NetHelper.LogInstance.Info("Synchronizing strategies...");
                    if (SubscriptionsFoldersPresent(getLastSessionID()))
                        Instance.ExpireAllItems(getLastSessionID(), snVersionChanged);

                    status = new StatusInformation(Logging.StatusInformation.StatusInformationType.Info);
                    Log4NetHelper.LogInstance.Info("Synchronizing strategies done.");

                    // After expiring, the workarea stays not ready until SetELWorkareaReady runs.
                    workareaReady = false;
                }
                else
                    workareaReady = true;
            }
            catch (Exception Ex)
            {
                workareaReady = false;

                Log4NetHelper.LogInstance.Error("Error checking Platform EL version", Ex);
            }
        }


    }
}
