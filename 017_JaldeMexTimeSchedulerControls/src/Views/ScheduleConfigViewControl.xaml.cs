/*
 * Code-behind for the schedule configuration view: it loads its markup and, whenever the schedule
 * view's visible range changes, scrolls the time ruler to the current hour. The dispose pattern
 * only records a flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls;

namespace JaldeMex.TimeSchedulerControls.Views
{
    /// <summary>
    /// Interaction logic for ScheduleConfigViewControl.xaml
    /// </summary>
    public partial class ScheduleConfigViewControl : UserControl, IDisposable
    {
        public ScheduleConfigViewControl()
        {
            InitializeComponent();
        }

        private void ScheduleView_VisibleRangeChanged(object sender, EventArgs e)
        {
            DateTime current = DateTime.Now;
            // Minutes are dropped, so at 14:37 the ruler scrolls to 14:00.
            this.ScheduleView.ScrollTimeRuler(new TimeSpan(current.Hour, 0, 0), true, true);
        }

        ~ScheduleConfigViewControl()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            // Only the flag changes, so a second call does nothing either.
            if (!_disposed)
            {
                _disposed = true;
            }
        }
    }
}
