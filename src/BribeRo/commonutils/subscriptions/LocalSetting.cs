using System;

namespace BribeRo.commonutils.subscriptions
{
    /// <summary>
    /// Settings of a session, stored in its Settings.trk
    /// </summary>
    [Serializable]
    public class LocalSetting
    {
        public int SessionId { get; set; }
        public int LastElversionNumber { get; set; }
        public int NumRetries { get; set; }
        public DateTime NumRetriesInitDate { get; set; }
        public bool DisableDailyDisplay { get; set; }
        public DateTime LastDatePendingItemShown { get; set; }
    }
}
