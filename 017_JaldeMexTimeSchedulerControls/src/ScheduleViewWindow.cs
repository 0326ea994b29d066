using System.Windows.Controls;
using System.Windows.Interop;
using Telerik.Windows.Controls;
using System;

namespace JaldeMex.TimeSchedulerControls
{
    /// <summary>
    /// A class inherits from the Telerik.Windows.Controls.SchedulerWindow.
    /// It determines the owner of the window, depending on whether the application is browser hosted.
    /// </summary>
    public class ScheduleViewWindow : SchedulerWindow
    {
        protected override ContentControl GetWindowOwner()
        {
            // Outside a browser, the window holding the schedule view becomes the owner. A
            // browser-hosted application keeps the base behavior.
            if (!BrowserInteropHelper.IsBrowserHosted)
            {
                return System.Windows.Window.GetWindow(base.ScheduleView);
            }

            return base.GetWindowOwner();
        }

        protected override IntPtr GetWindowOwnerHandle()
        {
            IWindowInteropabilityAdapter interopAdapter = WindowInteropabilityHelper.GetWindowInteropabilityAdapter(this.ScheduleView);            
            // When the schedule view has no interop adapter, the base owner handle is used
            // instead.
            if (interopAdapter == null)
            {
                return base.GetWindowOwnerHandle();
            }
            else
            {
                return interopAdapter.Handle;
            }
        }

    }
}
