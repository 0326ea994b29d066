/*
 * Holds four constant category strings, each equal to its own member name, for grouping log
 * messages.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public class AlarmClientLoggingCategories
    {
        public const string ConnectionManager = "ConnectionManager";
        public const string AlarmClient = "AlarmClient";
        public const string AlarmModel = "AlarmModel";
        public const string FilterParse = "FilterParse";
    }
}
