/*
 * Hosts the item, package-info and application WCF services on local named-pipe addresses and
 * keeps them in a static list. Init opens all three only while the list is empty; a repeat call
 * only logs a warning. CloseAll closes the application, then closes or aborts each host. Because
 * the list ends up empty, Init can open the services again afterwards.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using com.quadaro.commons;
using log4net;
using BribeRo.serviceinterfaces;
using BribeRo.serviceinterfaces.packageinfo;
using BribeRo.serviceinterfaces.subscriptions;
using ElveRix.applications;
using ElveRix.subscriptions;

namespace ElveRix
{
    public class ServicesLoader
    {
        /// <summary>
        /// Static state guarded by keylock; its emptiness is the only "already initialized" marker.
        /// </summary>
        private static List<ServiceHost> services = new List<ServiceHost>();
        private static ILog logger = Log4NetHelper.getLogInstance(typeof(ServicesLoader));
        private static object keylock = new object();

        public static void Init()
        {
            lock (keylock)
            {
                if (services.Count == 0)
                {
                    //Init item subscriptions service
                    ServiceHost itemServiceHost = new ServiceHost(typeof(ItemServer), new Uri("net.pipe://localhost/ItemServer"));
                    // An exception from Open leaves Init. Hosts already added stay in the list, so
                    // a later Init call only logs the warning.
                    itemServiceHost.Open();
                    services.Add(itemServiceHost);

                    //Init item package info service
                    ServiceHost packageInfoServiceHost = new ServiceHost(typeof(PackageInfoServer), new Uri("net.pipe://localhost/PackageInfoServer"));
                    packageInfoServiceHost.Open();
                    services.Add(packageInfoServiceHost);


                    //Init application service
                    ServiceHost applicationServer = new ServiceHost(typeof(ApplicationServer), new Uri("net.pipe://localhost/ApplicationServer"));
                    applicationServer.Open();
                    services.Add(applicationServer);
                }
                else {
                    if (logger != null)
                    {
                        logger.Warn("Trying to initialize the services more than once");
                    }
                }
            }

        }

        /// <summary>
        /// The application is closed before any host. Hosts are taken from the front until the list
        /// is empty; a host that fails to close is aborted.
        /// </summary>
        public static void CloseAll()
        {
            lock (keylock)
            {
                ApplicationSingleton.Instance.CloseApplication();

                while (services.Count > 0)
                {
                    ServiceHost serviceHost = services[0];
                    try
                    {
                        // Removed before closing, so a host whose Close throws is not picked up
                        // again by the loop.
                        services.RemoveAt(0);

                        if (serviceHost.State == CommunicationState.Opened)
                        {
                            serviceHost.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        if (logger != null)
                        {
                            logger.Error("Error closing service ", ex);
                        }
                        serviceHost.Abort();
                    }
                }
            }
        }
    }
}
