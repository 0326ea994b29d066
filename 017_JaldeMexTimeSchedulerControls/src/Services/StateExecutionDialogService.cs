/*
 * Shows the manual state execution dialog modally and closes it when the string message
 * "CloseManualStateExecutionDialog" arrives through the MVVM Light messenger. The view model is
 * passed to the dialog's constructor. The dialog's owner comes from
 * ControlFactory.ParentWindowHandle.
 */
using System;
using JaldeMex.TimeSchedulerControls.ViewModels;
using JaldeMex.TimeSchedulerControls.Views;
using GalaSoft.MvvmLight.Messaging;

namespace JaldeMex.TimeSchedulerControls.Services
{

    /// <summary>
    /// Service that displays the manual state execution dialog and passes it the
    /// appropriate state execution view model.
    /// </summary>
    public class StateExecutionDialogService : IDialogService
    {
        #region Private Members
        /// <summary>
        /// Holds the most recently shown dialog, so Close acts only on that one.
        /// </summary>
        ManualStateExecutionDialog _dialog;
        private readonly StateExecutionDialogViewModel _stateExecutionDialogViewModel;
        #endregion

        #region Constructor
        public StateExecutionDialogService(StateExecutionDialogViewModel stateExecutionDialogViewModel)
        {            
            _stateExecutionDialogViewModel = stateExecutionDialogViewModel;
            Messenger.Default.Register<string>(this, ProcessMessage);
        }
        #endregion

        #region Member Methods

        public void Show()
        {
            // Uses the view model given to the constructor.
            Show(_stateExecutionDialogViewModel);
        }

        public void Show(StateExecutionDialogViewModel stateExecutionDialogViewModel)
        {
            // An UnauthorizedAccessException while creating or showing the dialog is caught and
            // ignored, so Show then returns with no dialog shown.
            try
            {
                _dialog = new ManualStateExecutionDialog(stateExecutionDialogViewModel);
                _dialog.OwnerHandle = ControlFactory.ParentWindowHandle;
                _dialog.ShowDialog();
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        public void Close()
        {
            if (_dialog != null)
            {
                _dialog.Close();
            }
        }

        private void ProcessMessage(string message)
        {
            if (message.Equals("CloseManualStateExecutionDialog"))
            {
                Close();
            }
        }
        #endregion
    }
}
