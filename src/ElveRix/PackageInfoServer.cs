/*
 * A single-instance, reentrant WCF service that forwards package-info calls to
 * PackageInfoSingleton. Token delivery through ObtainMissingInformation is refused, with a null
 * return, while a package update is flagged or while the delegate reports a migration or upgrade
 * for the session.
 */
using System.ServiceModel;
using com.quadaro.commons;
using BribeRo.serviceinterfaces;
using BribeRo.serviceinterfaces.packageinfo;
using ElveRix.callbacksubscriptions;

namespace ElveRix
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class PackageInfoServer : IPackageInfoServer
    {
        /// <summary>
        /// Copies the singleton's delegate value when the service instance is constructed. If
        /// OperationsManager has not yet assigned it, the field stays null and the running check
        /// below is skipped.
        /// </summary>
        public OperationsManager.DelegateMigrationOrUpgradeRunning IsMigrationOrUpgradeRunning = PackageInfoSingleton.Instance.IsMigrationOrUpgradeRunning;

        /// <summary>
        /// Registers the client, then pushes current notifications so the new subscriber receives
        /// state right away.
        /// </summary>
        public void Subscribe(string clientId)
        {
            SubscriptionManagerRepository<IPackageInfoCallback>.Instance.Subscribe(clientId);
            PackageInfoSingleton.Instance.pushNotifications();
        }

        public void Unsubscribe(string clientId)
        {
            SubscriptionManagerRepository<IPackageInfoCallback>.Instance.Unsubscribe(clientId);
        }

        /// <summary>
        /// A null return means refusal; otherwise the singleton's bytes for the given ID and
        /// session are returned.
        /// </summary>
        public byte[] ObtainMissingInformation(string uniqueID, int sessionID)
        {
            bool isUpgradeRunning = false;
            if (IsMigrationOrUpgradeRunning != null)
            {
                isUpgradeRunning = IsMigrationOrUpgradeRunning(sessionID);
            }
            //if detect package update, skip token delivery/veification, hence the webservice call optimised
            if (PackageInfoSingleton.IsUpdateInProgress || isUpgradeRunning)
            {
                Log4NetHelper.LogInstance.DebugFormat("Refusing token delivery, IsUpdateInProgress {0} isUpgradeRunning{1} :", PackageInfoSingleton.IsUpdateInProgress, isUpgradeRunning);
                return null;
            }

            return PackageInfoSingleton.Instance.ObtainMissingInformation(uniqueID, sessionID);
        }

        public bool IsWaitingForRequest()
        {
            return PackageInfoSingleton.Instance.IsWaitingForRequest();
        }

        public void Request(string uniqueID)
        {
            PackageInfoSingleton.Instance.Request(uniqueID);
        }
    }
}
