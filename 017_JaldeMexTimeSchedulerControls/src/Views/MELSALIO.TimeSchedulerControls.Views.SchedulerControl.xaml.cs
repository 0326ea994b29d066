/*
 * Hosts the scheduler UI. The constructor sets Telerik's application-wide theme to Office_Silver
 * before loading the XAML. Dispose detaches every behavior on SchedulerControlGrid, and a flag
 * guarantees this happens at most once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Interactivity;
using Telerik.Windows.Controls;

namespace JaldeMex.TimeSchedulerControls.Views
{
	public partial class SchedulerControl : UserControl, IDisposable 
	{
        private bool _disposed = false;

        public SchedulerControl()
		{
            // The theme is set before InitializeComponent so that the controls created there use
            // it. Because it is application-wide, it affects every Telerik control in the app.
            StyleManager.ApplicationTheme = new Office_SilverTheme();

			this.InitializeComponent();
		}

        ~SchedulerControl()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose call (disposing true) detaches behaviors. The finalizer path
        /// just sets the flag, and repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    // Clean up all the behaviors, since they're stateful.
                    foreach (Behavior behavior in Interaction.GetBehaviors(this.SchedulerControlGrid))
                    {
                        // Detach runs each behavior's OnDetaching, letting it release
                        // registrations or windows it holds.
                        behavior.Detach();
                    }
                }

                this._disposed = true;
            }
        }
	}
}
