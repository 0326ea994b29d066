using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Must call Initialize first.
    /// </summary>
    public interface IConfigurationServices
    {
        /// <summary>
        /// Initialize the Alarm Model.  This function MUST be called before anything else.
        /// </summary>
        ITask Initialize(IAlarmModelConfiguration configuration);

        /// <summary>
        /// Update the Alarm Model's configuration.  
        /// </summary>
        ITask UpdateConfiguration(IAlarmModelConfiguration configuration);
    }
}
