/*
 * Data contract for a subscribed product as exchanged over the item service: name, folder,
 * association, trial end, status text, a processing flag and its versions. Versions starts as an
 * empty list, so a newly constructed Item can have versions appended directly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BribeRo.datacontracts.subscriptions
{
    /// <summary>
    /// A subscribed product and its versions
    /// </summary>
    [DataContract]
    public class Item
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Directory { get; set; }

        [DataMember]
        public AssociationType Association { get; set; }

        [DataMember]
        public DateTime TrialFinalization { get; set; }

        [DataMember]
        public List<Strategy> Versions { get; set; } = new List<Strategy>();

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public bool Processing { get; set; }
    }
}
