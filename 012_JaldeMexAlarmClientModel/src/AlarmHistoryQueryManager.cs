using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Data;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Model
{
    /// <summary>
    /// This class is will manage queries of the alarm historical view.  It will be designed
    /// to return a view of a tags record which has been requested.  The view will only be 
    /// a boundaried piece of archives rather than the live alarm system server's alarm 
    /// records manages by the AlarmViewManager class.
    /// </summary>
    class AlarmHistoryQueryManager
        : AlarmViewManagerBase,
          IAlarmQueryBoundaries
    {
        /// <summary>
        /// The view most recently passed to RefreshTasks; Release clears it before releasing the
        /// base.
        /// </summary>
        IAlarmView _alarmView;
        /// <summary>
        /// Minus one means no count is known: set by BindView whenever the view is not bound as
        /// Ready.
        /// </summary>
        private int _availableRecords = -1;

        /// <summary>
        /// Stays null until a SetBoundaries task runs; RefreshTasks binds NotReady while it is
        /// null.
        /// </summary>
        private QueryBoundaries _boundaries;

        /// <summary>
        /// Construct a AlarmHistoryQueryManager object.
        /// </summary>
        /// <param name="session">A user connection on which to base this view.  Must not be null.</param>
        /// <param name="taskQueue">The task system TaskQueue object. Must be valid.</param>
        /// <param name="model">The AlarmModel object.  Must not be null and be initialised.</param>
        public AlarmHistoryQueryManager(IUserConnectionSession session, ITaskQueue taskQueue, IAlarmModel model)
            : base(session, taskQueue, model)
        {
        }

        /// <summary>
        /// Create and ITask to handle getting details on the boundaries constructed for the AlarmHistoryQueryManager instance.
        /// </summary>
        /// <returns>A valid ITask object which will have the Prop1 field returned as the boundaries.</returns>
        /// <remarks>If the boundaries have not been fully set, eg any may be null, then the Prop1 value will still be provided
        /// and it will be permissable for any of it's fields to be null.</remarks>
        public ITask<QueryBoundaries> GetBoundaries()
        {
            // The boundaries are read when the task executes on the queue, not when it is created,
            // so a pending SetBoundaries task queued earlier is seen.
            ITask<QueryBoundaries> task = new Task<QueryBoundaries>(
                TaskQueue,
                t =>
                {
                    // The same instance held by this manager is handed out, so callers see later
                    // changes made by SetBoundaries.
                    t.Prop1 = _boundaries;
                });
            return task;
        }

        /// <summary>
        /// Create an ITask to handle the setting of the boundaries used by the AlarmHistoryQueryManager instance.
        /// </summary>
        /// <param name="boundaries">A QueryBoundaries object which contains the boundaries which this class will
        /// operate on.</param>
        /// <returns>An ITask structure which can be executed to set the boundaries.</returns>
        /// <remarks>The QueryBoundaries structure contains the Tag, Cluster, Begin Date/Time, and End Date/Time for the query
        /// this class will execute.</remarks>
        public ITask SetBoundaries(QueryBoundaries boundaries)
        {
            // Validation happens immediately on the calling thread; only the copy into _boundaries
            // is deferred to the task.
            if (boundaries == null)
            {
                throw new ArgumentException("Boundaries cannot be null");
            }
            if (string.IsNullOrEmpty(boundaries.TagName))
            {
                throw new ArgumentException("Boundaries tag name cannot be null or empty");
            }
            ITask task = new Task<QueryBoundaries>(
                this.TaskQueue,
                t =>
                {
                    // Fields are copied into a private instance, so later changes to the caller's
                    // object do not alter this query.
                    if (_boundaries == null)
                    {
                        _boundaries = new QueryBoundaries();
                    }
                    _boundaries.TagName = boundaries.TagName;
                    _boundaries.Cluster = boundaries.Cluster;
                    _boundaries.DeltaTime = boundaries.DeltaTime;
                    _boundaries.ViewableAreas = boundaries.ViewableAreas;
                    // A reversed range is swapped rather than rejected: Begin 10:00 and End 08:00
                    // are stored as Begin 08:00 and End 10:00.
                    if (boundaries.Begin > boundaries.End)
                    {
                        _boundaries.Begin = boundaries.End;
                        _boundaries.End = boundaries.Begin;
                    }
                    else
                    {
                        _boundaries.Begin = boundaries.Begin;
                        _boundaries.End = boundaries.End;
                    }
                });
            return task;
        }

        /// <summary>
        /// Handle the GetAvailableRecords method.
        /// </summary>
        /// <param name="ready">The ready out variable.</param>
        /// <returns>The number of available records.</returns>
        public override int GetAvailableRecords(out bool ready)
        {
            // Ready needs both a live manager and a count from a Ready bind; NotReady and Disabled
            // binds leave the count at -1.
            ready = _isValid && _availableRecords >= 0;
            return _availableRecords;
        }

        /// <summary>
        /// Create a release task for the AlarmHistoryQueryManager instance.
        /// </summary>
        /// <returns>A valid ITask if the object is valid</returns>
        public override ITask Release()
        {
            // After release no further release task is created; callers must handle null.
            if (!_isValid)
                return null;
            return new IterativeTask(this.TaskQueue, Release);
        }

        /// <summary>
        /// This method will create the collection of tasks used to obtaine the updated version of the
        /// alarm historical view managed by this class.
        /// </summary>
        /// <param name="task">The IterativeTask which executed this method.</param>
        /// <param name="alarmView">The IAlarmView object to invoke the actions on.</param>
        /// <returns>An enumeration of ITask to execute to get the current view.</returns>
        protected override IEnumerator<ITask> RefreshTasks(IterativeTask<RefreshCompletedArgs> task, IAlarmView alarmView)
        {
            // The view is stored before the checks so that later BindView calls and Release refer
            // to the latest view.
            this._alarmView = alarmView;
            if (_isValid && alarmView != null && alarmView.Filter != null && _boundaries != null)
            {
                // Area checking runs only when ViewableAreas is set; without it the events are
                // fetched for the tag with no area check.
                if (_boundaries.ViewableAreas != null)
                {
                    // get the record number for the tag
                    ITask<int> intTask = Session.GetRecordNumberByTag(_boundaries.TagName, _boundaries.Cluster);
                    if (intTask == null)
                    {
                        yield break;
                    }
                    // After each yield the manager may have been released while the task ran, so
                    // _isValid is rechecked before using results.
                    yield return intTask;
                    if (!_isValid)
                    {
                        yield break;
                    }
                    // A negative record number means the tag was not found for this cluster; the
                    // view is bound NotReady with no rows.
                    if (intTask.Prop1 < 0)
                    {
                        BindView(this._alarmView, null, DataReadyType.NotReady);
                        yield break;
                    }
                    var recordNumber = intTask.Prop1;
                    var itag = Session.GetTagByRecordNumber(recordNumber, _boundaries.Cluster);
                    // A null task or a null row ends the refresh without binding, so the view
                    // keeps whatever it last showed.
                    if (itag == null) yield break;
                    yield return itag;
                    if (!_isValid || itag.Prop1 == null) yield break;
                    var alarmRow = itag.Prop1;
                    // Area is used directly as an index into ViewableAreas; the view is bound
                    // Disabled when the tag's area is not viewable.
                    if (!_boundaries.ViewableAreas[alarmRow.Area])
                    {
                        BindView(this._alarmView, null, DataReadyType.Disabled);
                        yield break;
                    }
                }
                ITask<IEnumerable<DataRow>> getEventsTask = Session.GetEvents(_boundaries.Cluster, _boundaries.TagName, _boundaries.Begin, _boundaries.End);
                if (getEventsTask != null)
                {
                    yield return getEventsTask;
                    if (_isValid)
                    {
                        // A null result is reported as NotReady, distinct from a Ready bind with
                        // an empty collection, which gives a count of zero.
                        if (getEventsTask.Prop1 == null)
                        {
                            BindView(this._alarmView, null, DataReadyType.NotReady);
                        }
                        else
                        {
                            var readonlyCollection = FormatTable(getEventsTask.Prop1);
                            BindView(this._alarmView, readonlyCollection, DataReadyType.Ready);
                        }
                    }
                }
                else
                {
                    BindView(this._alarmView, null, DataReadyType.NotReady);
                }
            }
            else
            {
                // Invalid state or missing filter or boundaries still binds the view NotReady, so
                // it does not keep stale rows.
                if (alarmView != null) BindView(alarmView, null, DataReadyType.NotReady);
            }
        }

        /// <summary>
        /// This method will create the collection of tasks used to update the alarm server session/connection.
        /// </summary>
        /// <param name="session">The IUserConnectionSession object which needs to be updated.</param>
        /// <returns>An enumeration of ITask to execute to get the current view.</returns>
        protected override IEnumerator<ITask> UpdateSessionTasks(IUserConnectionSession session)
        {
            // History queries are bound to fixed boundaries, so a session change yields no refresh
            // work.
            yield break;
        }

        /// <summary>
        /// This method handles the binding of the view to it's model rows.
        /// </summary>
        /// <param name="alarmView">The view on which to perform the bind.</param>
        /// <param name="rows">The rows to bind with the view.</param>
        /// <param name="ready">The state of the data involved in the view.</param>
        private void BindView(IAlarmView alarmView, System.Collections.IList rows, DataReadyType ready)
        {
            // The count is reset first so any non-Ready bind, or a view that is not IBindableView,
            // leaves GetAvailableRecords not ready.
            _availableRecords = -1;
            IBindableView bindable = alarmView as IBindableView;
            if (bindable != null)
            {
                if (ready == DataReadyType.Ready)
                {
                    _availableRecords = rows == null ? 0 : rows.Count;
                }
                bindable.Bind(rows, ready, true);
            }
        }

        /// <summary>
        /// Handle releasing an AlarmHistoryQueryManager.
        /// </summary>
        /// <param name="task">An IterativeTask object which contains all details on the method call.</param>
        /// <returns>A group of ITask objects to execute.</returns>
        private IEnumerator<ITask> Release(IterativeTask task)
        {
            if (_isValid)
            {
                // clear of the references
                _alarmView = null;

                // The base release is awaited before marking this manager invalid, so checks on
                // _isValid during that release still pass.
                ITask basetask = base.Release();
                if (basetask != null) yield return basetask;
                _isValid = false;
            }
        }

        /// <summary>
        /// Static storage area for the alarm event cache.  This is stored statically to ensure that
        /// multiple instances of this class have access to the cached data.
        /// </summary>
        static Dictionary<string, AlarmEventCache> _eventCache = new Dictionary<string, AlarmEventCache>();

        /// <summary>
        /// Format the flat table into a hierarchical table for the client to consume.  Due to the users
        /// performing comments after the alarm event, we need to add the comments before the alarm event
        /// details.  This is because the view cannot cope with out of order comments following the alarm.
        /// It only checks the first comment after the alarm for the comment field.
        /// </summary>
        /// <param name="results">The enumerable set from the stored proc.</param>
        /// <returns>A readable collection.</returns>
        private ReadOnlyCollection<DataRow> FormatTable(IEnumerable<DataRow> results)
        {
            // Rows are walked from last to first: a comment row (COMMENTNO not zero) holds its
            // MESSAGE until the next earlier alarm row (COMMENTNO zero), which gets it as
            // ALMCOMMENT.
            if (results != null)
            {
                List<DataRow> resultsList = results.ToList<DataRow>();

                int index = resultsList.Count;
                string messageRow = String.Empty;
                bool setMessage = false;
                while (index > 0)
                {
                    --index;
                    DataRow row = resultsList[index];
                    if (row.Field<int>("COMMENTNO") == 0)
                    {
                        if (setMessage)
                        {
                            resultsList[index]["ALMCOMMENT"] = messageRow;
                            messageRow = string.Empty;
                            setMessage = false;
                        }
                    }
                    else
                    {
                        // Only the first non-empty comment seen from the end is kept; for rows
                        // alarm, comment A, comment B, the alarm gets B's message.
                        if (!setMessage)
                        {
                            messageRow = row.Field<string>("MESSAGE");
                            // Empty or null messages do not count, so an earlier non-empty comment
                            // can still be picked up.
                            setMessage = !String.IsNullOrEmpty(messageRow);
                        }
                    }
                }

                // Comment rows are dropped after their text is moved, so the result holds only
                // alarm rows.
                IEnumerable<DataRow> rows = from row in resultsList
                                            where (row.Field<int>("COMMENTNO") == 0)
                                            select row;
                return rows.ToList<DataRow>().AsReadOnly();
            }
            // Null input gives null, which the caller does not pass here because it checks for a
            // null result first.
            return null;
        }

        /// <summary>
        /// Internal object to hold the current value and time for an event.
        /// </summary>
        internal class AlarmEventCache
        {
            /// <summary>
            /// Construct an AlarmEventCache object
            /// </summary>
            /// <param name="id">The id to store with the event</param>
            public AlarmEventCache(int id)
            {
                Id = id;
                HasValue = false;
            }
            /// <summary>
            /// Status if the value is valid
            /// </summary>
            public bool HasValue { get; set; }
            /// <summary>
            /// The time of the alarm event.
            /// </summary>
            public DateTime Time { get; set; }
            /// <summary>
            /// The value of the alarm event.
            /// </summary>
            public short Value { get; set; }
            /// <summary>
            /// The id of this alarm event
            /// </summary>
            public int Id { get; private set; }
        }
    }
}
