/*
 * Serializable shapes for cached store data. AssociatedProduct records one subscription or trial
 * with its end date and versions, CacheContainer wraps a list of them, and StatusContainer wraps
 * an array of store-defined Status entries. ITrial exposes only the end date, which
 * AssociatedProduct provides through its settable EndDate.
 */
using System;
using System.Collections.Generic;
using BribeRo.datacontracts.subscriptions;
using StrategyNetworkProxy.proxies.commons;

namespace BribeRo.commonutils.subscriptions
{
    public interface ITrial
    {
        DateTime EndDate { get; }
    }

    /// <summary>
    /// A subscription or a trial of the store, cached in Signature.trk
    /// </summary>
    [Serializable]
    public class AssociatedProduct : ITrial
    {
        public AssociationType Association { get; set; }
        public DateTime EndDate { get; set; }
        public string m_ReplicationAction { get; set; }
        public string Name { get; set; }
        public VersionInfo[] Versions { get; set; }
    }

    [Serializable]
    public class CacheContainer
    {
        public List<AssociatedProduct> associatedProducts;
    }

    [Serializable]
    public class StatusContainer
    {
        public Status[] Content;
    }
}
