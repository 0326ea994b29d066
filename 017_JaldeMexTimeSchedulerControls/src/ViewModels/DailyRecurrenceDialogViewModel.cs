/*
 * Holds the daily recurrence settings for the recurrence dialog, filled from an appointment's
 * source entry.
 */
namespace JaldeMex.TimeSchedulerControls.ViewModels
{

    public class DailyRecurrenceDialogViewModel
    {
        #region Public Properties
        public ScheduleEntryRecurrenceData.RecurrenceDays DaysOfWeekMask
        {
            get;
            set;
        }

        public int Interval { get; set; }
        #endregion

        #region Member Methods

        /// <summary>
        /// Existing values are kept only when the recurrence frequency is Daily. Any other or
        /// missing recurrence resets them to every day with an interval of 1. A null appointment
        /// leaves both properties unchanged.
        /// </summary>
        public void Init(DisplayAppointment appointment)
        {
            if (appointment != null)
            {
                if (appointment.Source != null && appointment.Source.Recurrence != null && appointment.Source.Recurrence.Frequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.Daily)
                {
                    DaysOfWeekMask = appointment.Source.Recurrence.DaysOfWeekMask;
                    Interval = appointment.Source.Recurrence.Interval;
                }
                else
                {
                    DaysOfWeekMask = ScheduleEntryRecurrenceData.RecurrenceDays.Everyday;
                    Interval = 1;
                }
            }
        }
        #endregion
    }
}
