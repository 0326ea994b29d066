/*
 * Backs the weekly part of the recurrence dialog. Init loads the interval and weekday mask from an
 * appointment's recurrence and builds one selectable entry per weekday, and GetWeekDays folds the
 * selected entries back into a mask.
 */
using System.Collections.Generic;
using System.Globalization;
using Telerik.Windows.Controls.ScheduleView;

namespace JaldeMex.TimeSchedulerControls.ViewModels
{
    public class WeeklyRecurrenceDialogViewModel
    {
        private List<NameValueItem<ScheduleEntryRecurrenceData.RecurrenceDays>> _weekDays = new List<NameValueItem<ScheduleEntryRecurrenceData.RecurrenceDays>>();

        public ScheduleEntryRecurrenceData.RecurrenceDays DaysOfWeekMask { get; set; }
        public int Interval { get; set; }
        public List<NameValueItem<ScheduleEntryRecurrenceData.RecurrenceDays>> WeekDays
        {
            get
            {
                return _weekDays;
            }
        }

        /// <summary>
        /// A null appointment changes nothing. Without a recurrence, the defaults are every day and
        /// an interval of 1.
        /// </summary>
        public void Init(DisplayAppointment appointment)
        {
            if (appointment != null)
            {
                if (appointment.Source != null && appointment.Source.Recurrence != null)
                {
                    DaysOfWeekMask = appointment.Source.Recurrence.DaysOfWeekMask;
                    Interval = appointment.Source.Recurrence.Interval;
                }
                else
                {
                    DaysOfWeekMask = ScheduleEntryRecurrenceData.RecurrenceDays.Everyday;
                    Interval = 1;
                }

                InitWeekDays();
            }
        }

        /// <summary>
        /// Reads the entries, not DaysOfWeekMask, so it reflects toggles made in the dialog; with
        /// nothing selected it returns None.
        /// </summary>
        public ScheduleEntryRecurrenceData.RecurrenceDays GetWeekDays()
        {
            ScheduleEntryRecurrenceData.RecurrenceDays days = ScheduleEntryRecurrenceData.RecurrenceDays.None;
            foreach (var nameValueItem in _weekDays)
            {
                if (nameValueItem.IsSelected)
                {
                    days = ScheduleEntryRecurrenceData.AddDay(days, nameValueItem.Value);
                }
            }
            return days;
        }

        /// <summary>
        /// Entries are ordered from the current culture's first day of week, for example Monday
        /// first under a culture whose weeks start on Monday, and each entry is preselected when
        /// the mask contains that day.
        /// </summary>
        private void InitWeekDays()
        {
            _weekDays.Clear();
            CultureInfo culture = CultureInfo.CurrentCulture;
            var namesOfDays = CalendarHelper.GetNamesOfDays(culture);
            foreach (var dayOfWeek in CalendarHelper.GetDaysOfWeekStartWithFirstDayOfWeek(culture.DateTimeFormat.FirstDayOfWeek))
            {
                var recurrenceDay = CustomRecurrenceDialogViewModel.GetRecurrenceDay(dayOfWeek);
                _weekDays.Add(new NameValueItem<ScheduleEntryRecurrenceData.RecurrenceDays>(recurrenceDay, namesOfDays[dayOfWeek], ScheduleEntryRecurrenceData.HasDay(this.DaysOfWeekMask, recurrenceDay)));
            }
        }
    }
}
