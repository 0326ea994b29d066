using System;
using System.Diagnostics;

using JaldeMex.Alarm.Client.Model.Interfaces;

using Torleren.Platform.Tasks;


namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// The base data count class.
    /// </summary>
    internal abstract class BaseDataCount : BaseReleasable, IDataCount
    {
        #region Variables

        /// <summary>
        /// The call back when the count is changed.
        /// </summary>
        private TaskEvent<IDataCountChangedEventArgs> _countChanged;

        #endregion //variables

        protected ITaskQueue TaskQueue { get; private set; }

        /// <summary>
        /// Constructor for DataCount
        /// </summary>
        protected BaseDataCount(ITaskQueue taskQueue)
            : base(false)
        {
            // The queue is required here because every CountChanged callback is enqueued on it.
            if (taskQueue == null)
            {
                // The text passed here is treated as the parameter name, not as the exception
                // message.
                throw new ArgumentNullException("BaseDataCount.ctor(): a null task queue reference was passed. ");
            }
            TaskQueue = taskQueue;
            _countChanged = new TaskEvent<IDataCountChangedEventArgs>();
        }

        /// <summary>
        /// Gets a callback object that is called when ever there is new data.
        /// </summary>
        /// <returns></returns>
        public IRegisterTaskCallback<IDataCountChangedEventArgs> CountChanged
        {
            get { return _countChanged; }
        }

        /// <summary>
        /// Initializes the count with the filter that is require for selecting a set of counts.
        /// </summary>
        /// <param name="filter">The filter criteria.</param>
        public abstract ITask Initialize(IAlarmFilter filter);

        /// <summary>
        /// Sets the filter for selecting the correct count from the backend
        /// </summary>
        /// <param name="filter">The filter criteria.</param>
        public abstract ITask SetFilter(IAlarmFilter filter);

        /// <summary>
        /// Refreshes this counter
        /// </summary>
        public abstract ITask Refresh();

        /// <summary>
        /// This function is used while logging to collect all the basic logging for this class
        /// </summary>
        /// <returns>the formatted string</returns>
        protected abstract FormatHelper LoggedInternals();

        /// <summary>
        /// Called when [data is actually ready].
        /// </summary>
        protected void OnCountChanged(int newCount, int oldCount, int unackHighestPriority, DataCountState state)
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"),
                LoggingHelper.FormattedMethodName("BaseDataCount.OnCountChanged"),
                LoggedInternals(),
                FormatHelper.Create("newCount={0} oldCount={1} state={2}", newCount, oldCount, state));

            // Listeners are notified on every call, even when newCount equals oldCount.
            if (_countChanged.HasRegisteredCallbacks)
            {
                IDataCountChangedEventArgs args = new DataCountChangedEventArgs(this,
                                                                                newCount,
                                                                                oldCount,
                                                                                unackHighestPriority,
                                                                                state);

                _countChanged.EnqueueCallbackTasks(args);
            }
        }
    }
}
