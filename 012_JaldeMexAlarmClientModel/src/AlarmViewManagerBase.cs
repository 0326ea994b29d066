using System.Collections.Generic;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Model
{
    /// <summary>
    /// Base class for client View Managers.
    /// </summary>
    internal abstract class AlarmViewManagerBase : BaseReleasable, IAlarmViewManager
    {
        /// <summary>
        /// Gets the task queue.
        /// </summary>
        /// <value>The task queue.</value>
        protected ITaskQueue TaskQueue { get; private set; }

        /// <summary>
        /// Gets the alarm model.
        /// </summary>
        /// <value>The alarm model.</value>
        protected IAlarmModel AlarmModel { get; private set; }

        /// <summary>
        /// The session
        /// </summary>
        protected IUserConnectionSession _session;

        /// <summary>
        /// Gets or sets the session.
        /// </summary>
        /// <value>The session.</value>
        public IUserConnectionSession Session
        {
            get { return _session; }
            private set
            {
                LoggingHelper.WriteLog(
                    LoggingConstraint.Create(30, System.Diagnostics.TraceEventType.Information, "AlarmModel"),
                    LoggingHelper.FormattedMethodName("AlarmDisplayViewManager.Session_set"));

                // The setter only queues the swap, so reading Session straight after setting it
                // can still return the old value. If the instance is released, UpdateSession
                // returns null and this call throws.
                UpdateSession(value).Enqueue();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AlarmViewManagerBase"/> class.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="taskQueue">The task queue.</param>
        /// <param name="model">The model.</param>
        protected AlarmViewManagerBase(IUserConnectionSession session, ITaskQueue taskQueue, IAlarmModel model)
            : base(true)
        {
            this.TaskQueue = taskQueue;
            this.AlarmModel = model;
            this._session = session;
            // A null session or one without a ConfigurationChanged source is accepted; no handler
            // is attached until a later update supplies one.
            if (Session != null && Session.ConfigurationChanged != null)
                Session.ConfigurationChanged.Register(
                    TaskQueue,
                    SessionConfigurationChangedHandler);
        }

        /// <summary>
        /// Gets the available records for this instance.
        /// </summary>
        /// <param name="ready">The ready flag</param>
        /// <returns>The number of available records.</returns>
        public abstract int GetAvailableRecords(out bool ready);

        /// <summary>
        /// Refreshes the specified view.
        /// </summary>
        /// <param name="alarmView">The alarm view.</param>
        /// <returns>The iterative task</returns>
        public ITask<RefreshCompletedArgs> Refresh(IAlarmView alarmView)
        {
            // Callers must expect null once the instance has been released.
            if (_isValid == false)
                return null;
            return new IterativeTask<RefreshCompletedArgs>(
                new RefreshCompletedArgs(this, false),
                this.TaskQueue,
                t => this.RefreshTasks(t, alarmView)
            );
        }

        /// <summary>
        /// Updates the session.
        /// </summary>
        /// <param name="session">The session.</param>
        public ITask UpdateSession(IUserConnectionSession session)
        {
            if (_isValid == false)
                return null;
            return new IterativeTask(
                TaskQueue,
                t => UpdateSessionTasks(session)
            );
        }

        /// <summary>
        /// Releases this instance tasks.
        /// </summary>
        public override ITask Release()
        {
            if (_isValid == false)
                return null;
            return new Task(
                TaskQueue,
                Release
            );
        }

        /// <summary>
        /// Runs on the task queue, so it is ordered with queued session updates and refreshes.
        /// </summary>
        private void Release(Task task)
        {
            // Cleared first so that any refresh or session update queued after this point does
            // nothing.
            _isValid = false;

            // Unregisters while the session is still referenced, because clearing it first would
            // leave the handler attached.
            if (Session != null && Session.ConfigurationChanged != null)
                Session.ConfigurationChanged.Unregister(SessionConfigurationChangedHandler);
            _session = null;
            // After this the instance cannot create new tasks, since every factory method returns
            // null once the flag is false.
            TaskQueue = null;
        }

        /// <summary>
        /// Updates the session tasks.
        /// </summary>
        /// <param name="session">The session.</param>
        protected virtual IEnumerator<ITask> UpdateSessionTasks(IUserConnectionSession session)
        {
            // Checked again when the queue runs the task, because Release may have run after the
            // task was created.
            if (_isValid == false)
                yield break;
            // Passing the current session again does nothing, so the handler is never registered
            // twice.
            if (Session != session)
            {
                if (Session != null && Session.ConfigurationChanged != null)
                {
                    Session.ConfigurationChanged.Unregister(SessionConfigurationChangedHandler);
                    _session = null;
                }
                _session = session;
                // The new handler is registered on TaskQueue, so configuration changes reach it in
                // order with the other queued work.
                if (Session != null && Session.ConfigurationChanged != null)
                    Session.ConfigurationChanged.Register(
                        TaskQueue,
                        SessionConfigurationChangedHandler);
            }
        }

        /// <summary>
        /// Refreshes the tasks.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <param name="alarmView">The alarm view.</param>
        protected abstract IEnumerator<ITask> RefreshTasks(IterativeTask<RefreshCompletedArgs> task,
                                                           IAlarmView alarmView);

        /// <summary>
        /// Handles cluster configuration changed.
        /// </summary>
        /// <param name="args">The args.</param>
        protected virtual void SessionConfigurationChangedHandler(ConfigurationChangedEventArgs args)
        {
        }
    }
}
