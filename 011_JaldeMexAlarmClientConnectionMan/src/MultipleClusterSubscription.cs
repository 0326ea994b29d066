/*
 * Merges several child subscriptions into one. Each child's change events are passed unchanged to
 * this object's listeners. Refresh and SetFilter visit the children one at a time, yielding each
 * child's task before moving to the next. Release detaches from all children, queues their
 * releases and empties the list, and _isValid stops any later filter change.
 */
using System.Collections.Generic;
using System.Linq;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// Implementation of a multiple subscription.  Essentially returns a list of subscriptions and 
    /// makes sure the correct information gets updated against it
    /// </summary>
    internal class MultipleClusterSubscription : BaseSubscription
    {
        private readonly List<ISubscription> _subscriptions = new List<ISubscription>();

        internal MultipleClusterSubscription(ITaskQueue taskQueue, IEnumerable<ISubscription> subscriptions) : base(taskQueue)
        {
            // The children are copied into this object's own list, so the Clear done by Release
            // leaves the caller's collection alone.
            _subscriptions.AddRange(subscriptions);
            foreach (ISubscription subscription in _subscriptions)
            {
                subscription.SubscriptionChanged.Register(TaskQueue, SubscriptionChangedHandler);
            }
        }

        protected override IEnumerator<ITask> ReleaseTasks(ITask task)
        {
            if (_isValid)
            {
                foreach (ISubscription subscription in _subscriptions)
                {
                    subscription.SubscriptionChanged.Unregister(SubscriptionChangedHandler);
                    //spawn child tasks to release the sub subscriptions
                    subscription.Release().Enqueue();
                }

                _subscriptions.Clear();
                _isValid = false;
            }
            yield break;
        }

        protected override IEnumerator<ITask> RefreshTasks(ITask task)
        {
            // Select is lazy: each child's Refresh is created only when the IterativeTask advances
            // the enumerator, and null tasks are skipped.
            return _subscriptions.Select(subscription => subscription.Refresh()).Where(refreshTask => refreshTask != null).GetEnumerator();
        }

        protected override IEnumerator<ITask> SetFilterTasks(ITask<AlarmError> task, IAlarmFilter filter)
        {
            // NotInitialised marks that no error has been recorded yet; it is also the result if
            // the subscription has already been released.
            task.Prop1 = AlarmError.NotInitialised;
            if (_isValid)
            {
                ITask<AlarmError> setFilterTask;
                int errorSubscriptions = 0;

                //we use a ToList here because the _subscriptions collection could potentially be modified
                //as a result of the call to SetFilter.
                using (var setFilterTasks = _subscriptions.ToList().GetEnumerator())
                {
                    while (setFilterTasks.MoveNext())
                    {
                        ISubscription subscription = setFilterTasks.Current;
                        setFilterTask = subscription.SetFilter(filter);
                        if (setFilterTask != null)
                        {
                            yield return setFilterTask;
                            // Release can run while a child's task is pending; the loop then
                            // stops, and Prop1 keeps NotInitialised or the first error seen.
                            if (!_isValid)
                            {
                                yield break;
                            }
                            if (setFilterTask.Prop1 != AlarmError.NoError)
                            {
                                errorSubscriptions++;
                                //The first non-zero response wins
                                if (task.Prop1 == AlarmError.NotInitialised)
                                {
                                    task.Prop1 = setFilterTask.Prop1;
                                }
                            }
                        }
                    }
                }

                // Example: with three children returning NoError, E1 and E2, the count is 2 and
                // the result is E1. If every child succeeds, or there are no children, the result
                // is NoError.
                if (errorSubscriptions == 0)
                {
                    task.Prop1 = AlarmError.NoError;
                }
            }
        }

        private void SubscriptionChangedHandler(SubscriptionEventArgs args)
        {
            // Events are relayed as they arrive, with no merging across children.
            OnSubscriptionChanged(args);
        }
    }
}
