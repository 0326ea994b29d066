/*
 * A Normal-type alarm view with a settable row window (RowOffset, RowCount) that refreshes itself
 * whenever its filter changes.
 */
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Model
{
    internal class DisplayView : AlarmView, IDisplayView
    {
        public DisplayView(IAlarmFilter alarmFilter, IAlarmViewManager manager, ITaskQueue queue)
            : base (alarmFilter, manager, queue)
        {
        }

        public override AlarmViewType ViewType
        {
            get { return AlarmViewType.Normal; }
        }

        public virtual int RowOffset { get; set; }

        public virtual int RowCount { get; set; }

        /// <summary>
        /// Base handling runs first. A refresh is enqueued only while the view is valid, and none
        /// runs when Refresh returns null.
        /// </summary>
        protected override void OnFilterChange(FilterModifiedEventArgs args)
        {
            base.OnFilterChange(args);
            if (_isValid)
            {
                ITask task = Refresh();
                if (task != null)
                {
                    task.Enqueue();
                }
            }
        }
    }
}
