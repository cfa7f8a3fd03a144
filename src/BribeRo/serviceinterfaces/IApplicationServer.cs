/*
 * Service contract between the agent and its client applications. Clients call Subscribe with an
 * id to register for callbacks. They then read and set shared state such as feed status, session
 * id, user screen name, group and status text, launch the trading app with component XML, and ask
 * for the dashboard and trial warnings to be shown. Feed status travels as a plain int in both
 * directions.
 */
using System.ServiceModel;

namespace BribeRo.serviceinterfaces
{
    [ServiceContract(CallbackContract = typeof(IApplicationCallback))]
    public interface IApplicationServer
    {
        [OperationContract]
        void Subscribe(string clientId);

        [OperationContract]
        void Unsubscribe(string clientId);

        [OperationContract]
        void LaunchTradingApp(string[] appComponentsXml);

        [OperationContract]
        int getFeedStatus();

        [OperationContract]
        bool setFeedStatus(int newFeedStatus);

        [OperationContract]
        int getSessionID();

        [OperationContract]
        bool setSessionID(int id);

        [OperationContract]
        string getUserScreenName();

        [OperationContract]
        void setUserScreenName(string screenName);

        [OperationContract]
        int getUserGroupId();

        [OperationContract]
        void setUserGroupId(int groupId);

        [OperationContract]
        string getStatus();

        [OperationContract]
        void setStatus(string newStatus);

        [OperationContract]
        void showDashboard(bool visible);

        [OperationContract]
        void showFreeTrialsEnvNotAllowWarning(string itemName);

        [OperationContract]
        void showFreeTrialEndingWarning(string itemName);
    }

    /// <summary>
    /// Every callback operation is one-way, so the server sends without waiting for a reply and a
    /// client cannot report failure through a return value.
    /// </summary>
    public interface IApplicationCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnLaunchImportCompleted(int sessionId, int status);

        [OperationContract(IsOneWay = true)]
        void OnFeedStatusChanged(int feedStatus);

        [OperationContract(IsOneWay = true)]
        void OnApplicationClosing();

        [OperationContract(IsOneWay = true)]
        void OnSessionChanged(int newID);

        [OperationContract(IsOneWay = true)]
        void OnSubscriptionsProcessed();
    }
}
