/*
 * Downloads, unpacks and imports strategy packages when the item registry reports a version added
 * or updated, then tells subscribers how each import went. Registry events go to
 * AsynchProcessSubscription, which counts the job and runs ProcessPackage on a pool thread.
 * ProcessPackage either imports CAB files already on disk through needToDownload, or fetches a
 * package from the package service, writes it as response.cab and imports it through
 * SynchronizeEasyLanguage and ImportIntoWarehouse. Each step compares its session id with
 * lastSessionID and stops once they differ. Callback raises the completion events when the last
 * pending job ends.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using System.Windows.Forms;
using com.quadaro.commons;
using static com.quadaro.commons.Log4NetHelper;
using BribeRo;
using BribeRo.commonutils;
using BribeRo.commonutils.subscriptions;
using BribeRo.datacontracts.subscriptions;
using ElveRix.applications;
using ElveRix.subscriptions;
using QuadaRoNetworkLibrary;
using QuadaRoNetworkLibrary.EasyLanguage;
using QuadaRoNetworkLibrary.IO;
using TsShareNet;
using StrategyNetworkProxy.proxies.packageservice;

#endregion

namespace ElveRix.packageProcess
{
    /// <summary>
    /// Process-wide downloader reached through Instance; the constructor is protected so the
    /// registry and session event wiring happens exactly once, inside the Instance getter.
    /// </summary>
    public class PackageDownloader
    {
        #region events

        /// <summary>
        /// Raised with the version once its components are in the warehouse, either from CAB files
        /// already on disk (needToDownload) or after a fresh download (_ProcessPackage).
        /// </summary>
        public event VersionImportedDelegate OnVersionImportedEvent;
        /// <summary>
        /// Raised when a local or downloaded import fails, or when needToDownload hits a
        /// DirectoryNotFoundException; the version's status is set to Error on the import paths
        /// before or after this fires.
        /// </summary>
        public event VersionImportedDelegate OnVersionNotImportedEvent;
        /// <summary>
        /// Raised on a pool thread by TriggerFireConnectionIssue, so handlers that touch UI must
        /// marshal back to the UI thread themselves.
        /// </summary>
        public event FireConnectionIssueDelegate ActionFireConnectionIssue;

        #endregion

        #region const & variables

        /// <summary>
        /// Created lazily by the Instance getter under lockkey; stays null until the first access.
        /// </summary>
        protected static PackageDownloader m_Instance = null;
        protected static object lockkey = new object();
        /// <summary>
        /// Upper bound on FileNotReadyFault polls in getPackageItem before it gives up and returns
        /// null.
        /// </summary>
        const int MaxRetries = 5;
        /// <summary>
        /// File name the downloaded package bytes are written to inside the version directory; an
        /// existing file of that name is overwritten.
        /// </summary>
        const string STR_Responsecab = "response.cab";

        /// <summary>
        /// Number of ProcessPackage jobs started by AsynchProcessSubscription whose Callback has
        /// not yet run; incremented and decremented under counterLock.
        /// </summary>
        private static int counter = 0;
        /// <summary>
        /// Set when any finished job reports a status change; Callback ORs each result into it and
        /// clears it only when it raises OnDownloadCompleted, so a change in an earlier batch can
        /// carry into the next one if no handler is attached.
        /// </summary>
        private static bool notificationNedeed = false;
        /// <summary>
        /// Session the downloader currently works for; every long step compares its own session id
        /// to this and abandons the work when a session change has moved it on.
        /// </summary>
        private int lastSessionID = -1;

        /// <summary>
        /// Guards counter and the completion sequence in Callback; it is per instance while counter
        /// itself is static, which works because only the singleton instance uses it.
        /// </summary>
        private object counterLock = new object();

        #endregion

        /// <summary>
        /// Protected so callers go through Instance and get the wired singleton.
        /// </summary>
        protected PackageDownloader() { }

        /// <summary>
        /// Double-checked creation: the outer null test avoids taking the lock on every access, the
        /// inner test stops two threads that both saw null from creating two instances and
        /// subscribing twice.
        /// </summary>
        public static PackageDownloader Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    lock (lockkey)
                    {
                        if (m_Instance == null)
                        {
                            m_Instance = new PackageDownloader();
                            // Added and updated versions start processing; removal is subscribed
                            // but its handler does nothing.
                            ItemSingleton singleton = ItemSingleton.Instance;
                            singleton.VersionDownloadAdded += new ItemSingleton.VersionDownload(m_Instance.VersionAdded);
                            singleton.VersionDowloadRemoved += new ItemSingleton.VersionDownload(m_Instance.VersionRemoved);
                            singleton.VersionDownloadUpdated += new ItemSingleton.VersionDownload(m_Instance.VersionUpdated);

                            // Keeps lastSessionID in step with the application so in-flight work
                            // for an older session can bail out.
                            ApplicationSingleton.Instance.SessionChanged += new ApplicationSingleton.OnSessionChanged(m_Instance.Instance_SessionChanged);

                            // Seeds lastSessionID from the current session; until the first
                            // SessionChanged event it stays -1 only if this line never ran.
                            m_Instance.lastSessionID = ApplicationSingleton.Instance.getSessionID();
                        }
                    }
                }
                return m_Instance;
            }
        }

        private int getLastSessionID()
        {
            return this.lastSessionID;
        }

        /// <summary>
        /// Only records the new id; work already running notices the change at its next session
        /// comparison rather than being cancelled here.
        /// </summary>
        private void Instance_SessionChanged(int newID)
        {
            this.lastSessionID = newID;
        }


        public delegate void FireConnectionIssueDelegate(string message);

        /// <summary>
        /// Returns at once and raises ActionFireConnectionIssue on a pool thread through
        /// BeginInvoke, so a slow handler does not stall the download path that called it.
        /// </summary>
        public void FireConnectionIssue(String message)
        {
            new FireConnectionIssueDelegate(this.TriggerFireConnectionIssue).BeginInvoke(message, null, null);
        }

        /// <summary>
        /// Runs on the pool thread started by FireConnectionIssue; any exception from a handler is
        /// logged here and goes no further, since nothing waits on the asynchronous call.
        /// </summary>
        void TriggerFireConnectionIssue(String message)
        {
            try
            {
                LogInstance.Debug("Display connection issue dialog");
                //dispatch event
                if (this.ActionFireConnectionIssue != null)
                {
                    this.ActionFireConnectionIssue(message);
                }
            }
            catch (Exception ex)
            {
                LogInstance.Error(ex.Message, ex);
            }
        }

        //same object with different values to the one a the agent webservice list to be aynchronous processing
        private void AsynchProcessSubscription(int sessionId, Strategy version)
        {
            //only if the status is new
            if (version.StatusValue.Equals(VersionStatus.New) || version.StatusValue.Equals(VersionStatus.Error))
            {
                //keep track, before the processing can end
                lock (counterLock)
                {
                    // Counted before the asynchronous call starts so Callback cannot see counter
                    // reach zero while this job is still queued.
                    counter++;
                }
                ProcessingPackage postDelegate = new ProcessingPackage(this.ProcessPackage);
                // Passes the delegate itself as AsyncState so Callback can call EndInvoke on it
                // and read ProcessPackage's bool result.
                postDelegate.BeginInvoke(sessionId, version, new AsyncCallback(this.Callback), postDelegate);
                LogInstance.DebugFormat("Version: {0}, Counter{1}",version.Name, counter);
            }
            else
            {
                //when the as already has been imported, we still want to Uncheck the Processing indicator
                Dictionary<string, Item> itemsForSession = ItemSingleton.Instance.getItems(sessionId);
                if (itemsForSession != null)
                {
                    // A dictionary search with FirstOrDefault yields a default pair with a null
                    // key when nothing matches, which the IsNullOrEmpty check below treats as not
                    // found.
                    KeyValuePair<string, Item> item = itemsForSession.FirstOrDefault(i => i.Key == version.ItemName);
                    if (!String.IsNullOrEmpty(item.Key))
                    {
                        // Clears the flag for versions whose status is neither New nor Error,
                        // since no ProcessPackage job will run to clear it.
                        item.Value.Processing = false;
                    }
                }
            }
        }

        /// <summary>
        /// Signature of ProcessPackage, used only to run it asynchronously with BeginInvoke and
        /// collect its result in Callback.
        /// </summary>
        private delegate bool ProcessingPackage(int sessionID, Strategy version); // delegate declaration

        public delegate void delDownloadCompleted();
        /// <summary>
        /// Raised by Callback once the pending count reaches zero and at least one job changed a
        /// version's status; the workarea is marked ready right after.
        /// </summary>
        public event delDownloadCompleted OnDownloadCompleted;

        public delegate void delDownloadCompletedMigrated();
        /// <summary>
        /// Raised just before OnDownloadCompleted, and only when OnDownloadCompleted also has a
        /// handler.
        /// </summary>
        public event delDownloadCompletedMigrated OnDownloadCompletedMigrated;
       
        public delegate void delDownloadStep();
        /// <summary>
        /// Raised once per finished job while the pending count is above zero, before the count is
        /// decremented.
        /// </summary>
        public event delDownloadCompleted OnDownloadStep;

        /// <summary>
        /// Completion handler for every ProcessPackage job, running on the pool thread that
        /// finished it. Example: two versions queued give counter 2; the first callback fires
        /// OnDownloadStep and drops it to 1; the second fires it again and drops it to 0, and if
        /// either job returned true the migrated and completed events follow.
        /// </summary>
        public void Callback(IAsyncResult ar)
        {
            ProcessingPackage del = (ProcessingPackage)ar.AsyncState;
            // EndInvoke returns the job's result; the OR keeps the flag true once any job in the
            // batch has changed a status.
            notificationNedeed = del.EndInvoke(ar) || notificationNedeed;

            // Cheap check before locking; the same test is repeated inside the lock because
            // another callback may have decremented in between.
            if (counter > 0)
            {
                lock (counterLock)
                {
                    if (counter > 0)
                    {
                        if (this.OnDownloadStep != null)
                        {
                            this.OnDownloadStep();
                        }

                        counter--;
                        LogInstance.Debug("pending download " + counter);

                        if (counter == 0 && notificationNedeed)
                        {
                           
                            // Without a completion handler the flag is left set and the workarea
                            // is not marked ready here.
                            if(this.OnDownloadCompleted != null)
                            {
                                ////used by ELStarter to shutdown quadaro
                                notificationNedeed = false;

                                // Runs synchronously on this pool thread while counterLock is
                                // still held, so other callbacks wait through the following sleep
                                // as well.
                                if(this.OnDownloadCompletedMigrated != null)
                                {
                                    ////Added this event for sync SignalCube migrations on EL Starter
                                    this.OnDownloadCompletedMigrated();
                                    //trying to keep the thread alive long enough for the event handler to run sync to completion in calling thread
                                    System.Threading.Thread.Sleep(3000);
                                }                                

                                // Raised after the flag is cleared, so a handler that queues new
                                // downloads starts a fresh batch.
                                this.OnDownloadCompleted();
                                // Marks the workarea ready only after both completion events have
                                // returned.
                                ItemSingleton.Instance.SetELWorkareaReady();

                                LogInstance.Info("the request for download has finished");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updated versions go through the same path as new ones; AsynchProcessSubscription decides
        /// from the status whether anything runs.
        /// </summary>
        private void VersionUpdated(int sessionID, Item sender, Strategy version)
        {
            AsynchProcessSubscription(sessionID, version);
        }

        /// <summary>
        /// Subscribed by Instance but intentionally inert, so removing a version leaves its files
        /// on disk.
        /// </summary>
        private void VersionRemoved(int sessionID, Item sender, Strategy version)
        {
            //nothing for now, keep files aside.
        }

        /// <summary>
        /// Entry point for versions the registry adds; runs on the thread that raised the registry
        /// event.
        /// </summary>
        private void VersionAdded(int sessionID, Item sender, Strategy version)
        {
            AsynchProcessSubscription(sessionID, version);
        }

        //if the version is imported or there is a new workspace, return false
        internal bool needToDownload(int sessionID, Strategy version)
        {
            bool needDownload = true;
            try
            {
                //If is on AWBase, ignore it
                if (version.StatusID == 3)//AWBase
                {
                    // Status id 3 is marked Imported straight away without looking at the version
                    // directory.
                    ItemSingleton.Instance.UpdateStatus(version, VersionStatus.Imported);
                    needDownload = false;
                }
                else
                {
                    // Always COPY Workspaces in our repository
                    CopySampleWorkspace(version);

                    // Directory.Exists is tested first because GetFiles throws on a missing
                    // directory; a missing directory therefore means a download is needed.
                    bool existCabToImport = Directory.Exists(version.Directory) && Directory.GetFiles(version.Directory, "*.cab").Length > 0;
                    if (existCabToImport)
                    {
                        // True only when every component the version lists is absent from the
                        // registry's missing set; a version with no component list counts as not
                        // imported.
                        if (AreComponentsAlreadyImported(version, ItemSingleton.Instance.missingComponents))
                        {
                            ItemSingleton.Instance.UpdateStatus(version, VersionStatus.Imported);
                            needDownload = false;
                        }
                        else
                        {
                            // Only New versions are imported from local CABs; an Error version
                            // with missing components keeps needDownload true and is fetched
                            // again.
                            if (version.StatusValue.Equals(VersionStatus.New))
                            {
                                // Starts true, so if the session has moved on the version is still
                                // reported Imported without any import running.
                                bool successfullyImported = true;

                                if (sessionID.Equals(getLastSessionID()))
                                {
                                    SynchronizeEasyLanguage(sessionID, version, ref successfullyImported);
                                    
                                }

                                // Set before the result is checked: a failed local import is
                                // reported as Error rather than triggering a download.
                                needDownload = false;

                                if (successfullyImported)
                                {
                                    ItemSingleton.Instance.UpdateStatus(version, VersionStatus.Imported);
                                    OnVersionImportedEvent?.Invoke(version);
                                }
                                else
                                {
                                    ItemSingleton.Instance.UpdateStatus(version, VersionStatus.Error);
                                    OnVersionNotImportedEvent?.Invoke(version);
                                }
                            }
                        }
                    }
                }
            }
            catch (DirectoryNotFoundException e)
            {
                // A missing directory part way through the checks means a fresh download, after
                // warning and raising the not-imported event.
                needDownload = true;
                string message = "Cannot check version: " + version.Name + ". Check there is a .CAB file in " + version.Directory;
                LogInstance.Warn(message, e);
                OnVersionNotImportedEvent?.Invoke(version);
            }
            return needDownload;
        }

        /// <summary>
        /// Thin pass-through to the shared signature builder; the result is the key looked up in
        /// the registry's missing-components set.
        /// </summary>
        internal static string getComponentSignature(Component component)
        {
            return CommonUtils.getComponentSignature(component);
        }
        
        /// <summary>
        /// Treats a version as imported when its own directory holds components.xml or, failing
        /// that, when any other subdirectory of the item's directory does. Example: with item
        /// directory holding v1 (with components.xml) and v2 (without), checking v2 returns true
        /// via v1.
        /// </summary>
        private bool AreComponentsAlreadyImportedForProduct(Strategy version, HashSet<string> listMissingComponents)
        {
            bool componentsFound = false;
            //the component is imported if the directory exist and has already the components.
            //components are not always available with product, so considering the XML we could miss some directories imported.
            //we decided to use components.xml
            //as the control of a version succesfully imported previosuly 

            //second approach to imported version is to check components.xml with current files
            //just the component with serilization are going to be in this xml
            //so if the ones with no serilization are missing we are going to redpownload each time.
            componentsFound = Directory.GetFiles(version.Directory, "components.xml").Length > 0;

            if (!componentsFound)
            {
                //third approch is to look for a previous version has already imported
                //the componentes alreade in ./components
                string[] subdirs = Directory.GetDirectories(version.Item.Directory);

                // Excludes the version's own directory, already checked above, and yields one bool
                // per sibling directory.
                var prevcomps = from subdir in subdirs
                                where subdir != version.Directory
                                let possiblyComponentsXml = Directory.GetFiles(subdir, "components.xml")
                                select (possiblyComponentsXml.Length > 0);

                return prevcomps.Any(prevcomp => prevcomp);
            }
            return componentsFound;
        }

        /// <summary>
        /// Returns true only when the version directory has at least one CAB file, the version has
        /// a non-empty component list, and no component's signature is in the missing set; the
        /// first missing signature stops the loop.
        /// </summary>
        private bool AreComponentsAlreadyImported(Strategy version, HashSet<string> ListMissingComponents)
        {
            bool componentsFound = false;
            //the component is imported if the directory exist and has already the components.
            if (Directory.GetFiles(version.Directory, "*.cab").Length > 0)
            {               
                if (version.Components != null && version.Components.Count > 0)
                {
                    componentsFound = true;
                    foreach (Component comp in version.Components)
                    {
                        string signature = getComponentSignature(comp);
                        if (ListMissingComponents.Contains(signature))
                        {
                            componentsFound = false;
                            break;
                        }
                    }
                }                
            }
            return componentsFound;
        }

        /// <summary>
        /// Fetches a package from the package service for one strategy id and returns null on any
        /// failure, leaving the caller to treat null as fatal. With the sync setting on it tries a
        /// single full-package call first and falls back to the request-and-poll path if that call
        /// throws.
        /// </summary>
        private PackageItem getPackageItem(int strategyId)
        {
            PackageItem ret = null;
            try
            {
                try
                {
                    PackageRequest request = new PackageRequest();

                    request.StrategyID = strategyId;
                    request.ELVersion = ApplicationSingleton.Instance.getELVersion();

                    int sessionId = ApplicationSingleton.Instance.getSessionID();

                    //Get package info from config, related informtion for JIRA ticket:EMT-118
                    bool syncPackageInfo = false;
                    // Convert.ToBoolean accepts only true or false here, in any letter case; any
                    // other text throws FormatException, which the catch below logs, and the
                    // method returns null.
                    String packageInfo = ApplicationSettings.getApplicationSetting("SyncPackageInfo");

                    if(!String.IsNullOrEmpty(packageInfo))
                    {
                        syncPackageInfo = Convert.ToBoolean(packageInfo);
                    }
                    
                                      
                    //Executing condition of sync package info from config file with thoughput improvment
                    if(syncPackageInfo)
                    {
                        try
                        { 
                            // Returning inside the outer try skips the polling path entirely when
                            // the full package arrives.
                            return com.quadaro.strategynetwork.proxies.packageservice.PackageServiceClient.getInstance(sessionId).getFullPackage(request);
                        }
                        catch(Exception e1){
                            // Reported asynchronously through FireConnectionIssue, then execution
                            // falls through to the polling path.
                            FireConnectionIssue(string.Format("{0} {1}", e1.Message, e1.StackTrace));
                            LogInstance.Error(e1.Message, e1);
                        }
                    }

                    //Getting requested guid from webservice
                    Guid packageRequestGuid = com.quadaro.strategynetwork.proxies.packageservice.PackageServiceClient.getInstance(sessionId).startDownloadingPackage(request).UUID;
                    // Gives the server a second before the first poll.
                    Thread.Sleep(1000);

                    //Processing file as what comes
                    int retries = 0;
                    // Loops until a package arrives or MaxRetries is reached. Example: five
                    // FileNotReadyFaults each asking for two seconds mean about ten seconds of
                    // waiting after the first second, then ret stays null.
                    while (ret == null && retries < MaxRetries)
                    {
                        try
                        {
                            ret = com.quadaro.strategynetwork.proxies.packageservice.PackageServiceClient.getInstance(sessionId).getPackage(packageRequestGuid);
                        }
                        catch (FaultException<FileNotReadyFault> fr)
                        {
                            LogInstance.Warn(fr.Message);
                            ret = null;
                            retries++;
                            // The wait comes from the fault's detail, so the server sets the
                            // polling interval.
                            Thread.Sleep((int)fr.Detail.WaitForNextAttempt.TotalMilliseconds);
                        }
                        catch (Exception exe)
                        {
                            LogInstance.Error(exe.Message, exe);
                            // Any other error ends polling at once by jumping the counter to the
                            // limit, leaving ret null.
                            retries = MaxRetries;
                        }

                    }
                }
                catch (Exception e)
                {
                    LogInstance.Error("Error downloading package for " + strategyId, e);
                }
            }
            catch (Exception ex)
            {
                LogInstance.Error(ex.Message, ex);
            }
            return ret;
        }

        //lock for Verifing the execution of the same version
        private static Dictionary<int, Strategy> inExecution = new Dictionary<int, Strategy>();
        private static object lockInExecution = new object();

        /// <summary>
        /// Runs one asynchronous job for a version and returns true only when _ProcessPackage
        /// changed its status; duplicates, versions not in New or Error, versions handled locally
        /// by needToDownload and failures all return false. The item's Processing flag is cleared
        /// on every path.
        /// </summary>
        protected bool ProcessPackage(int sessionId, Strategy version)
        {
            try
            {
                lock (lockInExecution)
                {
                    // A second request for a strategy already being processed is dropped, not
                    // queued.
                    if (inExecution.ContainsKey(version.StrategyID))
                    {
                        version.Item.Processing = false;
                        return false;
                    }
                    else
                    {
                        inExecution.Add(version.StrategyID, version);
                    }
                }

                try
                {
                    if (version.StatusValue.Equals(VersionStatus.New) || version.StatusValue.Equals(VersionStatus.Error))
                    {
                        if (needToDownload(sessionId, version))
                        {
                            // Done before the download so the version's component DLL paths are
                            // set to absolute ones up front.
                            VersionUtils.UpdateDllPath(true, version.Directory, version.Components);
                            bool changed = _ProcessPackage(sessionId, version);
                            version.Item.Processing = false;

                            return changed;
                        }
                    }
                }
                finally
                {
                    // Always releases the strategy id, even when the import throws, so the next
                    // add or update for it can run.
                    lock (lockInExecution)
                    {
                        if (inExecution.ContainsKey(version.StrategyID))
                        {
                            inExecution.Remove(version.StrategyID);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logged only; the job still reaches Callback with false.
                LogInstance.Fatal("Error processing package.", e);
            }

            // Make sure we clear this flag...
            version.Item.Processing = false;

            // We dont need to notify anything...
            return false;
        }

        /// <summary>
        /// Downloads the package to response.cab in the version directory, imports it and records
        /// the outcome, returning whether the status moved. Example: New to Imported returns true;
        /// New to Error returns true; Error to Error returns false; a session that is already stale
        /// on entry leaves the status untouched and returns false.
        /// </summary>
        protected bool _ProcessPackage(int sessionID, Strategy version)
        {
            VersionStatus prevStatus = version.StatusValue;
            VersionStatus actualStatus = prevStatus;

            // Nothing runs, not even the Processing status, when the session changed after the job
            // was queued.
            if (sessionID.Equals(getLastSessionID()))
            {
                Item item = version.Item;

                try
                {
                    ItemSingleton.Instance.UpdateStatus(version, VersionStatus.Processing);

                    PackageItem packageItem = getPackageItem(version.StrategyID);

                    // Turns the null that getPackageItem returns on any fetch failure into the
                    // Error path below.
                    if (packageItem == null)
                    {
                        throw new CriticalException("No package was downloaded " + version.Name);
                    }

                    //Get PACKAGE from server
                    string baseFile = Path.Combine(version.Directory, STR_Responsecab);

                    //Dispatch the write
                    if (!Directory.Exists(version.Directory))
                    {
                        Directory.CreateDirectory(version.Directory);
                    }

                    //Set PACKAGE as current version.
                    File.WriteAllBytes(baseFile, packageItem.Content);

                    //Version changed, we don't need to continue
                    if (sessionID.Equals(getLastSessionID()))
                    {
                        ItemSingleton.Instance.UpdateStatus(version, VersionStatus.Downloaded);
                        LogInstance.DebugFormat("Sending Message Importing {0}:{1}", version.Name, VersionStatus.Downloaded.ToString());

                        //Version changed, we don't need to continue
                        if (sessionID.Equals(getLastSessionID()))
                        {
                            // Starts false so that an import skipped by a session change counts as
                            // a failure and reaches the Error path through the exception below.
                            bool successfullyImported = false;
                            SynchronizeEasyLanguage(sessionID, version, ref successfullyImported);
                            if (!successfullyImported)
                            {
                                throw new CriticalException("The package could not be imported " + version.Name);
                            }
                            actualStatus = VersionStatus.Imported;
                            LogInstance.DebugFormat("Sending Message Ready {0}:{1}", version.Name, VersionStatus.Imported.ToString());

                            //update status
                            ItemSingleton.Instance.UpdateStatus(version, actualStatus);

                            if (OnVersionImportedEvent != null)
                            {
                                //Notify downloaded version
                                LogInstance.DebugFormat("Notify {0}:{1}", version.Name, VersionStatus.Imported.ToString());
                                OnVersionImportedEvent(version);
                            }                          

                            // Called only after the status and event have been updated for a
                            // successful import.
                            new Import().ImportELISDone();
                        }
                    }                  

                }
                catch (Exception e)
                {
                    // Every failure in download, write or import lands here, so the return value
                    // reports a change from the previous status to Error.
                    actualStatus = VersionStatus.Error;

                    if (OnVersionNotImportedEvent != null)
                    {
                        OnVersionNotImportedEvent(version);
                    }

                    ItemSingleton.Instance.UpdateStatus(version, VersionStatus.Error);

                    LogInstance.Error("Error processing the package ", e);
                }
            }
            return prevStatus != actualStatus;
        }

        
        #region Sample Workspaces

        /// <summary>
        /// Builds the workspace file name from the decorated version name and the current session
        /// id. Example: session 42 gives the decorated name followed by _42; the same name in
        /// another session points to a different file.
        /// </summary>
        protected static string GetSampleWorkspaceName(string versionName)
        {
            return GeneralUtils.CreateDecoratedPathNameEx(versionName) + "_" + ApplicationSingleton.Instance.getSessionID().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same name as the string overload but built from the version's own name; the session id
        /// is formatted with the current culture here.
        /// </summary>
        protected static string GetSampleWorkspaceName(Strategy version)
        {
            return GeneralUtils.CreateDecoratedPathNameEx(version.Name) + "_" + ApplicationSingleton.Instance.getSessionID();
        }

        /// <summary>
        /// Destination path of the sample workspace in the workspaces folder, with the .tsw
        /// extension added; the file may not exist yet.
        /// </summary>
        public static string GetSampleWorkspaceFullPath(string versionName)
        {
            string workareaFolder = QuadaRoEnvironment.GetFolderPath(SpecialFolder.TSWorkspaces);
            string fileName = GetSampleWorkspaceName(versionName) + ".tsw";

            return Path.Combine(workareaFolder, fileName);
        }

        public static string GetSampleWorkspaceFullPath(Strategy version)
        {
            string workareaFolder = QuadaRoEnvironment.GetFolderPath(SpecialFolder.TSWorkspaces);
            string fileName = GetSampleWorkspaceName(version) + ".tsw";
            
            return Path.Combine(workareaFolder, fileName);
        }

        /// <summary>
        /// True only when the copy already exists in the workspaces folder, not when the version
        /// merely ships one.
        /// </summary>
        public static bool HasWorkspace(Strategy targetVersion)
        {
            return File.Exists(GetSampleWorkspaceFullPath(targetVersion));
        }

        /// <summary>
        /// Sample workspaces and MHT files are expected in a Workspaces subfolder of the version
        /// directory.
        /// </summary>
        protected static string GetSampleWorkspaceOriginalLocation(Strategy version)
        {
            return Path.Combine(version.Directory, "Workspaces");
        }

        protected static string GetSampleWorkspaceOriginalLocation(string versionDirectory)
        {
            return Path.Combine(versionDirectory, "Workspaces");
        }

        /// <summary>
        /// Copy sample workspace, and mht if any, from receives versionDirectory to ELW Workspaces Folder
        /// </summary>
        public static bool CopySampleWorkspace(string versionName, string versionDirectory)
        {
            // Becomes true when a .tsw file is found in the source folder, whether or not it had
            // to be copied.
            bool copied = false;

            try
            {
                // Ensure that the folder exists in case first time copying a sample workspace in this session.
                string workspaceFolder = QuadaRoEnvironment.GetFolderPath(SpecialFolder.TSWorkspaces);
                if (!Directory.Exists(workspaceFolder))
                {
                    Directory.CreateDirectory(workspaceFolder);
                }
                string workspaceDestFullPath = PackageDownloader.GetSampleWorkspaceFullPath(versionName);
                string samplesLocationDir = GetSampleWorkspaceOriginalLocation(versionDirectory);

                if (Directory.Exists(samplesLocationDir))
                {
                    string[] workspaces = Directory.GetFiles(samplesLocationDir, "*.tsw");
                    if (workspaces.Length > 0)
                    {
                        // Only the first .tsw file is used; others in the folder are ignored.
                        string workspaceOriginalPath = workspaces[0];

                        // An existing copy is never overwritten, so a user's edits to the copied
                        // workspace survive later calls.
                        if (!File.Exists(workspaceDestFullPath))
                        {
                            File.Copy(workspaceOriginalPath, workspaceDestFullPath);
                        }

                        copied = true;
                    }

                    // Now copy MHTML file, if any
                    string[] sourceMhts = Directory.GetFiles(samplesLocationDir, "*.mht");
                    // The MHT file keeps its own name and is copied only if none with that name
                    // exists yet; its presence does not affect the return value.
                    if (sourceMhts.Length > 0)
                    {
                        string sourceMhtFile = sourceMhts[0];
                        string mhtFileName = Path.GetFileName(sourceMhtFile);
                        string mhtDestFullPath = Path.Combine(workspaceFolder, mhtFileName);

                        if (!File.Exists(mhtDestFullPath))
                        {
                            File.Copy(sourceMhtFile, mhtDestFullPath);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Logged and rethrown, so callers see the failure.
                LogInstance.Error("Error copying sample workspace for " + versionName, e);
                throw e;
            }
            return copied;
        }

        /// <summary>
        /// Copy sample workspace, and mht if any, from version directory to ELW Workspaces Folder
        /// </summary>
        public static bool CopySampleWorkspace(Strategy version)
        {
            // Same steps as the path-based overload, using the version's directory and name;
            // returns false when there is no Workspaces folder or it holds no .tsw file.
            bool copied = false;

            try
            {
                // Ensure that the folder exists in case first time copying a sample workspace in this session.
                string workspaceFolder = QuadaRoEnvironment.GetFolderPath(SpecialFolder.TSWorkspaces);
                if (!Directory.Exists(workspaceFolder))
                {
                    Directory.CreateDirectory(workspaceFolder);
                }
                string workspaceDestFullPath = PackageDownloader.GetSampleWorkspaceFullPath(version);
                string samplesLocationDir = GetSampleWorkspaceOriginalLocation(version);

                if (Directory.Exists(samplesLocationDir))
                {
                    string[] workspaces = Directory.GetFiles(samplesLocationDir, "*.tsw");
                    if (workspaces.Length > 0)
                    {
                        string workspaceOriginalPath = workspaces[0];

                        if (!File.Exists(workspaceDestFullPath))
                        {
                            File.Copy(workspaceOriginalPath, workspaceDestFullPath);
                        }

                        copied = true;
                    }
                    // Now copy MHTML file, if any
                    string[] sourceMhts = Directory.GetFiles(samplesLocationDir, "*.mht");
                    if (sourceMhts.Length > 0)
                    {
                        string sourceMhtFile = sourceMhts[0];
                        string mhtFileName = Path.GetFileName(sourceMhtFile);
                        string mhtDestFullPath = Path.Combine(workspaceFolder, mhtFileName);                        

                        if (!File.Exists(mhtDestFullPath))
                        {
                            File.Copy(sourceMhtFile, mhtDestFullPath);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                LogInstance.Error("Error copying sample workspace for " + version.StrategyID, e);
                // Rethrown, so callers such as needToDownload and SynchronizeEasyLanguage abort on
                // a copy failure.
                throw e;
            }
            return copied;
        }

        /// <summary>
        /// Unpacks the version's CAB files, imports the result into the warehouse and copies the
        /// sample workspace, reporting success through wasImported. A stale session leaves
        /// wasImported as the caller set it; an import failure sets it false without throwing; a
        /// missing CAB file or an unpack failure throws.
        /// </summary>
        internal void SynchronizeEasyLanguage(int sessionID, Strategy version, ref bool wasImported)
        {
            try
            {
                if (sessionID.Equals(getLastSessionID()))
                {
                    // Checked once outside the lock and again inside it, because a concurrent call
                    // on the same version may have consumed the CABs or the session may have moved
                    // while waiting.
                    if (AreThereCABFilesToImport(version))
                    {
                        // Locking on the version object serialises concurrent imports of the same
                        // version while letting different versions proceed.
                        lock (version)
                        {
                            //Version changed, we don't need to continue
                            if (sessionID.Equals(getLastSessionID()))
                            {
                                if (AreThereCABFilesToImport(version))
                                {
                                    DirectoryInfo dirInfo = new DirectoryInfo(version.Directory);
                                    // Every file in the version directory is handed to
                                    // ProcessCabFiles, not only the .cab files.
                                    FileInfo[] fileCAB = dirInfo.GetFiles();

                                    try
                                    {
                                        NetworkDirectory.ProcessCabFiles(fileCAB, version.Directory);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Logs using the first file in the directory as the name.
                                        LogInstance.Error("Error opening the cab " + fileCAB[0].FullName, ex);
                                        throw ex;
                                    }

                                    try
                                    {
                                        //Version changed, we don't need to continue
                                        if (sessionID.Equals(getLastSessionID()))
                                        {
                                            ImportIntoWarehouse(sessionID, version);
                                            ItemSingleton.Instance.setComponent(sessionID, version);

                                            wasImported = true;
                                        }
                                        else
                                        {
                                            // Exits without setting wasImported; the lock on the
                                            // version is released by the lock statement.
                                            return;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // An import failure is reported through the flag instead
                                        // of an exception, so the caller picks the Error status.
                                        wasImported = false;
                                        LogInstance.Error("Error importing to the warehouse " + fileCAB[0].FullName, ex);
                                    }

                                    //Some errors could occur about file in use
                                    if (wasImported && sessionID.Equals(getLastSessionID()))
                                    {
                                        //copying sample workspace
                                        CopySampleWorkspace(version);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Reached only when the first CAB check finds none; a CAB that disappears
                        // between the two checks inside the lock is skipped quietly instead.
                        throw new CriticalException("Cab files have been removed from the original location");
                    }
                }
            }
            catch (Exception e)
            {
                LogInstance.Error("Error synchronizing easylanguage", e);
                throw e;
            }
        }

        /// <summary>
        /// Open the strategy using its sample workspace. Recopies it first to avoid any problems
        /// </summary>
        public static void OpenSampleWorkspace(Strategy version)
        {
            bool copying = true;
            string destination = GetSampleWorkspaceFullPath(version);

            if (!File.Exists(destination))
            {
                copying = CopySampleWorkspace(version);
            }

            if (copying)
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo(destination);
                    Process.Start(psi);
                }
                catch (Exception e)
                {
                    LogInstance.Error(e.Message,e);
                }
            }
        }

        /// <summary>
        /// Directory.GetFiles throws DirectoryNotFoundException when the version directory does not
        /// exist, so callers get an exception rather than false.
        /// </summary>
        internal static bool AreThereCABFilesToImport(Strategy version)
        {
            return Directory.GetFiles(version.Directory, "*.cab").Length > 0;
        }

        #endregion

        /// <summary>
        /// Handler signature for the imported and not-imported events; the handler receives the
        /// version whose status was just set.
        /// </summary>
        public delegate void VersionImportedDelegate(Strategy version);

        public delegate void OnRemovePreviousComponentsDelegate(List<Component> current, List<Component> previous);
        /// <summary>
        /// Declared for subscribers, but the removal path below calls VersionUtils directly and
        /// does not raise it.
        /// </summary>
        public event OnRemovePreviousComponentsDelegate RemovePreviousAts;

        /// <summary>
        /// Starts the removal on a pool thread and returns; previous comes first and current second
        /// all the way through to VersionUtils.RemovePreviousComponents.
        /// </summary>
        public void DispatchRemovePreviousComponents(List<Component> previous, List<Component> current)
        {
            LogInstance.Info("Removing Previous Components");
            new OnRemovePreviousComponentsDelegate(this._RemovePreviousComponents).BeginInvoke(previous, current, null, null);
        }

        void _RemovePreviousComponents(List<Component> previousStrategy, List<Component> currentStrategy)
        {
            VersionUtils.RemovePreviousComponents(true, previousStrategy, currentStrategy);
        }

        #region data importing

        /// <summary>
        /// Imports each .eld file under the version's Program folder, records the resulting
        /// components on the version and on disk, rewrites their paths, version, subscription name
        /// and strategy id, then removes the previous imported version's components and
        /// directories. Any failed .eld aborts the rest and the exception is rethrown to the
        /// caller.
        /// </summary>
        public void ImportIntoWarehouse(int sessionID, Strategy version)
        {
            //Version changed, we don't need to continue
            if (sessionID.Equals(getLastSessionID()))
            {
                //Version changed, we don't need to continue
                lock (lockImport)
                {
                    if (sessionID.Equals(getLastSessionID()))
                    {
                        //Using this instead of StrategyDirectory
                        string programDir = Path.Combine(version.Directory, "Program");
                        try
                        {
                            // Throws DirectoryNotFoundException when Program is missing, which the
                            // dedicated catch below turns into a warning and rethrows.
                            string[] fileEld = Directory.GetFiles(programDir, "*.eld");
                            List<Component> components = new List<Component>();
                            Import import = new Import();
                            foreach (string file in fileEld)
                            {

                                // The second argument is passed as false for every file; results
                                // accumulate into one component list across all .eld files.
                                Import.ImportResult result = import.ImportELIS(Path.GetFullPath(file), false);

                                if (result.Success)
                                {
                                    foreach (Import.IMPEXPITEM item in result.items)
                                    {
                                        Component comp = new Component();
                                        comp.whType = item.WHType;
                                        comp.name = item.Name;
                                        comp.ProgId = item.ProgId;
                                        components.Add(comp);
                                    }
                                    LogInstance.Info(string.Format("{0} imported for {1}", result.items.Count, version.Name));

                                }
                                else
                                {
                                    // Importing EasyLanguage failed.
                                    string msg = string.Format("Error in ImportELIS. No components imported for: {0} EL message:{1}", version.Name, result.Message);
                                    LogInstance.Error(msg);
                                    // A failure message is logged before this throw, since the
                                    // exception itself carries no text.
                                    throw new Exception();
                                }
                            }
                            // With no components imported, nothing is serialised or rewritten and
                            // no earlier version is removed.
                            if (components.Count > 0)
                            {
                                version.Components = components;
                                //serialiaze
                                VersionUtils.SerializeComponents(version.Directory, components);

                                try
                                {
                                    //update .eld dll to absolute path so they can be separated by version,
                                    VersionUtils.UpdateDllPath(true, version.Directory, components);
                                    //update the binary version
                                    VersionUtils.UpdateBinaryVersion(true, version.Number, components);
                                    //update subscription name so it is possible to use the same element with different subscriptions
                                    VersionUtils.UpdateSubscriptionName(true, version.Item.Name, components);
                                    //update strategy id number
                                    VersionUtils.UpdateStrategyID(true, version.StrategyID.ToString(), components);

                                    //call the remove
                                    Strategy previousStrategy = version.Item.Versions.OrderByDescending(c => c.StrategyID)
                                                                                .Where(c => c.StatusValue.Equals(VersionStatus.Imported))
                                                                                .Take(1)
                                                                                .SingleOrDefault();
                                    if (previousStrategy != null)
                                    {
                                        DispatchRemovePreviousComponents(previousStrategy.Components, components);
                                    }
                                }
                                finally
                                {
                                    // Runs even when a rewrite step throws, so older version
                                    // directories under the item are removed either way, keeping
                                    // only the current version's directory.
                                    GeneralUtils.CollectGarbage();
                                    DirectoryUtil.RemovePreviousVersionDirectories(version.Item.Directory, version.Directory);
                                }
                            }
                        }
                        catch (DirectoryNotFoundException eNotFound)
                        {
                            string message = string.Format("Can not check version: {0}. Check there is an .eld file in {1}", version.Name, programDir);
                            LogInstance.Warn(message, eNotFound);
                            throw eNotFound;

                        }
                        catch (Exception e)
                        {
                            LogInstance.Error("Error importing into the warehouse", e);
                            throw e;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Serialises ImportIntoWarehouse calls; it is an instance field, which covers all callers
        /// because only the singleton is created.
        /// </summary>
        object lockImport = new object();
        #endregion
    }
}
