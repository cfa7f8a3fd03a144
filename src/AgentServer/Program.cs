using System;
using System.IO;
using System.Threading;
using com.quadaro.commons;
using ElveRix.packageProcess;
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
            XmlConfigurator.Configure();

            byte[] image = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "notify.gif"));
            OperationsManager operationsManager = new OperationsManager(image,
                ApplicationSettings.getApplicationSetting("HttpPorts"),
                int.Parse(ApplicationSettings.getApplicationSetting("TimerFrequency")),
                int.Parse(ApplicationSettings.getApplicationSetting("MigrateELNumber")),
                int.Parse(ApplicationSettings.getApplicationSetting("MaxRetries")));
            operationsManager.OnShowMigratingDialog = show => Log4NetHelper.LogInstance.InfoFormat("Migrating dialog {0}", show ? "shown" : "hidden");
            PackageDownloader.Instance.OnDownloadCompleted += () => Log4NetHelper.LogInstance.Info("Downloads completed");

            ServicesLoader.Init();
            Log4NetHelper.LogInstance.Info("QuadaRo Agent started");
            return operationsManager;
        }
    }
}
