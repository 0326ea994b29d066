/*
 * Coordinates the two schedule view models, configuration and runtime, that share one selected
 * resource. The tab selection decides which of them is active in
 * SchedulerControlViewModel.Schedule, and every reload goes to that active one. A repeating
 * TimerTask on a UI task queue polls the selected resource's scheduling-file disk time and memory
 * time and reloads the active schedule whenever either value changes. A "Recurrence set" string
 * message from the default messenger refreshes the recurrence checkbox binding. Cleanup stops the
 * timer and cleans up both child view models.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ScheduleView;
using Appointment = Telerik.Windows.Controls.Appointment;
using JaldeMex.TimeSchedulerControls;
using JaldeMex.TimeSchedulerControls.DataModels;
using JaldeMex.TimeSchedulerControls.Services;
using Torleren.Platform.Tasks;
using GalaSoft.MvvmLight.Messaging;
namespace JaldeMex.TimeSchedulerControls.ViewModels
{
    /// <summary>
    /// Class for the schedule tabs holding the configuration and runtime views.
    /// </summary>
    public class ScheduleTabViewModel : ViewModelBase, IDisposable
    {

        #region Fields and Constants
        private const string _visibilityVisible = "Visible";
        private const string _visibilityHidden = "Hidden";
        /// <summary>
        /// Millisecond value handed to the polling TimerTask created in
        /// StartCheckRDBMemoryTimeAndSchedulingDiskTime.
        /// </summary>
        private const int _refreshRateMilliseconds = 1000;
        
        private SchedulerControlViewModel _schedulerControlViewModel;
        private string _visibility;
        private ResourceViewModel _selectedItem;
        private UITaskQueue _uiTaskQueue;
        private bool _isRecurrent;
        private bool _isLoadingTextVisible;
        /// <summary>
        /// Created once, by the constructor's first call to
        /// StartCheckRDBMemoryTimeAndSchedulingDiskTime; later calls reuse it, and Cleanup stops
        /// and disposes it.
        /// </summary>
        protected TimerTask _checkRDBMemoryTimeAndSchedulingDiskTimeTask;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the configuration schedule view model.
        /// </summary>
        public ScheduleConfigViewModel Schedule { get; private set; }

        /// <summary>
        /// Gets the ScheduleRuntimeView 
        /// </summary>
        public ScheduleRuntimeViewModel ScheduleRuntimeView { get; private set; }

        /// <summary>
        /// Gets the schedule disk time
        /// </summary>
        public virtual DateTime SchedulingDiskTime { get; private set; }

        /// <summary>
        /// Gets the Ram memory time
        /// </summary>
        public virtual DateTime RDBMemoryTime { get; private set; }

        #region scheduler
        /// <summary>
        /// Raised when the scheduling disk time changed.
        /// </summary>
        public event SchedulingDiskTimeChangedEventHandler SchedulingDiskTimeChanged;

        /// <summary>
        /// Gets the selection changed command.
        /// </summary>
        public ICommand SelectionChangedCommand { get; private set; }
        #endregion

        /// <summary>
        /// Gets the help clicked command.
        /// </summary>
        public ICommand HelpClickedCommand { get; private set; }

        /// <summary>
        /// Gets the edit recurrence command.
        /// </summary>
        public ICommand EditRecurrence { get; private set; }
           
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
                if (_visibility != value)
                {
                    _visibility = value;
                    RaisePropertyChanged("Visibility");
                }
            }
        }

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
                if (_selectedItem != value)
                {
                    // A non-null resource is passed to both child view models, so they stay in
                    // step, and then the active one loads. A null selection only hides the tab;
                    // the children keep their previous resource.
                    _selectedItem = value;
                    if (_selectedItem == null)
                    {
                        Visibility = _visibilityHidden;
                    }
                    else
                    {
                        Visibility = _visibilityVisible;                        
                        Schedule.SelectedItem = _selectedItem;
                        ScheduleRuntimeView.SelectedItem = _selectedItem;
                        LoadSchedules();
                    }
                }
            }
        }

        /// <summary>
        /// Reads straight from the current selection; no change notification for States is raised
        /// when SelectedItem changes.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> States { get { return SelectedItem.States; } }

        public string SelectedState
        {
            // Write-only; it forwards the value to the configuration schedule.
            set { Schedule.SelectedState = value; }
        }

        /// <summary>
        /// Gets or sets the value for enabling the checkbox for RecurrenceAppointment. 
        /// </summary>
        public bool IsNotRecurrent
        {
            // The value is always computed and the private setter ignores its input. The checkbox
            // is disabled while a recurrence message is being announced or when the selected
            // appointment's source already has a recurrence pattern.
            get
            {
                // _isRecurrent is true only during the property-changed notification raised in
                // ProcessMessage, so a binding that re-reads during that notification gets false.
                if (_isRecurrent)
                    return false;

                if (Schedule != null && Schedule.SelectedAppointment != null && Schedule.SelectedAppointment.Source != null &&Schedule.SelectedAppointment.Source.Recurrence != null)              
                    return false;              
                 
                 return true;              
            }

            private set
            {
            }
        }

        public bool IsNotMonthlyView
        {
            // Inverts the configuration schedule's monthly-view flag.
            get { return !Schedule.IsMonthlyView; }
        }

        /// <summary>
        /// Gets or sets whether the loading text is visible.
        /// </summary>
        public bool IsLoadingTextVisible
        {
            get { return _isLoadingTextVisible; }
            // Raises the notification on every assignment, even when the value does not change.
            set
            {
                _isLoadingTextVisible = value;
                RaisePropertyChanged("IsLoadingTextVisible");
            }
        }
        #endregion

        /// <summary>
        /// Constructor for the ScheduleTabViewModel. It initializes the ICommands.
        /// </summary>
        public ScheduleTabViewModel(SchedulerControlViewModel schedulerControlViewModel, ResourceTree resourceTree)
        {
            // The children are built with this instance as their tab view model. The configuration
            // schedule becomes the initial active schedule, and both start hidden until a resource
            // is selected.
            this.SelectionChangedCommand = new RelayCommand<SelectionChangedEventArgs>(SelectionChangedHandler);
            this.EditRecurrence = new RelayCommand(ShowRecurrenceDialog);
            this.HelpClickedCommand = new RelayCommand(HelpClickedHandler);
            Schedule = new ScheduleConfigViewModel(schedulerControlViewModel, this, resourceTree);
            Schedule.Visibility = _visibilityHidden;
            ScheduleRuntimeView = new ScheduleRuntimeViewModel(schedulerControlViewModel, this, resourceTree);
            ScheduleRuntimeView.Visibility = _visibilityHidden;
            _schedulerControlViewModel = schedulerControlViewModel;
            _schedulerControlViewModel.Schedule = Schedule;
            _uiTaskQueue = new UITaskQueue("ScheduleTab");
            this.IsNotRecurrent = false;
            _isRecurrent = false;
            // Every unkeyed string message sent through Messenger.Default reaches ProcessMessage,
            // which ignores anything except "Recurrence set".
            Messenger.Default.Register<string>(this, ProcessMessage);
            // First call: this creates the polling timer. With no selection, each tick does
            // nothing.
            StartCheckRDBMemoryTimeAndSchedulingDiskTime();
        }

        /// <summary>
        /// Sets the parent window handle for the controls.
        /// </summary>
        /// <param name="parentWindowHandle">Window handle to the parent window</param>
        public void SetParentWindowHandle(IntPtr parentWindowHandle)
        {
            // Both ScheduleViews, configuration and runtime, get an adapter for the same parent
            // handle; Control must already be assigned.
            WindowInteropabilityHelper.SetWindowInteropabilityAdapter(_schedulerControlViewModel.Control.SchedulerTabViewer.ScheduleViewer.ScheduleView, new WinFormsInteropabilityAdapter(parentWindowHandle));
            WindowInteropabilityHelper.SetWindowInteropabilityAdapter(_schedulerControlViewModel.Control.SchedulerTabViewer.ScheduleRunTimeViewer.ScheduleView, new WinFormsInteropabilityAdapter(parentWindowHandle));
        }

        #region Scheduler selectionChanged

        /// <summary>
        /// Method to handle selectionchange events
        /// </summary>
        /// <param name="eventArgs">Selection arguments</param>
        private void SelectionChangedHandler(SelectionChangedEventArgs eventArgs)
        {
            // Only the first added item is examined, and items that are not TabItem are skipped.
            // The tab named "RuntimeViewTab" activates the runtime view, any other tab activates
            // the configuration view, and the newly active view then reloads.
            if (eventArgs.AddedItems.Count > 0)
            {
                var item = eventArgs.AddedItems[0] as TabItem;
                if (item != null)
                {
                    if ("RuntimeViewTab" == item.Name)
                    {
                        _schedulerControlViewModel.Schedule = ScheduleRuntimeView;
                    }
                    else
                    {
                        _schedulerControlViewModel.Schedule = Schedule;
                    }

                    LoadSchedules();
                }
            }
        }


        #endregion



        /// <summary>
        /// Method to handle help clicked event
        /// </summary>
        private void HelpClickedHandler()
        {
            // Opens online help without a specific page.
            OnlineHelp.LaunchHelp(OnlineHelp.HelpPage.None, false);
        }
            
        /// <summary>
        /// Method to show the recurrence dialog
        /// </summary>
        private void ShowRecurrenceDialog()
        {
            // The dialog service works on the configuration schedule's recurrence dialog view
            // model.
            var viewService = new RecurrenceDialogService(Schedule.RecurrenceDialogViewModel);

            viewService.Show();
        }

        /// <summary>
        /// Cleans up the ScheduleTabViewModel and other instances
        /// </summary>
        public override void Cleanup()
        {
            // The timer is stopped and disposed before the child view models are cleaned up.
            if (_checkRDBMemoryTimeAndSchedulingDiskTimeTask != null)
            {
                _checkRDBMemoryTimeAndSchedulingDiskTimeTask.Stop();
                _checkRDBMemoryTimeAndSchedulingDiskTimeTask.Dispose();
                _checkRDBMemoryTimeAndSchedulingDiskTimeTask = null;
            }    

            this.Schedule.Cleanup();
            this.ScheduleRuntimeView.Cleanup();
            base.Cleanup();
        }

        /// <summary>
        /// The method to check RDB memory time and scheduling file time
        /// </summary>
        public virtual void StartCheckRDBMemoryTimeAndSchedulingDiskTime()
        {
            // Later calls, made through ScheduleOperationCompleted, reset both cached times to
            // default(DateTime) and queue a check. The next check then sees, say, a disk time of
            // 10:00 that differs from the default and reloads; if the memory time also differs, a
            // second reload follows.
            if (_checkRDBMemoryTimeAndSchedulingDiskTimeTask == null)
                _checkRDBMemoryTimeAndSchedulingDiskTimeTask = new TimerTask(0, _refreshRateMilliseconds, _uiTaskQueue, t =>
                                                                                                           {                                                                                                             
                                                                                                               CheckRDBMemoryTimeAndSchedulingDiskTime();
                                                                                                           });
            else
            {
                this.SchedulingDiskTime = new DateTime();
                this.RDBMemoryTime = new DateTime();
                _checkRDBMemoryTimeAndSchedulingDiskTimeTask.Enqueue();
            }
        }

        /// <summary>
        /// Load Schedules
        /// </summary>
        public void LoadSchedules()
        {
            // Delegates to whichever schedule the last tab selection made active.
            _schedulerControlViewModel.Schedule.LoadSchedules();
        }

        protected void CheckRDBMemoryTimeAndSchedulingDiskTime()
        {
            // Without a selected resource there is nothing to poll, so the tick does nothing.
            if (SelectedItem != null)
            {                
                CheckSchedulingDiskTime();                
                CheckRDBMemoryTime();
            }
        }

        protected void CheckSchedulingDiskTime()
        {
            // Reads the resource's current scheduling-file disk time and compares it with the
            // value cached on the previous tick.
            DateTime schedulingFileTime = SelectedItem.Resource.GetSchedulingFileDiskTime();
            
            if (SchedulingDiskTime != schedulingFileTime)
            {
                SchedulingDiskTime = schedulingFileTime;
                // The property is updated before the event is raised, so handlers read the new
                // value.
                if (SchedulingDiskTimeChanged != null)
                    SchedulingDiskTimeChanged();

                // refresh the schedule when the scheduling file has been updated, the schedule in the control is out of date.
                LoadSchedules();
            }
        }

        protected void CheckRDBMemoryTime()
        {
            // Works the same way as CheckSchedulingDiskTime but raises no event; a change only
            // triggers a reload.
            DateTime rdbMemoryTime = SelectedItem.Resource.GetRDBMemoryTime();
            if (RDBMemoryTime != rdbMemoryTime)
            {
                RDBMemoryTime = rdbMemoryTime;
                LoadSchedules();
            }
        }

        private void ProcessMessage(string message)
        {
            // Exact comparison; the flag is set only around the notification so IsNotRecurrent
            // returns false to readers for that one refresh, and then it is reset.
            if (message.Equals("Recurrence set"))
            {
                _isRecurrent = true;
                RaisePropertyChanged("IsNotRecurrent");
                _isRecurrent = false;
            }
        }

        /// <summary>
        /// Disposing cleans the view model up.
        /// </summary>
        public void Dispose()
        {
            // Dispose and Cleanup do the same work, which stops the polling timer and cleans up
            // both children.
            Cleanup();
        }
    }
}
