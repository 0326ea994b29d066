/*
 * Code-behind for the schedule runtime view; its constructor only loads the XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls;

namespace JaldeMex.TimeSchedulerControls.Views
{
    /// <summary>
    /// Interaction logic for ScheduleRuntimeViewControl.xaml
    /// </summary>
    public partial class ScheduleRuntimeViewControl : UserControl
    {
        public ScheduleRuntimeViewControl()
        {
            InitializeComponent();
        }
    }
}
