/*
 * Starts the agent and keeps it running until Ctrl+C. Start configures logging and reads the image
 * and the numeric limits from appSettings into an OperationsManager. It then hooks the events of
 * the operations manager, the downloader and the singletons to log lines, and initialises the
 * services. Main blocks on an event that the Ctrl+C handler sets, then shuts down by closing the
 * services before ending the HTTP dispatcher.
 */
using System;
using System.IO;
using System.Threading;
using BribeRo.serviceinterfaces.packageinfo;
using com.quadaro.commons;
using ElveRix.applications;
using ElveRix.packageProcess;
using ElveRix.subscriptions;
using log4net.Config;

namespace ElveRix
{
    internal static class Program
    {
        /// <summary>
        /// Serves the platform's plug-ins until Ctrl+C
        /// </summary>
        private static void Main()
        {
            OperationsManager operationsManager = Start();

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
            {
                // Cancelling keeps the process from terminating on Ctrl+C, so WaitOne returns and
                // the shutdown steps below run.
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();

            Log4NetHelper.LogInstance.Info("Closing the agent");
            ServicesLoader.CloseAll();
            operationsManager.EndHttpCommandDispatcher();
        }

        internal static OperationsManager Start()
        {
            // Configured first so that the log calls below reach the appenders.
            XmlConfigurator.Configure();

            // Throws if notify.gif is missing next to the executable, so the agent does not start
            // without it.
            byte[] image = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "notify.gif"));
            // getApplicationSetting gives null for a missing key, and int.Parse then throws, as it
            // does for a non-number, so start-up fails in either case.
            OperationsManager operationsManager = new OperationsManager(image,
                ApplicationSettings.getApplicationSetting("HttpPorts"),
                int.Parse(ApplicationSettings.getApplicationSetting("TimerFrequency")),
                int.Parse(ApplicationSettings.getApplicationSetting("MigrateELNumber")),
                int.Parse(ApplicationSettings.getApplicationSetting("MaxRetries")));
            operationsManager.OnShowMigratingDialog = show => Log4NetHelper.LogInstance.InfoFormat("Migrating dialog {0}", show ? "shown" : "hidden");
            PackageDownloader.Instance.OnDownloadCompleted += () => Log4NetHelper.LogInstance.Info("Downloads completed");
            ApplicationSingleton.Instance.OnShowDashboard += visible => Log4NetHelper.LogInstance.InfoFormat("Dashboard {0}", visible ? "shown" : "hidden");
            ApplicationSingleton.Instance.OnShowFreeTrialsEnvNotAllowWarning += itemName => Log4NetHelper.LogInstance.InfoFormat("Free trials are not allowed in this environment: {0}", itemName);
            ApplicationSingleton.Instance.OnShowFreeTrialEndingWarning += itemName => Log4NetHelper.LogInstance.InfoFormat("Free trial ending soon: {0}", itemName);
            operationsManager.scheduler.OnUserPromptError += (caption, content, advancedContent) => Log4NetHelper.LogInstance.InfoFormat("{0}: {1}", caption, content);
            ItemSingleton.Instance.PendingUpdatesAvailable += () => Log4NetHelper.LogInstance.Info("Updates are available");
            ItemSingleton.Instance.ActionFireConnectionIssue += message => Log4NetHelper.LogInstance.InfoFormat("Connection issue: {0}", message);
            PackageInfoSingleton.Instance.ActionFireConnectionIssue += message => Log4NetHelper.LogInstance.InfoFormat("Connection issue: {0}", message);

            ServicesLoader.Init();
            Log4NetHelper.LogInstance.Info("QuadaRo Agent started");
            return operationsManager;
        }
    }
}
