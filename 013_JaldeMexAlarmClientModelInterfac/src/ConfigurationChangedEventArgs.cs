namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Event arguments class relating to IAlarmModel.Configuration
    /// </summary>
    public class ConfigurationChangedEventArgs
    {
        /// <summary>
        /// Carries no data; receivers must read the configuration itself.
        /// </summary>
        public ConfigurationChangedEventArgs()
        { }
    }
}
