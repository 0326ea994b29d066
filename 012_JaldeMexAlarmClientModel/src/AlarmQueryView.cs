/*
 * Serves as the query view of alarms: a snapshot view that passes boundary reads and writes to its
 * manager when that manager is an AlarmHistoryQueryManager, and otherwise answers them with tasks
 * on its own queue.
 */
namespace JaldeMex.Alarm.Client.Model
{
    using Torleren.Platform.Tasks;
    using JaldeMex.Alarm.Client.Connection.Manager;
    using JaldeMex.Alarm.Client.Model.Interfaces;

    internal class AlarmQueryView : AlarmSnapshotView, IAlarmQueryBoundaries
    {
        private IAlarmQueryBoundaries _queryBoundaries;

        public AlarmQueryView(IAlarmFilter alarmFilter, IAlarmViewManager manager, ITaskQueue queue)
            : base(alarmFilter, manager, queue)
        {
            // The as cast gives null for any other manager type, and that null selects the local
            // task in both boundary methods.
            this._queryBoundaries = manager as AlarmHistoryQueryManager;
        }

        public ITask<QueryBoundaries> GetBoundaries()
        {
            if (this._queryBoundaries != null)
            {
                return this._queryBoundaries.GetBoundaries();
            }
            else
            {
                // Without a history manager, the returned task only sets its Prop1 to null.
                return new Task<QueryBoundaries>(this._taskQueue, delegate(Task<QueryBoundaries> t)
                {
                    t.Prop1 = null;
                });
            }
        }

        public ITask SetBoundaries(QueryBoundaries boundaries)
        {
            if (this._queryBoundaries != null)
            {
                return this._queryBoundaries.SetBoundaries(boundaries);
            }
            else
            {
                return new Task<QueryBoundaries>(this._taskQueue, delegate(Task<QueryBoundaries> t)
                {
                });
            }
        }

        public int RowOffset { get; set; }

        public int RowCount
        {
            get
            {
                // Counts the rows currently held, or 0 while Rows is null; assigning through the
                // setter changes nothing.
                return this.Rows != null ? this.Rows.Count : 0;
            }

            set { }
        }

        public override AlarmViewType ViewType
        {
            get { return AlarmViewType.Query; }
        }
    }
}
