/*
 * Code-behind for the schedule tab view; its constructor only loads the XAML markup and adds no
 * other behaviour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using JaldeMex.TimeSchedulerControls.ViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ScheduleView;

namespace JaldeMex.TimeSchedulerControls.Views
{
    /// <summary>
    /// Interaction logic for ScheduleTabViewControl.xaml
    /// </summary>
    public partial class ScheduleTabViewControl : UserControl
    {
        public ScheduleTabViewControl()
        {
            InitializeComponent();
        }
    }
}
