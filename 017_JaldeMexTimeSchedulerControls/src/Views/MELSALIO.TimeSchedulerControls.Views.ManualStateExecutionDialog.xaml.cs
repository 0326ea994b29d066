/*
 * A Telerik RadWindow that binds to the given view model through DataContext. Its native owner
 * comes from OwnerHandle, which must be set before the dialog is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using System.Windows.Interop;
using JaldeMex.TimeSchedulerControls.ViewModels;

namespace JaldeMex.TimeSchedulerControls.Views
{
    public partial class ManualStateExecutionDialog : RadWindow
    {
        public ManualStateExecutionDialog(StateExecutionDialogViewModel dialogViewModel)
        {
            this.InitializeComponent();

            this.DataContext = dialogViewModel;
        }

        protected override IntPtr GetWindowOwnerHandle()
        {
            return this.OwnerHandle;
        }

        public IntPtr OwnerHandle { get; set; }
    }
}
