/*
 * Wraps one SchedulerResource as a bindable tree node, building its child nodes recursively in the
 * constructor with links back to each parent. It turns the resource's schedules into
 * DisplayAppointment lists; UpdateAppointments also pulls in every ancestor's appointments tagged
 * with a ParentCategory. Current state and mode are requested from the ResourceTree by the
 * resource's full name and applied to CurrentState and CurrentResourceMode through callbacks. That
 * refresh runs when the resource raises StatesChanged and when SchedulingDiskTimeChanged reaches
 * the node and its subtree; when a tooltip opens in Auto mode, only the state is refreshed.
 * Commands toggle the mode and open a state-execution dialog.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using JaldeMex.TimeSchedulerControls.Properties;
using JaldeMex.TimeSchedulerControls.Services;
using JaldeMex.TimeSchedulerControls.Views;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Telerik.Windows.Controls.ScheduleView;
using System.Collections.ObjectModel;
using System;

namespace JaldeMex.TimeSchedulerControls.ViewModels
{
    public class ResourceViewModel : ViewModelBase
    {
        private IDialogService _stateExecutionDialog;
        private ResourceTree _resourceTree;

        /// <summary>
        /// Filled once by the constructor; ResourceTreeViewModel later adds and removes entries
        /// when merging.
        /// </summary>
        public ObservableCollection<ResourceViewModel> Children { get; private set; }

        /// <summary>
        /// Rebuilt by UpdateAppointments and holds this node's appointments followed by those of
        /// its ancestors.
        /// </summary>
        public List<DisplayAppointment> DisplayAppointments { get; private set; }

        public List<DisplayAppointment> DisplayRuntimeAppointments { get; private set; }

        public string Name
        {
            get
            {
                return Resource.Name;
            }
        }

        public virtual SchedulerResource Resource { get; private set; }

        public virtual ResourceViewModel ParentView { get; private set; }

        /// <summary>
        /// A new collection is built on every read. Change notification for it comes from
        /// ResourceStatesChanged.
        /// </summary>
        public ObservableCollection<string> States
        {
            get
            {
                var r = new ObservableCollection<string>();
                foreach (var s in Resource.States)
                {
                    r.Add(s.Name);
                }

                return r;
            }
        }

        private string _currentState;

        public string CurrentState
        {
            get
            {
                return _currentState;
            }
            set
            {
                // Notifications and CurrentStateChanged fire only on a real change; the handler is
                // copied to a local so an unsubscribe between the null check and the call cannot
                // cause a null call.
                if (_currentState != value)
                {
                    _currentState = value;
                    this.RaisePropertyChanged("CurrentState");

                    var onCurrentStateChanged = CurrentStateChanged;

                    if (onCurrentStateChanged != null)
                    {
                        onCurrentStateChanged(_currentState);
                    }
                }
            }
        }

        public string ResourceModeText
        {
            get
            {
                // Manual maps to the RemoveOverWrite text and every other mode maps to OverWrite;
                // the text is refreshed together with CurrentResourceMode.
                return (_resourceMode == ResourceMode.Manual) ? Resources.RemoveOverWrite : Resources.OverWrite;
            }
        }

        /// <summary>
        /// Virtual until a mode reply or a virtual-resource refresh sets it.
        /// </summary>
        private ResourceMode _resourceMode = ResourceMode.Virtual;
        public ResourceMode CurrentResourceMode
        {
            get
            {
                return _resourceMode;
            }

            private set
            {
                if (_resourceMode != value)
                {
                    _resourceMode = value;
                    this.RaisePropertyChanged("CurrentResourceMode");
                    this.RaisePropertyChanged("ResourceModeText");
                }
            }
        }

        private bool _isExpanded;

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                // Always raises notification, even when the value is unchanged.
                _isExpanded = value;
                this.RaisePropertyChanged("IsExpanded");
            }
        }

        public event CurrentStateChangedHandler CurrentStateChanged;

        public ICommand SetResourceModeCommand { get; private set; }

        public ICommand SetToStateCommand { get; private set; }

        public ICommand TooltipOpeningCommand
        {
            get;
            private set;
        }

        public ResourceViewModel(SchedulerResource resource, ResourceTree resourceTree)
            : this(resource, resourceTree, null)
        {
        }

        public ResourceViewModel(SchedulerResource resource, ResourceTree resourceTree, ResourceViewModel parentView)
        {
            if (resource == null)
            {
                throw new System.ArgumentNullException("resource");
            }
            Resource = resource;
            DisplayAppointments = new List<DisplayAppointment>();
            DisplayRuntimeAppointments = new List<DisplayAppointment>();
            ParentView = parentView;
            _resourceTree = resourceTree;

            List<SchedulerResource> root = resource.Children;
            // Each child is built with this node as its parent, so the whole subtree is created
            // here. Example: A with children B and C, where B has D, yields four nodes.
            Children = new ObservableCollection<ResourceViewModel>(root.Select(child => new ResourceViewModel(child, _resourceTree, this)).ToList());
            SetResourceModeCommand = new RelayCommand(SetResourceMode);
            SetToStateCommand = new RelayCommand(InvokeStateExecutionDialog);
            TooltipOpeningCommand = new RelayCommand(TooltipOpening);

            string name = Resource.GetResourceFullName();
            // Removed again in Cleanup.
            Resource.StatesChanged += new System.EventHandler(ResourceStatesChanged);
            _isExpanded = false;
        }

        /// <summary>
        /// Rebuilds this node's list, has the parent rebuild its own list first (which recurses up
        /// to the root), then appends the parent's entries. Example: root R with r1 and child C
        /// with c1 leave C with [c1, r1], with r1 tagged ParentCategory.
        /// </summary>
        public void UpdateAppointments()
        {
            DisplayAppointments.Clear();
            ThisNodeBuildAppointmentsToDisplay();

            if (ParentView != null)
            {
                ParentView.UpdateAppointments();

                var parentDisplayAppointmentsCategory = ParentView.DisplayAppointments.Select(appointment => appointment);
                foreach (DisplayAppointment appointment in parentDisplayAppointmentsCategory)
                {
                    // The category is assigned on the parent's own list items, so they carry
                    // ParentCategory in the parent's list as well.
                    appointment.Category = new ParentCategory();
                }
                DisplayAppointments.AddRange(parentDisplayAppointmentsCategory);
            }
        }

        public void UpdateRuntimeAppointments()
        {
            // Unlike UpdateAppointments, runtime appointments come only from this node and never
            // include ancestors.
            DisplayRuntimeAppointments.Clear();
            ThisNodeBuildRuntimeAppointmentsToDisplay();
        }

        /// <summary>
        /// Refreshes this node before its children, depth first through the subtree.
        /// </summary>
        public void SchedulingDiskTimeChanged()
        {
            Resource.GetResourceFullName();
            UpdateRuntimeProperties();

            foreach (ResourceViewModel item in Children)
            {
                item.SchedulingDiskTimeChanged();
            }
        }

        /// <summary>
        /// True only for a strict ancestor: a node is not its own parent. Example: for D under B
        /// under A, IsParent(A) is true through the recursion.
        /// </summary>
        public bool IsParent(ResourceViewModel viewModel)
        {
            if (ParentView != null)
            {
                if (ParentView == viewModel)
                {
                    return true;
                }

                return ParentView.IsParent(viewModel);
            }

            return false;
        }

        public override void Cleanup()
        {
            Resource.StatesChanged -= new System.EventHandler(ResourceStatesChanged);
            base.Cleanup();
        }

        private void ThisNodeBuildAppointmentsToDisplay()
        {
            // A null appointment set leaves the list empty.
            if (Resource.ResourceAppointments != null)
            {
                foreach (SchedulerResourceAppointment resourceAppointment in Resource.ResourceAppointments.Schedules)
                {
                    DisplayAppointments.Add(DisplayAppointment.CreateDisplayAppointment(resourceAppointment));
                }
            }
        }

        private void ThisNodeBuildRuntimeAppointmentsToDisplay()
        {
            if (Resource.RuntimeAppointments != null)
            {
                foreach (SchedulerResourceAppointment resourceAppointment in Resource.RuntimeAppointments.Schedules)
                {
                    DisplayRuntimeAppointments.Add(DisplayAppointment.CreateDisplayAppointment(resourceAppointment));
                }
            }
        }

        private void SetResourceMode()
        {
            // Manual requests Auto, and every other mode requests Manual. CurrentResourceMode
            // itself is not changed here.
            int mode = (_resourceMode == ResourceMode.Manual) ? (int)ResourceMode.Auto : (int)ResourceMode.Manual;
            _resourceTree.SetResourceMode(Resource.GetResourceFullName(), mode);
        }

        private void InvokeStateExecutionDialog()
        {
            // A fresh dialog and view model are created on every invocation; the field keeps only
            // the latest.
            var p = new StateExecutionDialogViewModel(_resourceTree, this);
            _stateExecutionDialog = new StateExecutionDialogService(p);
            _stateExecutionDialog.Show();
        }

        private void ResourceModeChanged(int mode)
        {
            // Integers outside the enum, such as 7, are ignored and the current mode is kept.
            if (System.Enum.IsDefined(typeof(ResourceMode), mode))
            {
                CurrentResourceMode = ((ResourceMode)mode);
            }
        }

        private void ResourceStatesChanged(object sender, System.EventArgs e)
        {
            RaisePropertyChanged("States");
            UpdateRuntimeProperties();
        }

        private void UpdateRuntimeProperties()
        {
            // Virtual resources send no requests; they are shown as Virtual with an empty state.
            if (Resource.IsVirtual)
            {
                CurrentResourceMode = ResourceMode.Virtual;
                CurrentState = "";
                return;
            }

            string fullName = Resource.GetResourceFullName();
            // The state and the mode are requested separately, and each reply is applied by its
            // own callback.
            _resourceTree.GetResourceState(fullName, (resourceN, state) => { CurrentState = state; });
            _resourceTree.GetResourceMode(fullName, ResourceModeChanged);
        }

        private void TooltipOpening()
        {
            // In Auto mode the state is cleared to empty first, so the old value is not shown
            // while the new request is pending.
            if (CurrentResourceMode == ResourceMode.Auto)
            {
                CurrentState = ""; //Getting
                _resourceTree.GetResourceState(Resource.GetResourceFullName(), (resourceN, state) => { CurrentState = state; });
            }
        }
    }

    public delegate void CurrentStateChangedHandler(string state);
}
