/*
 * Code-behind for the resource tree view; its constructor only loads the XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls;

namespace JaldeMex.TimeSchedulerControls.Views
{
    /// <summary>
    /// Interaction logic for ResourceTreeViewControl.xaml
    /// </summary>
    public partial class ResourceTreeViewControl : UserControl
    {
        public ResourceTreeViewControl()
        {
            InitializeComponent();
        }
    }
}
