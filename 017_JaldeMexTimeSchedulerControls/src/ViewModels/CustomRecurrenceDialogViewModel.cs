/*
 * Backs a dialog that edits the repeat rule of a scheduled appointment. The appointment comes from
 * the shared schedule configuration model. Init copies its stored recurrence into a working
 * ScheduleEntryRecurrenceData, or builds a daily default, and prepares four per-frequency
 * sub-models: daily, weekly, monthly and yearly. Bound properties either write the working
 * recurrence directly or forward to the sub-model that matches the current frequency, so some
 * getters throw and some setters drop writes under other frequencies. Saving validates the form,
 * copies the active sub-model's values and the chosen range into the working recurrence, and
 * broadcasts string messages; Close discards unsaved edits by pointing back at the stored
 * recurrence. Init, or one of the setters that assigns the recurrence, must run before
 * recurrence-backed properties are read, since they dereference the working recurrence.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Telerik.Windows.Controls.ScheduleView;

using JaldeMex.TimeSchedulerControls.DataModels;
using JaldeMex.TimeSchedulerControls.Properties;

#endregion

namespace JaldeMex.TimeSchedulerControls.ViewModels
{
    /// <summary>
    /// Init starts a dialog session, and SaveRecurrence, Close or DeleteRecurrence ends it by
    /// sending the close message; the fields carry over from one session to the next.
    /// </summary>
    public class CustomRecurrenceDialogViewModel : ViewModelBase
    {
        #region Public Types

        #region RecurrenceRangeType Enum

        /// <summary>
        /// Defines the recurrence range types.
        /// </summary>
        public enum RecurrenceRangeType
        {
            /// <summary>
            /// Recurrence is to continue indefinitely.
            /// </summary>
            NoEndDay = 0x1,
            /// <summary>
            /// Recurrence is based on the date of occurance.
            /// </summary>
            EndDate = 0x2,
            /// <summary>
            /// Recurrence based on the particular number of occurances.
            /// </summary>
            MaximumNumbers = 0x3
        }

        #endregion

        #endregion

        #region Private variables

        /// <summary>
        /// Set once a save or delete has run in the current session. Init clears it, and Close
        /// reads it to decide whether to keep the working recurrence or drop it.
        /// </summary>
        private bool _saveRecurrence;
        /// <summary>
        /// Shared configuration model whose SelectedAppointment is the appointment that Init, Close
        /// and DeleteRecurrence work on.
        /// </summary>
        private ScheduleConfigViewModel _scheduleConfigViewModel;
        /// <summary>
        /// How the recurrence ends. Init derives it from the stored recurrence, and SaveRecurrence
        /// uses it to clear the range fields that do not apply.
        /// </summary>
        private RecurrenceRangeType _recurrenceRangeType;
        /// <summary>
        /// Working recurrence the dialog edits. Frequency, MaxOccurrences, RecursUntil and
        /// SpecialDaysIncluded are written straight into it as the user edits, so it must be a copy
        /// while unsaved; Close replaces it when nothing was saved.
        /// </summary>
        private ScheduleEntryRecurrenceData _recurrence;
        /// <summary>
        /// Per-frequency form state. The forwarding properties below choose among these four by
        /// RecurrenceFrequency, and switching frequency does not reset any of them here.
        /// </summary>
        private DailyRecurrenceDialogViewModel _dailyRecurrenceViewModel;
        private WeeklyRecurrenceDialogViewModel _weeklyRecurrenceViewModel;
        private MonthlyRecurrenceDialogViewModel _monthlyRecurrenceViewModel;
        private YearlyRecurrenceDialogViewModel _yearlyRecurrenceViewModel;

        /// <summary>
        /// Start and end of the appointment. CalculateEndDate keeps the end on the start's day, or
        /// on the day after, and always after the start.
        /// </summary>
        private DateTime _startDate;
        private DateTime _endDate;
        /// <summary>
        /// Appointment handed in through SelectedAppointment; Init reads its Category for the
        /// read-only check.
        /// </summary>
        private DisplayAppointment _selectedAppointment;

        #endregion

        #region Public Properties


        /// <summary>
        /// Upper bound for DayOfMonth in validation, recomputed from the yearly month selection by
        /// ChangeNumberofDaysMaxValue.
        /// </summary>
        public int MaxNumOfdays { get; private set; }
        /// <summary>
        /// False only when Init finds the appointment in the category named ParentCategory; no
        /// change notification is raised for it.
        /// </summary>
        public bool IsModifyEnabled { get; private set; } 

        /// <summary>
        /// Gets or sets the Selected Appointment.
        /// </summary>
        public DisplayAppointment SelectedAppointment
        {
            get { return _selectedAppointment; }
            set
            {
                _selectedAppointment = value;
                // The value must not be null, since its Source is read at once. With a source, the
                // source's recurrence and times are taken; without one, the recurrence is cleared
                // and the appointment's own times are used.
                if (_selectedAppointment.Source != null)
                {
                    // This stores the source's own recurrence object; Init edits a copy of it.
                    Recurrence = _selectedAppointment.Source.Recurrence;
                    // StartDate runs CalculateEndDate with the previous end time, and EndDate then
                    // overwrites the end with the raw value, which stays unnormalised until the
                    // next start change or Init.
                    StartDate = _selectedAppointment.Source.Start;
                    EndDate = _selectedAppointment.Source.End;
                }
                else
                {
                    // A null working recurrence makes the next Init build a new one.
                    Recurrence = null;
                    StartDate = _selectedAppointment.Start;
                    EndDate = _selectedAppointment.End;
                }
            }
        }

        /// <summary>
        /// Gets or sets the month of the year.
        /// </summary>
        public int MonthOfYear
        {
            get { return _yearlyRecurrenceViewModel.MonthOfYear; }
            set
            {
                // Only a real change recomputes the day limit and notifies, so February caps
                // DayOfMonth at 29 and April caps it at 30.
                if (_yearlyRecurrenceViewModel.MonthOfYear != value)
                {
                    _yearlyRecurrenceViewModel.MonthOfYear = value;
                    ChangeNumberofDaysMaxValue();
                    RaisePropertyChanged("MonthOfYear");
                }
            }
        }

        /// <summary>
        /// Gets the Names of the Month for the yearly repetition.
        /// </summary>
        public IDictionary<int, string> NamesOfMonths
        {
            get
            {
                // Taken from the yearly sub-model, which also holds MonthOfYear.
                return this._yearlyRecurrenceViewModel.NamesOfMonths;
            }
        }

        /// <summary>
        /// Gets the days of the week used to define Monthly and Yearly Week Of Month.
        /// </summary>
        public IList<NameValueItem<ScheduleEntryRecurrenceData.RecurrenceDays>> NthRecurrenceDays
        {
            get
            {
                // The same fixed seven-day list serves both the monthly and the yearly nth-weekday
                // choice; only the DaysOfWeekMask below differs per frequency.
                return this._recurrenceDays;
            }
        }

        /// <summary>
        /// Gets or sets the DaysOfWeekMask used to define Monthly and Yearly Week Of Month.
        /// </summary>
        public ScheduleEntryRecurrenceData.RecurrenceDays NthRecurrenceDay
        {
            get
            {
                // Only Monthly and Yearly carry an nth weekday, so reading this under Daily,
                // Weekly, SpecialDays or None raises an exception.
                if (this.RecurrenceFrequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.Monthly)
                {
                    return this._monthlyRecurrenceViewModel.DaysOfWeekMask;
                }
                if (this.RecurrenceFrequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.Yearly)
                {
                    return this._yearlyRecurrenceViewModel.DaysOfWeekMask;
                }
                throw new InvalidOperationException("");
            }
            set
            {
                // Under other frequencies the value is dropped, but the change is still announced.
                if (this.RecurrenceFrequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.Monthly)
                {
                    this._monthlyRecurrenceViewModel.DaysOfWeekMask = value;
                }
                else if (this.RecurrenceFrequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.Yearly)
                {
                    this._yearlyRecurrenceViewModel.DaysOfWeekMask = value;
                }

                RaisePropertyChanged("NthRecurrenceDay");
            }
        }

        /// <summary>
        /// Gets or sets the RecurrenceFrequency {None, Daily, Weekly, Monthly, Yearly, SpecialDays}.
        /// </summary>
        public ScheduleEntryRecurrenceData.RecurrenceFrequency RecurrenceFrequency
        {
            get
            {
                // Frequency lives on the working recurrence itself, so this fails while no working
                // recurrence has been assigned.
                return this._recurrence.Frequency;
            }
            set
            {
                // Switching frequency also changes CategoriesNotIncludedEnabled, which is derived
                // from it.
                if (this._recurrence.Frequency != value)
                {
                    this._recurrence.Frequency = value;
                    RaisePropertyChanged("RecurrenceFrequency");
                    RaisePropertyChanged("CategoriesNotIncludedEnabled");
                }
            }
        }

        /// <summary>
        /// Gets or sets the standard DaysOfWeekMask {Monday through Sunday, Weekdays (Monday through Friday), Everyday}.
        /// </summary>
        /// <value>
        /// Type: <see cref="ScheduleEntryRecurrenceData.RecurrenceDays"/>
        /// <para>The day mask.</para>
        /// </value>
        public ScheduleEntryRecurrenceData.RecurrenceDays DaysOfWeekMask
        {
            get
            {
                // Only the daily sub-model's mask is exposed here; weekly days come through
                // WeekDays instead.
                return this._dailyRecurrenceViewModel.DaysOfWeekMask;
            }
            set
            {
                this._dailyRecurrenceViewModel.DaysOfWeekMask = value;
                RaisePropertyChanged("DaysOfWeekMask");
            }
        }

        /// <summary>
        /// Gets or sets the Interval.
        /// </summary>
        public int Interval
        {
            get
            {
                // Each frequency reports its own sub-model's interval. None and SpecialDays report
                // 1, which lets the default branch of CanSaveRecurrence pass.
                if (this.RecurrenceFrequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.Daily)
                {
                    return this._dailyRecurrenceViewModel.Interval;
                }
                if (this.RecurrenceFrequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.Weekly)
                {
                    return this._weeklyRecurrenceViewModel.Interval;
                }
                if (this.RecurrenceFrequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.Monthly)
                {
                    return this._monthlyRecurrenceViewModel.Interval;
                }
                if (this.RecurrenceFrequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.Yearly)
                {
                    return this._yearlyRecurrenceViewModel.Interval;
                }
                return 1;
            }
            set
            {
                // Written to all four sub-models. For example, set 3 under Daily and then switch
                // to Weekly: the getter now reads the weekly sub-model, which was also given 3.
                this._dailyRecurrenceViewModel.Interval = value;
                this._weeklyRecurrenceViewModel.Interval = value;
                this._monthlyRecurrenceViewModel.Interval = value;
                this._yearlyRecurrenceViewModel.Interval = value;

                RaisePropertyChanged("Interval");
            }
        }

        /// <summary>
        /// Gets or sets the Start Time.
        /// </summary>
        public DateTime StartTime
        {
            get
            {
                return this._startDate;
            }
            set
            {
                // Keeps the start's calendar day and takes only hour, minute and second from the
                // value. Milliseconds are dropped and the result has DateTimeKind.Unspecified; the
                // end is then moved onto the new start day.
                this._startDate = new DateTime(this._startDate.Year, this._startDate.Month, this._startDate.Day, value.Hour, value.Minute, value.Second);
                CalculateEndDate();
            }
        }

        /// <summary>
        /// Gets or sets the End Time.
        /// </summary>
        public DateTime EndTime
        {
            get
            {
                return this._endDate;
            }
            set
            {
                // The end takes the start's day and the value's time, and CalculateEndDate then
                // moves it one day on if it is not after the start. Example: a start of 22:00 and
                // an end time of 02:00 give an end of 02:00 on the next day.
                this._endDate = new DateTime(this._startDate.Year, this._startDate.Month, this._startDate.Day, value.Hour, value.Minute, value.Second);
                CalculateEndDate();
            }
        }

        /// <summary>
        /// Gets or sets the Start Date.
        /// </summary>
        public DateTime StartDate
        {
            get
            {
                return this._startDate;
            }
            set
            {
                // The whole value is taken. The end then keeps its time of day but moves to the
                // new start day, or to the day after.
                this._startDate = value;
                CalculateEndDate();
            }
        }

        /// <summary>
        /// Gets or sets the End Date.
        /// </summary>
        public DateTime EndDate
        {
            get
            {
                return this._endDate;
            }
            set
            {
                // Unlike the other three date setters, this one does not call CalculateEndDate, so
                // the end can sit on any day until the next start change or Init.
                this._endDate = value;
            }
        }

        /// <summary>
        /// Gets or sets the RecurrenceRangeType {NoEndDay, EndDate, MaximumNumbers}.
        /// </summary>
        public RecurrenceRangeType RecurrenceRange
        {
            get
            {
                return this._recurrenceRangeType;
            }
            set
            {
                // Only records the choice; the unused range fields on the recurrence are cleared
                // at save time.
                this._recurrenceRangeType = value;
                RaisePropertyChanged("RecurrenceRange");
            }
        }

        /// <summary>
        /// Gets or sets the max occurrences.
        /// </summary>
        /// <value>
        /// Type: <see cref="System.Int32"/>
        /// <para>The max occurrences.</para>
        /// </value>
        public int MaxOccurrences
        {
            get
            {
                // Null, meaning no count is stored, is shown as 0.
                if (_recurrence.MaxOccurrences != null)
                {
                    return (int)_recurrence.MaxOccurrences;
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                // Always stores a number, never null. CanSaveRecurrence requires more than 0 when
                // the range type is MaximumNumbers.
                _recurrence.MaxOccurrences = value;
                RaisePropertyChanged("MaxOccurrences");
            }
        }

        /// <summary>
        /// Gets or sets the date until the recurrence ends.
        /// </summary>
        /// <value>
        /// Type: <see cref="System.Nullable{DateTime}"/>
        /// <para>The date until the recurrence ends.</para>
        /// </value>
        public DateTime? RecursUntil
        {
            get
            {
                // Without a stored end date the view gets DateTime.MaxValue instead of null.
                if (this._recurrence.RecursUntil.HasValue)
                {
                    return this._recurrence.RecursUntil;
                }
                return new DateTime?(DateTime.MaxValue);
            }
            set
            {
                // The value must be non-null, as .Value is read. The ticks are kept unchanged and
                // only marked Local, with no time-zone conversion.
                this._recurrence.RecursUntil = new DateTime?(new DateTime(value.Value.Ticks, DateTimeKind.Local));
            }
        }



        /// <summary>
        /// Gets or sets which special days are included.
        /// </summary>
        public ScheduleEntryRecurrenceData.RecurrenceSpecialDaysIncluded SpecialDaysIncluded
        {
            get
            {
                return this._recurrence.SpecialDaysIncluded;
            }
            set
            {
                // SpecialDaysEnabled and CategoriesSelectionEnabled both derive from this value,
                // so both are announced on change.
                if (this._recurrence.SpecialDaysIncluded != value)
                {
                    this._recurrence.SpecialDaysIncluded = value;
                    RaisePropertyChanged("SpecialDaysIncluded");
                    RaisePropertyChanged("SpecialDaysEnabled");
                    RaisePropertyChanged("CategoriesSelectionEnabled");
                }
            }
        }

        public bool CategoriesSelectionEnabled
        {
            get
            {
                // True only for Selected, the mode in which SaveRecurrence stores the chosen
                // categories.
                return this.SpecialDaysIncluded == ScheduleEntryRecurrenceData.RecurrenceSpecialDaysIncluded.Selected;
            }
        }

        public bool CategoriesNotIncludedEnabled
        {
            get
            {
                // False while the frequency is SpecialDays.
                return this.RecurrenceFrequency != ScheduleEntryRecurrenceData.RecurrenceFrequency.SpecialDays;
            }
        }

        public bool SpecialDaysEnabled
        {
            get
            {
                // False only when special days are set to None.
                return this.SpecialDaysIncluded != ScheduleEntryRecurrenceData.RecurrenceSpecialDaysIncluded.None;
            }
        }

        /// <summary>
        /// Gets or sets the day of the month.
        /// </summary>
        public int DayOfMonth
        {
            get
            {
                // Same rule as NthRecurrenceDay: valid only for Monthly or Yearly; otherwise the
                // getter throws with the frequency named in the message.
                if (this.RecurrenceFrequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.Monthly)
                {
                    return this._monthlyRecurrenceViewModel.DayOfMonth;
                }

                if (this.RecurrenceFrequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.Yearly)
                {
                    return this._yearlyRecurrenceViewModel.DayOfMonth;
                }
                throw new InvalidOperationException(String.Format("Invalid operation for {0} frequency", RecurrenceFrequency.ToString()));
            }
            set
            {
                // Writes under other frequencies are dropped, though the change is still
                // announced.
                if (this.RecurrenceFrequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.Monthly)
                {
                    this._monthlyRecurrenceViewModel.DayOfMonth = value;

                }
                else if (this.RecurrenceFrequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.Yearly)
                {
                    this._yearlyRecurrenceViewModel.DayOfMonth = value;
                }

                RaisePropertyChanged("DayOfMonth");
            }
        }

        /// <summary>
        /// Gets or sets the monthly repetition type.
        /// </summary>
        public MonthlyRecurrenceType MonthlyRecurrenceType
        {
            get
            {
                // Forwarded to the monthly sub-model; CanSaveRecurrence uses it to pick which
                // monthly fields must be filled.
                return this._monthlyRecurrenceViewModel.MonthlyRecurrenceType;
            }
            set
            {
                this._monthlyRecurrenceViewModel.MonthlyRecurrenceType = value;
                RaisePropertyChanged("MonthlyRecurrenceType");
            }
        }

        /// <summary>
        /// Gets or sets the yearly repetition type.
        /// </summary>
        public YearlyRecurrenceType YearlyRecurrenceType
        {
            get
            {
                // Forwarded to the yearly sub-model; it decides whether CanSaveRecurrence checks
                // day and month, or week of month and weekday.
                return this._yearlyRecurrenceViewModel.YearlyRecurrenceType;
            }
            set
            {
                this._yearlyRecurrenceViewModel.YearlyRecurrenceType = value;
                RaisePropertyChanged("YearlyRecurrenceType");
            }
        }
        /// <summary>
        /// Gets or sets the WeekOfMonth {None, First, Second, Third, Fourth, Last}.
        /// </summary>
        public ScheduleEntryRecurrenceData.WeekOfMonth WeekOfMonth
        {
            get
            {
                // Monthly and Yearly each keep their own week of month; any other frequency makes
                // the getter throw.
                if (this.RecurrenceFrequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.Monthly)
                {
                    return this._monthlyRecurrenceViewModel.WeekOfMonth;
                }
                if (this.RecurrenceFrequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.Yearly)
                {
                    return this._yearlyRecurrenceViewModel.WeekOfMonth;
                }
                throw new InvalidOperationException("");
            }
            set
            {
                // Ignored for other frequencies; the change is still announced.
                if (this.RecurrenceFrequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.Monthly)
                {
                    this._monthlyRecurrenceViewModel.WeekOfMonth = value;
                }
                else if (this.RecurrenceFrequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.Yearly)
                {
                    this._yearlyRecurrenceViewModel.WeekOfMonth = value;
                }

                RaisePropertyChanged("WeekOfMonth");
            }
        }

        /// <summary>
        /// Gets or sets the recurrence data.
        /// </summary>
        public ScheduleEntryRecurrenceData Recurrence
        {
            get
            {
                return this._recurrence;
            }
            set
            {
                // Replaces the working recurrence reference without copying or notifying. Init
                // copies afresh only when this is null or is the appointment's stored recurrence.
                this._recurrence = value;
            }
        }

        /// <summary>
        /// Gets or sets the Weekdays  used to define Weekly Days {Monday, Tuesday, ... Sunday}.
        /// </summary>
        public IList<NameValueItem<ScheduleEntryRecurrenceData.RecurrenceDays>> WeekDays
        {
            get
            {
                // Selection flags in this list feed ValidateWeekDays and, on save, the weekly
                // sub-model's GetWeekDays for both Weekly and SpecialDays.
                return this._weeklyRecurrenceViewModel.WeekDays;
            }
        }

        /// <summary>
        /// Gets the WeekOfMonths {First, Second, Third, Fourth, Last}.
        /// </summary>
        public IList<NameValueItem<ScheduleEntryRecurrenceData.WeekOfMonth>> WeekOfMonths
        {
            get
            {
                // Holds First through Last but not None. A new recurrence starts at None, which
                // fails validation until the user picks an entry.
                return this._weekOfMonths;
            }
        }

        /// <summary>
        /// Gets Save Recurrence command.
        /// </summary>
        public ICommand SaveRecurrenceCommand { get; private set; }

        /// <summary>
        /// Gets Close command.
        /// </summary>
        public ICommand CloseCommand { get; private set; }


        /// <summary>
        /// Gets or sets the Remove Recurrence command.
        /// </summary>
        public ICommand RemoveRecurrenceCommand { get; set; }


        #endregion

        #region Categories
        public ObservableCollection<SpecialDayCategory> Categories
        {
            get
            {
                // Passes through the categories model's collection. The selection is synced from
                // the recurrence in Init and read back in SaveRecurrence.
                return CategoriesViewModel.Categories;
            }
        }

        /// <summary>
        /// Supplied by the caller. Its SetSelectedCategories and GetSelectedCategories move the
        /// selection to and from the recurrence's SpecialDaysCategories.
        /// </summary>
        public SpecialDayCategoriesViewModel CategoriesViewModel { get; private set; }
        #endregion

        #region Non monthly / Yearly repeat type
        #region week of month;

        /// <summary>
        /// hard coded monthly date value.
        /// </summary>
        private List<NameValueItem<ScheduleEntryRecurrenceData.WeekOfMonth>> _weekOfMonths = new List<NameValueItem<ScheduleEntryRecurrenceData.WeekOfMonth>>()
            { 
                new NameValueItem<ScheduleEntryRecurrenceData.WeekOfMonth>(ScheduleEntryRecurrenceData.WeekOfMonth.First, Resources.First),
                new NameValueItem<ScheduleEntryRecurrenceData.WeekOfMonth>(ScheduleEntryRecurrenceData.WeekOfMonth.Second, Resources.Second),
                new NameValueItem<ScheduleEntryRecurrenceData.WeekOfMonth>(ScheduleEntryRecurrenceData.WeekOfMonth.Third, Resources.Third),
                new NameValueItem<ScheduleEntryRecurrenceData.WeekOfMonth>(ScheduleEntryRecurrenceData.WeekOfMonth.Fourth, Resources.Fourth),
                new NameValueItem<ScheduleEntryRecurrenceData.WeekOfMonth>(ScheduleEntryRecurrenceData.WeekOfMonth.Last, Resources.Last)
            };


        #endregion

        #region Repetion day list

        /// <summary>
        /// hard coded repetion days.
        /// </summary>
        private List<NameValueItem<ScheduleEntryRecurrenceData.RecurrenceDays>> _recurrenceDays = new List<NameValueItem<ScheduleEntryRecurrenceData.RecurrenceDays>>()
            { 
                new NameValueItem<ScheduleEntryRecurrenceData.RecurrenceDays>(ScheduleEntryRecurrenceData.RecurrenceDays.Monday, Resources.Monday),
                new NameValueItem<ScheduleEntryRecurrenceData.RecurrenceDays>(ScheduleEntryRecurrenceData.RecurrenceDays.Tuesday, Resources.Tuesday),
                new NameValueItem<ScheduleEntryRecurrenceData.RecurrenceDays>(ScheduleEntryRecurrenceData.RecurrenceDays.Wednesday, Resources.Wednesday),
                new NameValueItem<ScheduleEntryRecurrenceData.RecurrenceDays>(ScheduleEntryRecurrenceData.RecurrenceDays.Thursday, Resources.Thursday),
                new NameValueItem<ScheduleEntryRecurrenceData.RecurrenceDays>(ScheduleEntryRecurrenceData.RecurrenceDays.Friday, Resources.Friday),
                new NameValueItem<ScheduleEntryRecurrenceData.RecurrenceDays>(ScheduleEntryRecurrenceData.RecurrenceDays.Saturday, Resources.Saturday),
                new NameValueItem<ScheduleEntryRecurrenceData.RecurrenceDays>(ScheduleEntryRecurrenceData.RecurrenceDays.Sunday, Resources.Sunday),
            };

        #endregion
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomRecurrenceDialogViewModel"/> class.
        /// </summary>
        public CustomRecurrenceDialogViewModel(ScheduleConfigViewModel scheduleConfigViewModel, SpecialDayCategoriesViewModel categoriesViewModel)
        {
            // The working recurrence stays null here. Init, Recurrence or SelectedAppointment must
            // supply it before frequency-based properties are read.
            _scheduleConfigViewModel = scheduleConfigViewModel;
            _dailyRecurrenceViewModel = new DailyRecurrenceDialogViewModel();
            _weeklyRecurrenceViewModel = new WeeklyRecurrenceDialogViewModel();
            _monthlyRecurrenceViewModel = new MonthlyRecurrenceDialogViewModel();
            _yearlyRecurrenceViewModel = new YearlyRecurrenceDialogViewModel();
            
            // Commands are built without a can-execute check, so Save is always enabled and
            // validation happens inside SaveRecurrence.
            SaveRecurrenceCommand = new RelayCommand(SaveRecurrence);
            CloseCommand = new RelayCommand(Close);
            RemoveRecurrenceCommand = new RelayCommand(DeleteRecurrence);
            CategoriesViewModel = categoriesViewModel;
            // Sets MaxNumOfdays from the new yearly sub-model's month before any binding reads it.
            ChangeNumberofDaysMaxValue();
        }
        #endregion

        #region Methods


        /// <summary>
        /// Used for set default vaules and selecte appoiment.
        /// </summary>
        public void Init()
        {
            // A new session starts unsaved, so Close discards edits unless SaveRecurrence or
            // DeleteRecurrence runs.
            this._saveRecurrence = false;

            var appointment = _scheduleConfigViewModel.SelectedAppointment;
            // Sub-models receive the appointment, null included; the rest of Init runs only for a
            // non-null appointment.
            _dailyRecurrenceViewModel.Init(appointment);
            _weeklyRecurrenceViewModel.Init(appointment);
            _monthlyRecurrenceViewModel.Init(appointment);
            _yearlyRecurrenceViewModel.Init(appointment);

            // Editable unless the category check below says otherwise.
            IsModifyEnabled = true;

            if (appointment != null)
            {
                // An existing working recurrence is kept, so reopening after a save shows the
                // saved edits. Close sets it back to the source or to null; the stored recurrence
                // itself is copied, so edits stay off it until they are saved.
                if (this._recurrence == null || (appointment.Source != null && this._recurrence == appointment.Source.Recurrence))
                {
                    if(appointment.Source != null && appointment.Source.Recurrence != null)
                    {
                    // All eleven fields of the stored recurrence are passed through, including the
                    // special-days categories.
                    _recurrence =new ScheduleEntryRecurrenceData(appointment.Source.Recurrence.Frequency,
                                                                    appointment.Source.Recurrence.Interval, 
                                                                    appointment.Source.Recurrence.FirstDayOfWeek,
                                                                    appointment.Source.Recurrence.DaysOfWeekMask,
                                                                    appointment.Source.Recurrence.MaxOccurrences,
                                                                    appointment.Source.Recurrence.RecursUntil,
                                                                    appointment.Source.Recurrence.DayOrdinal,
                                                                    appointment.Source.Recurrence.DayOfMonth,
                                                                    appointment.Source.Recurrence.MonthOfYear,
                                                                    appointment.Source.Recurrence.SpecialDaysIncluded,
                                                                    appointment.Source.Recurrence.SpecialDaysCategories
                                                                    );
                    }
                    else
                    {
                        // With no stored recurrence, the default repeats every day at interval 1,
                        // and the week starts on the current culture's first day.
                        _recurrence = new ScheduleEntryRecurrenceData(ScheduleEntryRecurrenceData.RecurrenceFrequency.Daily,
                                                                  1, 
                                                                  System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek,
                                                                  ScheduleEntryRecurrenceData.RecurrenceDays.Everyday );
                        this._recurrenceRangeType = RecurrenceRangeType.NoEndDay;
                         // Setting week of month and nth weekday to None makes the monthly and
                         // yearly nth-weekday forms fail validation until the user chooses both.
                         this._monthlyRecurrenceViewModel.WeekOfMonth =  ScheduleEntryRecurrenceData.WeekOfMonth.None;
                         this._yearlyRecurrenceViewModel.WeekOfMonth = ScheduleEntryRecurrenceData.WeekOfMonth.None;
                         this._monthlyRecurrenceViewModel.DaysOfWeekMask = ScheduleEntryRecurrenceData.RecurrenceDays.None;
                         this._yearlyRecurrenceViewModel.DaysOfWeekMask = ScheduleEntryRecurrenceData.RecurrenceDays.None;
                    }

                }

                // The range comes from the stored recurrence, not from the working copy. An end
                // date takes precedence over a maximum count when both are set.
                this._recurrenceRangeType = RecurrenceRangeType.NoEndDay;
                if (appointment.Source != null && appointment.Source.Recurrence != null)
                {
                    if (appointment.Source.Recurrence.RecursUntil.HasValue)
                    {
                        this._recurrenceRangeType = RecurrenceRangeType.EndDate;
                    }
                    else if (this._scheduleConfigViewModel.SelectedAppointment.Source.Recurrence.MaxOccurrences.HasValue)
                    {
                        this._recurrenceRangeType = RecurrenceRangeType.MaximumNumbers;
                    }
                }


                if (this._recurrence.SpecialDaysIncluded == ScheduleEntryRecurrenceData.RecurrenceSpecialDaysIncluded.Selected)
                {
                    // Pushes the stored category selection into the categories model so the check
                    // boxes match the recurrence.
                    CategoriesViewModel.SetSelectedCategories(this._recurrence.SpecialDaysCategories);
                }


                if (appointment.Source != null)
                {
                    // Reads this view model's own SelectedAppointment, which must be set and must
                    // be an AppointmentBase. An appointment in the category named ParentCategory
                    // is opened read-only.
                    if (((AppointmentBase)SelectedAppointment).Category !=null && ((AppointmentBase)SelectedAppointment).Category.CategoryName == "ParentCategory")
                    {
                        IsModifyEnabled =false;
                    }
                    // Fields are written directly so that CalculateEndDate runs only once, below,
                    // on the final pair.
                    _startDate = appointment.Source.Start;
                    _endDate = appointment.Source.End;
                }
                else
                {
                    _startDate = appointment.Start;
                    _endDate = appointment.End;
                }
                // Normalises the end onto the start day, as described at CalculateEndDate.
                CalculateEndDate();
            }
        }

        private void ChangeNumberofDaysMaxValue()
        {
            // Reads the yearly sub-model's month. Any value other than 2, 4, 6, 9 and 11,
            // including 0, falls to the default of 31.
            switch (MonthOfYear)
            {
                case 2: //February
                    {
                        // 29 so that a leap day can be chosen; the year is not considered.
                        MaxNumOfdays = 29;
                    }
                    break;

                case 4: //April, June, September, November
                case 6:
                case 9:
                case 11:
                    {
                        MaxNumOfdays = 30;
                    }
                    break;

                default:
                    {
                        MaxNumOfdays = 31;
                    }
                    break;
            }
            RaisePropertyChanged("MaxNumOfdays");
        }

        private void CalculateEndDate()
        {
            // Keeps the end's time of day but puts it on the start's day; milliseconds are
            // dropped.
            _endDate = new DateTime(_startDate.Year, _startDate.Month, _startDate.Day, _endDate.Hour, _endDate.Minute, _endDate.Second);
            // An end not after the start is moved to the next day. A start of 09:00 with an end of
            // 17:00 stays on the same day; a start of 22:00 with an end of 06:00 becomes 06:00 the
            // next day; an end equal to the start becomes a full 24-hour span.
            if (_endDate <= _startDate)
            {
                _endDate = _endDate.AddDays(1);
            }
        }


        /// <summary>
        /// Maps a System.DayOfWeek to the single matching RecurrenceDays flag.
        /// </summary>
        public static ScheduleEntryRecurrenceData.RecurrenceDays GetRecurrenceDay(DayOfWeek dayOfWeek)
        {
            switch (dayOfWeek)
            {
                case System.DayOfWeek.Sunday:
                    return ScheduleEntryRecurrenceData.RecurrenceDays.Sunday;
                case System.DayOfWeek.Monday:
                    return ScheduleEntryRecurrenceData.RecurrenceDays.Monday;
                case System.DayOfWeek.Tuesday:
                    return ScheduleEntryRecurrenceData.RecurrenceDays.Tuesday;
                case System.DayOfWeek.Wednesday:
                    return ScheduleEntryRecurrenceData.RecurrenceDays.Wednesday;
                case System.DayOfWeek.Thursday:
                    return ScheduleEntryRecurrenceData.RecurrenceDays.Thursday;
                case System.DayOfWeek.Friday:
                    return ScheduleEntryRecurrenceData.RecurrenceDays.Friday;
                case System.DayOfWeek.Saturday:
                    return ScheduleEntryRecurrenceData.RecurrenceDays.Saturday;
            }
            // Reached only for values outside the seven defined days, such as a cast integer.
            throw new ArgumentOutOfRangeException("dayOfWeek");
        }

        /// <summary>
        /// used to validate the selected recurrence data.
        /// </summary>
        /// <returns>representing whether tupdate value as valid or not.</returns>
        private bool CanSaveRecurrence()
        {
            // Starts invalid; a frequency branch that matches no sub-type leaves it false.
            var isValid = false;
            switch (this.RecurrenceFrequency)
            {
                case ScheduleEntryRecurrenceData.RecurrenceFrequency.Daily:

                    if (this.DaysOfWeekMask == ScheduleEntryRecurrenceData.RecurrenceDays.Weekdays)
                    {
                        // With the Weekdays mask, the interval is forced to 1 through the Interval
                        // setter, which writes all four sub-models, and the entry is accepted.
                        Interval = 1;
                        isValid = true;
                    }
                    else
                    {
                        isValid = this.Interval > 0;
                    }
                    break;

                case ScheduleEntryRecurrenceData.RecurrenceFrequency.Weekly:
                    // Weekly needs at least one ticked day and a positive interval.
                    isValid = ValidateWeekDays(this.WeekDays) && this.Interval > 0;
                    break;

                case ScheduleEntryRecurrenceData.RecurrenceFrequency.Monthly:
                    if (this._monthlyRecurrenceViewModel.MonthlyRecurrenceType == MonthlyRecurrenceType.DayOfMonth)
                    {
                        // The day limit comes from MaxNumOfdays, which follows the yearly month
                        // choice.
                        isValid = DayOfMonth > 0 && DayOfMonth <= MaxNumOfdays && Interval > 0;
                    }

                    if (this._monthlyRecurrenceViewModel.MonthlyRecurrenceType == MonthlyRecurrenceType.DayOfWeek)
                    {
                        // The nth-weekday form needs both a week of month and a weekday, neither
                        // of them None.
                        isValid = (WeekOfMonth != ScheduleEntryRecurrenceData.WeekOfMonth.None) && (NthRecurrenceDay != ScheduleEntryRecurrenceData.RecurrenceDays.None) && Interval > 0;
                    }
                    break;

                case ScheduleEntryRecurrenceData.RecurrenceFrequency.Yearly:

                    // The enum's zero value checks a day-and-month pair; the DayOfMonth value
                    // checks week of month, weekday and month. Neither yearly branch checks
                    // Interval.
                    if (this._yearlyRecurrenceViewModel.YearlyRecurrenceType == default(YearlyRecurrenceType))
                    {
                        isValid = DayOfMonth > 0 && DayOfMonth <= MaxNumOfdays && MonthOfYear > 0 && MonthOfYear <= 12;
                    }

                    if (this._yearlyRecurrenceViewModel.YearlyRecurrenceType == YearlyRecurrenceType.DayOfMonth)
                    {
                        isValid = (WeekOfMonth != ScheduleEntryRecurrenceData.WeekOfMonth.None) && (NthRecurrenceDay != ScheduleEntryRecurrenceData.RecurrenceDays.None) && MonthOfYear > 0 && MonthOfYear <= 12;
                    }

                    break;
                
                case ScheduleEntryRecurrenceData.RecurrenceFrequency.SpecialDays:
                    // SpecialDays needs at least one ticked day; its interval is fixed to 1 at
                    // save.
                    isValid =  ValidateWeekDays(this.WeekDays);
                    break;

                default:
                    // Other frequencies, such as None, pass because the Interval getter reports 1
                    // for them.
                    isValid = this.Interval > 0;
                    break;
            }


            // Only a count range adds a check; an end-date range is accepted as it stands.
            if(this._recurrenceRangeType == RecurrenceRangeType.MaximumNumbers)
            {
                return isValid && this.MaxOccurrences > 0;
            }
            return  isValid;

        }

        private bool ValidateWeekDays(IEnumerable<NameValueItem<ScheduleEntryRecurrenceData.RecurrenceDays>> WeekDays)
        {
          // True if any item is selected; an empty list gives false.
          return WeekDays.Any(nameValueItem => nameValueItem.IsSelected == true);
        }

        /// <summary>
        /// Save Recurrence function for custom recurrence.
        /// </summary>
        private void SaveRecurrence()
        {
            if (CanSaveRecurrence())
            {
                // Marked saved before the copy so that Close keeps the working recurrence.
                this._saveRecurrence = true;
                // Splitting out which recurrence is obtained by the 
                //  dialog viewmodel for each one.
                switch (this.RecurrenceFrequency)
                {
                    case ScheduleEntryRecurrenceData.RecurrenceFrequency.Daily:
                        this._recurrence.DaysOfWeekMask = this._dailyRecurrenceViewModel.DaysOfWeekMask;
                        this._recurrence.Interval = this._dailyRecurrenceViewModel.Interval;
                        break;
                    case ScheduleEntryRecurrenceData.RecurrenceFrequency.Weekly:
                        this._recurrence.Interval = this._weeklyRecurrenceViewModel.Interval;
                        // Weekly builds its mask from the ticked WeekDays items.
                        this._recurrence.DaysOfWeekMask = this._weeklyRecurrenceViewModel.GetWeekDays();
                        break;
                    case ScheduleEntryRecurrenceData.RecurrenceFrequency.Monthly:
                        // Monthly and yearly sub-models write their own fields into the working
                        // recurrence.
                        this._monthlyRecurrenceViewModel.SetRecurrence(this._recurrence);
                        break;
                    case ScheduleEntryRecurrenceData.RecurrenceFrequency.Yearly:
                        this._yearlyRecurrenceViewModel.SetRecurrence(this._recurrence);
                        break;
                    case ScheduleEntryRecurrenceData.RecurrenceFrequency.SpecialDays:
                        // SpecialDays reuses the weekly day selection and always repeats at
                        // interval 1.
                        this._recurrence.DaysOfWeekMask = this._weeklyRecurrenceViewModel.GetWeekDays();
                        this._recurrence.Interval = 1;
                        break;
                }

                // Categories are stored only in Selected mode; otherwise they are reset to an
                // empty string.
                if (this._recurrence.SpecialDaysIncluded == ScheduleEntryRecurrenceData.RecurrenceSpecialDaysIncluded.Selected)
                    this._recurrence.SpecialDaysCategories = CategoriesViewModel.GetSelectedCategories();
                else
                    this._recurrence.SpecialDaysCategories = "";



                // Clears the range fields the chosen range does not use, so the kept field holds
                // what the user entered. NoEndDay clears both.
                switch (_recurrenceRangeType)
                {
                    case RecurrenceRangeType.NoEndDay:
                        this._recurrence.RecursUntil = null;
                        this._recurrence.MaxOccurrences = null;
                        break;
                    case RecurrenceRangeType.EndDate:
                        this._recurrence.MaxOccurrences = null;
                        break;
                    case RecurrenceRangeType.MaximumNumbers:
                        this._recurrence.RecursUntil = null;
                        break;
                }

                // Send a message after the save is done. Contains no information.
                Messenger.Default.Send<string>("Recurrence set");
                // Both messages are plain strings told apart only by their text; this second one
                // is the same close request that Close and DeleteRecurrence send.
                Messenger.Default.Send<string>("CloseRecurrenceDialog");
            }
            else
            {
                // On failure the dialog stays open behind a modal error box, and nothing is marked
                // saved.
                System.Windows.MessageBox.Show(Resources.RecurrenceError, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Close Function of custom recurrence dialog.
        /// </summary>
        private void Close()
        {
            if (!this._saveRecurrence)
            {
                // Unsaved edits were made on the working copy, so it is dropped and the reference
                // points back at the stored recurrence, or at null. That makes the next Init copy
                // afresh.
                this._recurrence = null;
                var appointment = this._scheduleConfigViewModel.SelectedAppointment;
                if (appointment != null && appointment.Source != null && appointment.Source.Recurrence != null)
                {
                    this._recurrence = appointment.Source.Recurrence;
                }
            }
            Messenger.Default.Send<string>("CloseRecurrenceDialog");
        }

        private void DeleteRecurrence()
        {
            // Acts only when the appointment has a stored recurrence, and SelectedAppointment must
            // not be null; otherwise the dialog just closes.
            if (_scheduleConfigViewModel.SelectedAppointment.Source != null && (_scheduleConfigViewModel.SelectedAppointment.Source.Recurrence != null ))
            {
                // Marked saved so that Close keeps the reset working copy.
                this._saveRecurrence = true;
                // The working copy's fields are reset to an empty rule, and MaxOccurrences becomes
                // 0 rather than null. Unlike SaveRecurrence, no "Recurrence set" message is sent.
                this._recurrence.Frequency = ScheduleEntryRecurrenceData.RecurrenceFrequency.None;
                this._recurrence.Interval = 0;                                
                this._recurrence.FirstDayOfWeek = DayOfWeek.Friday;                   
                this._recurrence.SpecialDaysIncluded = ScheduleEntryRecurrenceData.RecurrenceSpecialDaysIncluded.None;
                this._recurrence.MonthOfYear = null;
                this._recurrence.DayOfMonth = null;
                this._recurrence.DayOrdinal = null;
                this._recurrence.RecursUntil = null;
                this._recurrence.MaxOccurrences = 0;
                this._recurrence.DaysOfWeekMask = ScheduleEntryRecurrenceData.RecurrenceDays.None;
            }
            Messenger.Default.Send<string>("CloseRecurrenceDialog");
        }

        #endregion
    }
}
