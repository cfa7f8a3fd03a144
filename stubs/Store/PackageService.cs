// Stand-in for the TradingApp Store's package service: packages are <store>/packages/<StrategyID>.cab,
// the package information (tokens) of a session is <store>/<sessionId>/packageinfo.bin.
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using QuadaRoStubs;
using StrategyNetworkProxy.proxies.packageservice;

namespace StrategyNetworkProxy.proxies.packageservice
{
    public class PackageRequest
    {
        public int StrategyID { get; set; }
        public int ELVersion { get; set; }
    }

    public class PackageItem
    {
        public byte[] Content { get; set; }
    }

    public class PackageDownload
    {
        public Guid UUID { get; set; }
    }

    public class PackageInformation
    {
        public byte[] Content { get; set; }
    }

    public class FileNotReadyFault
    {
        public TimeSpan WaitForNextAttempt { get; set; }
    }
}

namespace com.quadaro.strategynetwork.proxies.packageservice
{
    public class PackageServiceClient
    {
        private static readonly Dictionary<Guid, int> downloads = new Dictionary<Guid, int>();
        private readonly int sessionId;

        private PackageServiceClient(int sessionId)
        {
            this.sessionId = sessionId;
        }

        public static PackageServiceClient getInstance(int sessionId)
        {
            return new PackageServiceClient(sessionId);
        }

        public PackageInformation GetPackageInfo3(string elVersion, int[] pendingStrategyIDs)
        {
            return new PackageInformation() { Content = StoreFolder.ReadBytes(Path.Combine(sessionId.ToString(), "packageinfo.bin")) };
        }

        public PackageItem getFullPackage(PackageRequest request)
        {
            return ReadPackage(request.StrategyID);
        }

        public PackageDownload startDownloadingPackage(PackageRequest request)
        {
            Guid uuid = Guid.NewGuid();
            lock (downloads)
            {
                downloads[uuid] = request.StrategyID;
            }
            return new PackageDownload() { UUID = uuid };
        }

        public PackageItem getPackage(Guid uuid)
        {
            int strategyID;
            lock (downloads)
            {
                if (!downloads.TryGetValue(uuid, out strategyID))
                {
                    throw new FaultException("Unknown package request " + uuid);
                }
            }
            return ReadPackage(strategyID);
        }

        private static PackageItem ReadPackage(int strategyID)
        {
            string relativePath = Path.Combine("packages", strategyID + ".cab");
            if (!File.Exists(StoreFolder.PathOf(relativePath)))
            {
                throw new FaultException("The store has no package for " + strategyID);
            }
            return new PackageItem() { Content = StoreFolder.ReadBytes(relativePath) };
        }
    }
}
