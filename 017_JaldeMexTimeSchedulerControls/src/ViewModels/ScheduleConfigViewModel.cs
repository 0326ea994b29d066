/*
 * Drives the editable schedule view. It checks each create, edit and delete coming from the
 * Telerik ScheduleView, turns accepted appointments into SchedulerResourceAppointment records, and
 * hands them to the selected resource's root with ScheduleOperationCompleted as the callback.
 * Loading is a chain of callbacks: LoadSchedules loads special-day categories, their completion
 * loads special days and slots, and then the selected resource's schedules for the visible range,
 * ending in LoadSchedulesCompleted or LoadSchedulesFailed. Edits depend on AppointmentEditing
 * running before AppointmentEdited, because the first sets the flag and the original record that
 * the second requires. Times that fall in the local clock's daylight-saving gap are rejected and
 * reported through the UI task queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torleren.Platform.Tasks;
using GalaSoft.MvvmLight.Messaging;
using JaldeMex.TimeSchedulerControls.DataModels;
using JaldeMex.TimeSchedulerControls.Views;
using JaldeMex.TimeSchedulerControls.Properties;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ScheduleView;

namespace JaldeMex.TimeSchedulerControls.ViewModels
{
    /// <summary>
    /// Month view (index 2) is read-only here: creation, deletion and editing are all cancelled
    /// while it is active, and the delete confirmation dialog is suppressed.
    /// </summary>
    public class ScheduleConfigViewModel : ScheduleBaseViewModel, IDisposable
    {
        /// <summary>
        /// Starts at 1, so the view is not monthly until ActiveViewIndex is set to 2.
        /// </summary>
        private int _activeViewIndex = 1;

        private const int _monthViewIndex = 2;
        /// <summary>
        /// Set by AppointmentEditing when it accepts an edit and cleared by AppointmentEdited once
        /// it builds the new record; AppointmentEdited ignores any edit event while this is false.
        /// </summary>
        private bool _appointmentProcessedFromUI;

        /// <summary>
        /// State name used for new and edited records; AppointmentEditing copies the appointment's
        /// Subject into it.
        /// </summary>
        private string _selectedState;

        private DisplayAppointment _selectedAppointment;

        private SpecialDaysViewModel _specialDaysViewModel;
        private ILoader<SpecialDay> _specialDayLoader;
        /// <summary>
        /// Record captured by AppointmentEditing; AppointmentEdited only proceeds while this is
        /// non-null.
        /// </summary>
        private SchedulerResourceAppointment OriginalResourceAppointment { get; set; }

        public bool IsMonthlyView
        {
            get
            {
                return _activeViewIndex == _monthViewIndex;
            }
        }

        /// <summary>
        /// The same ResourceTree serves as the categories loader, the special days source and the
        /// special-day loader used by UpdateSpecialDaySlots. The UI task queue built here binds to
        /// the dispatcher of the constructing thread, so this view model must be created on the UI
        /// thread.
        /// </summary>
        public ScheduleConfigViewModel(SchedulerControlViewModel scheduleControlViewModel, ScheduleTabViewModel scheduleTab, ResourceTree resourceTree)
            : base(scheduleControlViewModel, scheduleTab, resourceTree)
        {
            _uiTaskQueue = new UITaskQueue("ScheduleViewUITaskQueue");

            _selectedState = string.Empty;

            RecurrenceDialogViewModel = new CustomRecurrenceDialogViewModel(this, new SpecialDayCategoriesViewModel(resourceTree));
            SelectedAppointment = null;

            _specialDaysViewModel = new SpecialDaysViewModel(resourceTree);
            _specialDayLoader = resourceTree;
        }

        public override DateTime VisibleRangeStart
        {
            get
            {
                if (_scheduleControlViewModel.Control != null)
                {
                    // Re-tags the view's ticks as local time without converting them, so a visible
                    // start of 08:00 stays 08:00 with Kind Local.
                    DateTime startDT = new DateTime(_scheduleControlViewModel.Control.SchedulerTabViewer.ScheduleViewer.ScheduleView.VisibleRange.Start.Ticks, DateTimeKind.Local);

                    return startDT;
                }
                else
                {
                    // Without a control, both range ends fall back to today's midnight, which
                    // gives an empty range.
                    return DateTime.Today;
                }
            }
        }

        public override DateTime VisibleRangeEnd
        {
            get
            {
                if (_scheduleControlViewModel.Control != null)
                {
                    DateTime endDT = new DateTime(_scheduleControlViewModel.Control.SchedulerTabViewer.ScheduleViewer.ScheduleView.VisibleRange.End.Ticks, DateTimeKind.Local);

                    return endDT;
                }
                else
                {
                    return DateTime.Today;
                }
            }
        }

        public int ActiveViewIndex
        {
            get
            {
                return _activeViewIndex;
            }
            set
            {
                _activeViewIndex = value;

                // Keeps the custom drag-and-drop behavior's copy of the index in step; any other
                // behavior type is left untouched.
                var behavior = _scheduleControlViewModel.Control.SchedulerTabViewer.ScheduleViewer.ScheduleView.DragDropBehavior as CustomDragAndDropBehavior;
                if (behavior != null)
                {
                    behavior.ActiveViewIndex = _activeViewIndex;
                }
            }
        }

        public string SelectedState
        {
            get
            {
                return _selectedState;
            }
            set
            {
                _selectedState = value;
            }
        }

        public CustomRecurrenceDialogViewModel RecurrenceDialogViewModel { get; private set; }

        public DisplayAppointment SelectedAppointment
        {
            get
            {
                return _selectedAppointment;
            }
            private set
            {
                // Assigning the same instance does nothing; assigning null clears only this
                // property and leaves the recurrence dialog holding its last appointment.
                if (_selectedAppointment != value)
                {
                    _selectedAppointment = value;
                    if (_selectedAppointment != null)
                    {
                        RecurrenceDialogViewModel.SelectedAppointment = _selectedAppointment;
                    }
                }
            }
        }

        public override bool IsEditAppointmentDialogDisplayed
        {
            get
            {
                return base.IsEditAppointmentDialogDisplayed;
            }
            // Closing the dialog clears SelectedAppointment, but the recurrence dialog keeps its
            // own copy, as the setter above shows.
            protected set
            {
                base.IsEditAppointmentDialogDisplayed = value;
                if (!value)
                {
                    SelectedAppointment = null;
                }
            }
        }

        public override void ScheduleView_ShowDialog(ShowDialogEventArgs eventArgs)
        {
            // The confirmation dialog is cancelled in month view or when any selected appointment
            // carries a category; every other dialog goes straight to the base handler.
            if (eventArgs.DialogViewModel is ConfirmDialogViewModel)
            {
                // this dialog comes with settings used in Delete Appointment action
                // and we want to avoid showing it
                if (_activeViewIndex == _monthViewIndex || this.IsParentAppointmentSelected())
                {
                    eventArgs.Cancel = true;
                }
            }

            base.ScheduleView_ShowDialog(eventArgs);
        }

        public override void AppointmentCreating(AppointmentCreatingEventArgs eventArgs)
        {
            if (eventArgs != null)
            {
                // Creation needs a selected, non-virtual resource with a non-empty full name, an
                // appointment, and a view other than month; failing any one check cancels it.
                if (SelectedItemFullName == null || SelectedItemFullName.Length <= 0 ||
                    eventArgs.Appointment == null || _activeViewIndex == _monthViewIndex ||
                    (SelectedItem != null && SelectedItem.Resource != null && SelectedItem.Resource.IsVirtual))
                {
                    eventArgs.Cancel = true;
                }
                else
                {
                    // A start inside the daylight-saving gap cancels creation before the end time
                    // is adjusted or the appointment is selected.
                    DisplayAppointment appointment = eventArgs.Appointment as DisplayAppointment;

                    if (IsDaylightSavingStarts(appointment.Start))
                    {
                        eventArgs.Cancel = true;
                        return;
                    }

                    // The adjusted appointment becomes SelectedAppointment, which also hands it to
                    // the recurrence dialog so that AppointmentCreated can read the dialog's
                    // values back.
                    appointment = FixAppointmentEndTime(appointment);

                    SelectedAppointment = appointment;
                }
            }
        }

        public override void AppointmentCreated(AppointmentCreatedEventArgs eventArgs)
        {
            if (SelectedItemFullName != null && SelectedItemFullName.Length > 0 && eventArgs != null && eventArgs.CreatedAppointment != null)
            {
                DisplayAppointment appointment = eventArgs.CreatedAppointment as DisplayAppointment;
                // A null Source marks an appointment not yet backed by a record, so appointments
                // that already have one are left alone.
                if (appointment != null && appointment.Source == null)
                {
                    var recurrence = RecurrenceDialogViewModel.Recurrence;
                    SchedulerResourceAppointment sra;
                    // With no recurrence, or frequency None, the times come from the appointment;
                    // otherwise start and end come from the recurrence dialog's dates. In both
                    // cases the state is _selectedState and the recurrence object is passed along
                    // as is.
                    if (recurrence == null || recurrence.Frequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.None)
                    {
                        // non-recurring Scheduler event
                        sra = new SchedulerResourceAppointment(SelectedItemFullName, _selectedState,
                            new DateTime(appointment.Start.Ticks, DateTimeKind.Local),
                            new DateTime(appointment.End.Ticks, DateTimeKind.Local),
                            appointment.Body,
                            recurrence);
                    }
                    else
                    {
                        // recurring Scheduler event
                        sra = new SchedulerResourceAppointment(SelectedItemFullName, _selectedState,
                                new DateTime(RecurrenceDialogViewModel.StartDate.Ticks, DateTimeKind.Local),
                                new DateTime(RecurrenceDialogViewModel.EndDate.Ticks, DateTimeKind.Local),
                                appointment.Body,
                                recurrence);
                    }

                    appointment.Source = sra;

                    // Both ends are checked: for example, where local clocks jump from 02:00 to
                    // 03:00, an end of 02:30 on that night is invalid even when the start is
                    // 01:00.
                    if (!IsDaylightSavingStarts(sra.Start) && !IsDaylightSavingStarts(sra.End))
                    {
                        // no daylight saving issues
                        // just add resource to tree
                        SelectedItem.Resource.Root.AddSchedule(sra, ScheduleOperationCompleted);
                    }
                    else
                    {
                        // daylight saving starts
                        // display invalid time message box and discard modifications
                        if (Root.Contains(appointment))
                        {
                            Root.Remove(appointment);
                        }

                        _uiTaskQueue.Enqueue(new Task((t) =>
                        {
                            ShowInvalidTimeMessageBox();
                        }));
                    }
                }
            }
        }

        public override void AppointmentDeleting(AppointmentDeletingEventArgs eventArgs)
        {
            if (eventArgs != null)
            {
                // Deletion is refused without a selected resource name, without an appointment, or
                // in month view.
                if (SelectedItemFullName == null || SelectedItemFullName.Length <= 0 ||
                    eventArgs.Appointment == null || _activeViewIndex == _monthViewIndex)
                {
                    eventArgs.Cancel = true;
                }
                else
                {
                    DisplayAppointment appointment = eventArgs.Appointment as DisplayAppointment;

                    // Only appointments whose record belongs to the selected resource may be
                    // deleted, and those whose category name is "ParentCategory" are kept.
                    if (appointment == null || SelectedItemFullName != appointment.Source.ResourceFullName)
                    {
                        eventArgs.Cancel = true;
                    }
                    else
                    {
                        if (appointment != null && appointment.Category != null && appointment.Category.CategoryName == "ParentCategory")
                        {
                            eventArgs.Cancel = true;
                        }
                    }
                }
            }
        }

        public override void AppointmentDeleted(AppointmentDeletedEventArgs eventArgs)
        {
            if (SelectedItemFullName != null && SelectedItemFullName.Length > 0 && eventArgs != null && eventArgs.Appointment != null)
            {
                DisplayAppointment a = eventArgs.Appointment as DisplayAppointment;
                // The record sent for deletion uses the appointment's Subject as its state and
                // carries the source Id, with both times re-tagged as local.
                if (a != null && SelectedItemFullName == a.Source.ResourceFullName)
                {
                    SchedulerResourceAppointment sra = new SchedulerResourceAppointment(SelectedItemFullName, a.Subject,
                        new DateTime(a.Start.Ticks, DateTimeKind.Local), new DateTime(a.End.Ticks, DateTimeKind.Local), a.Body, a.Source.Id);

                    SelectedItem.Resource.Root.DeleteSchedule(sra, ScheduleOperationCompleted);
                }
            }
        }

        public override void AppointmentEditing(AppointmentEditingEventArgs eventArgs)
        {
            if (eventArgs != null)
            {
                // Editing needs a selected resource name and an appointment; the appointment is
                // selected even if the edit is then cancelled below.
                if (SelectedItemFullName == null || SelectedItemFullName.Length <= 0 || eventArgs.Appointment == null)
                {
                    eventArgs.Cancel = true;
                }
                else
                {
                    var appointment = eventArgs.Appointment as DisplayAppointment;
                    SelectedAppointment = appointment;

                    // An edit is accepted only for the selected resource's own records outside
                    // month view; the appointment's Subject becomes SelectedState and its record
                    // is kept as OriginalResourceAppointment.
                    if (appointment != null && SelectedItemFullName == appointment.Source.ResourceFullName && _activeViewIndex != _monthViewIndex)
                    {
                        SelectedState = appointment.Subject;
                        _appointmentProcessedFromUI = true;

                        // store original appointment instance
                        // used for applying changes
                        SchedulerResourceAppointment sra = appointment.Source;
                        OriginalResourceAppointment = sra;
                    }
                    else
                    {
                        eventArgs.Cancel = true;
                    }
                }
            }
        }

        public override void AppointmentEdited(AppointmentEditedEventArgs eventArgs)
        {
            // All of these must hold, including the flag set by AppointmentEditing, so edit events
            // that did not pass through that method are ignored.
            if (SelectedItemFullName != null && SelectedItemFullName.Length > 0 && eventArgs != null && eventArgs.Appointment != null &&
                OriginalResourceAppointment != null && _appointmentProcessedFromUI)
            {
                var appointment = eventArgs.Appointment as DisplayAppointment;
                if (appointment != null && SelectedItemFullName == appointment.Source.ResourceFullName)
                {
                    // Both branches carry the existing record's Id, unlike the create path, which
                    // builds records without one.
                    SchedulerResourceAppointment sra = null;
                    var recurrence = RecurrenceDialogViewModel.Recurrence;
                    if (recurrence == null || recurrence.Frequency == ScheduleEntryRecurrenceData.RecurrenceFrequency.None)
                    {
                        // non-recurring Schedule Entry
                        sra = new SchedulerResourceAppointment(SelectedItemFullName, _selectedState,
                                                               new DateTime(appointment.Start.Ticks, DateTimeKind.Local),
                                                               new DateTime(appointment.End.Ticks, DateTimeKind.Local),
                                                               appointment.Body,
                                                               recurrence,
                                                               appointment.Source.Id);
                    }
                    else
                    {
                        // recurring Schedule Entry
                        // use appointment values from dialog box
                        // because appointment object returned in eventArgs
                        // is outdated for non-start/end properties (no matter if user modified things or canceled)
                        sra = new SchedulerResourceAppointment(SelectedItemFullName, _selectedState,
                                                               new DateTime(RecurrenceDialogViewModel.StartDate.Ticks, DateTimeKind.Local),
                                                               new DateTime(RecurrenceDialogViewModel.EndDate.Ticks, DateTimeKind.Local),
                                                               appointment.Body,
                                                               recurrence,
                                                               appointment.Source.Id);
                    }

                    // The flag is cleared before the daylight-saving check, so after a rejected
                    // edit another AppointmentEditing is needed before a further edit is
                    // processed.
                    _appointmentProcessedFromUI = false;

                    if (!IsDaylightSavingStarts(sra.Start) && !IsDaylightSavingStarts(sra.End))
                    {
                        // no daylight saving issues
                        // just edit resource
                        SelectedItem.Resource.Root.ModifySchedule(sra, ScheduleOperationCompleted);
                    }
                    else
                    {
                        // daylight saving starts
                        // display invalid time message box and discard modifications
                        if (Root.Contains(appointment))
                        {
                            Root.Remove(appointment);
                        }
                        LoadSchedules();

                        _uiTaskQueue.Enqueue(new Task((t) =>
                        {
                            ShowInvalidTimeMessageBox();
                        }));
                    }
                }
            }
        }

        public override void LoadSchedules()
        {
            // Starts the load chain with categories; special days and then schedules follow from
            // its callbacks.
            LoadSpecialDayCategories();
        }

        public override void LoadSchedulesCompleted()
        {
            // While the edit dialog is open the view is not rebuilt; the whole load chain starts
            // again instead, and this repeats each time a load completes with the dialog still
            // open.
            if (!IsEditAppointmentDialogDisplayed)
            {
                // The rebuild empties Root, has the selected item refresh its appointments, and
                // adds back only those whose State is among the item's States, each with its end
                // time adjusted.
                Root.Clear();
                SelectedItem.UpdateAppointments();
                foreach (var item in SelectedItem.DisplayAppointments)
                {
                    if (SelectedItem.States.Contains(item.State))
                    {
                        Root.Add(FixAppointmentEndTime(item));
                    }
                }
            }
            else
            {
                LoadSchedules();
            }
            // The loading text is hidden in both branches, even when a reload has just been
            // started.
            _scheduleTabViewModel.IsLoadingTextVisible = false;
        }

        public void LoadSpecialDayCategories()
        {
            RecurrenceDialogViewModel.CategoriesViewModel.Load(LoadCategoriesCompleted);
        }

        public void LoadSpecialDays()
        {
            // Special days and slots are requested before schedules; schedules load only when an
            // item is selected, and the loading text is shown while they load.
            _specialDaysViewModel.Load();
            UpdateSpecialDaySlots();

            if (_selectedItem != null)
            {
                _scheduleTabViewModel.IsLoadingTextVisible = true;
                _selectedItem.Resource.LoadSchedules(VisibleRangeStart, VisibleRangeEnd,
                                                    LoadSchedulesCompleted,
                                                    LoadSchedulesFailed);
            }
        }

        /// <summary>
        /// True when any selected appointment, or the appointment behind a selected occurrence, has
        /// any non-null category; the category name is not checked here. No selection gives false.
        /// </summary>
        private bool IsParentAppointmentSelected()
        {
            bool isParent = false;

            var selected = _scheduleControlViewModel.Control.SchedulerTabViewer.ScheduleViewer.ScheduleView.SelectedAppointments;
            if (selected != null)
            {
                foreach (var item in selected)
                {
                    DisplayAppointment a = null;
                    if (item is Occurrence)
                    {
                        Occurrence o = item as Occurrence;
                        a = o.Appointment as DisplayAppointment;
                    }
                    else
                    {
                        a = item as DisplayAppointment;
                    }

                    if (a != null && a.Category != null)
                    {
                        isParent = true;
                        break;
                    }
                }
            }

            return isParent;
        }


        private bool IsDaylightSavingStarts(DateTime dateTime)
        {
            // TimeZoneInfo.IsInvalidTime is true only for local times skipped when clocks move
            // forward; repeated times at the fall-back change count as valid.
            if (TimeZoneInfo.Local.IsInvalidTime(dateTime))
            {
                return true; // there is for sure a DST problem
            }

            // date/time is valid
            // there is no DST problem
            return false;
        }

        /// <summary>
        /// Syncs SpecialSlots with the loaded days in two passes. First, special-day slots whose
        /// Start matches no day's Day are removed, while other slot types are kept. Then each day
        /// without a slot at that Start gets one from its midnight to the next midnight, named
        /// after the day.
        /// </summary>
        private void SpecialDaysLoadCompleted(List<SpecialDay> days)
        {
            SpecialSlots.RemoveAll(s =>
                {
                    var sl = s as SpecialDaySlot;
                    if (sl != null && !days.Any(day => day.Day == sl.Start))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                });

            foreach (var day in days)
            {
                if (!SpecialSlots.Any(s => s.Start == day.Day))
                {
                    SpecialDaySlot s = new SpecialDaySlot
                    {
                        Start = new DateTime(day.Day.Year, day.Day.Month, day.Day.Day, 0, 0, 0),
                        End = (new DateTime(day.Day.Year, day.Day.Month, day.Day.Day, 0, 0, 0)).AddDays(1),
                        Name = day.Name
                    };
                    SpecialSlots.Add(s);
                }
            }

            // Raised by name so that bindings re-read the collection after the in-place changes.
            RaisePropertyChanged("SpecialSlots");
        }

        private void LoadCategoriesCompleted(List<SpecialDayCategory> categories)
        {
            // Stores the categories first, then continues the load chain with special days and
            // schedules.
            RecurrenceDialogViewModel.CategoriesViewModel.LoadCompleted(categories);
            LoadSpecialDays();
        }

        protected void UpdateSpecialDaySlots()
        {
            _specialDayLoader.Load(SpecialDaysLoadCompleted);
        }

        protected override void LoadSchedulesFailed()
        {
            // The base failure handling runs first; the view is cleared only when no edit dialog
            // is open.
            base.LoadSchedulesFailed();
            if (!IsEditAppointmentDialogDisplayed)
            {
                Root.Clear();
            }
        }

        protected override void ConnectionLost()
        {
            // The base connection-loss handling runs only when no edit dialog is open.
            if (!IsEditAppointmentDialogDisplayed)
            {
                base.ConnectionLost();
            }
        }

        /// <summary>
        /// Disposing cleans the view model up.
        /// </summary>
        public void Dispose()
        {
            Cleanup();
        }
    }
}
