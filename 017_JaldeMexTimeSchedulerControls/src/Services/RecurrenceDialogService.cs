/*
 * Shows the recurrence-editing dialog modally and closes it when the string message
 * "CloseRecurrenceDialog" arrives through the MVVM Light messenger. Each call to Show
 * re-initialises the shared view model and binds it to a new dialog.
 */
using JaldeMex.TimeSchedulerControls.ViewModels;
using JaldeMex.TimeSchedulerControls.Views;

using GalaSoft.MvvmLight.Messaging;

namespace JaldeMex.TimeSchedulerControls.Services
{

    public class RecurrenceDialogService : IDialogService
    {

        #region Private Members
        private EditRecurrenceDialog _dialog;
        private CustomRecurrenceDialogViewModel _dialogViewModel;
        #endregion

        #region Constructor
        public RecurrenceDialogService(CustomRecurrenceDialogViewModel viewModel)
        {
            _dialogViewModel = viewModel;
            // Each instance receives every string message sent through the default messenger;
            // ProcessMessage keeps only the close request.
            Messenger.Default.Register<string>(this, ProcessMessage);
        }
        #endregion

        #region Member Methods

        public void Show()
        {
            _dialogViewModel.Init();
            _dialog = new EditRecurrenceDialog();
            _dialog.DataContext = _dialogViewModel;
            _dialog.OwnerHandle = ControlFactory.ParentWindowHandle;
            _dialog.ShowDialog();
        }
        /// <summary>
        /// Does nothing until Show has created a dialog.
        /// </summary>
        public void Close()
        {
            if (_dialog != null)
            {
                _dialog.Close();
            }
        }

        private void ProcessMessage(string message)
        {
            if (message.Equals("CloseRecurrenceDialog"))
            {
                Close();
            }
        }

        #endregion
    }
}
