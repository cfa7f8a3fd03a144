/*
 * Fetches a per-session block of package bytes from the package service, caches it in memory and
 * on disk, and delivers it to listeners asynchronously. Request checks the update and migration
 * gates, then runs request on a pooled thread. request announces the call, runs
 * ObtainMissingInformation and hands the bytes to DispatchInfo, or on failure to DispatchError.
 * ObtainMissingInformation keeps a session-keyed dictionary where a null entry means the bytes
 * must be fetched again, and session changes and version updates write that null. Each Dispatch
 * method queues its own worker, which raises the local event and then notifies the matching
 * subscription queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using BribeRo.commonutils;
using System.Diagnostics;
using ElveRix.subscriptions;
using ElveRix.callbacksubscriptions;
using ElveRix.applications;
using com.quadaro.strategynetwork.proxies.packageservice;
using com.quadaro.commons;
using QuadaRoNetworkLibrary;

namespace BribeRo.serviceinterfaces.packageinfo
{
    public class PackageInfoSingleton
    {
        /// <summary>
        /// Created lazily by Instance. lockkey guards that creation and also serializes every
        /// service fetch in ObtainMissingInformation, so only one fetch runs at a time across all
        /// sessions.
        /// </summary>
        protected static PackageInfoSingleton m_Instance = null;
        protected static object lockkey = new object();

        public delegate void FireConnectionIssueDelegate(string message);
        public event FireConnectionIssueDelegate ActionFireConnectionIssue = null;

        /// <summary>
        /// Asked during a fetch for the items whose pending updates are sent to the service; with
        /// no handler attached the pending list sent is empty.
        /// </summary>
        public delegate List<BribeRo.datacontracts.subscriptions.Item> RequestPendingSubscriptionsdelegate();
        public event RequestPendingSubscriptionsdelegate OnRequestPendingSubscriptions = null;

        public delegate void delRequestInfo(String uniqueID);
        public event delRequestInfo OnRequestInfo = null;

        public delegate void delReceivedInfo(String uniqueID, byte[] information);
        public event delReceivedInfo OnReceivedInfo = null;

        public delegate void delReceivedError(String uniqueID, String error);
        public event delReceivedError OnReceivedError = null;

        private const string STR_Validationtrk = "Validation.trk";

        public ElveRix.OperationsManager.DelegateMigrationOrUpgradeRunning IsMigrationOrUpgradeRunning;
        /// <summary>
        /// Process-wide gate: while true, ObtainMissingInformation returns null and Request drops
        /// calls without notifying anyone.
        /// </summary>
        public static bool IsUpdateInProgress = false;

        /// <summary>
        /// Stays -1 until the first SessionChanged. Request(uniqueID) uses it as the session, and
        /// request compares against it to drop results for a session that is no longer current.
        /// </summary>
        private int lastSesssionID = -1;
        /// <summary>
        /// Counts fetches in progress inside ObtainMissingInformation; IsWaitingForRequest reports
        /// true while it is above zero.
        /// </summary>
        private int activeRequests = 0;
        /// <summary>
        /// Per-session cache of fetched bytes. A key holding null marks that session as needing a
        /// fetch, while a missing key is read as an empty array by getMissingInformation.
        /// </summary>
        private Dictionary<int, byte[]> missingInformations = new Dictionary<int, byte[]>();
        #region Notifications
        private log4net.ILog _Logger = null;
        private SubscriptionQueue<IPackageInfoCallback> InfoChangedQueue = new SubscriptionQueue<IPackageInfoCallback>("ReceivedInfo");
        private Dictionary<String, List<KeyValuePair<String, byte[]>>> dispatchInfoQueue = new Dictionary<string, List<KeyValuePair<string, byte[]>>>();
        private Object lockInfoNotification = new object();
        private SubscriptionQueue<IPackageInfoCallback> InfoErrorQueue = new SubscriptionQueue<IPackageInfoCallback>("ReceivedError");
        private SubscriptionQueue<IPackageInfoCallback> InfoRequestQueue = new SubscriptionQueue<IPackageInfoCallback>("RequestInfo");
        #endregion

        private Object lockRequests = new Object();

        protected PackageInfoSingleton()
        {
        }
        /// <summary>
        /// The singleton request function
        /// </summary>
        public static PackageInfoSingleton Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two racing threads from both constructing it and both
                // subscribing to SessionChanged.
                if (m_Instance == null)
                {
                    lock (lockkey)
                    {
                        if (m_Instance == null)
                        {
                            m_Instance = new PackageInfoSingleton();
                            // Subscribed once, here, so each session switch clears the cache entry
                            // for the new session.
                            ApplicationSingleton.Instance.SessionChanged += m_Instance.Instance_SessionChanged;
                        }
                    }
                }
                return m_Instance;
            }
        }
        /// <summary>
        /// Session ID handling functions
        /// </summary>
        private int getLastSessionID()
        {
            return lastSesssionID;
        }
        private void Instance_SessionChanged(int newID)
        {
            lastSesssionID = newID;
            // Writing null instead of removing the key forces the next ObtainMissingInformation
            // for this session to fetch; a missing key would come back as an empty array and pass
            // the null test.
            setMissingInformation(newID, null);
        }

        public void FireConnectionIssue(string message)
        {
            // Runs the handler on a pooled thread so a caller in the middle of a failed fetch is
            // not held up by the handler.
            new FireConnectionIssueDelegate(TriggerFireConnectionIssue).BeginInvoke(message, null, null);
        }
        private void TriggerFireConnectionIssue(string message)
        {
            try
            {
                Log4NetHelper.LogInstance.Debug(string.Format("Display connection issue dialog from {0}", message));
                if (ActionFireConnectionIssue != null)
                {
                    ActionFireConnectionIssue.Invoke(message);
                }
            }
            catch (Exception e)
            {
                Log4NetHelper.LogInstance.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Store and retrieve tokens from memory 
        /// </summary>
        private byte[] getMissingInformation(int sessionID)
        {
            try
            {
                lock (missingInformations)
                {
                    // The dictionary indexer throws for an unknown session, and the catch turns
                    // that into a logged error and an empty array; callers therefore get null only
                    // when null was stored.
                    return missingInformations[sessionID];
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);
                return new byte[0];
            }
        }

        public void pushNotifications()
        {
            // Forwards to the three subscription queues in a fixed order: request notices, then
            // errors, then received information.
            InfoRequestQueue.pushNotifications();
            InfoErrorQueue.pushNotifications();
            InfoChangedQueue.pushNotifications();
        }

        private void setMissingInformation(int sessionID, byte[] info)
        {
            lock (missingInformations)
            {
                missingInformations[sessionID] = info;
            }
        }
        /// <summary>
        /// Obtain the information from the package service 
        /// </summary>
        public byte[] ObtainMissingInformation(String uniqueID, int sessionID)
        {
            Logger.InfoFormat("Obtaining additional information for {0}.", sessionID);
            byte[] result = null;

            if (IsUpdateInProgress)
            {
                Log4NetHelper.LogInstance.DebugFormat("Refusing token delivery, IsUpdateInProgress {0} :ObtainMissingInformation", IsUpdateInProgress);
                return null;
            }

            // First read without the lock. A fetch is needed only when the entry is null or
            // ItemSingleton reports new subscriptions. A session at or below zero never fetches
            // and gets whatever is cached, or an empty array.
            result = getMissingInformation(sessionID);
            if (sessionID > 0)
            {
                if (result == null || ItemSingleton.newSubscriptions(sessionID))
                {
                    lock (lockkey)
                    {
                        // Second check under lockkey: a thread that waited while another fetched
                        // now sees the stored bytes. Once the new-subscriptions flag has been
                        // reset, it returns without calling the service again.
                        result = getMissingInformation(sessionID);
                        if (sessionID > 0)
                        {
                            if (result == null || ItemSingleton.newSubscriptions(sessionID))
                            {
                                byte[] packageInfo = null;
                                try
                                {
                                    activeRequests++;
                                    Logger.DebugFormat("Really requesting additional information for sessionID: {0}, activeRequests:{1}", sessionID, activeRequests);
                                    PackageServiceClient packageService = PackageServiceClient.getInstance(sessionID);
                                    int eLVersion = ApplicationSingleton.Instance.getELVersion();
                                    string sEL = eLVersion.ToString();
                                    try
                                    {
                                        List<int> pendingList = new List<int>();
                                        if (OnRequestPendingSubscriptions != null)
                                        {
                                            foreach(var v in OnRequestPendingSubscriptions.Invoke())
                                            {
                                                // For each item awaiting a user update, its highest
                                                // subscribed StrategyID is sent. For example,
                                                // subscribed versions 3 and 7 give 7, and an item
                                                // with no subscribed version adds 0, the default
                                                // from FirstOrDefault.
                                                if (v.Status == "PendingUserUpdate")
                                            {
                                                    int ver = (from c in v.Versions where c.StatusValue == BribeRo.datacontracts.subscriptions.VersionStatus.Subscribed orderby c.StrategyID descending select c.StrategyID).FirstOrDefault();
                                                    pendingList.Add(ver);
                                            }
                                        }
                                        }
                                        packageInfo = packageService.GetPackageInfo3(sEL, pendingList.ToArray()).Content;
                                        // The new-subscriptions flag is reset only after a
                                        // successful call, so a failed call leaves it set and the
                                        // next request tries the service again.
                                        ItemSingleton.resetNewSubscriptions(sessionID);
                                        Logger.DebugFormat("Tokens downloaded length:{0}| pending {1}", packageInfo.Length, pendingList.Count);
                                    }
                                    catch (Exception e)
                                    {
                                        // On any service failure, listeners are told of the
                                        // connection issue and the copy last written to disk for
                                        // this session is used instead. The fetch fails with
                                        // CriticalException only when that read also fails.
                                        FireConnectionIssue(string.Format("{0} {1}", e.Message, e.StackTrace));
                                        Logger.Error("Error obtaining information", e);
                                        bool loadedStoredPackageInfo = false;
                                        try
                                        {
                                            packageInfo = readPackageInformation(sessionID).Content;
                                            loadedStoredPackageInfo = true;
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Error("Error obtaining information", ex);
                                            loadedStoredPackageInfo = false;
                                        }
                                        if (!loadedStoredPackageInfo)
                                        {
                                            throw new CriticalException("Unable to connect to the TradingApp Store.");
                                        }
                                        result = packageInfo;
                                    }

                                    // Fresh and disk-loaded bytes alike go into the cache and are
                                    // written back to disk. A write failure is only logged, so the
                                    // caller still gets the bytes.
                                    setMissingInformation(sessionID, packageInfo);
                                    try
                                    {
                                        PackageInfoContainer pitem = new PackageInfoContainer();
                                        pitem.Content = packageInfo;
                                        storePackageInformation(sessionID, pitem);
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Error("Error storing information", e);
                                    }
                                    Logger.DebugFormat("Requesting package info has finished, length: {0}", packageInfo.Length);
                                }
                                catch (Exception e)
                                {
                                    Logger.Error("Error obtaining information", e);
                                    // Rethrown to the caller after logging; request catches it and
                                    // sends an empty array as the information.
                                    throw e;
                                }
                                finally
                                {
                                    // Runs on every exit, including the CriticalException path, so
                                    // the counter drops back after each fetch attempt.
                                    activeRequests--;
                                    Logger.DebugFormat("Really ending to request additional information for sessionID: {0}, activeRequests:{1}", sessionID, activeRequests);
                                }
                            }
                        }
                    }
                }
            }
            // Reading the cache again gives one return for the fetched, cached and skipped cases.
            // A stored null, such as one left by a session change for a session at or below zero,
            // becomes an empty array.
            result = getMissingInformation(sessionID);

            if (result == null)
                result = new byte[0];
            return result;
        }

        public bool IsWaitingForRequest()
        {
            return activeRequests > 0;
        }

        private void DispatchInfo(String uniqueID, byte[] information)
        {
            Logger.DebugFormat("DispatchInfo, UniqueId: {0} ",  uniqueID);
            // BeginInvoke queues _DispatchInfo on a pooled thread and returns at once, so request
            // is not held up by slow subscribers.
            new delReceivedInfo(_DispatchInfo).BeginInvoke(uniqueID, information, null, null);
        }
        private void _DispatchInfo(String uniqueID, byte[] information)
        {
            Logger.DebugFormat("Notifiying additional information was received, UniqueId: {0} ",  uniqueID);
            if (OnReceivedInfo != null)
            {
                Logger.DebugFormat("Notifiying additional information to local events, UniqueId: {0} ", uniqueID);
                if (OnReceivedInfo != null)
                {
                    // Exceptions from local handlers are logged at debug level and swallowed, so
                    // the subscription queue below is still notified.
                    try
                    {
                        OnReceivedInfo(uniqueID, information);
                    }
                    catch (Exception e)
                    {
                        Logger.Debug(e.Message + " " + uniqueID, e);
                    }
                }
            }
            InfoChangedQueue.notifyCallbacks(uniqueID, information);
        }

        private void DispatchError(String uniqueID, String error)
        {
            new delReceivedError(_DispatchError).BeginInvoke(uniqueID, error, null, null);
        }
        private void _DispatchError(String uniqueID, String error)
        {
            Logger.Error(uniqueID + " had an error: " + error);
            if (OnReceivedError != null)
            {
                Logger.Debug("Notifiying error to local events " + uniqueID);
                // Same pattern as _DispatchInfo: a failing local handler is logged and the error
                // queue is still notified afterwards.
                try
                {
                    OnReceivedError(uniqueID, error);
                }
                catch (Exception e)
                {
                    Logger.Debug(e.Message + " " + uniqueID + " " + error, e);
                }
            }
            InfoErrorQueue.notifyCallbacks(uniqueID, error);
        }
        private void DispatchRequest(String uniqueID)
        {
            new delRequestInfo(_DispatchRequest).BeginInvoke(uniqueID, null, null);
        }
        private void _DispatchRequest(String uniqueID)
        {
            Logger.DebugFormat("Notifiying request, UniqueId: {0} ", uniqueID);
            if (OnRequestInfo != null)
            {
                Logger.DebugFormat("Notifiying request to local events, UniqueId: {0} ", uniqueID);
                try
                {
                    OnRequestInfo(uniqueID);
                }
                catch (Exception e)
                {
                    Logger.Debug(e.Message + " " + uniqueID, e);
                }
            }
            InfoRequestQueue.notifyCallbacks(uniqueID);
        }
        /// <summary>
        /// Request wrapper
        /// </summary>
        public void Request(String uniqueID)
        {
            // Uses the session last announced by SessionChanged, or -1 if none has been.
            // ObtainMissingInformation treats -1 as no session and answers from cache or with an
            // empty array.
            Request(getLastSessionID(), uniqueID);
        }

        public void ResetMissingInfoAfterVersionUpdated(int sessionId)
        {
                // Writing null makes the next ObtainMissingInformation for this session fetch
                // again.
                setMissingInformation(sessionId, null);
        }

        //request for the proxy
        private delegate void RequestInfo(int sessionID, String uniqueID);
        public void Request(int sessionId, String uniqueID)
        {
           
            var isMigrationOrUpgradeRunning=false;
            // The migration check runs only when a handler is assigned; without one, only
            // IsUpdateInProgress can refuse the request.
            if (IsMigrationOrUpgradeRunning != null)
            {
                isMigrationOrUpgradeRunning= IsMigrationOrUpgradeRunning(sessionId);
            }

            if (IsUpdateInProgress || isMigrationOrUpgradeRunning)
            {
                Log4NetHelper.LogInstance.DebugFormat("Refusing token delivery, IsUpdateInProgress true:Request", IsUpdateInProgress);

                return;
            }
            // The work runs on a pooled thread and Callback only logs completion, so request
            // handles its own failures.
            new RequestInfo(request).BeginInvoke(sessionId, uniqueID, new AsyncCallback(this.Callback), null);
        }

        private void request(int sessionID, String uniqueID)
        {
            try
            {
                Logger.InfoFormat("PackageInfo request for, UniqueId: {0}, activeRequest: {1}", uniqueID, activeRequests);
                // Listeners hear that a request started before the fetch begins, and that fetch
                // may wait on lockkey behind another one.
                DispatchRequest(uniqueID);
                try
                {
                    byte[] dependencies = null;
                    try
                    {
                        Logger.InfoFormat("PackageInfo request for, UniqueId: {0}, session: {1}", uniqueID, sessionID);
                        dependencies = ObtainMissingInformation(uniqueID, sessionID);
                        Logger.InfoFormat("PackageInfo request finished for, UniqueId: {0}, session: {1}", uniqueID, sessionID);
                    }
                    catch (Exception e)
                    {
                        dependencies = new byte[0];
                        Logger.Error("Error ObtainMissingInformation", e);
                    }
                    // Results are delivered only if the session has not changed during the fetch;
                    // otherwise they are dropped without notifying anyone.
                    if (sessionID == getLastSessionID())
                    DispatchInfo(uniqueID, dependencies);
                }
                catch (Exception e)
                {
                    Logger.Error("Error DispatchInfo", e);
                    // Reached only if DispatchInfo itself throws, because fetch failures were
                    // already turned into an empty array above.
                    DispatchError(uniqueID, e.Message);
                }
            }finally
            {
                Logger.InfoFormat("PackageInfo request for, UniqueId: {0}, activeRequest: {1} ended", uniqueID, activeRequests);
            }
        }


        private log4net.ILog Logger
        {
            get
            {
                // Created on first use from the runtime type, so a subclass logs under its own
                // name.
                if (_Logger == null)
                    _Logger = Log4NetHelper.getLogInstance(this.GetType());
                return _Logger;
            }
        }

        private void storePackageInformation(int sessionID, PackageInfoContainer pitem)
        {
            // Each session keeps its own Validation.trk in its session directory.
            // readPackageInformation builds the same path, so the two must stay in step.
            string cacheFilename = Path.Combine(DirectoryUtil.getSessionDirectory("Session", sessionID), STR_Validationtrk);
            PersistanceUtility.StoreObject(pitem, cacheFilename);
            Logger.Debug("package info has been stored");
        }

        private PackageInfoContainer readPackageInformation(int sessionID)
        {
            Logger.Debug("package info will be read");
            PackageInfoContainer pitem = new PackageInfoContainer();
            string cacheFilename = Path.Combine(DirectoryUtil.getSessionDirectory("Session", sessionID), STR_Validationtrk);
            // ReadObject fills pitem by reference, and any exception it throws reaches the
            // fallback in ObtainMissingInformation.
            PersistanceUtility.ReadObject(ref pitem, cacheFilename);
            return pitem;
        }

        public void Callback(IAsyncResult ar)
        {
            Logger.Debug("the request for package info has finished");
        }
    }

    /// <summary>
    /// Marked Serializable; this is the object written per session to disk and read back when the
    /// service cannot be reached.
    /// </summary>
    [Serializable]
    public class PackageInfoContainer
    {
        public byte[] Content { get; set; }
    }
}
