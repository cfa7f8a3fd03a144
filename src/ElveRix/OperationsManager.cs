/*
 * Coordinates the subscription scheduler, an optional HTTP command listener and per-session
 * migration and upgrade tracking. Construction subscribes to the application's session,
 * feed-status and work-area events. It also hands its upgrade-flag and "running" checks to the
 * item and package-info singletons as delegates. A session change stops the scheduler. For a
 * positive session it starts the HTTP dispatcher, then restarts the scheduler only if the feed
 * status is OK. A work-area check uses GetUpgradeFlags to decide whether to migrate or upgrade,
 * marks the session as in progress, and attaches handlers that clear the mark on the first
 * matching scheduler, downloader or item event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.quadaro.commons;
using BribeRo.commonutils;
using BribeRo.commonutils.subscriptions;
using BribeRo.datacontracts.subscriptions;
using BribeRo.serviceinterfaces.packageinfo;
using ElveRix.applications;
using ElveRix.HttpServer;
using ElveRix.packageProcess;
using ElveRix.subscriptions;
using QuadaRoNetworkLibrary;

namespace ElveRix
{
    public class OperationsManager
    {
        protected ApplicationSingleton app;
        public Schedueler scheduler = new Schedueler();

        /// <summary>
        /// Per-session flags; a session with no entry counts as false, and the Is* readers insert
        /// that false entry on first query.
        /// </summary>
        public Dictionary<int, bool> UpgradeInProgress = new Dictionary<int, bool>();
        public Dictionary<int, bool> MigrationInProgress = new Dictionary<int, bool>();
        private readonly HttpCommandDispatcher _httpDispatcher;
        /// <summary>
        /// Stays 0 unless the constructor receives a positive value; with 0, a positive web-service
        /// version never satisfies the "below migrate number" test in GetUpgradeFlags.
        /// </summary>
        private readonly int _migrateElNumber;
        private const int UpgradeorMigrateTimeout = 180000;
        private System.Threading.ManualResetEvent _syncEvent = new System.Threading.ManualResetEvent(false);

        public delegate void DelegateShowMigratingDialog(bool show);

        /// <summary>
        /// Invoked with true when a migration starts for the current session and with false when it
        /// ends.
        /// </summary>
        public DelegateShowMigratingDialog OnShowMigratingDialog;

        /// <summary>
        /// Reading has a side effect: an unseen session gets a false entry, so the dictionary gains
        /// one key per session ever queried.
        /// </summary>
        private bool IsUpgradeInProgress(int sessionId)
        {
            if (!UpgradeInProgress.ContainsKey(sessionId))
            {
                UpgradeInProgress.Add(sessionId, false);
            }

            return UpgradeInProgress[sessionId];
        }


        /// <summary>
        /// Inserts or overwrites, so callers need not check for the key first.
        /// </summary>
        private void SetUpgradeInProgress(int sessionId, bool val)
        {
            if (!UpgradeInProgress.ContainsKey(sessionId))
            {
                UpgradeInProgress.Add(sessionId, val);
            }
            else
            {
                UpgradeInProgress[sessionId] = val;
            }
        }

        private void SetMigrationInProgress(int sessionId, bool val)
        {
            if (!MigrationInProgress.ContainsKey(sessionId))
            {
                MigrationInProgress.Add(sessionId, val);
            }
            else
            {
                MigrationInProgress[sessionId] = val;
            }

        }

        private bool IsMigrationInProgress(int sessionId)
        {
            if (!MigrationInProgress.ContainsKey(sessionId))
            {
                MigrationInProgress.Add(sessionId, false);
            }

            return MigrationInProgress[sessionId];
        }

        /// <summary>
        /// Serializes app_SessionChanged, which runs both from session events and from feed-status
        /// events, so stop/start sequences do not interleave.
        /// </summary>
        private object lockSessionChanged = new object();

        /// <summary>
        /// Each setting is applied only when positive. The scheduler setters only accept smaller
        /// values, so timerFrequency 5 shortens the 15-minute default to 5 minutes, while 30 leaves
        /// it at 15. Init runs before the dispatcher is created.
        /// </summary>
        public OperationsManager(byte[] imgbytes, string ports, int timerFrequency, int migrateElNumber, int maxRetriesConfig)
        {
            Init();
            _httpDispatcher = new HttpCommandDispatcher(imgbytes, ports);

            if (timerFrequency > 0)
            {
                scheduler.Frequency = new TimeSpan(0, timerFrequency, 0);
            }

            if (migrateElNumber > 0)
            {
                _migrateElNumber = migrateElNumber;
            }

            if (maxRetriesConfig > 0)
            {
                scheduler.MaxRetries = maxRetriesConfig;
            }

        }

        /// <summary>
        /// No HTTP dispatcher is created here, so StartHttpCommandDispatcher and
        /// EndHttpCommandDispatcher do nothing, and _migrateElNumber stays 0.
        /// </summary>
        public OperationsManager()
        {
            Init();
        }

        /// <summary>
        /// Example: new-format setting, stored session positive, lastVersion 3, localVersion 5,
        /// wsVersion 5, migrate number 2, subscriptions present. Migrate is false because 5 is not
        /// below 2. Upgrade is true because 0 &lt; 3 &lt; 5. With lastVersion 0 instead, upgrade
        /// comes only from the fallback, which sets it when localVersion is below wsVersion.
        /// </summary>
        private void GetUpgradeFlags(int sessionId, out bool migrate, out bool upgrade)
        {
            bool newVersion;
            var ls = VersionUtils.ReadSetting(sessionId, out newVersion);

            var sessionIdSet = ls.SessionId > 0;

            var hasSubscriptions = ItemSingleton.Instance.SubscriptionsFoldersPresent(sessionId);

            //Version is integar...versiosn in the NEW el
            int wsVersion = 0;

            int localVersion = 0;
            int lastVersion = 0;


            // The stored last version is used only for a new-format setting and is clamped to at
            // least 0; otherwise it stays 0, which rules out the main upgrade rule below.
            if (newVersion)
            {
                lastVersion = ls.LastElversionNumber;
                if (lastVersion < 0)
                {
                    lastVersion = 0;
                }
            }

            upgrade = false;

            GeneralUtils.GetElVersions(sessionId, lastVersion, ref wsVersion, ref localVersion);

            // Migration requires subscription folders, plus either an old-format setting or a
            // nonzero web-service version below the configured migrate number.
            migrate = ((wsVersion != 0 && wsVersion < _migrateElNumber && hasSubscriptions) || (hasSubscriptions && !newVersion));

            // Upgrade excludes migration and needs a new-format setting, a positive stored session
            // ID, and a stored version that is positive and below the local version.
            upgrade = (!(migrate) && newVersion && sessionIdSet && lastVersion > 0 && lastVersion < localVersion && hasSubscriptions);
            // Fallback: when neither flag is set, any local version below the web-service version
            // still forces an upgrade, even without subscription folders.
            if (!migrate && !upgrade)
            {
                //We need to force an upgrade because the localVersion is bigger than the WS version. Maybe WS is not up to date yet and our attempting will download the updated EL
                if (localVersion < wsVersion)
                {

                    upgrade = true;
                }
            }

        }

        public void StartScheduler()
        {
            scheduler.Start();
        }


        /// <summary>
        /// The scheduler is always stopped first. It is restarted only for a positive session with
        /// an OK feed; otherwise it waits for app_FeedStatusChanged to report OK.
        /// </summary>
        private void app_SessionChanged(int sessionID)
        {
            lock (lockSessionChanged)
            {
                if (scheduler != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Stopping the scheduler due to session change, new sessionID: {0}", sessionID);
                    scheduler.Stop();
                }

                if (sessionID > 0 && scheduler != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Starting the scheduler due session change, new sessionID: {0}", sessionID);
                    StartHttpCommandDispatcher();
                    if (ApplicationSingleton.Instance.getFeedStatus() == (int)CommonUtils.FeedStatus.eOk)
                    {
                        scheduler.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Only the OK status acts: after a 500 ms pause it reruns the session-change logic for the
        /// current session, which restarts the scheduler. Other statuses leave the scheduler as it
        /// is.
        /// </summary>
        private void app_FeedStatusChanged(int feedStatus)
        {
            if (feedStatus == (int)CommonUtils.FeedStatus.eOk)
            {
                System.Threading.Thread.Sleep(500);
                Log4NetHelper.LogInstance.InfoFormat("Feed Status changed on the operation manager, feedStatus:{0} ", feedStatus);
                app_SessionChanged(ApplicationSingleton.Instance.getSessionID());
            }
        }

        /// <summary>
        /// Guarded by the "tsnotify" command name. Once it is registered, later session changes
        /// skip adding the command, the handler and Start again.
        /// </summary>
        private void StartHttpCommandDispatcher()
        {
            if (_httpDispatcher != null && !_httpDispatcher.CommandExists("tsnotify"))
            {
                _httpDispatcher.AddCommand(new HttpNotifyCommand());
                _httpDispatcher.RequestReceived += OnHttpRequestReceived;
                _httpDispatcher.Start();
            }
        }

        public void EndHttpCommandDispatcher()
        {
            if (_httpDispatcher != null)
            {
                _httpDispatcher.End();
            }
        }

        /// <summary>
        /// Any received request triggers an immediate scheduler run, in addition to the timer.
        /// </summary>
        private void OnHttpRequestReceived(object source, RequestEventArgs e)
        {
            Log4NetHelper.LogInstance.DebugFormat("Request from web page received");
            scheduler.Execute();
        }

        /// <summary>
        /// Failures are logged, not rethrown, so the object can exist with only some handlers and
        /// delegates attached.
        /// </summary>
        private void Init()
        {
            try
            {
                app = ApplicationSingleton.Instance;
                app.SessionChanged += new ApplicationSingleton.OnSessionChanged(app_SessionChanged);
                app.FeedStatusChanged += new ApplicationSingleton.OnFeedStatusChanged(app_FeedStatusChanged);
                app.SessionChangedCheckWorkArea += AppSessionChangedCheckWorkArea;

                // The singletons call back into this object's in-progress dictionaries through
                // these delegates.
                ItemSingleton.Instance.IsMigrationOrUpgradeRunning = IsMigrationOrUpgradeRunning;
                PackageInfoSingleton.Instance.IsMigrationOrUpgradeRunning = IsMigrationOrUpgradeRunning;
                ItemSingleton.Instance.RequestUpgradeFlags = GetUpgradeFlags;
                scheduler.OnNoSubscriptionReceivedForHttp += scheduler_OnNoSubscriptionReceivedForHttp;
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Error creating operation manager", ex);
            }
        }

        /// <summary>
        /// Schedueler raises this with 0 after a run in which the subscription count did not
        /// change.
        /// </summary>
        private void scheduler_OnNoSubscriptionReceivedForHttp(int subscs)
        {
            if (_httpDispatcher != null)
            {
                _httpDispatcher.OnSubscriptionRequestCompleted(subscs);
            }
        }

        public delegate bool DelegateMigrationOrUpgradeRunning(int sessionId);

        private bool IsMigrationOrUpgradeRunning(int sessionId)
        {
            return IsMigrationInProgress(sessionId) || IsUpgradeInProgress(sessionId);
        }



        /// <summary>
        /// Acts only when the session is still current, so a mark set for an earlier session stays
        /// true. It then asks package info for a new request.
        /// </summary>
        private void EndUpgrade(int sessionId, int status)
        {
            if (sessionId == ApplicationSingleton.Instance.getSessionID())
            {
                SetUpgradeInProgress(sessionId, false);

                PackageInfoSingleton.Instance.Request(sessionId, "Not Really Important");
            }
        }

        /// <summary>
        /// Same current-session guard as EndUpgrade. It also reports the status through
        /// DispatchLaunchImportComplete and hides the migrating dialog.
        /// </summary>
        private void EndMigration(int sessionId, int status)
        {
            if (sessionId == ApplicationSingleton.Instance.getSessionID())
            {
                SetMigrationInProgress(sessionId, false);
                ApplicationSingleton.Instance.DispatchLaunchImportComplete(status);

                PackageInfoSingleton.Instance.Request(sessionId, "Not Really Important");
                OnShowMigratingDialog(false);
            }
        }

        /// <summary>
        /// Marks the session only if it is current; a stale session ID leaves no mark.
        /// </summary>
        private void StartUpgrade(int sessionId)
        {
            if (sessionId == ApplicationSingleton.Instance.getSessionID())
            {
                SetUpgradeInProgress(sessionId, true);
            }
        }

        private void StartMigration(int sessionId)
        {
            if (sessionId == ApplicationSingleton.Instance.getSessionID())
            {
                SetMigrationInProgress(sessionId, true);
                OnShowMigratingDialog(true);
            }
        }

        /// <summary>
        /// Returns false at once while a migration or upgrade is marked for the session, without
        /// recomputing flags. Otherwise it returns whether either flag was set.
        /// </summary>
        private bool AppSessionChangedCheckWorkArea(int sessionId)
        {
            if (IsUpgradeInProgress(sessionId) || IsMigrationInProgress(sessionId))
            {
                return false;
            }

            bool migrate;
            bool upgrade;

            GetUpgradeFlags(sessionId, out migrate, out upgrade);
            if (migrate || upgrade)
            {
                // The handlers end this migration or upgrade once, in its session, and leave the events then
                PackageDownloader.delDownloadCompletedMigrated downloadCompleted = null;
                Schedueler.SubscriptionEvent noSubscriptionReceived = null;
                ItemSingleton.DelegateNoSubscriptionsChanged noSubscriptionsChanged = null;
                Schedueler.SubscriptionEvent subscriptionError = null;
                // The first event seen in the still-current session detaches all four handlers and
                // ends whichever operations were flagged. Events arriving after the session
                // changed are ignored, and the handlers stay attached.
                Action<int> end = status =>
                {
                    if (sessionId != ApplicationSingleton.Instance.getSessionID()) return;
                    PackageDownloader.Instance.OnDownloadCompletedMigrated -= downloadCompleted;
                    scheduler.OnNoSubscriptionReceived -= noSubscriptionReceived;
                    ItemSingleton.Instance.OnNoSubscriptionsChanged -= noSubscriptionsChanged;
                    scheduler.OnSubscriptionError -= subscriptionError;
                    if (migrate) EndMigration(sessionId, status);
                    if (upgrade) EndUpgrade(sessionId, status);
                };
                // The variables are declared null above so the end closure can capture them before
                // they are assigned. Completion-type events pass status 1, and an error passes 0.
                downloadCompleted = delegate { end(1); };
                noSubscriptionReceived = delegate { end(1); };
                noSubscriptionsChanged = delegate { end(1); };
                subscriptionError = delegate { end(0); };
                // The handlers are attached before the session is marked as started.
                PackageDownloader.Instance.OnDownloadCompletedMigrated += downloadCompleted;
                scheduler.OnNoSubscriptionReceived += noSubscriptionReceived;
                ItemSingleton.Instance.OnNoSubscriptionsChanged += noSubscriptionsChanged;
                scheduler.OnSubscriptionError += subscriptionError;

                if (migrate) StartMigration(sessionId);
                if (upgrade) StartUpgrade(sessionId);
            }

            return migrate || upgrade;
        }

    }
}
