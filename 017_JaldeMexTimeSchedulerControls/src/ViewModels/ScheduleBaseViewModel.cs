/*
 * Base view model for a Telerik ScheduleView that keeps the displayed appointments in Root and a
 * read-only slot over the daylight saving gap in SpecialSlots. Subclasses supply the visible range
 * and the loading logic. Setting SelectedItem updates Visibility, and a switch to "Visible"
 * recomputes the gap slot; a change of visible range also recomputes the slot and then asks the
 * owning tab view model to reload whichever schedule is active. Opening an appointment dialog sets
 * IsEditAppointmentDialogDisplayed until the dialog is cancelled or confirmed, and a lost
 * connection on the resource tree empties Root. Cleanup must run to detach from the resource tree
 * and stop the disk-time task.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using JaldeMex.TimeSchedulerControls;
using JaldeMex.TimeSchedulerControls.DataModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ScheduleView;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using SchedulerDialogViewModel = Telerik.Windows.Controls.AppointmentDialogViewModel;
using System.Windows.Input;
using System.Diagnostics;

namespace JaldeMex.TimeSchedulerControls.ViewModels
{
    /// <summary>
    /// Class for the Base Schedule.
    /// </summary>
    public abstract class ScheduleBaseViewModel : ViewModelBase
    {
        #region Fields and Constants

        /// <summary>
        /// The two values the Visibility property takes here; the Visibility setter compares
        /// against _visibilityVisible to decide whether to rebuild the gap slot.
        /// </summary>
        private const string _visibilityVisible = "Visible";
        private const string _visibilityHidden = "Hidden";
        /// <summary>
        /// Static caches shared by all instances; they stay null until the matching property is
        /// first read and are never rebuilt afterwards, so a later change of the current culture is
        /// not reflected.
        /// </summary>
        private static string _shortTimeFormat;
        private static string _shortDateFormat;
        /// <summary>
        /// Owning tab view model; VisibleRangeChanged and ScheduleOperationCompleted call back into
        /// it, so it must be set before either runs.
        /// </summary>
        protected ScheduleTabViewModel _scheduleTabViewModel;
        /// <summary>
        /// Messenger used by ShowInvalidTimeMessageBox.
        /// </summary>
        protected GalaSoft.MvvmLight.Messaging.IMessenger _messenger = Messenger.Default;
        protected ResourceViewModel _selectedItem;
        protected string _visibility;
        protected bool _showDialog;
        /// <summary>
        /// Resource tree whose ConnectionLost event is subscribed in the constructor and
        /// unsubscribed in Cleanup.
        /// </summary>
        protected ResourceTree _resourceTree;
        /// <summary>
        /// Gives access to the hosting control, which subclasses read to find the ScheduleView and
        /// its visible range.
        /// </summary>
        protected SchedulerControlViewModel _scheduleControlViewModel;        
        /// <summary>
        /// Left unset here; ScheduleRuntimeViewModel creates it in its constructor.
        /// </summary>
        protected UITaskQueue _uiTaskQueue;                
        /// <summary>
        /// Cleanup stops and disposes this task when it is set, then nulls the field so a repeated
        /// Cleanup does nothing.
        /// </summary>
        protected TimerTask _checkSchedulingDiskTimeTask;
        #endregion

        #region Properties

        /// <summary>
        /// Gets the visibile start date.
        /// </summary>
        public abstract DateTime VisibleRangeStart { get; }

        /// <summary>
        /// Gets the visibile end date.
        /// </summary>
        public abstract DateTime VisibleRangeEnd { get; }

        /// <summary>
        /// Abstract Method to load schedules.
        /// </summary>
        public abstract void LoadSchedules();

        /// <summary>
        /// Abstract Method that indicates schedule has been loaded.
        /// </summary>
        public abstract void LoadSchedulesCompleted();

        /// <summary>
        /// Gets the Short Time Format
        /// </summary>
        public static string ShortTimeFormat
        {
            // Wraps the culture's short time pattern in a composite format item. For example, the
            // en-US pattern "h:mm tt" gives "{0:h:mm tt}", which string.Format or a binding
            // StringFormat can apply to a DateTime.
            get
            {
                if (_shortTimeFormat == null)
                {
                    StringBuilder newFormat = new StringBuilder("{0:");
                    newFormat.Append(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern);
                    newFormat.Append("}");
                    _shortTimeFormat = newFormat.ToString();
                }
                return _shortTimeFormat;
            }   
        }

        /// <summary>
        /// Gets the Short Date Format
        /// </summary>
        public static string ShortDateFormat
        {
            // Built the same way as ShortTimeFormat; for example, the en-US pattern "M/d/yyyy"
            // gives "{0:M/d/yyyy}".
            get
            {
                if (_shortDateFormat == null)
                {
                    StringBuilder newFormat = new StringBuilder("{0:");
                    newFormat.Append(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
                    newFormat.Append("}");
                    _shortDateFormat = newFormat.ToString();
                }
                return _shortDateFormat;
            }
        }

        /// <summary>
        /// Gets or sets the appointments.
        /// </summary>
        public ObservableCollection<DisplayAppointment> Root { get; private set; }

        /// <summary>
        /// Gets or sets the selected Resource.
        /// </summary>
        public ResourceViewModel SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                // Acts only on an actual change, so assigning the same resource again neither
                // recomputes the full name nor raises SelectedItem.
                if (_selectedItem != value)
                {
                    _selectedItem = value;
                    if (_selectedItem == null)
                    {
                        Visibility = _visibilityHidden;
                    }
                    else
                    {
                        // The full name is computed before Visibility changes, so it is already
                        // current when a switch to "Visible" triggers UpdateReadOnlySlot and
                        // property notifications.
                        DetermineSelectedItemFullName();
                        Visibility = _visibilityVisible;
                    }
                    RaisePropertyChanged("SelectedItem");
                }
            }
        }

        /// <summary>
        /// Gets the full name of the selected item.
        /// </summary>
        public string SelectedItemFullName { get; private set; }

        /// <summary>
        /// Gets or sets the Visibility
        /// </summary>
        public string Visibility
        {
            get
            {
                return _visibility;
            }
            set
            {
                // Because of this equality check, UpdateReadOnlySlot runs only on a transition
                // into "Visible"; selecting a second resource while already visible does not
                // recompute the gap slot through this path.
                if (_visibility != value)
                {
                    _visibility = value;

                    if (_visibility == _visibilityVisible)
                        UpdateReadOnlySlot();

                    RaisePropertyChanged("Visibility");
                }
            }
        }

        #region scheduler

        /// <summary>
        /// Gets or sets SchedulingDiskTime
        /// </summary>
        public virtual DateTime SchedulingDiskTime { get; private set; }

        /// <summary>
        /// Gets the appointment creating command.
        /// </summary>
        public ICommand AppointmentCreatingCommand { get; private set; }
        /// <summary>
        /// Each command forwards the Telerik event arguments to the virtual handler of the same
        /// name; the base handlers are empty, so subclasses decide, for example, whether to cancel
        /// an edit.
        /// </summary>
        public ICommand AppointmentCreatedCommand { get; private set; }
        public ICommand AppointmentSavingCommand { get; private set; }
        public ICommand AppointmentEditingCommand { get; private set; }
        public ICommand AppointmentEditedCommand { get; private set; }
        public ICommand AppointmentDeletingCommand { get; private set; }
        public ICommand AppointmentDeletedCommand { get; private set; }
        public ICommand VisibleRangeChangedCommand { get; private set; }

        /// <summary>
        /// Gets the viewshow dialog command.
        /// </summary>
        public ICommand SchedulerViewShowDialog { get; private set; }

        /// <summary>
        /// Gets the Handle KeyDown within scheduler command.
        /// </summary>
        public ICommand SchedulePreviewKeyDownCommand { get; private set; }

        /// <summary>
        /// Gets or sets whether the edit appointment dialog is displayed.
        /// </summary>
        public virtual bool IsEditAppointmentDialogDisplayed { get; protected set; }

        /// <summary>
        /// Holds the slots the view highlights; UpdateReadOnlySlot manages only the ReadOnlySlot
        /// entries, and slots of other types stay untouched.
        /// </summary>
        public ObservableCollection<Slot> SpecialSlots { get; private set; }
        #endregion
        #endregion

        /// <summary>
        /// Runs ShowInvalidTimeMessageBox when executed.
        /// </summary>
        public RelayCommand MessageBoxCommand { get; set; }

        /// <summary>
        /// Root and the commands are created before the dependencies are stored. resourceTree is
        /// dereferenced at once to subscribe ConnectionLost, so it must not be null, and the
        /// subscription lasts until Cleanup removes it.
        /// </summary>
        public ScheduleBaseViewModel(SchedulerControlViewModel scheduleControlViewModel, ScheduleTabViewModel scheduleTabViewModel, ResourceTree resourceTree)
        {            
            Root = new ObservableCollection<DisplayAppointment>();
            this.SelectedItemFullName = "";

            #region Scheduler         
            this.AppointmentCreatingCommand = new RelayCommand<AppointmentCreatingEventArgs>(AppointmentCreating);
            this.AppointmentCreatedCommand = new RelayCommand<AppointmentCreatedEventArgs>(AppointmentCreated);
            this.AppointmentSavingCommand = new RelayCommand<AppointmentSavingEventArgs>(AppointmentSaving);
            this.AppointmentEditingCommand = new RelayCommand<AppointmentEditingEventArgs>(AppointmentEditing);
            this.AppointmentEditedCommand = new RelayCommand<AppointmentEditedEventArgs>(AppointmentEdited);
            this.AppointmentDeletingCommand = new RelayCommand<AppointmentDeletingEventArgs>(AppointmentDeleting);
            this.AppointmentDeletedCommand = new RelayCommand<AppointmentDeletedEventArgs>(AppointmentDeleted);
            this.SchedulerViewShowDialog = new RelayCommand<ShowDialogEventArgs>(ScheduleView_ShowDialog);
            this.SchedulePreviewKeyDownCommand = new RelayCommand<KeyEventArgs>(SchedulePreviewKeyDown);
             
            this.SpecialSlots = new ObservableCollection<Slot>();     
            this.VisibleRangeChangedCommand = new RelayCommand<IDateSpan>(VisibleRangeChanged);
            #endregion

            _scheduleControlViewModel = scheduleControlViewModel;
            _scheduleTabViewModel = scheduleTabViewModel;
            _resourceTree = resourceTree;
            _resourceTree.ConnectionLost += new ResourceTree.NoConnectionEventHandler(ConnectionLost);
            this.MessageBoxCommand = new RelayCommand(ShowInvalidTimeMessageBox);
        }   

        /// <summary>
        /// Stops the disk-time task, detaches ConnectionLost so the resource tree no longer calls
        /// back into this instance, then lets ViewModelBase clean up.
        /// </summary>
        public override void Cleanup()
        {
            if (_checkSchedulingDiskTimeTask != null)
            {
                _checkSchedulingDiskTimeTask.Stop();
                _checkSchedulingDiskTimeTask.Dispose();
                _checkSchedulingDiskTimeTask = null;
            }

            this._resourceTree.ConnectionLost -= new ResourceTree.NoConnectionEventHandler(ConnectionLost);              
            base.Cleanup();
        }
        

        #region Scheduler appointment Event Handlers/Methods

        /// <summary>
        /// Only an AppointmentDialogViewModel is tracked. The view model hooks both outcomes and
        /// marks the dialog as open, which ScheduleRuntimeViewModel.LoadSchedulesCompleted checks
        /// before it replaces Root.
        /// </summary>
        public virtual void ScheduleView_ShowDialog(ShowDialogEventArgs eventArgs)
        {
            if (eventArgs != null && eventArgs.DialogViewModel is SchedulerDialogViewModel)
            {
                SchedulerDialogViewModel dialogViewModel = eventArgs.DialogViewModel as SchedulerDialogViewModel;                
                dialogViewModel.Cancelled += AppointmentDialogViewModelCancelled;
                dialogViewModel.Confirmed += AppointmentDialogViewModelConfirmed;
                this.IsEditAppointmentDialogDisplayed = true;
            }
        }

        public virtual void AppointmentSaving(AppointmentSavingEventArgs eventArgs)
        {
        }

        public virtual void AppointmentCreating(AppointmentCreatingEventArgs eventArgs)
        {
        }

        public virtual void AppointmentDeleting(AppointmentDeletingEventArgs eventArgs)
        {
        }

        public virtual void AppointmentEditing(AppointmentEditingEventArgs eventArgs)
        {
        }

        public virtual void AppointmentCreated(AppointmentCreatedEventArgs eventArgs)
        {
        }

        public virtual void AppointmentDeleted(AppointmentDeletedEventArgs eventArgs)
        {
        }

        public virtual void AppointmentEdited(AppointmentEditedEventArgs eventArgs)
        {
        }

        /// <summary>
        /// Method to handle a KeyDown within schedule        
        /// </summary>
        /// <param name="eventArgs">Keydown arguments</param>
        public virtual void SchedulePreviewKeyDown(KeyEventArgs eventArgs)
        {
            // Marking Tab as handled in the preview phase stops the schedule view from processing
            // the Tab key; other keys pass through.
            if (eventArgs.Key == Key.Tab)
            {
                eventArgs.Handled = true;
            }
        }
        #endregion

        /// <summary>
        /// Method to handle visiblerange changed
        /// </summary>
        /// <param name="newTimeSlot">slot dates</param>
        public virtual void VisibleRangeChanged(IDateSpan newTimeSlot)
        {
            // Recomputes the gap slot from the subclass's new VisibleRangeStart and
            // VisibleRangeEnd. The load that follows goes through the tab view model, so it
            // reloads whichever schedule is active there, which may not be this instance.
            UpdateReadOnlySlot();

            // loading is done here as it must be done after the readonly slots are added.
            _scheduleTabViewModel.LoadSchedules();
        }

        protected void DetermineSelectedItemFullName()
        {
            // With no selection the previous full name is kept instead of being cleared.
            if (SelectedItem != null)
            {
                SelectedItemFullName = SelectedItem.Resource.GetResourceFullName();
            }
        }

        /// <summary>
        /// With the tab's timer already running, this call resets the tab's cached disk and memory
        /// times and queues a check, so the next check sees a difference and reloads.
        /// </summary>
        protected void ScheduleOperationCompleted()
        {
            // restart the timer checking RDB time and schedule time
            _scheduleTabViewModel.StartCheckRDBMemoryTimeAndSchedulingDiskTime();
        }

        #region Scheduler appointment Event Handlers/Methods
        /// <summary>
        /// Both handlers are removed, whichever outcome fires, so a dialog instance reused later is
        /// not subscribed twice and this view model stops receiving its events.
        /// </summary>
        protected virtual void AppointmentDialogViewModelCancelled(object sender, EventArgs e)
        {
            SchedulerDialogViewModel viewModel = sender as SchedulerDialogViewModel;
            viewModel.Confirmed -= AppointmentDialogViewModelConfirmed;
            viewModel.Cancelled -= AppointmentDialogViewModelCancelled;
            this.IsEditAppointmentDialogDisplayed = false;
        }

        protected virtual void AppointmentDialogViewModelConfirmed(object sender, EventArgs e)
        {
            SchedulerDialogViewModel viewModel = sender as SchedulerDialogViewModel;
            viewModel.Confirmed -= AppointmentDialogViewModelConfirmed;
            viewModel.Cancelled -= AppointmentDialogViewModelCancelled;
            this.IsEditAppointmentDialogDisplayed = false;
        }

        /// <summary>
        /// Moves an appointment end that falls into the daylight saving gap to just before the gap.
        /// </summary>
        /// <returns>The adjusted appointment</returns>
        protected DisplayAppointment FixAppointmentEndTime(DisplayAppointment appointment)
        {
            // Only the transition in the year of VisibleRangeStart is considered, and only its
            // start, which is the forward jump that skips local times. An end time inside [Start,
            // Start + Delta] is moved to one tick before Start. For example, with the jump at
            // 02:00 and a one-hour delta, an end at 02:30 becomes 01:59:59.9999999. The same
            // instance is changed and returned.
            TimeZone timeZone = TimeZone.CurrentTimeZone;
            DaylightTime dayLightSaving = timeZone.GetDaylightChanges(VisibleRangeStart.Year);
            if (appointment.End >= dayLightSaving.Start)
            {
                if (appointment.End <= dayLightSaving.Start.Add(dayLightSaving.Delta))
                {
                    appointment.End = dayLightSaving.Start.Subtract(new TimeSpan(1));
                }
            }
            return appointment;
        }

        protected void UpdateReadOnlySlot()
        {
            // Like FixAppointmentEndTime, this uses the daylight saving transition of the year
            // that VisibleRangeStart falls in.
            TimeZone timeZone = TimeZone.CurrentTimeZone;
            DaylightTime dayLightSaving = timeZone.GetDaylightChanges(VisibleRangeStart.Year);

            // Removes only ReadOnlySlot entries; the slot added below is a ReadOnlySlot, so the
            // previous gap slot is removed by this call.
            this.SpecialSlots.RemoveAll(slot => slot is ReadOnlySlot);

            // Both comparisons are strict, so a slot is added only when the transition lies inside
            // the range. With the jump at 02:00 and a one-hour delta, a range that covers it gets
            // a read-only slot from 02:00 to 03:00, while a range that starts exactly at 02:00
            // gets none.
            if (this.VisibleRangeStart < dayLightSaving.Start && this.VisibleRangeEnd > dayLightSaving.Start)
            { 
                Slot slot = new ReadOnlySlot { Start = dayLightSaving.Start, End = dayLightSaving.Start.Add(dayLightSaving.Delta) };
                slot.IsReadOnly = true;
                // The slot goes to the front of the collection; after the RemoveAll above there is
                // at most one ReadOnlySlot at a time.
                this.SpecialSlots.Insert(0, slot);
                this.RaisePropertyChanged("SpecialSlots");
            }            
        }

        #region Schedule appointment Callbacks
        /// <summary>
        /// Callback to handle a load schedule failure.
        /// </summary>
        protected virtual void LoadSchedulesFailed()
        {
            // Hides the loading indicator so the tab does not stay in a loading state after an
            // error.
            _scheduleTabViewModel.IsLoadingTextVisible = false;
        }

        /// <summary>
        /// Callback that gets called when a connection has been lost.
        /// </summary>
        protected virtual void ConnectionLost()
        {
            // Empties Root so appointments from the lost connection are no longer shown.
            this.Root.Clear();
        }

        #endregion
        #endregion

        protected virtual void ShowInvalidTimeMessageBox()
        {
            // The dialog message goes out under the token "InvalidTimeMessageBox", so only
            // recipients registered with that token receive it. The callback logs the result the
            // user chose at verbose level under the UI category.
            _messenger.Send(new DialogMessage(Properties.Resources.InvalidTime,
            res =>
            {
                Logger.Write(res.ToString(), Category.UI, TraceEventType.Verbose, "ScheduleBaseViewModel");
            }),
            "InvalidTimeMessageBox");
        }
    }

    // Telerik classes to support Read only slots for Daylights saving.
    #region slots supporting ReadOnly appointments
    internal class ReadOnlySlot : Slot
    {
        /// <summary>
        /// Creates a ReadOnlySlot rather than a plain Slot, so a copy keeps the type that
        /// UpdateReadOnlySlot tests for.
        /// </summary>
        public override Slot Copy()
        {
            var copy = new ReadOnlySlot();
            copy.CopyFrom(this);
            return copy;
        }
    }

    internal class SpecialDaySlot : Slot
    {
        public string Name { get; set; }

        /// <summary>
        /// Name is assigned after CopyFrom so the copy carries it along with the copied slot
        /// values.
        /// </summary>
        public override Slot Copy()
        {
            var copy = new SpecialDaySlot();
            copy.CopyFrom(this);
            copy.Name = this.Name;
            return copy;
        }
    }
    #endregion
}
