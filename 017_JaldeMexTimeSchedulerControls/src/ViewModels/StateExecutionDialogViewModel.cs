/*
 * Backs the dialog for setting a resource to a chosen state by hand. The selection starts at the
 * resource's current state and follows it through CurrentStateChanged; executing passes the
 * resource's full name and the selection to the ResourceTree. Both execute and cancel close the
 * dialog by sending the string message CloseManualStateExecutionDialog through the default
 * Messenger.
 */
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using System.Windows.Input;
using JaldeMex.TimeSchedulerControls.Properties;

namespace JaldeMex.TimeSchedulerControls.ViewModels
{
    public class StateExecutionDialogViewModel : ViewModelBase
    {
        private string _selectedState;

        private ResourceTree _resourceTree;
        private ResourceViewModel _resource;

        public StateExecutionDialogViewModel(ResourceTree resourceTree, ResourceViewModel resource)
        {
            _resourceTree = resourceTree;

            ExecuteStateCommand = new RelayCommand(ExecuteState);
            CancelCommand = new RelayCommand(CancelStateExecution);

            _resource = resource;
            SelectedState = _resource.CurrentState;

            _resource.CurrentStateChanged += CurrentStateChanged;
        }

        public string Name
        {
            get
            {
                return _resource.Name;
            }
        }

        public string ManualDialogHeaderName
        {
            get
            {
                return Resources.SetToState + " - " + Name;
            }
        }

        /// <summary>
        /// Builds a new collection from the resource's state names on every read, so later changes
        /// to the resource's states appear on the next read rather than through collection events.
        /// </summary>
        public ObservableCollection<string> States
        {
            get
            {
                ObservableCollection<string> states = new ObservableCollection<string>();

                foreach (var state in _resource.Resource.States)
                {
                    states.Add(state.Name);
                }
                return states;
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
                RaisePropertyChanged("SelectedState");
            }
        }

        /// <summary>
        /// These are static properties: each constructor call replaces both commands, binding them
        /// to that instance.
        /// </summary>
        public static ICommand ExecuteStateCommand { get; private set; }
        public static ICommand CancelCommand { get; private set; }

        private void ExecuteState()
        {
            _resourceTree.SetResourceState(_resource.Resource.GetResourceFullName(), SelectedState);

            Messenger.Default.Send<string>("CloseManualStateExecutionDialog");
        }

        private void CancelStateExecution()
        {
            Messenger.Default.Send<string>("CloseManualStateExecutionDialog");
        }

        /// <summary>
        /// The passed state is ignored; the property re-reads CurrentState from the resource, which
        /// raises the SelectedState change and overwrites any pick the user has not yet executed.
        /// </summary>
        private void CurrentStateChanged(string state)
        {
            SelectedState = _resource.CurrentState;
        }
    }
}
