using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ScheduleView;
using JaldeMex.TimeSchedulerControls.ViewModels;

namespace JaldeMex.TimeSchedulerControls.Views
{
	public class ReadOnlyStyleSelector : ScheduleViewStyleSelector
	{
        /// <summary>
        /// Gets or sets the ReadOnly style
        /// </summary>
        public Style ReadOnlyStyle { get; set; }

        /// <summary>
        /// Gets or sets the SpecialDayStyle
        /// </summary>
        public Style SpecialDayStyle
        {
            get;
            set;
        }


        /// <summary>
        /// Selects the Style
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="container">The container.</param>
        /// <param name="activeViewDeifinition">The active view deifinition.</param>
        /// <returns>Style</returns>
        public override Style SelectStyle(object item, DependencyObject container, ViewDefinitionBase activeViewDeifinition)
        {
            // The initial value is always replaced by one of the branches below.
            Style overridingStyle = this.ReadOnlyStyle;
            // ReadOnlySlot is tested first, so it wins over SpecialDaySlot if an item matches
            // both. Any other item gets the base style.
            if ((item as ReadOnlySlot) != null)
            {
                overridingStyle = this.ReadOnlyStyle;
            }
            else if (item as SpecialDaySlot != null)
            {
                overridingStyle = this.SpecialDayStyle;
            }
            else
            {
                overridingStyle = base.SelectStyle(item, container, activeViewDeifinition);
            }

            return overridingStyle;
        }
    }
}
