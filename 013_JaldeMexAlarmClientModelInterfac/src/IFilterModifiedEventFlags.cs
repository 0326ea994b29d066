namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Represents the set of flags indicating which 
    /// AlarmFilter Properties have been modified
    /// </summary>
    public interface IFilterModifiedEventFlags
    {
        /// <summary>
        /// Both Set and Clear take params, so several flags change in one call, and an empty call
        /// changes nothing.
        /// </summary>
        void Set(params FilterModifiedEventType[] types);
        void Clear(params FilterModifiedEventType[] types);
        bool IsSet(FilterModifiedEventType type);
    }
}
