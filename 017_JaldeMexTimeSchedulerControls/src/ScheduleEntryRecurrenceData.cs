/*
 * Describes a recurrence pattern as plain settable values: a frequency, an interval, a first
 * weekday, a weekday bit mask, optional end limits, optional ordinal, day and month selectors, and
 * special-day options. The nested enums supply these values, and RecurrenceDays works as
 * combinable bit flags that AddDay builds and HasDay tests. Value equality is written out three
 * times in step, in Equals(object), Equals(ScheduleEntryRecurrenceData) and operator ==.
 * GetHashCode combines the same nine fields, so a field added to one comparison has to be added to
 * all four to keep equal objects hashing alike.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

namespace JaldeMex.TimeSchedulerControls
{
    // This data will be put in the ScheduleEntry's data property.
    // This will be used to store all the data that makes up the recurrence pattern, such as
    // frequency, interval (point within the range of the frequency but not necessarily
    // where the schedule starts or stops), days of the week (FirstDayOfWeek & DaysOfWeekMask),
    // how many occurrences, etc.
    // Example: Every 3 days (interval), starting Monday (first day of week), on Tuesdays and
    // Fridays (days of week mask), for 10 occurrences (max occurrences), recurring for 60 days
    // (recurs until).
    // Example: Every Monday, Wednesday and Thursday (days of week mask), every second week (interval),
    // starting from Thursday (first day of week), for 20 occurrences (max occurrences).
    // Example: Every Monday.
    // Example: 15th of every month.
    public class ScheduleEntryRecurrenceData
    {
        /// <summary>
        /// Each day is a distinct power of two, so days combine with bitwise OR; for example
        /// Tuesday | Friday = 4 + 32 = 36.
        /// </summary>
        [Flags]
        public enum RecurrenceDays
        {
            None = 0,
            Sunday = 1,
            Monday = 2,
            Tuesday = 4,
            Wednesday = 8,
            Thursday = 16,
            Friday = 32,
            Saturday = 64,

            /// <summary>
            /// Preset combinations: Everyday 127 sets all seven day bits, Weekdays 62 is Monday
            /// through Friday (2+4+8+16+32), and Weekenddays 65 is Sunday plus Saturday (1+64).
            /// </summary>
            Everyday = 127,
            Weekdays = 62,
            Weekenddays = 65
        }

        public enum WeekOfMonth
        {
            None = 0,
            First = 1,
            Second = 2,
            Third = 3,
            Fourth = 4,
            /// <summary>
            /// Last is -1, outside the 1 to 4 range of the counted weeks; ToInt32 passes it on
            /// unchanged.
            /// </summary>
            Last = -1
        }

        public enum RecurrenceFrequency
        {
            Invalid = -1,
            None = 0,
            Daily = 4,
            Weekly = 5,
            Monthly = 6,
            Yearly = 7,
            SpecialDays = 8
        }

        public enum RecurrenceSpecialDaysIncluded
        {
            None = 0,
            All = 1,
            Selected = 2
        }

        public RecurrenceFrequency Frequency { get; set; }
        public int Interval { get; set; }
        public System.DayOfWeek FirstDayOfWeek { get; set; }
        /// <summary>
        /// A bit mask of RecurrenceDays values; None (0) means no weekday bit is set.
        /// </summary>
        public RecurrenceDays DaysOfWeekMask { get; set; }
        /// <summary>
        /// MaxOccurrences and RecursUntil may each be null, and the constructor defaults both to
        /// null.
        /// </summary>
        public int? MaxOccurrences { get; set; }
        public DateTime? RecursUntil { get; set; }
        public int? DayOrdinal { get; set; }
        public int? DayOfMonth { get; set; }
        public int? MonthOfYear { get; set; }
        public RecurrenceSpecialDaysIncluded SpecialDaysIncluded { get; set; }
        /// <summary>
        /// The category selection is kept as one string; nothing in this class parses it.
        /// </summary>
        public string SpecialDaysCategories { get; set; }

        /// <summary>
        /// Copies each argument into its property without validation, so contradictory or
        /// out-of-range values, such as a DayOfMonth of 40, are stored as given.
        /// </summary>
        public ScheduleEntryRecurrenceData(RecurrenceFrequency recurrenceFrequency, int interval, DayOfWeek dayOfWeek, RecurrenceDays daysOfWeekMask, int? maxOccurrences = null, DateTime? recursUntil = null, int? dayOrdinal = null, int? dayOfMonth = null, int? monthOfYear = null, RecurrenceSpecialDaysIncluded specialDaysIncluded = RecurrenceSpecialDaysIncluded.None, string specialDaysCategories = null)
        {
            this.Frequency = recurrenceFrequency;
            this.Interval = interval;
            this.FirstDayOfWeek = dayOfWeek;
            this.DaysOfWeekMask = daysOfWeekMask;
            this.MaxOccurrences = maxOccurrences;
            this.RecursUntil = recursUntil;
            this.DayOrdinal = dayOrdinal;
            this.DayOfMonth = dayOfMonth;
            this.MonthOfYear = monthOfYear;
            this.SpecialDaysIncluded = specialDaysIncluded;
            this.SpecialDaysCategories = specialDaysCategories;
        }

        /// <summary>
        /// Returns the union of both masks; adding a day that is already present leaves the mask
        /// unchanged, e.g. Monday|Friday (34) plus Monday stays 34.
        /// </summary>
        public static RecurrenceDays AddDay(RecurrenceDays recurrenceDays, RecurrenceDays dayToAdd)
        {
            return recurrenceDays | dayToAdd;
        }

        /// <summary>
        /// True only when every bit of dayToCompare is set: with mask 34 (Monday|Friday),
        /// HasDay(34, Monday) gives 34 &amp; 2 = 2, true, while HasDay(34, Weekdays) gives 34 &amp;
        /// 62 = 34, not 62, false. Testing None (0) is always true.
        /// </summary>
        public static bool HasDay(RecurrenceDays recurrenceDays, RecurrenceDays dayToCompare)
        {
            return (recurrenceDays & dayToCompare) == dayToCompare;
        }

        /// <summary>
        /// Returns the enum's numeric value (None 0, First to Fourth 1 to 4, Last -1); both
        /// branches give the same result as a plain cast.
        /// </summary>
        public static int ToInt32(WeekOfMonth weekOfMonth)
        {
            if (weekOfMonth == WeekOfMonth.Last)
            {
                return -1;
            }
            else
            {
                return (int)weekOfMonth;
            }
        }

        /// <summary>
        /// A null argument, or one of another type for which the as cast yields null, is unequal.
        /// Otherwise nine fields are compared, and SpecialDaysIncluded and SpecialDaysCategories
        /// play no part.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            ScheduleEntryRecurrenceData p = obj as ScheduleEntryRecurrenceData;
            // The cast to object makes this a reference null check rather than a call into the
            // overloaded == operator.
            if ((object)p == null)
                return false;

            if(this.Frequency == p.Frequency
                && this.Interval == p.Interval
                && this.FirstDayOfWeek == p.FirstDayOfWeek
                && this.DaysOfWeekMask == p.DaysOfWeekMask
                && this.MaxOccurrences == p.MaxOccurrences
                && this.RecursUntil == p.RecursUntil
                && this.DayOrdinal == p.DayOrdinal
                && this.DayOfMonth == p.DayOfMonth
                && this.MonthOfYear == p.MonthOfYear)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A typed overload with the same nine-field comparison as Equals(object).
        /// </summary>
        public bool Equals(ScheduleEntryRecurrenceData p)
        {
            if ((object)p == null)
                return false;

            if (this.Frequency == p.Frequency
                && this.Interval == p.Interval
                && this.FirstDayOfWeek == p.FirstDayOfWeek
                && this.DaysOfWeekMask == p.DaysOfWeekMask
                && this.MaxOccurrences == p.MaxOccurrences
                && this.RecursUntil == p.RecursUntil
                && this.DayOrdinal == p.DayOrdinal
                && this.DayOfMonth == p.DayOfMonth
                && this.MonthOfYear == p.MonthOfYear)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// XOR of the nine compared fields, so instances that compare equal get equal hashes; a
        /// null nullable field contributes 0.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Frequency.GetHashCode() ^ this.Interval.GetHashCode()
                 ^ this.FirstDayOfWeek.GetHashCode() ^ this.DaysOfWeekMask.GetHashCode()
                 ^ this.MaxOccurrences.GetHashCode() ^ this.RecursUntil.GetHashCode()
                 ^ this.DayOrdinal.GetHashCode() ^ this.DayOfMonth.GetHashCode() ^ this.MonthOfYear.GetHashCode();
        }

        public static bool operator ==(ScheduleEntryRecurrenceData a, ScheduleEntryRecurrenceData b)
        {
            // The same reference on both sides, including both null, counts as equal without
            // reading any field.
            if (System.Object.ReferenceEquals(a, b))
            {
                return true;
            }

            // With exactly one side null the result is false; the object casts keep these checks
            // from re-entering this operator.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            if (a.Frequency == b.Frequency
                && a.Interval == b.Interval
                && a.FirstDayOfWeek == b.FirstDayOfWeek
                && a.DaysOfWeekMask == b.DaysOfWeekMask
                && a.MaxOccurrences == b.MaxOccurrences
                && a.RecursUntil == b.RecursUntil
                && a.DayOrdinal == b.DayOrdinal
                && a.DayOfMonth == b.DayOfMonth
                && a.MonthOfYear == b.MonthOfYear)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Defined as the negation of ==, so it follows the same nine-field rule.
        /// </summary>
        public static bool operator !=(ScheduleEntryRecurrenceData a, ScheduleEntryRecurrenceData b)
        {
            return !(a == b);
        }
    }
}
