using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JaldeMex.TimeSchedulerControls
{
    /// <summary>
    /// The names of days and months in a culture, and the order of the week.
    /// </summary>
    public static class CalendarHelper
    {
        public static IDictionary<DayOfWeek, string> GetNamesOfDays(CultureInfo culture)
        {
            return Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().ToDictionary(d => d, d => culture.DateTimeFormat.GetDayName(d));
        }

        /// <summary>The seven days, beginning with the given first day of the week.</summary>
        public static IEnumerable<DayOfWeek> GetDaysOfWeekStartWithFirstDayOfWeek(DayOfWeek firstDayOfWeek)
        {
            return Enumerable.Range(0, 7).Select(i => (DayOfWeek)(((int)firstDayOfWeek + i) % 7));
        }

        /// <summary>The month names by month number, 1 to 12.</summary>
        public static IDictionary<int, string> GetNamesOfMonths(CultureInfo culture)
        {
            return Enumerable.Range(1, 12).ToDictionary(m => m, m => culture.DateTimeFormat.GetMonthName(m));
        }
    }
}
