using System;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using JaldeMex.TimeSchedulerControls.Properties;
using JaldeMex.TimeSchedulerControls.DataModels;
using JaldeMex.TimeSchedulerControls.Views;
using Telerik.Windows.Controls;
using SchedulerDialogViewModel = Telerik.Windows.Controls.AppointmentDialogViewModel;
using Telerik.Windows.Controls.ScheduleView;
using GalaSoft.MvvmLight;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;

namespace JaldeMex.TimeSchedulerControls.ViewModels
{
    /// <summary>
    /// Class for the SchedulerControl.
    /// </summary>
    public class SchedulerControlViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing fields for the bound size properties; both start at zero until a host sets them.
        /// </summary>
        int _width;
        int _height;               

        /// <summary>
        /// Gets or sets the Width.
        /// </summary>
        public virtual int Width
        {
            get { return _width; }
            set
            {
                _width = value;
                RaisePropertyChanged("Width");
            }
        }

        /// <summary>
        /// Gets or sets the Height.
        /// </summary>
        public virtual int Height
        {
            get { return _height; }
            set
            {
                _height = value;
                RaisePropertyChanged("Height");
                // The resource tree is resized with the control so the tree panel always matches
                // the control's height; Width has no such link.
                this.ResourceTreeView.Height = value;
            }
        }

        /// <summary>
        /// Gets or sets the Schedule.
        /// </summary>
        public ScheduleBaseViewModel Schedule { get; set; }

        /// <summary>
        /// Gets the view model of the ScheduleTab.
        /// </summary>
        public ScheduleTabViewModel ScheduleTabView { get; private set; }

        /// <summary>
        /// Gets the view model of the ResourceTree.
        /// </summary>
        public ResourceTreeViewModel ResourceTreeView { get; private set; }
        
        /// <summary>
        /// Set by the hosting view; the runtime view model reads its visible range through it and
        /// falls back to today while it is null.
        /// </summary>
        public SchedulerControl Control { get; set; }

        /// <summary>
        /// Constructor for the SchedulerControl. 
        /// It creates the ScheduleTabView and ResourceTreeView instances.
        /// </summary>
        /// <param name="resourceTree">The Resource tree from the SchedulerControl own library</param>
        public SchedulerControlViewModel(ResourceTree resourceTree)
        {
            // The tab view model must exist before the tree view model, which is given it as a
            // constructor argument.
            ScheduleTabView = new ScheduleTabViewModel(this, resourceTree);
            // Starts hidden so no schedule is shown before the operator picks an item from the
            // tree.
            ScheduleTabView.Visibility = "Hidden";
            ResourceTreeView = new ResourceTreeViewModel(resourceTree, ScheduleTabView);
          
            // Hide the scheduler view unless an item is selected
            ResourceTreeView.PropertyChanged += (sender, args) =>
                                                {
                                                    if (args.PropertyName == "SelectedItem")
                                                    {
                                                        // A null selection does not hide the tab here; the
                                                        // tab's own SelectedItem setter hides it, so the
                                                        // selection is still passed on below.
                                                        if (ResourceTreeView.SelectedItem != null)
                                                            ScheduleTabView.Visibility = "Visible";
                                                        ScheduleTabView.SelectedItem = ResourceTreeView.SelectedItem;
                                                    }
                                                };
        }

        /// <summary>
        /// Sets the parent window handle for the controls.
        /// </summary>
        /// <param name="parentWindowHandle">Window handle to the parent window</param>
        public void SetParentWindowHandle(IntPtr parentWindowHandle)
        {
            ScheduleTabView.SetParentWindowHandle(parentWindowHandle);
        }

        /// <summary>
        /// This cleans up the SchedulerControlViewModel
        /// </summary>
        public override void Cleanup()
        {
            // Tab cleanup first stops its polling timer and cleans both schedule views before the
            // tree is disposed.
            this.ScheduleTabView.Cleanup();
            this.ResourceTreeView.Dispose();
            base.Cleanup();
        }
    }
}
