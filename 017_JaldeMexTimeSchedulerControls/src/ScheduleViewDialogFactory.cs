using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ScheduleView;

namespace JaldeMex.TimeSchedulerControls
{
    /// <summary>
    /// A class implementing the Telerik.Windows.Controls.ScheduleView.IScheduleViewDialogHostFactory interface.
    /// It creates a non-resizable dialog window for a ScheduleView that takes its theme from the ScheduleView.
    /// </summary>
    public class ScheduleViewDialogFactory : IScheduleViewDialogHostFactory
    {
        /// <summary>
        /// Returns a new window on each call, whatever the dialogType.
        /// </summary>
        public IScheduleViewDialogHost CreateNew(ScheduleViewBase scheduleView, DialogType dialogType)
        {
            ScheduleViewWindow scheduleViewWindow = new ScheduleViewWindow();
            scheduleViewWindow.ResizeMode = System.Windows.ResizeMode.NoResize;
            scheduleViewWindow.Content = new SchedulerDialog();
            scheduleViewWindow.ScheduleView = scheduleView;
            // The theme is taken from the schedule view so the dialog looks like the view that
            // opened it.
            StyleManager.SetThemeFromParent(scheduleViewWindow, scheduleView);
            return scheduleViewWindow;
        }
    }
}
