/*
 * Converts between a stored recurrence and the monthly recurrence dialog. The dialog offers two
 * modes: a fixed day of the month, or a weekday in a given week of the month. Init reads the mode
 * and values from an appointment's source recurrence, and SetRecurrence writes them back into a
 * recurrence object.
 */
namespace JaldeMex.TimeSchedulerControls.ViewModels
{

    public class MonthlyRecurrenceDialogViewModel
    {
        #region Private Members
        private ScheduleEntryRecurrenceData.WeekOfMonth _weekOfMonth;
        #endregion

        #region Public Properties

        public int DayOfMonth { get; set; }

        public MonthlyRecurrenceType MonthlyRecurrenceType { get; set; }

        public int Interval { get; set; }

        public ScheduleEntryRecurrenceData.WeekOfMonth WeekOfMonth
        {
            get { return _weekOfMonth; }
            set
            {
                if (_weekOfMonth != value)
                {
                    _weekOfMonth = value;
                }                
            }
        }

        public ScheduleEntryRecurrenceData.RecurrenceDays DaysOfWeekMask
        {
            get;
            set;
        }
        #endregion

        #region Member Methods

        public void Init(DisplayAppointment appointment)
        {
            if (appointment != null)
            {
                if (appointment.Source != null && appointment.Source.Recurrence != null)
                {
                    // if day of month is not set, assume it's the same day as the recurring appointment
                    this.DayOfMonth = appointment.Source.Recurrence.DayOfMonth != null ? 
                        appointment.Source.Recurrence.DayOfMonth.Value : appointment.Source.Start.Day;

                    this.Interval = appointment.Source.Recurrence.Interval;

                    // The mode is day-of-month only when both values are positive. For example,
                    // DayOfMonth 15 with Interval 2 means the 15th of every second month. A null
                    // DayOfMonth compares as false, so it selects day-of-week mode even though the
                    // DayOfMonth property was filled from the start date above.
                    if (appointment.Source.Recurrence.DayOfMonth > 0 && appointment.Source.Recurrence.Interval > 0)
                    {
                        this.MonthlyRecurrenceType = ViewModels.MonthlyRecurrenceType.DayOfMonth;                        
                    }
                    else
                    {

                        this.MonthlyRecurrenceType = ViewModels.MonthlyRecurrenceType.DayOfWeek;
                        this.DaysOfWeekMask = appointment.Source.Recurrence.DaysOfWeekMask;

                        if (appointment.Source.Recurrence.DayOrdinal != null)
                        {
                            // The stored ordinal is cast straight to WeekOfMonth, and First is
                            // used when it is missing.
                            this.WeekOfMonth =
                                (ScheduleEntryRecurrenceData.WeekOfMonth)appointment.Source.Recurrence.DayOrdinal.Value;
                        }
                        else
                        {
                            this.WeekOfMonth = ScheduleEntryRecurrenceData.WeekOfMonth.First;
                        }
                    }
                }
                else
                {
                    // With no recurrence, the defaults are day-of-month mode, an interval of 1 and
                    // DayOfMonth 0.
                    this.DayOfMonth = 0;
                    this.MonthlyRecurrenceType = ViewModels.MonthlyRecurrenceType.DayOfMonth;
                    this.Interval = 1;
                }              
            }
        }

        /// <summary>
        /// In day-of-month mode only DayOfMonth is written, and the existing DayOrdinal and mask
        /// are left as they are.
        /// </summary>
        public void SetRecurrence(ScheduleEntryRecurrenceData recurrence)
        {
            recurrence.Interval = this.Interval;

            if (MonthlyRecurrenceType == MonthlyRecurrenceType.DayOfMonth)
            {
                recurrence.DayOfMonth = this.DayOfMonth;                
            }
            else
            {
                recurrence.DayOrdinal = (int)WeekOfMonth;
                recurrence.DaysOfWeekMask = DaysOfWeekMask;
                // DayOfMonth is cleared to 0 so that a later Init, which needs a positive
                // DayOfMonth for day-of-month mode, reads this recurrence back as day-of-week.
                recurrence.DayOfMonth = 0;
            }            
        }
        #endregion
    }
}
