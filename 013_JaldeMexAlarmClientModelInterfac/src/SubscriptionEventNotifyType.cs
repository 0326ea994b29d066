namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Provides the event signals of subscription.
    /// </summary>
    public enum SubscriptionEventNotifyType
    {
        /// <summary>
        /// Notify that there is fresh data
        /// </summary>
        DataReady,
        
        /// <summary>
        /// Notify that view is up to date
        /// </summary>
        RefreshCompleted,
        
        /// <summary>
        /// Notifies clients to prepare UI lock while waiting for data refresh
        /// </summary>
        Refreshing,
        
        /// <summary>
        /// Notify that database is unavailable, Client should disable view 
        /// and clears its cache data
        /// </summary>
        DataOffline,
        Reset,
        Clear,
        Timer,

        // The names the subscriptions and data accesses use for the same notifications.
        Update = DataReady,
        EndOfRefresh = RefreshCompleted,
        Refresh = RefreshCompleted,
        Add = RefreshCompleted,
        IncrementalRefresh = Refreshing,
        ClusterCommsStateChange = DataOffline
    }
}
