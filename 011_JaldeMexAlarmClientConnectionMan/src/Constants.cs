namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// The connection manager's log category.
    /// </summary>
    internal static class Constants
    {
        public const string ConnectionManagerLogCategory = "ConnectionManager";
    }
}
