namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Initial means no count has been made yet; InvalidFilter means the filter was rejected.
    /// </summary>
    public enum DataCountState
    {
        Initial,
        Incomplete,
        Success,
        PartialSuccess,
        Failure,
        InvalidFilter
    }
}
