/*
 * Gives subscriptions a common base: each of SetFilter, Refresh and Release wraps the iterator a
 * derived class supplies in an IterativeTask on the shared task queue and returns that task
 * without enqueuing it. Derived classes raise SubscriptionChanged through OnSubscriptionChanged.
 */
using System.Collections.Generic;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    internal abstract class BaseSubscription : BaseReleasable, ISubscription
    {
        /// <summary>
        /// Event whose callbacks are queued as tasks when a change is raised; callers register
        /// through SubscriptionChanged.
        /// </summary>
        private readonly TaskEvent<SubscriptionEventArgs> _subscriptionChanged = new TaskEvent<SubscriptionEventArgs>();

        protected BaseSubscription(ITaskQueue taskQueue)
            : base(true)
        {
            TaskQueue = taskQueue;
        }

        public virtual IRegisterTaskCallback<SubscriptionEventArgs> SubscriptionChanged
        {
            get {return _subscriptionChanged;}
        }

        public virtual ITask<AlarmError> SetFilter(IAlarmFilter filter)
        {
            // The lambda carries the filter into SetFilterTasks; that iterator reports its result
            // through task.Prop1.
            return new IterativeTask<AlarmError>(TaskQueue, (task) => SetFilterTasks(task, filter));
        }

        public virtual ITask Refresh()
        {
            return new IterativeTask(TaskQueue, RefreshTasks);
        }

        public override ITask Release()
        {
            return new IterativeTask(TaskQueue, ReleaseTasks);
        }

        protected abstract IEnumerator<ITask> ReleaseTasks(ITask task);

        protected abstract IEnumerator<ITask> RefreshTasks(ITask task);

        protected abstract IEnumerator<ITask> SetFilterTasks(ITask<AlarmError> task, IAlarmFilter filter);

        protected void OnSubscriptionChanged(SubscriptionEventArgs args)
        {
            // With no listeners registered, the arguments are dropped and no callback tasks are
            // queued.
            if (_subscriptionChanged.HasRegisteredCallbacks)
            {
                _subscriptionChanged.EnqueueCallbackTasks(args);
            }
        }

        /// <summary>
        /// Queue shared by every task this subscription creates and by the callbacks registered on
        /// child subscriptions.
        /// </summary>
        protected ITaskQueue TaskQueue { get; private set; }
    }
}
