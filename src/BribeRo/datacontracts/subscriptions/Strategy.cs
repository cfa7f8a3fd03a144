/*
 * Data contract for one version of a subscribed product: identity, status both as StatusID and as
 * the VersionStatus StatusValue, expiry, builds, folder, and the Components list that VersionUtils
 * checks to decide whether the version is imported. The Item back-reference has no DataMember, so
 * it is not carried across the service.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BribeRo.datacontracts.subscriptions
{
    /// <summary>
    /// A version of a subscribed product
    /// </summary>
    [DataContract]
    public class Strategy
    {
        [DataMember]
        public int StrategyID { get; set; }

        [DataMember]
        public int StatusID { get; set; }

        [DataMember]
        public DateTime Expiration { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ItemName { get; set; }

        [DataMember]
        public string Number { get; set; }

        [DataMember]
        public List<string> Builds { get; set; }

        [DataMember]
        public string Directory { get; set; }

        [DataMember]
        public AssociationType Association { get; set; }

        [DataMember]
        public DateTime TrialFinalization { get; set; }

        /// <summary>
        /// The parent item: not serialized, the graph would cycle
        /// </summary>
        public Item Item { get; set; }

        [DataMember]
        public int MinorVersion { get; set; }

        [DataMember]
        public List<Component> Components { get; set; }

        [DataMember]
        public VersionStatus StatusValue { get; set; }

        /// <summary>
        /// Example: Number "2.1" gives "Version 2.1". It is not a DataMember, so each side computes
        /// it from Number.
        /// </summary>
        public string DecoratedNumber
        {
            get { return string.Format("Version {0}", Number); }
        }
    }
}
