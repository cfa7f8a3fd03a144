// Stand-in for the TradingApp Store's reason status service: answers <store>/reasonstatuses.xml.
using System;
using QuadaRoStubs;
using StrategyNetworkProxy.proxies.reasonstatusservice;

namespace StrategyNetworkProxy.proxies.reasonstatusservice
{
    public class ReasonStatus
    {
        public int Type { get; set; }
        public string Label { get; set; }
        public int Time { get; set; }
        public string Content { get; set; }
    }
}

namespace com.quadaro.strategynetwork.proxies.reasonstatusservice
{
    public class ReasonStatusServiceClient : IDisposable
    {
        public ReasonStatus[] getAllReasonStatuses()
        {
            return StoreFolder.Read<ReasonStatus[]>("reasonstatuses.xml");
        }

        public void Dispose()
        {
            // No connection is held: every call reads the store folder
        }
    }
}
