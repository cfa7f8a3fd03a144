/*
 * Keeps application-wide state in one lazily created shared instance: feed status, session id,
 * user screen name, group id, a status string and a cached EL version. Changes are broadcast
 * twice: first to in-process events, then to the matching SubscriptionQueue of
 * IApplicationCallback subscribers. Most setters compare the value, take ApplicationLock, compare
 * again, store it, and dispatch through delegate BeginInvoke, so subscribers run after the setter
 * returns. The private _Dispatch methods raise the event, log any handler exception, then notify
 * the queue. A session change also reads and writes the global settings and copies newer product
 * versions from the previous session's folders into the new session's folders.
 */
namespace ElveRix.applications
{
    using BribeRo.datacontracts.subscriptions;
    using BribeRo.serviceinterfaces;
    using BribeRo.serviceinterfaces.packageinfo;
    using com.quadaro.commons;
    using ElveRix.packageProcess;
    using ElveRix.subscriptions;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using callbacksubscriptions;
    using BribeRo.commonutils;
    using QuadaRoNetworkLibrary.EasyLanguage;
    using System.Windows.Forms;

    /// <summary>
    /// Shared instance reached through Instance; its setters and events couple the feed status, the
    /// session id and the on-disk product folders of each session.
    /// </summary>
    public class ApplicationSingleton
    {
        /// <summary>
        /// Read and written only through getUserGroupId and setUserGroupId, with no lock and no
        /// notification.
        /// </summary>
        private int _groupId;

        /// <summary>
        /// Static flag written through the closing property; clearing it also resets feed status
        /// and session.
        /// </summary>
        private static bool m_closing;
        /// <summary>
        /// Assigned once by the Instance getter while ApplicationLock is held.
        /// </summary>
        protected static ApplicationSingleton m_Instance;
        /// <summary>
        /// One lock object guards lazy creation of the instance and every feed-status and
        /// session-id change, exposed through the ApplicationLock property.
        /// </summary>
        private static object m_ApplicationLock = new object();

        // Declare events Queues
        private SubscriptionQueue<IApplicationCallback> LaunchImportCompleteQueue = new SubscriptionQueue<IApplicationCallback>("OnLaunchImportCompleted");
        /// <summary>
        /// Notified with the new feed status by _DispatchFeedStatusChange and flushed by
        /// pushNotifications.
        /// </summary>
        private SubscriptionQueue<IApplicationCallback> FeedStatusQueue = new SubscriptionQueue<IApplicationCallback>("OnFeedStatusChanged");
        /// <summary>
        /// Starts at eNoFeedSelected; setting closing to false brings it back to that value through
        /// setFeedStatus.
        /// </summary>
        private int feedStatus = (int)BribeRo.commonutils.CommonUtils.FeedStatus.eNoFeedSelected;
        private SubscriptionQueue<IApplicationCallback> ApplicationClosingQueue = new SubscriptionQueue<IApplicationCallback>("OnApplicationClosing");

        private object sessionLock = new object();

        /// <summary>
        /// -1 means no session; CheckForPreviouslyUpdatedProducts ignores -1 and 0, and
        /// setSessionID treats a previous -1 as the first run and falls back to the stored
        /// LastSessionId.
        /// </summary>
        private int sessionID = -1;
        /// <summary>
        /// Receives the new session id from _DispatchSessionIDChange and is flushed by
        /// pushNotifications.
        /// </summary>
        private SubscriptionQueue<IApplicationCallback> SessionChangedQueue = new SubscriptionQueue<IApplicationCallback>("OnSessionChanged");

        private string _screenName = string.Empty;

        private SubscriptionQueue<IApplicationCallback> subscriptionProcessedQueue = new SubscriptionQueue<IApplicationCallback>("OnSubscriptionsProcessed");

        private string status = string.Empty;

        /// <summary>
        /// -1 marks the EL version as not yet fetched; getELVersion fills it on first use.
        /// </summary>
        private int m_ELVersion = -1;

        /// <summary>
        /// Does no work; the three other singletons are created by InitAllServers, which Instance
        /// calls right after construction.
        /// </summary>
        protected ApplicationSingleton()
        {
        }

