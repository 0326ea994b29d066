/*
 * Read-only runtime schedule view: its visible range comes from the runtime ScheduleView on the
 * hosting control, and every create, edit and delete is cancelled. Loading asks the selected
 * resource for runtime schedules over the visible range and passes the completion and failure
 * callbacks. On completion Root is refilled with end-adjusted appointments, unless an appointment
 * dialog is open, in which case another load is requested.
 */
using System;
using Telerik.Windows.Controls;
using SchedulerDialogViewModel = Telerik.Windows.Controls.AppointmentDialogViewModel;
using Telerik.Windows.Controls.ScheduleView;
using System.Windows.Controls;
namespace JaldeMex.TimeSchedulerControls.ViewModels
{
    /// <summary>
    /// Class for the RunTime Schedule.
    /// </summary>
    public class ScheduleRuntimeViewModel : ScheduleBaseViewModel, IDisposable
    {
        #region Properties

        /// <summary>
        /// Gets the visibile start date.
        /// </summary>
        public override DateTime VisibleRangeStart
        {
            get
            {
                // The range's ticks are rebuilt as a Local DateTime, so the clock value is kept
                // and only the kind changes. Without a control, both bounds fall back to today at
                // midnight; because start and end are then equal, the strict comparisons in
                // UpdateReadOnlySlot add no gap slot.
                if (_scheduleControlViewModel.Control != null)
                    return new DateTime(_scheduleControlViewModel.Control.SchedulerTabViewer.ScheduleRunTimeViewer.ScheduleView.VisibleRange.Start.Ticks, DateTimeKind.Local);
                else
                { 
                    return DateTime.Today;
                }
            }
        }

        /// <summary>
        /// Gets the visibile end date.
        /// </summary>
        public override DateTime VisibleRangeEnd
        {
            get
            {
                if (_scheduleControlViewModel.Control != null)
                    return new DateTime(_scheduleControlViewModel.Control.SchedulerTabViewer.ScheduleRunTimeViewer.ScheduleView.VisibleRange.End.Ticks, DateTimeKind.Local);
                else
                { 
                    return DateTime.Today;
                }
            }
        }

        #endregion

        #region Constructor
        /// <summary>
        /// Constructor for the ScheduleRuntimeViewModel. 
        /// It creates the UI task queue.
        /// </summary>
        /// <param name="scheduleControlViewModel">scheduleControlViewModel</param>
        /// <param name="scheduleTab">scheduleTab</param>
        /// <param name="resourceTree">Resource tree.</param>
        public ScheduleRuntimeViewModel(SchedulerControlViewModel scheduleControlViewModel, ScheduleTabViewModel scheduleTab, ResourceTree resourceTree)            
            : base(scheduleControlViewModel, scheduleTab, resourceTree)
        {
            // This queue is created here and not in the base constructor.
            _uiTaskQueue = new UITaskQueue("ScheduleRuntimeViewUITaskQueue");    
        }
        #endregion

        /// <summary>
        /// Setting Cancel does not skip the base call, so an AppointmentDialogViewModel still gets
        /// its Cancelled and Confirmed handlers and sets the dialog flag.
        /// </summary>
        public override void ScheduleView_ShowDialog(ShowDialogEventArgs eventArgs)
        {
            // Cancel the showdialog event if a confirmation dialog is shown, as the runtime view is read only
            if (eventArgs.DialogViewModel is ConfirmDialogViewModel)
            {
                eventArgs.Cancel = true;
            }

            base.ScheduleView_ShowDialog(eventArgs);
        }
        #region Scheduler appointment Event Handlers/Methods
        /// <summary>
        /// Cancelling these three events keeps the runtime view read-only from the user's side.
        /// </summary>
        public override void AppointmentCreating(AppointmentCreatingEventArgs eventArgs)
        {
            eventArgs.Cancel = true;
        }

        public override void AppointmentDeleting(AppointmentDeletingEventArgs eventArgs)
        {
            eventArgs.Cancel = true;
        }

        public override void AppointmentEditing(AppointmentEditingEventArgs eventArgs)
        {
            eventArgs.Cancel = true;
        }


        #endregion

        #region Schedule Appointment and Load Schedule
        /// <summary>
        /// The method to load the appointments.
        /// </summary>
        public override void LoadSchedules()
        {
            // The indicator is switched on first; LoadSchedulesCompleted or LoadSchedulesFailed
            // switches it off again when the resource calls back.
            _scheduleTabViewModel.IsLoadingTextVisible = true;

            if (_selectedItem != null)
            {
                _selectedItem.Resource.LoadRuntimeSchedules(VisibleRangeStart,
                                                                 VisibleRangeEnd,
                                                                 this.LoadSchedulesCompleted,
                                                                 this.LoadSchedulesFailed
                                                                 );
            }
        }

        /// <summary>
        /// The Callback after Loading the appointments.
        /// </summary>
        public override void LoadSchedulesCompleted()
        {
            // While an appointment dialog is open, Root is not replaced and another load is
            // requested instead; this repeats on each completion until the dialog closes and
            // clears the flag.
            if (!IsEditAppointmentDialogDisplayed)
            {
                this.Root.Clear();

                // Refreshes the resource's runtime appointment list before it is read below.
                SelectedItem.UpdateRuntimeAppointments();

                foreach (var appointment in SelectedItem.DisplayRuntimeAppointments)
                {
                    // Each appointment passes through FixAppointmentEndTime, so an end that falls
                    // in the daylight saving gap moves to just before the gap.
                    this.Root.Add(FixAppointmentEndTime(appointment));
                }
            }
            else
            {
                LoadSchedules();
            }

            _scheduleTabViewModel.IsLoadingTextVisible = false;
        }

        /// <summary>
        /// Callback to handle Load schedules failure.
        /// </summary>
        protected override void LoadSchedulesFailed()
        {
            // The base hides the loading indicator; Root is then cleared so appointments from an
            // earlier load are not shown after a failure.
            base.LoadSchedulesFailed();
            this.Root.Clear();
        }

        #endregion

        /// <summary>
        /// Disposing cleans the view model up.
        /// </summary>
        public void Dispose()
        {
            // Dispose and Cleanup do the same work, so calling either one is enough.
            Cleanup();
        }
    }
}
