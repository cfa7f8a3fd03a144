using System;

namespace BribeRo.datacontracts.subscriptions
{
    /// <summary>
    /// A reason status defined by the store
    /// </summary>
    [Serializable]
    public class Status
    {
        public int ID;
        public string Label;
        public int DisplayTime;
        public string Content;
    }
}
