/*
 * Exposes application state and UI actions to WCF clients by forwarding each call unchanged to
 * ApplicationSingleton. The service behavior keeps one service object for all clients and lets
 * calls re-enter it while a call is in progress. Subscribe is the only method doing more than a
 * forward.
 */
using System;
using System.ServiceModel;
using ElveRix.applications;
using ElveRix.callbacksubscriptions;
using BribeRo.serviceinterfaces;

namespace ElveRix
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class ApplicationServer : IApplicationServer
    {
        /// <summary>
        /// Registers the client first and only then pushes pending notifications, so a client that
        /// has just subscribed receives what is waiting.
        /// </summary>
        public void Subscribe(string clientId)
        {
            SubscriptionManagerRepository<IApplicationCallback>.Instance.Subscribe(clientId);
            ApplicationSingleton.Instance.pushNotifications();
        }
        /// <summary>
        /// Only removes the registration; nothing is pushed afterwards.
        /// </summary>
        public void Unsubscribe(string clientId)
        {
            SubscriptionManagerRepository<IApplicationCallback>.Instance.Unsubscribe(clientId);
        }
        public void LaunchTradingApp(string[] appComponentsXml)
        {
            ApplicationSingleton.Instance.LaunchTradingApp(appComponentsXml);
        }

        public int getFeedStatus()
        {
            return ApplicationSingleton.Instance.getFeedStatus();
        }

        public bool setFeedStatus(int newFeedStatus)
        {
            return ApplicationSingleton.Instance.setFeedStatus(newFeedStatus);
        }

        public int getSessionID()
        {
            return ApplicationSingleton.Instance.getSessionID();
        }

        /// <summary>
        /// Returns the singleton's result unchanged; whether an ID is accepted is decided there.
        /// </summary>
        public bool setSessionID(int id)
        {
            return ApplicationSingleton.Instance.setSessionID(id);
        }

        public string getUserScreenName()
        {
            return ApplicationSingleton.Instance.getUserScreenName();
        }

        public void setUserScreenName(string screenName)
        {
            ApplicationSingleton.Instance.setUserScreenName(screenName);
        }

        public int getUserGroupId()
        {
           return ApplicationSingleton.Instance.getUserGroupId();
        }

        public void setUserGroupId(int groupId)
        {
            ApplicationSingleton.Instance.setUserGroupId(groupId);
        }

        public string getStatus()
        {
            return ApplicationSingleton.Instance.getStatus();
        }

        public void setStatus(string newStatus)
        {
            ApplicationSingleton.Instance.setStatus(newStatus);
        }

        public void showDashboard(bool visible)
        {
            ApplicationSingleton.Instance.showDashboard(visible);
        }

        public void showFreeTrialsEnvNotAllowWarning(string itemName)
        {
            ApplicationSingleton.Instance.showFreeTrialsEnvNotAllowWarning(itemName);
        }

        public void showFreeTrialEndingWarning(string itemName)
        {
            ApplicationSingleton.Instance.showFreeTrialEndingWarning(itemName);
        }
    }
}