        /// <summary>
        /// Each line only reads an Instance property so that singleton gets constructed now, inside
        /// the lock held by the Instance getter; the locals themselves are never used.
        /// </summary>
        private static void InitAllServers()
        {
            // This assures the singleton is created in this context.
            var itemSingleton = ItemSingleton.Instance;

            var packageInfo = PackageInfoSingleton.Instance;

            var downloader = PackageDownloader.Instance;
        }

        public static bool closing
        {
            get => m_closing;

            // Setting true only stores the flag. Setting false also resets feed status and session
            // through their normal setters, so notifications go out only if those values actually
            // change.
            set
            {
                m_closing = value;
                if (!value)
                {
                    Instance.setFeedStatus((int)BribeRo.commonutils.CommonUtils.FeedStatus.eNoFeedSelected);
                    // setSessionID(-1) still runs the settings step, so LastSessionId is saved as
                    // -1, while CheckForPreviouslyUpdatedProducts returns at once for -1.
                    Instance.setSessionID(-1);
                }
            }
        }

        public static ApplicationSingleton Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two racing threads from both constructing one.
                if (m_Instance == null)
                {
                    lock (ApplicationLock)
                    {
                        if (m_Instance == null)
                        {
                            m_Instance = new ApplicationSingleton();
                            // Runs after m_Instance is assigned, so a call back into Instance from
                            // those constructors gets this object instead of recursing; lock is
                            // re-entrant on the same thread.
                            InitAllServers();
                        }
                    }
                }
                return m_Instance;
            }
        }

        /// <summary>
        /// Flushes only the feed-status, session and subscriptions-processed queues; the
        /// launch-import and closing queues are left out.
        /// </summary>
        internal void pushNotifications()
        {
            FeedStatusQueue.pushNotifications();
            SessionChangedQueue.pushNotifications();
            subscriptionProcessedQueue.pushNotifications();
        }

        /// <summary>
        /// Raised when the launch import process ends
        /// </summary>
        public event OnLaunchImportCompleted LaunchImportComplete;
        public delegate void OnLaunchImportCompleted(int status);

        /// <summary>
        /// Notifies for the result of the launch import process
        /// </summary>
        /// <param name="importStatus"></param>
        public void DispatchLaunchImportComplete(int importStatus)
        {
            // BeginInvoke queues the call on a thread-pool thread and returns at once; the
            // IAsyncResult is discarded and EndInvoke is never called.
            new OnLaunchImportCompleted(_DispatchLaunchImportComplete).BeginInvoke(importStatus, null, null);
        }

        private void _DispatchLaunchImportComplete(int importStatus)
        {
            Log4NetHelper.LogInstance.DebugFormat("_DispatchLaunchImportComplete, {0}", importStatus);
            if (LaunchImportComplete != null)
            {
                // If one handler of the multicast event throws, the later handlers in its
                // invocation list are skipped, but the queue below is still notified.
                try
                {
                    LaunchImportComplete(importStatus);
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Error($"{ex.Message} {importStatus}", ex);
                }
            }

            // Unlike the other queues, this one receives the current session id together with the
            // import status.
            LaunchImportCompleteQueue.notifyCallbacks(getSessionID(), importStatus);
        }

        /// <summary>
        /// Raised when LaunchTradingApp is invoked
        /// </summary>
        public event OnLaunchTradingApp TradingAppLaunched;
        public delegate void OnLaunchTradingApp(string[] appComponentsXml);

        /// <summary>
        /// Has no matching queue, so only in-process TradingAppLaunched handlers hear about the
        /// launch.
        /// </summary>
        private void DispatchLaunchTradingApp(string[] appComponentsXml)
        {
            new OnLaunchTradingApp(_DispatchLaunchTradingApp).BeginInvoke(appComponentsXml, null, null);
        }

        private void _DispatchLaunchTradingApp(string[] appComponentsXml)
        {
            Log4NetHelper.LogInstance.DebugFormat("_DispatchLaunchTradingApp, appComponentsXml: {0}", appComponentsXml);
            if (TradingAppLaunched != null)
            {
                Log4NetHelper.LogInstance.DebugFormat("Notifying local events for LaunchTradingApp , appComponentsXml : {0}", appComponentsXml);
                try
                {
                    TradingAppLaunched(appComponentsXml);
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Error($"{ex.Message} {appComponentsXml}", ex);
                }
            }
        }

        /// <summary>
        /// Launches a Trading Application of the group specified
        /// </summary>
        /// <param name="appComponentsXml"></param>
        public void LaunchTradingApp(string[] appComponentsXml)
        {
            // Returns before any handler runs, because dispatch goes through BeginInvoke.
            Log4NetHelper.LogInstance.InfoFormat("LaunchTradingApp, appComponentsXml: {0} ", appComponentsXml);
            DispatchLaunchTradingApp(appComponentsXml);
        }

        /// <summary>
        /// Raised when the feed status changes
        /// </summary>
        public event OnFeedStatusChanged FeedStatusChanged;
        public delegate void OnFeedStatusChanged(int feedStatus);

        private void DispatchFeedStatusChange(int newFeedStatus)
        {
            new OnFeedStatusChanged(_DispatchFeedStatusChange).BeginInvoke(newFeedStatus, null, null);
        }

        private void _DispatchFeedStatusChange(int newFeedStatus)
        {
            Log4NetHelper.LogInstance.DebugFormat("Status changed, newFeedStatus: {0}", newFeedStatus);
            if (FeedStatusChanged != null)
            {
                Log4NetHelper.LogInstance.DebugFormat("Notifying local events for Status changed, newFeedStatus: {0}", newFeedStatus);
                try
                {
                    FeedStatusChanged(newFeedStatus);
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Error($"{ex.Message} {newFeedStatus}", ex);
                }
            }

            // Runs even when the event has no handlers, so queued callbacks always get the new
            // status.
            FeedStatusQueue.notifyCallbacks(newFeedStatus);
        }

        public int getFeedStatus() => feedStatus;

        /// <summary>
        /// If the new status is different from the stored one notify its change
        /// </summary>
        /// <param name="newFeedStatus"></param>
        /// <returns>if session is no longer valid</returns>
        public bool setFeedStatus(int newFeedStatus)
        {
            // Stays false unless the feed becomes eOk and a SessionChangedCheckWorkArea handler
            // returns true.
            var sessionInvalid = false;
            // The unlocked comparison skips the lock when nothing changed; the repeat inside the
            // lock lets only one of several racing callers store and dispatch a given change.
            if (getFeedStatus() != newFeedStatus)
            {
                lock (ApplicationLock)
                {
                    if (getFeedStatus() != newFeedStatus)
                    {
                        feedStatus = newFeedStatus;
                        Log4NetHelper.LogInstance.InfoFormat("Feed status changed, newFeedStatus: {0} ", newFeedStatus);
                        // Consulted only when the new status is eOk. With several handlers, the
                        // delegate call returns the last handler's result. Example: status goes
                        // from eNoFeedSelected to eOk with session 42, so the handler gets 42 and
                        // its bool is returned.
                        if (SessionChangedCheckWorkArea != null)
                        {
                            if (feedStatus == (int)BribeRo.commonutils.CommonUtils.FeedStatus.eOk)
                                sessionInvalid = SessionChangedCheckWorkArea(sessionID);
                        }
                        // Called while the lock is held, but the handlers run later on a pool
                        // thread, possibly after the lock is released.
                        DispatchFeedStatusChange(newFeedStatus);
                    }
                }
            }
            return sessionInvalid;
        }

        /// <summary>
        /// Raised when the Application is closed with the Exit command
        /// </summary>
        public event delOnApplicationClosing ApplicationClosing;
        public delegate void delOnApplicationClosing();
        /// <summary>
        /// Unlike the other dispatchers this path is synchronous: event handlers and queued
        /// callbacks all run on the caller's thread before CloseApplication returns.
        /// </summary>
        public void CloseApplication()
        {
            DispatchApplicationClosing();
        }

        private void DispatchApplicationClosing()
        {
            _DispatchApplicationClosing();
        }

        private void _DispatchApplicationClosing()
        {
            Log4NetHelper.LogInstance.Debug("Notifying Application Closing ");
            if (ApplicationClosing != null)
            {
                Log4NetHelper.LogInstance.Debug("Notifying local events for Application Closing");
                try
                {
                    ApplicationClosing();
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Debug(ex.Message, ex);
                }
            }
            // Closing callbacks get no arguments, and this queue is not flushed by
            // pushNotifications.
            ApplicationClosingQueue.notifyCallbacks();
        }

        /// <summary>
        /// Raised when a session change is produced
        /// </summary>
        public event OnSessionChanged SessionChanged;
        public delegate void OnSessionChanged(int newID);

        public int getSessionID() => sessionID;

        private void DispatchSessionIDChange(int newID)
        {
            new OnSessionChanged(_DispatchSessionIDChange).BeginInvoke(newID, null, null);
        }

        private void _DispatchSessionIDChange(int newID)
        {
            Log4NetHelper.LogInstance.DebugFormat("Notifying Session Changed, newID: {0} ", newID);
            if (SessionChanged != null)
            {
                Log4NetHelper.LogInstance.DebugFormat("Notifying local events for Session Changed, new ID: {0} ", newID);
                try
                {
                    SessionChanged(newID);
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Debug($"{ex.Message} {newID}", ex);
                }
            }

            // Processes Windows messages waiting on the current thread, which here is the pool
            // thread running the asynchronous dispatch. It runs between the local handlers and the
            // queued callbacks.
            Application.DoEvents();

            SessionChangedQueue.notifyCallbacks(newID);
        }

        // Check Work Area before sessioning
        public event OnSessionInitCheckWorkArea SessionChangedCheckWorkArea;
        /// <summary>
        /// Its bool result becomes the "session invalid" value returned by setFeedStatus and
        /// setSessionID.
        /// </summary>
        public delegate bool OnSessionInitCheckWorkArea(int sessionId);

        public event OnNotifyNoSubscriptionsChanged SessionNoSubscriptionsChanged;
        public delegate bool OnNotifyNoSubscriptionsChanged(int sessionId);

        /// <summary>
        /// Stores the session and notifies of its change, if any
        /// </summary>
        /// <param name="id"></param>
        /// <returns>if the session is no longer active</returns>
        public bool setSessionID(int id)
        {
            // Returned unchanged if an exception is caught below, so callers see false unless the
            // work-area check already ran and returned true.
            var sessionInvalid = false;
            try
            {
                var previousSession = getSessionID();
                Log4NetHelper.LogInstance.DebugFormat("Previous session, {0} ", previousSession);
                Log4NetHelper.LogInstance.DebugFormat("Session has been set to {0}", id);
                // The same check, lock, check again pattern as setFeedStatus; an unchanged id does
                // no settings or folder work.
                if (previousSession != id)
                {
                    lock (ApplicationLock)
                    {
                        if (getSessionID() != id)
                        {
                            // Captures the in-memory id before it is overwritten; at this point it
                            // equals previousSession.
                            var previousSessionInDisk = sessionID;
                            // Assigned before the settings and folder work. An exception from
                            // reading or storing settings leaves the new id in memory, while the
                            // dispatch below is skipped.
                            sessionID = id;
                            Log4NetHelper.LogInstance.InfoFormat("Session has been changed to (for real), {0}", id);

                            if (SessionChangedCheckWorkArea != null)
                            {
                                // Same rule as setFeedStatus: the work area is checked only while
                                // the feed is eOk, using the new id.
                                if (feedStatus == (int)BribeRo.commonutils.CommonUtils.FeedStatus.eOk)
                                    sessionInvalid = SessionChangedCheckWorkArea(sessionID);
                            }

                            // Get settings before check for updates
                            var cfg = CommonUtils.ReadGlobalSetting();
                            // First time that the application runs, in development environment
                            if (previousSessionInDisk == -1)
                            {
                                // With no previous id in memory, the session saved by the last run
                                // is used instead. Example: LastSessionId 7 and new id 9 compare
                                // the product folders of sessions 7 and 9.
                                previousSessionInDisk = cfg.LastSessionId;
                            }
                            // Runs before the new id is saved, so the comparison uses the old
                            // LastSessionId. That method catches and logs its own exceptions.
                            CheckForPreviouslyUpdatedProducts(previousSessionInDisk, sessionID);
                            // Store GlobalSettings
                            cfg.LastSessionId = sessionID;
                            cfg.LastUpdated = DateTime.Now;
                            CommonUtils.StoreGlobalSetting(cfg);

                            // Local handlers and queue callbacks run later on a pool thread.
                            DispatchSessionIDChange(id);
                            Log4NetHelper.LogInstance.InfoFormat("Session change notification for '{0}' has been sent to subscribers", id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(ex.Message, ex);
            }
            return sessionInvalid;
        }

        /// <summary>
        /// Picks the highest version subfolder of a product folder and returns its number, or 0
        /// when there are no subfolders or the number does not parse.
        /// </summary>
        private int GetVersionFromFolderName(string productFolderName)
        {
            int v;
            // The longer version number is the higher one: Version 10 comes before Version 9
            var orderVersionDirs = Directory.GetDirectories(productFolderName).OrderByDescending(c => GetLastDirName(c).Split('_')[0].Length).ThenByDescending(c => c);
            var lastVersion = string.Empty;
            if (orderVersionDirs.Any())
                lastVersion = GetLastDirName(orderVersionDirs.FirstOrDefault());

            // Example: "Version 12_3" becomes "12_3", then "12" after the cut at '_', and parses
            // to 12.
            var versionNumber = lastVersion.Replace("Version ", string.Empty);
            var iChar = versionNumber.IndexOf('_');
            if (iChar > -1)
            {
                versionNumber = versionNumber.Substring(0, iChar);
            }
            // On failure TryParse leaves v at 0, so an empty or non-numeric name counts as version
            // 0.
            Int32.TryParse(versionNumber, out v);
            
            return v;
        }

        /// <summary>
        /// Returns the text after the last Path.DirectorySeparatorChar, or the whole string if
        /// there is none.
        /// </summary>
        private static string GetLastDirName(string fullName)
        {
            var dirName = fullName;
            var iChar = dirName.LastIndexOf(Path.DirectorySeparatorChar);
            if (iChar > -1)
            {
                dirName = dirName.Substring(iChar + 1);
            }
            return dirName;
        }

        /// <summary>
        /// Removes every occurrence of each session id's digits from the full paths, then
        /// intersects them, so two folders match when their paths differ only in those digits. Any
        /// matching digits inside a product name are removed too. Intersect yields each match once.
        /// </summary>
        private static IEnumerable<string> GetSharedProducts(int fromId, IEnumerable<string> subDirsFrom, int toId, IEnumerable<string> subDirsTo)
        {
            var fro = subDirsFrom.Select(itm => itm.Replace(fromId.ToString(System.Globalization.CultureInfo.InvariantCulture), string.Empty)).ToList();
            var to = subDirsTo.Select(itm => itm.Replace(toId.ToString(System.Globalization.CultureInfo.InvariantCulture), string.Empty)).ToList();
            return fro.Intersect(to);
        }

        private void CheckForPreviouslyUpdatedProducts(int lastSessionId, int sessionId)
        {
            // -1 and 0 both mean no usable session, and equal ids have nothing to copy.
            if (lastSessionId == -1 || sessionId == -1 || lastSessionId == 0 || sessionId == 0)
                return;

            if (lastSessionId == sessionId)
                return;

            try
            {
                var lastSessionFolder = DirectoryUtil.getSessionDirectory("Session", lastSessionId);
                // Uses the field rather than the parameter; at the one call site in setSessionID
                // they hold the same value.
                var sesionFolder = DirectoryUtil.getSessionDirectory("Session", sessionID);

                // A session that has no folder yet has no product to share
                var lastSessionProducts = Directory.Exists(lastSessionFolder) ? Directory.GetDirectories(lastSessionFolder) : new string[0];
                var sessionProducts = Directory.Exists(sesionFolder) ? Directory.GetDirectories(sesionFolder) : new string[0];

                var shared = GetSharedProducts(lastSessionId,
                    lastSessionProducts.ToList(), sessionId,
                    sessionProducts.ToList());
                foreach (var sharedProduct in shared)
                {
                    // The name comes from the stripped path returned by GetSharedProducts and is
                    // passed to getItemDirectory for both sessions.
                    var prod = GetLastDirName(sharedProduct);
                    var lastSessionName = DirectoryUtil.getItemDirectory("Session", lastSessionId, prod);
                    var actualSessionName = DirectoryUtil.getItemDirectory("Session", sessionId, prod);
                    var lastVer = GetVersionFromFolderName(lastSessionName);
                    var actualVer = GetVersionFromFolderName(actualSessionName);
                    // Copies only when the old session holds a strictly newer version. Example:
                    // last 12 and current 10 cause a copy; 10 and 12, or equal versions, leave the
                    // folder alone.
                    if (lastVer > actualVer)
                    {
                        var dir = new DirectoryInfo(actualSessionName);
                        if (dir.Exists)
                        {
                            // Deleted first because DirectoryCopy never overwrites: CopyTo with
                            // false throws IOException on an existing file.
                            dir.Delete(true);
                        }
                        DirectoryCopy(lastSessionName, actualSessionName, true);

                        // This is to copy the workspace according to the new version. The product name at this point is the only way to refer the sample workspace.
                        var verName = lastVer.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        var productName = ItemSingleton.Instance.GetVersionUniqueName(prod, verName);
                        var version = ItemSingleton.Instance.GetDirectoryOfVersionInfo(sessionId, prod, verName);

                        // Runs only after the folder copy succeeded. Its name and version both use
                        // the version number from the old session.
                        PackageDownloader.CopySampleWorkspace(productName, version);


                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop; products already copied stay copied, and
                // setSessionID goes on.
                Log4NetHelper.LogInstance.Error($"Error copying the newer product versions of session {lastSessionId} to {sessionId}", ex);
            }
        }

        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            var dir = new DirectoryInfo(sourceDirName);
            // Read before the Exists check. For a missing source, GetDirectories already throws
            // DirectoryNotFoundException, the same type thrown below.
            var dirs = dir.GetDirectories();

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            var files = dir.GetFiles();
            foreach (var file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, false);
            }

            // Recurses depth-first, creating each destination subfolder as it goes, with the same
            // copySubDirs value.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

        /// <summary>
        /// Gets the user screen name
        /// </summary>
        /// <returns></returns>
        public string getUserScreenName()
        {
            return _screenName;
        }


        /// <summary>
        /// Sets the user screen name
        /// </summary>
        /// <param name="screenName"></param>
        public void setUserScreenName(string screenName)
        {
            // Stored without a lock and without any event or queue notification.
            _screenName = screenName;
        }

        /// <summary>
        /// Gets the Group ID of the user
        /// </summary>
        /// <returns></returns>
        public int getUserGroupId()
        {
            return _groupId;
        }

        /// <summary>
        /// Sets the Group ID of the user
        /// </summary>
        /// <param name="groupId"></param>
        public void setUserGroupId(int groupId)
        {
            // Same as the screen name: no lock and no notification.
            _groupId = groupId;
        }

        /// <summary>
        /// Raised when the subscriptions are processed
        /// </summary>
        public event OnSubscriptionsProcessed SubscriptionsProcessed;
        public delegate void OnSubscriptionsProcessed();

        /// <summary>
        /// Logs and returns at once; subscribers run later on a pool thread.
        /// </summary>
        public void DispatchSubscriptionsProcessed()
        {
            Log4NetHelper.LogInstance.Info("Notifying Subscriptions processed");
            new OnSubscriptionsProcessed(_DispatchSubscriptionsProcessed).BeginInvoke(null, null);
        }

        /// <summary>
        /// Internal, so code in the same assembly can raise the notification synchronously instead
        /// of through BeginInvoke.
        /// </summary>
        internal void _DispatchSubscriptionsProcessed()
        {
            Log4NetHelper.LogInstance.Debug("Notifying Subscriptions processed ");
            if (SubscriptionsProcessed != null)
            {
                Log4NetHelper.LogInstance.Debug("Notifying local events for subscriptions processed");
                try
                {
                    SubscriptionsProcessed();
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Debug(ex.Message, ex);
                }
            }

            // Called with no arguments; also flushed by pushNotifications.
            subscriptionProcessedQueue.notifyCallbacks();
        }


        public string getStatus()
        {
            return status;
        }

        public void setStatus(string newStatus)
        {
            // Plain storage, read back through getStatus, with no notification.
            status = newStatus;
        }

        /// <summary>
        /// Raised when the Dashboard is to be shown or hidden
        /// </summary>
        public event delShowDashboard OnShowDashboard;
        public delegate void delShowDashboard(bool visible);

        /// <summary>
        /// Synchronous, with no queue, so only in-process OnShowDashboard handlers run, on the
        /// caller's thread.
        /// </summary>
        private void _DispatchShowDashboard(bool visible)
        {
            if (OnShowDashboard != null)
            {
                Log4NetHelper.LogInstance.DebugFormat("Notifying to show Dashboard, visible: {0} ", visible);
                try
                {
                    OnShowDashboard(visible);
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Debug("Error notifing the Dashboard.", ex);
                }
            }
        }

        public void showDashboard(bool visible)
        {
            _DispatchShowDashboard(visible);
        }

        /// <summary>
        /// Raised when the environment is not allowed for Free Trials
        /// </summary>
        public event delShowFreeTrialsEnvNotAllowWarning OnShowFreeTrialsEnvNotAllowWarning;
        public delegate void delShowFreeTrialsEnvNotAllowWarning(string itemName);

        public event delShowFreeTrialEndingWarning OnShowFreeTrialEndingWarning;
        public delegate void delShowFreeTrialEndingWarning(string itemName);
        /// <summary>
        /// Like the dashboard dispatch: synchronous, local handlers only, and exceptions logged at
        /// debug level.
        /// </summary>
        private void _DispatchShowFreeTrialsEnvNotAllowWarning(string itemName)
        {
            if (OnShowFreeTrialsEnvNotAllowWarning != null)
            {
                Log4NetHelper.LogInstance.Debug("Notifying to show Enviroment is not allowed for Free Trials " + itemName);
                try
                {
                    OnShowFreeTrialsEnvNotAllowWarning(itemName);
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Debug(ex.Message + " " + itemName, ex);
                }
            }
        }

        /// <summary>
        /// Same pattern as the environment warning: synchronous, local handlers only.
        /// </summary>
        private void _DispatchShowFreeTrialEndingWarning(string itemName)
        {
            if (OnShowFreeTrialEndingWarning != null)
            {
                Log4NetHelper.LogInstance.Debug("Notifying to show Free Trial is near end " + itemName);
                try
                {
                    OnShowFreeTrialEndingWarning(itemName);
                }
                catch (Exception ex)
                {
                    Log4NetHelper.LogInstance.Debug(ex.Message + " " + itemName, ex);
                }
            }
        }

        /// <summary>
        /// Runs the warning handlers on the caller's thread before returning.
        /// </summary>
        public void showFreeTrialsEnvNotAllowWarning(string itemName)
        {
            _DispatchShowFreeTrialsEnvNotAllowWarning(itemName);
        }

        public void showFreeTrialEndingWarning(string itemName)
        {
            _DispatchShowFreeTrialEndingWarning(itemName);
        }

        public int getELVersion()
        {
            // Cached after the first non-negative result; while the cached value is negative,
            // every call queries Interop again. There is no lock, so two threads may both query.
            if (m_ELVersion < 0)
            {
                var eLVersion = Interop.GetELVersion();
                // Convert.ToInt32 throws if the returned value cannot be converted, and
                // m_ElVersion is then left at -1.
                m_ELVersion = Convert.ToInt32(eLVersion);

                Log4NetHelper.LogInstance.DebugFormat("Current EL_Version: {0}", m_ELVersion);
            }

            return m_ELVersion;
        }

        /// <summary>
        /// Returns the same static object used by Instance, setFeedStatus and setSessionID.
        /// </summary>
        private static object ApplicationLock => m_ApplicationLock;
    }
}
