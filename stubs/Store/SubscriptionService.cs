// Stand-in for the TradingApp Store's subscription service: answers <store>/<sessionId>/subscriptions.xml.
using System.IO;
using QuadaRoStubs;
using StrategyNetworkProxy.proxies.commons;
using StrategyNetworkProxy.proxies.subscriptionservice;

namespace StrategyNetworkProxy.proxies.subscriptionservice
{
    public class Subscription
    {
        public string Name { get; set; }
        public string m_ReplicationAction { get; set; }
        public VersionInfo[] Versions { get; set; }
    }
}

namespace com.quadaro.strategynetwork.proxies.subscriptionservice
{
    public class SubscriptionServiceClient
    {
        private readonly int sessionId;

        private SubscriptionServiceClient(int sessionId)
        {
            this.sessionId = sessionId;
        }

        public static SubscriptionServiceClient getInstance(int sessionId)
        {
            return new SubscriptionServiceClient(sessionId);
        }

        public Subscription[] getSubscriptionList(UserID userID)
        {
            return StoreFolder.Read<Subscription[]>(Path.Combine(sessionId.ToString(), "subscriptions.xml"));
        }
    }
}
