/*
 * Makes a ScheduleView read-only for dragging. Every drop and every resize is refused, whatever
 * the state holds, including null.
 */
using Telerik.Windows.Controls.ScheduleView;
using Telerik.Windows.Controls;

namespace JaldeMex.TimeSchedulerControls.Views
{
	public class ReadOnlyDragAndDropBehavior : ScheduleViewDragDropBehavior
	{
        /// <summary>
        /// Constructor
        /// </summary>
        public ReadOnlyDragAndDropBehavior()
        {
        }

        public override bool CanDrop(DragDropState state)
        {
            return false;
        }

        public override bool CanResize(DragDropState state)
        {
            return false;
        }
    }
}
