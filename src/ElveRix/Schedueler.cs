/*
 * Runs the periodic subscription check. A System.Timers timer calls Execute at Frequency
 * intervals, 15 minutes by default, and Start makes one immediate call. Execute skips non-positive
 * sessions and allows one run at a time through isExecuting and a lock. On the first successful
 * run per session it also checks the work area. GetSubscriptionInformation then processes
 * subscriptions and raises events for empty results, receipt and errors. Frequency and MaxRetries
 * can only be lowered.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Linq;
using System.IO;
using com.quadaro.commons;
using ElveRix.packageProcess;
using ElveRix.applications;
using ElveRix.subscriptions;
using TsShareNet;
using ElveRix.Logging;
using QuadaRoNetworkLibrary;
using BribeRo.datacontracts.enumerations;
using BribeRo.datacontracts.subscriptions;
using BribeRo.commonutils.subscriptions;
using BribeRo.serviceinterfaces.packageinfo;
using QuadaRoNetworkLibrary.DelegateUtils;


namespace ElveRix
{
    /// <summary>
    /// Scheduler takes care of communicating with the service
    /// </summary>
    public class Schedueler
    {
        protected System.Timers.Timer OperationTimer;
        /// <summary>
        /// Read without the lock as a fast path in Execute and checked again inside the lock.
        /// </summary>
        protected bool isExecuting;

        //Timer interval
        private TimeSpan _mFrequency = new TimeSpan(0, 15, 0);

        //Events
        public delegate void SubscriptionReceived();
        public delegate void SusbcriptionsResponseDelegate();
        public delegate void UserPromptError(string caption, string content, string advancedContent);
        public delegate void SubscriptionEvent();
        public delegate void SubscriptionEventForHttp(int subscs);
        public delegate void DownloadEvent();

        public event UserPromptError OnUserPromptError = null;
        public event SubscriptionEvent OnNoSubscriptionReceived = null;
        public event SubscriptionEventForHttp OnNoSubscriptionReceivedForHttp = null;
        public event SubscriptionEvent OnSubscriptionReceived = null;
        public event SubscriptionEvent OnSubscriptionError = null;
        public event DownloadEvent OnDownload = null;

        public int Retries { get; set; } = -1;

        /// <summary>
        /// Read only when StartTimer builds a timer, so a new value applies on the next Start.
        /// </summary>
        public TimeSpan Frequency
        {
            get { return _mFrequency; }
            set
            {
                //Only shorten the interval because if the amibroker computer cannot 
                //talk to the server and shortens the interval we don't want to 
                //shorten the setting 
                if (value < _mFrequency)
                    _mFrequency = value;

            }
        }



        /// <summary>
        /// The default is 60*24*2 = 2880. The setter only lowers it and mirrors it to
        /// ItemSingleton.MaxRetries: setting 100 applies in both places, and a later 200 is
        /// ignored.
        /// </summary>
        private int _mMaxRetries = 60 * 24 * 2;
        public int MaxRetries
        {
            get { return _mMaxRetries; }
            set
            {
                if (value < _mMaxRetries)
                {
                    _mMaxRetries = value;
                    ItemSingleton.MaxRetries = _mMaxRetries;
                }
            }
        }

        public EFeedStatus FeedStatus
        {
            get
            {
                return (EFeedStatus)ApplicationSingleton.Instance.getFeedStatus();
            }
        }

        private object keylock = new object();

        /// <summary>
        /// Used by Execute as a before/after snapshot to detect whether a run changed the item
        /// count.
        /// </summary>
        public int GetSubscriptionsCount()
        {
            return ItemSingleton.Instance.getCurrentItems().Count();
        }
        public void Start()
        {
            StartTimer();
        }

        private int GetNumRetries(int sessionId)
        {
            return VersionUtils.ReadSetting(sessionId).NumRetries;
        }
        /// <summary>
        /// Read-modify-write of the stored per-session setting; it also stamps the session ID into
        /// the setting.
        /// </summary>
        private void SetNumRetries(int sessionId, int val)
        {
            var setting = VersionUtils.ReadSetting(sessionId);
            setting.SessionId = sessionId;
            setting.NumRetries = val;
            VersionUtils.StoreSetting(sessionId, setting);
        }

        /// <summary>
        /// Starts the Schedueler timer.     
        /// </summary>
        protected void StartTimer()
        {
            //Set up timer.  We will check the web server for files on the timer interval
            OperationTimer = new System.Timers.Timer();
            // The interval is in milliseconds; the 15-minute default gives 900000.
            OperationTimer.Interval = Frequency.TotalMilliseconds;
            // Elapsed fires repeatedly on pool threads, so runs can overlap with HTTP-triggered
            // ones; Execute's guard handles this.
            OperationTimer.AutoReset = true;
            OperationTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.TimerEventHandler);
            OperationTimer.Start();

            //Initial call before the timer handler
            Execute();
        }

        /// <summary>
        /// Disposes and clears the timer, so the next Start builds a fresh one; calling it when
        /// already stopped does nothing.
        /// </summary>
        public void Stop()
        {
            if (OperationTimer == null) return;
            OperationTimer.Stop();
            OperationTimer.Dispose();
            OperationTimer = null;
        }


        /// <summary>
        /// Deletes the sample workspaces.
        /// </summary>
        public void DeleteSampleWorkspaces()
        {
            //Set the directory
            string strFinalLocation = QuadaRoEnvironment.GetFolderPath(SpecialFolder.MyWorkspaces);

            //Get the file list
            string[] strFileList = Directory.GetFiles(strFinalLocation, "*.tsw");

            //Loop through the file list
            foreach (string strFileName in strFileList)
            {
                //Check to see if the file exists
                if (File.Exists(strFileName))
                {
                    // Each delete has its own try block, so one failure is logged without stopping
                    // the loop. Only .tsw names containing "( Version" are removed.
                    try
                    {
                        //Check to see if it is a sample file
                        if (strFileName.IndexOf("( Version") > -1)
                        {
                            //Delete it  
                            File.Delete(strFileName);
                        }
                    }
                    catch (Exception exDel)
                    {
                        //Log the error
                        Log4NetHelper.LogInstance.Error("Error deleting Sample Workspace", exDel);
                    }
                }
            }

            //Get the file list
            strFileList = Directory.GetFiles(strFinalLocation, "*.mht");

            //Loop through the file list
            foreach (string strFileName in strFileList)
            {
                //Check to see if the file exists
                if (File.Exists(strFileName))
                {
                    // Unlike the .tsw pass, every .mht file in the folder is deleted.
                    try
                    {
                        File.Delete(strFileName);
                    }
                    catch (Exception exDel)
                    {
                        //Log the error
                        Log4NetHelper.LogInstance.Error("Error deleting .MHT file", exDel);
                    }
                }
            }
        }

        /// <summary>
        /// The result is not used here. Clearing the flag stops Execute from queueing further
        /// asynchronous calls.
        /// </summary>
        private void GetStatusReasonsList()
        {
            ItemSingleton.Instance.getAllStatuses();
            needToUpdateStatusReasonsDefinitions = false;
        }

        /// <summary>
        /// Per session. It becomes true only after a run in which GetSubscriptionInformation did
        /// not throw; until then every run calls CheckELWorkarea first.
        /// </summary>
        protected Dictionary<int, bool> HasEverConnectedToWebServices = new Dictionary<int, bool>();

        /// <summary>
        /// Executes the ws call to retrieve the list of subscriptions, 
        /// Downloads packages if they are missing.
        /// </summary>
        public void Execute()
        {
            // Without a positive session there is nothing to query, so the run ends before any
            // flag or event is touched.
            int currentSessionId = ApplicationSingleton.Instance.getSessionID();
            if (currentSessionId <= 0)
            {
                Log4NetHelper.LogInstance.Debug($"Executing Session < 0={currentSessionId}");
                return;
            }
            try
            {
                Log4NetHelper.LogInstance.Debug($"Scheduler execution on Session {currentSessionId}");
                Log4NetHelper.LogInstance.Debug($"Feed Status : " + this.FeedStatus);
                Log4NetHelper.LogInstance.Debug($"Executing {isExecuting.ToString()} Session:{currentSessionId} Status:{ApplicationSingleton.Instance.getFeedStatus()}");

                int subscriptionsBefore = GetSubscriptionsCount();
                int subscriptionsAfter = 0;

                if (!isExecuting)
                {
                    lock (keylock)
                    {
                        Log4NetHelper.LogInstance.Debug($"Executing {isExecuting.ToString()} Session:{currentSessionId} Status:{ApplicationSingleton.Instance.getFeedStatus()}");
                        // Checked again under the lock, because another thread may have started a
                        // run between the first check and acquiring the lock.
                        if (!isExecuting)
                        {
                            isExecuting = true;
                            try
                            {
                                //10/2019 CHeck the element 
                                var conectionAlive = HasEverConnectedToWebServices.ContainsKey(currentSessionId) && HasEverConnectedToWebServices[currentSessionId];
                                if (!conectionAlive)
                                {
                                    ItemSingleton.Instance.CheckELWorkarea();
                                }

                                Log4NetHelper.LogInstance.Debug("Start - Checking for subscriptions");

                                //  Attempt to get the list of stasus reason definitions;                                

                                if (needToUpdateStatusReasonsDefinitions)
                                {
                                    // Runs asynchronously on the delegate's BeginInvoke, so a slow
                                    // status fetch does not delay the subscription request.
                                    new NoParameter(GetStatusReasonsList).BeginInvoke(null, null);
                                }

                                //Notify the statusbar that we are processing might be used later to covert status bar color to yellow or others colors. 
                                new StatusInformation(StatusInformation.StatusInformationType.Processing);


                                //Attempts to get the subscriptions from WCF
                                Log4NetHelper.LogInstance.Debug("Attempting to acquire subscription list...");

                                // A fresh snapshot is taken inside the lock, since items may have
                                // changed while waiting for it.
                                subscriptionsBefore = GetSubscriptionsCount();

                                GetSubscriptionInformation(currentSessionId);

                                Log4NetHelper.LogInstance.Debug("End - Checking for subscriptions");

                                subscriptionsAfter = GetSubscriptionsCount();

                                //Notify the statusbar that we are done processing subscriptions and packages have started processing, already notified automatically in the downloader.
                                new StatusInformation(StatusInformation.StatusInformationType.Info);
                                Log4NetHelper.LogInstance.Debug("Subscriptions received.");

                                if (HasEverConnectedToWebServices.ContainsKey(currentSessionId))
                                {
                                    HasEverConnectedToWebServices[currentSessionId] = true;
                                }
                                else
                                {
                                    HasEverConnectedToWebServices.Add(currentSessionId, true);
                                }

                            }
                            finally
                            {
                                // Runs even when an exception occurs. Events fire only when the
                                // count is unchanged: 3 before and 3 after fires them, 0 before
                                // and 2 after does not. An exception after a snapshot of 3 leaves
                                // the after count at 0, so nothing fires.
                                isExecuting = false;
                                //To process all downloads of the first fetch only when we have good subscriptions.
                                if (subscriptionsBefore == subscriptionsAfter)
                                {
                                    if (ItemSingleton.Instance.OnSubscriptionProcessed != null)
                                    {
                                        ItemSingleton.Instance.OnSubscriptionProcessed();
                                    }

                                    if (OnNoSubscriptionReceivedForHttp != null)
                                    {
                                        OnNoSubscriptionReceivedForHttp(0);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors reach here from GetSubscriptionInformation's rethrow or from the
                // work-area check. The user prompt and alert status are raised only when a prompt
                // handler is attached. OnSubscriptionError then lets OperationsManager end a
                // pending migration or upgrade with status 0.
                Log4NetHelper.LogInstance.Error("Error attempting to execute scheduler", ex);

                try
                {

                    if (OnUserPromptError != null)
                    {
                        OnUserPromptError("Connection Problem", "There is a problem connection to QuadaRo TradingApp Store.  Please check that you are online and that your firewall settings allow access to QuadaRo TradingApp Store.", ex.ToString());
                        StatusInformation status = new StatusInformation(StatusInformation.StatusInformationType.Alert, "Connection Problem");
                        status.Content = ElveRix.Properties.Settings.Default.connectionErrorMessage;
                        status.Error = ex.ToString();
                    }

                    if (OnSubscriptionError != null)
                    {
                        //Fire event notifying our client of the error
                        OnSubscriptionError();
                    }
                }
                catch (Exception exNotify) { Log4NetHelper.LogInstance.Error("Error notifying user of error", exNotify); }

                //Release execution lock
                isExecuting = false;
            }
        }


        public bool ShowPromptSignup
        {
            get { return m_ShowPromptSignup; }
            set { m_ShowPromptSignup = value; }
        }

        /// <summary>
        /// Starts true and is cleared after the first empty result while a prompt handler is
        /// attached, so the sign-up prompt shows at most once per instance.
        /// </summary>
        private bool m_ShowPromptSignup = true;
        /// <summary>
        /// Session IDs whose subscription request is in flight; it has its own lock, separate from
        /// subslock.
        /// </summary>
        private HashSet<int> _requestSubscription = new HashSet<int>();

        private bool requestSubscription(int sessionID)
        {
            lock (_requestSubscription)
            {
                return _requestSubscription.Contains(sessionID);
            }
        }

        private void setRequestSubscription(int sessionID)
        {
            lock (_requestSubscription)
            {
                if (!_requestSubscription.Contains(sessionID))
                {
                    _requestSubscription.Add(sessionID);
                }
            }
        }

        private void resetRequestSubscription(int sessionID)
        {
            lock (_requestSubscription)
            {
                if (_requestSubscription.Contains(sessionID))
                {
                    _requestSubscription.Remove(sessionID);
                }
            }
        }

        protected bool needToUpdateStatusReasonsDefinitions = true;

        /// <summary>
        /// Static, so it is shared across all Schedueler instances; requests from different
        /// schedulers are serialized.
        /// </summary>
        private static object subslock = new object();
        /// <summary>
        /// Returns early, without requesting, if any item of the session is still Processing.
        /// Otherwise it marks the session, processes subscriptions, and raises either the
        /// empty-result events or fetches status reasons synchronously. It then notifies receipt in
        /// both cases. Sessions 0 and -1 are marked and unmarked but not processed.
        /// </summary>
        public void GetSubscriptionInformation(int sessionId)
        {
            Dictionary<string, Item> dict = ItemSingleton.Instance.getItems(sessionId);
            if (dict != null)
            {

                foreach (KeyValuePair<string, Item> entry in dict)
                {
                    if (entry.Value.Processing)
                    {
                        Log4NetHelper.LogInstance.InfoFormat(
                            string.Format("*****WAITING to FINISH importing product {0}. Status: {1}",
                            entry.Value.Name, entry.Value.Status));
                        return;
                    }
                }
            }
            if (!requestSubscription(sessionId))
            {
                lock (subslock)
                {
                    if (!requestSubscription(sessionId))
                    {
                        setRequestSubscription(sessionId);
                        try
                        {
                            if (sessionId != -1 && sessionId != 0)
                            {
                                try
                                {
                                    // Clears the static flag that PackageInfoServer checks before
                                    // delivering tokens.
                                    PackageInfoSingleton.IsUpdateInProgress = false;
                                    ItemSingleton.Instance.processSubscriptionInformation();
                                    if (GetSubscriptionsCount() == 0)
                                    {
                                        if (OnUserPromptError != null)
                                        {
                                            // The sign-up prompt shows only while ShowPromptSignup
                                            // is true, and the flag is cleared whenever a prompt
                                            // handler is attached.
                                            if (ShowPromptSignup)
                                            {
                                                OnUserPromptError("No subscriptions found", "Please visit http://store.example to subscribe.", null);
                                            }
                                            ShowPromptSignup = false;
                                        }

                                        if (OnNoSubscriptionReceived != null)
                                        {
                                            OnNoSubscriptionReceived();
                                        }

                                    }
                                    else
                                    {
                                        //It pull status when we have at least one subscription
                                        GetStatusReasonsList();
                                    }
                                    NotifySubscriptionsReceived();
                                }
                                catch (Exception ex)
                                {
                                    Log4NetHelper.LogInstance.Error("Error retrieving subscription list", ex);
                                    // Rethrown so Execute's outer catch raises the user prompt and
                                    // OnSubscriptionError.
                                    throw;
                                }
                            }
                        }
                        finally
                        {
                            // The session is always unmarked, even after an error, so the next
                            // timer run can request again.
                            resetRequestSubscription(sessionId);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Notifies the rest of the object that subscriptions have received from the server.
        /// </summary>
        protected void NotifySubscriptionsReceived()
        {
            if (OnSubscriptionReceived != null)
            {
                //Fire event notifying our client of new subscriptions
                OnSubscriptionReceived();
            }
        }


        //*********************************************************************************
        //   Events
        //*********************************************************************************
        private void TimerEventHandler(object sender, ElapsedEventArgs e)
        {
            //Call into our execute operation
            Execute();
        }


    }
}
