using System;

namespace JaldeMex.CTAPIWrapper
{
    /// <summary>
    /// Builds add, set-repeat, modify and delete requests, chosen by parameter types. In
    /// set-repeat, each unset optional becomes -1, and recursUntil becomes the string "-1".
    /// </summary>
    public class SchedulesCicodeFunctionDefinition : CicodeFunctionDefinition
    {
        /// <summary>
        /// The Cicode API Function to add a schedule item.
        /// </summary>
        /// <param name="cluster"></param>
        /// <param name="resourceName"></param>
        /// <param name="state"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="description"></param>
        public SchedulesCicodeFunctionDefinition(string cluster, string resourceName, string state, DateTime startTime, DateTime endTime, string description)
            : base("ScheduleItemAdd")
        {
            // BuildCommand escapes the quotes of the description. Times are sent as text of UTC
            // file-time ticks, and ToFileTimeUtc throws for times before the file-time epoch.
            Parameters = new IConvertible[] { cluster, resourceName, state, startTime.ToFileTimeUtc().ToString(), endTime.ToFileTimeUtc().ToString(), description };
        }

        /// <summary>
        /// The Cicode API Function to set the recurrence of a schedule.
        /// </summary>
        /// <param name="cluster"></param>
        /// <param name="scheduleId"></param>
        /// <param name="recurrenceFrequency"></param>
        /// <param name="interval"></param>
        /// <param name="dayOfWeek"></param>
        /// <param name="daysOfWeekMask"></param>
        /// <param name="maxRecurrences"></param>
        /// <param name="recursUntil"></param>
        /// <param name="dayOrdinal"></param>
        /// <param name="dayOfMonth"></param>
        /// <param name="monthOfYear"></param>
        public SchedulesCicodeFunctionDefinition(string cluster, int scheduleId, int recurrenceFrequency, int interval, int dayOfWeek, int daysOfWeekMask, int? maxRecurrences, DateTime? recursUntil, int? dayOrdinal, int? dayOfMonth, int? monthOfYear, int specialDaysIncluded, string specialDayCategories)
            : base("ScheduleItemSetRepeat")
        {
            //passing NULL is interpreted by the Cicode function as zero, not unspecified!
            Parameters = new IConvertible[] { cluster, scheduleId, recurrenceFrequency, interval, dayOfWeek, daysOfWeekMask, maxRecurrences ?? -1, recursUntil.HasValue ? recursUntil.Value.ToFileTimeUtc().ToString() : "-1", dayOrdinal ?? -1, dayOfMonth ?? -1, monthOfYear ?? -1 , specialDaysIncluded, specialDayCategories};
        }

        /// <summary>
        /// The Cicode API Function to modify a schedule
        /// </summary>
        /// <param name="cluster"></param>
        /// <param name="scheduleId"></param>
        /// <param name="state"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="description"></param>
        public SchedulesCicodeFunctionDefinition(string cluster, int scheduleId, string state, DateTime startTime, DateTime endTime, string description)
            : base("ScheduleItemModify")
        {
            // Uses the same time and description encoding as add, but targets the entry by
            // scheduleId instead of resource name.
            Parameters = new IConvertible[] { cluster, scheduleId, state, startTime.ToFileTimeUtc().ToString(), endTime.ToFileTimeUtc().ToString(), description };
        }

        /// <summary>
        /// The Cicode API Function to delete a schedule
        /// </summary>
        /// <param name="cluster"></param>
        /// <param name="scheduleId"></param>
        public SchedulesCicodeFunctionDefinition(string cluster, int scheduleId)
            : base("ScheduleItemDelete")
        {
            // Only the cluster and id are sent.
            Parameters = new IConvertible[] { cluster, scheduleId };
        }

    }
}
