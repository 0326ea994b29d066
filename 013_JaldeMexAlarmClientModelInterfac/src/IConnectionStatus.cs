namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// The connection status of a user session's servers; <see cref="IConnectionStatusProxy"/>
    /// tracks it and raises its changes.
    /// </summary>
    public interface IConnectionStatus
    {
    }
}
