using System;
using Torleren.Platform.Tasks;
using System.Windows.Interop;
using System.Windows;
using JaldeMex.TimeSchedulerControls.ViewModels;
using JaldeMex.TimeSchedulerControls.Views;
using JaldeMex.TimeSchedulerControls.DataModels;
using Telerik.Windows.Controls.ScheduleView;
using Telerik.Windows.Controls;
using System.Globalization;
using JaldeMex.CTAPIWrapper;
using JaldeMex.TimeSchedulerControls.Properties;

namespace JaldeMex.TimeSchedulerControls
{
    /// <summary>
    /// Owns the hosted scheduler control, its view model, the resource tree and the CTAPI worker.
    /// CreateSchedulerControl must run before ResizeControl, which reads ControlViewModel without a
    /// null check.
    /// </summary>
    public class ControlFactory : IDisposable
    {
        /// <summary>
        /// Stores a handle to the window that's hosting the scheduler.
        /// The handle is a 32-bit signed value. 
        /// </summary>
        public static IntPtr ParentWindowHandle;

        // Flag: Has Dispose already been called?
        private bool _disposed = false;
        /// <summary>
        /// UserControl
        /// -Root visual for HWndHost
        /// </summary>
        private System.Windows.Interop.HwndSource _hwndSource;
        private SchedulerControl Control { get ; set; }
        private CTAPIBackgroundWorker _ctapiBackgroundWorker;
        private SchedulerControlViewModel ControlViewModel { get; set; }
        private ResourceTree _resourceTree;

        /// <summary>
        /// The control factory constructor.
        /// </summary>
        /// <param name="taskQueue">Used for ctapi communications on a background thread, so no blocking.</param>
        public ControlFactory(ITaskQueue taskQueue)
        {         
            // Created here so the worker already exists when CreateSchedulerControl hands it to
            // the resource tree.
            _ctapiBackgroundWorker = new JaldeMex.CTAPIWrapper.CTAPIBackgroundWorker(taskQueue);
        }

        /// <summary>
        /// Use C# destructor syntax for finalization code.
        /// This destructor will run only if the Dispose method 
        /// does not get called.
        /// It gives your base class the opportunity to finalize.
        /// Do not provide destructors in types derived from this class.
        /// </summary>
        ~ControlFactory()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        // Implement IDisposable.
        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs its body once, because later calls see _disposed and return. When called from the
        /// finalizer (disposing false), only the references are cleared and no managed object is
        /// disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this._disposed) 
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if (disposing) 
                {
                    // Dispose managed resources.
                    if (Control != null)
                    {
                        Control.Dispose();
                    }
                    if (_hwndSource != null && (!_hwndSource.IsDisposed))
                    {
                        //must be disposed OTHERWISE, when a new instance of the control is being loaded, 
                        //the cleanup code for the previous control instance will run *after* the setup
                        //code for the new control, resulting in the newly added templates being removed. 
                        _hwndSource.RootVisual = null;
                        _hwndSource.Dispose();
                    }

                    // Disposal order is control, host, view model, resource tree, then worker. The
                    // resource tree was built on the worker, so the worker goes last.
                    if (ControlViewModel != null)
                    {
                        ControlViewModel.Cleanup();
                    }

                    //cleanup code for the control factory.
                    if (_resourceTree != null)
                    {
                        _resourceTree.Dispose();
                    }

                    if (_ctapiBackgroundWorker != null)
                    {
                        _ctapiBackgroundWorker.Dispose();
                    }
                }

                // Note disposing has been done.
                _disposed = true;

                //clear references
                _hwndSource = null;
                Control = null;
                _ctapiBackgroundWorker = null;
            }
        }

        /// <summary>
        /// Window styles will control extents.
        /// </summary>
        /// <param name="parentWindow"></param>
        /// <param name="windowStyle"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="displayMode"></param>
        public void CreateSchedulerControl(IntPtr parentWindow, int windowStyle, int width, int height, int displayMode)
        {
            // The host window is a child of parentWindow placed at its top-left corner, with the
            // caller's size and style bits.
            HwndSourceParameters param = new HwndSourceParameters();

            param.ParentWindow = parentWindow;
            param.PositionX = 0;
            param.PositionY = 0;
            param.Width = width;
            param.Height = height;
            param.WindowStyle = windowStyle;
            // Set before the view model and control are built, so the strings they load come from
            // the current culture.
            Resources.Culture = CultureInfo.CurrentCulture;

            _resourceTree = new ResourceTree(_ctapiBackgroundWorker, new UITaskQueue("ResourceTreeUITaskQueue"));
            // The cast does not validate, so displayMode must match a TorlerenDisplayMode value.
            _resourceTree.StartCTAPI((JaldeMex.CTAPIWrapper.TorlerenDisplayMode)displayMode);

            ControlViewModel = new SchedulerControlViewModel(_resourceTree);

            ControlViewModel.Width = width;
            ControlViewModel.Height = height;

            this.Control = new SchedulerControl();
            // Control and view model refer to each other, and the view model is also the control's
            // binding source.
            ControlViewModel.Control = this.Control;
            this.Control.DataContext = ControlViewModel;

            _hwndSource = new System.Windows.Interop.HwndSource(param);
            // From here on, the host window follows the size of its content rather than the width
            // and height in param.
            _hwndSource.SizeToContent = SizeToContent.WidthAndHeight;
            _hwndSource.RootVisual = this.Control;

            ControlViewModel.SetParentWindowHandle(parentWindow);
            // This field is static, so with several factories it holds the parent of the most
            // recently created control.
            ParentWindowHandle = parentWindow;
        }
        /// <summary>
        /// Only the view model's size changes. Calling this before CreateSchedulerControl throws
        /// NullReferenceException.
        /// </summary>
        public void ResizeControl(int width, int height)
        {
            ControlViewModel.Width = width;
            ControlViewModel.Height = height;
        }

        /// <summary>
        /// This allows background threads running in the CTAPIDispatcherExtension library to create sta threads.
        /// Note: valid params must be passed to this source... but could technically be anything.
        /// </summary>
        private static HwndSource _staticSource = new HwndSource(new HwndSourceParameters());
    }
}
