/*
 * A Telerik RadWindow that gets its native owner from OwnerHandle. Set OwnerHandle before showing
 * the dialog so that it is parented to that window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using System.Windows.Interop;

namespace JaldeMex.TimeSchedulerControls.Views
{
    public partial class EditRecurrenceDialog : RadWindow
    {
        public EditRecurrenceDialog()
        {
            this.InitializeComponent();
        }

        protected override IntPtr GetWindowOwnerHandle()
        {
            return this.OwnerHandle;
        }

        public IntPtr OwnerHandle { get; set; }
    }
}
