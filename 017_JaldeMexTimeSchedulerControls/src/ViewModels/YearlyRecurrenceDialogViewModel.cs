/*
 * Backs the yearly part of the recurrence dialog, moving values between an appointment's
 * recurrence and the dialog fields. Init chooses between two modes: a fixed day of a month, or a
 * weekday pattern with an ordinal week. SetRecurrence writes the fields of the current mode back
 * into a recurrence object. Month names come from the current culture when the view model is
 * built.
 */
using System.Collections.Generic;
using System.Globalization;
using Telerik.Windows.Controls.ScheduleView;

namespace JaldeMex.TimeSchedulerControls.ViewModels
{
    public class YearlyRecurrenceDialogViewModel
    {
        public int Interval { get; set; }

        public YearlyRecurrenceType YearlyRecurrenceType { get; set; }

        public IDictionary<int, string> NamesOfMonths { get; private set; }

        public int MonthOfYear { get; set; }

        public int DayOfMonth { get; set; }

        public ScheduleEntryRecurrenceData.WeekOfMonth WeekOfMonth { get; set; }

        public ScheduleEntryRecurrenceData.RecurrenceDays DaysOfWeekMask { get; set; }

        public YearlyRecurrenceDialogViewModel()
        {
            NamesOfMonths = CalendarHelper.GetNamesOfMonths(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// With no recurrence only Interval is reset to 1; month, day, mode and week keep their
        /// previous values, which are the defaults on a fresh instance.
        /// </summary>
        public void Init(DisplayAppointment appointment)
        {
            if (appointment != null)
            {
                if (appointment.Source != null && appointment.Source.Recurrence != null)
                {
                    Interval = appointment.Source.Recurrence.Interval;
                    if (appointment.Source.Recurrence.MonthOfYear != null)
                    {
                        MonthOfYear = appointment.Source.Recurrence.MonthOfYear.Value;
                    }
                    else
                    {
                        // A missing month becomes 0, which also rules out the DayOfYear mode
                        // below.
                        MonthOfYear = 0;
                    }

                    // DayOfYear mode needs both a positive DayOfMonth and a positive MonthOfYear,
                    // for example day 15 in month 3; otherwise the weekday mode is chosen and
                    // DayOfMonth keeps its previous value.
                    if (appointment.Source.Recurrence != null
                        && appointment.Source.Recurrence.DayOfMonth != null && appointment.Source.Recurrence.DayOfMonth.Value > 0
                        && appointment.Source.Recurrence.MonthOfYear != null
                        && appointment.Source.Recurrence.MonthOfYear.Value > 0)
                    {
                        this.YearlyRecurrenceType = YearlyRecurrenceType.DayOfYear;
                        DayOfMonth = appointment.Source.Recurrence.DayOfMonth.Value;
                    }
                    else
                    {
                        this.YearlyRecurrenceType = YearlyRecurrenceType.DayOfMonth;
                        DaysOfWeekMask = appointment.Source.Recurrence.DaysOfWeekMask;

                        if (appointment.Source.Recurrence.DayOrdinal != null)
                        {
                            // DayOrdinal is cast directly to WeekOfMonth, so its integer maps to
                            // the enum member with that value; without a DayOrdinal the first week
                            // is used.
                            WeekOfMonth = (ScheduleEntryRecurrenceData.WeekOfMonth)appointment.Source.Recurrence.DayOrdinal.Value;
                        }
                        else
                        {
                            WeekOfMonth = ScheduleEntryRecurrenceData.WeekOfMonth.First;
                        }
                    }
                }
                else
                {
                    Interval = 1;
                }
            }
        }

        /// <summary>
        /// Interval and MonthOfYear are always written; after that only the current mode's fields
        /// are set, and the other mode's fields on the recurrence are left unchanged. The
        /// recurrence passed in must not be null.
        /// </summary>
        public void SetRecurrence(ScheduleEntryRecurrenceData recurrence)
        {
            recurrence.Interval = this.Interval;
            recurrence.MonthOfYear = this.MonthOfYear;

            if (this.YearlyRecurrenceType == YearlyRecurrenceType.DayOfYear)
            {
                recurrence.DayOfMonth = this.DayOfMonth;
                recurrence.MonthOfYear = this.MonthOfYear;
            }
            else
            {
                recurrence.DayOrdinal = (int)this.WeekOfMonth;
                recurrence.DaysOfWeekMask = this.DaysOfWeekMask;
            }
        }
    }
}
