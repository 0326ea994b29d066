namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// View lifecycle, ending in Ready.
    /// </summary>
    public enum AlarmViewState
    {
        /// <summary>
        /// View has not been fully initialized yet.
        /// </summary>
        Initial,

        /// <summary>
        /// View refreshed, but not yet received response from model.
        /// </summary>
        Wait,

        /// <summary>
        /// View has received reply to the latest request.
        /// </summary>
        Ready,

        // The names the views and data accesses use for the same states.
        Initialising = Initial,
        Initializing = Initial,
        Reading = Wait,
        Loading = Wait,
        Filtering = Wait,
        Ok = Ready,
        Available = Ready,
        Active = Ready,
        Idle = Ready
    }
}
