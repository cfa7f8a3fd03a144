// Stand-in for the TradingApp Store's trial service: answers <store>/<sessionId>/trials.xml.
using System;
using System.IO;
using QuadaRoStubs;
using StrategyNetworkProxy.proxies.commons;
using StrategyNetworkProxy.proxies.trialservice;

namespace StrategyNetworkProxy.proxies.trialservice
{
    public class Trial
    {
        public string Name { get; set; }
        public DateTime EndDate { get; set; }
        public VersionInfo[] Versions { get; set; }
    }
}

namespace com.quadaro.strategynetwork.proxies.trialservice
{
    public class TrialServiceClient
    {
        private readonly int sessionId;

        private TrialServiceClient(int sessionId)
        {
            this.sessionId = sessionId;
        }

        public static TrialServiceClient getInstance(int sessionId)
        {
            return new TrialServiceClient(sessionId);
        }

        public Trial[] getTrialList(UserID userID)
        {
            return StoreFolder.Read<Trial[]>(Path.Combine(sessionId.ToString(), "trials.xml"));
        }
    }
}
