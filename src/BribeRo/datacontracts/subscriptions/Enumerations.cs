namespace BribeRo.datacontracts.subscriptions
{
    public enum AssociationType
    {
        SystemMaintained,
        Trial
    }

    /// <summary>
    /// Status of a version. Several states are known under two names.
    /// </summary>
    public enum VersionStatus
    {
        // To be downloaded
        DOWNLOADING = 0,
        New = DOWNLOADING,
        // A newer version awaiting the user's update
        NEW,
        // Package being fetched
        PENDING,
        Processing = PENDING,
        IMPORTING,
        Downloaded = IMPORTING,
        // The version in use
        READY,
        Imported = READY,
        Subscribed = READY,
        ERROR,
        Error = ERROR,
        DISABLED,
        NOT_WORKING_EXTENDEDLICENSE
    }
}
