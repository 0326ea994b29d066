namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Pairs a count's identity string with its current results.
    /// </summary>
    public interface IAlarmCount
    {
        string Identity { get; }
        IAlarmCountResults Results { get; }
    }
}
