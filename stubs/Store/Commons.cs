// Stand-in for the TradingApp Store proxies' common data types.
using System;

namespace StrategyNetworkProxy.proxies.commons
{
    public class UserID
    {
    }

    [Serializable]
    public class VersionInfo
    {
        public int StrategyID { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public DateTime Expiration { get; set; }
        public int MinorVersion { get; set; }
        public string MinimumBuildNumber { get; set; }
        public string MaximumBuildNumber { get; set; }
        public int? ReasonStatusID { get; set; }
    }
}
