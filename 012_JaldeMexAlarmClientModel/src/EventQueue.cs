using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model
{
    /// <summary>
    /// Concrete implementation of a queue for events that have been subscribed to the Alarm &amp; Event server
    /// </summary>
    public class EventQueue : BaseReleasable, IEventQueue
    {
        /// <summary>
        /// Reference to the queue that this thread should be executing on, should be synchronized 
        /// with the Connection manager.
        /// </summary>
        private readonly ITaskQueue _taskQueue;

        /// <summary>
        /// The subscription is present only while _isValid is true; both are set together on
        /// subscribe and cleared together on release.
        /// </summary>
        private ISubscription _subscription;

        /// <summary>
        /// Rows wait here in receipt-time order within each batch until Read takes them.
        /// </summary>
        private readonly Queue<IAlarmRow> _queue = new Queue<IAlarmRow>();

        private IAlarmFilter _filter;

        private IUserConnectionSession _session;

        /// <summary>
        /// Creates a generic EventQueue object that will be used to subscribe to a particular tagged event stream.
        /// </summary>
        /// <param name="taskQueue">The single TaskQueue for the Connection Manager</param>
        internal EventQueue(ITaskQueue taskQueue) : base(false) { _taskQueue = taskQueue; }

        /// <summary>
        /// The ability to set the incoming filter for events
        /// </summary>
        public virtual IAlarmFilter Filter 
        {
            get { return _filter; }

            set
            {
                // Each change schedules a resubscription, which does nothing while the session is
                // still null.
                if (_filter != value)
                {
                    _filter = value;
                    // The current session and filter are captured when the change happens, so a
                    // resubscription uses the values current at that point.
                    Initialize(_session, _filter).Enqueue();
                }
            }
        }

        /// <summary>
        /// The ability to set the incoming sesssion object
        /// </summary>
        public virtual IUserConnectionSession Session
        {
            get { return _session; }
            
            set
            {
                if(_session != value)
                {
                    _session = value;
                    // Setting the session after the filter is what actually starts the
                    // subscription, because InitializeTasks needs both values.
                    Initialize(_session, _filter).Enqueue();
                }
            }
        }

        /// <summary>
        /// Extract the next row from the FIFO queue available for reading
        /// </summary>
        /// <returns></returns>
        public IAlarmRow Read()
        {
            // Read returns null both when no rows are waiting and when there is no live
            // subscription; rows still queued after release are not handed out.
            if (_isValid && _queue.Count > 0)
            {
                return _queue.Dequeue();
            }

            return null;
        }

        /// <summary>
        /// release all queue resources and subscriptions
        /// </summary>
        /// <returns></returns>
        public override ITask Release()
        {
            // Release runs on the shared task queue so that it is ordered with any pending
            // initialize task.
            return new IterativeTask(_taskQueue, ReleaseTasks);
        }

        /// <summary>
        /// Internal method to encapsulate client subscriptions
        /// </summary>
        /// <param name="session"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        protected virtual ITask Initialize(IUserConnectionSession session, IAlarmFilter filter)
        {
            return new IterativeTask(_taskQueue, t => InitializeTasks(t, session, filter));
        }

        /// <summary>
        /// Invoked when releasing an event streams resources.
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        protected IEnumerator<ITask> ReleaseTasks(ITask task)
        {
            if (_isValid)
            {
                if (_subscription != null)
                {
                    // Unsubscribing from a subscription !!
                    _subscription.SubscriptionChanged.Unregister(SubscriptionChangedHandler);

                    // The handler is unregistered first so that no events arrive while the
                    // subscription is being torn down.
                    ITask releaseTask = _subscription.Release();
                    if (releaseTask != null)
                    {
                        releaseTask.Enqueue();
                    }
                }
                _subscription = null;
                _isValid = false;
            }
            yield break;
        }

        /// <summary>
        /// Initialize the event queues resources
        /// </summary>
        /// <param name="task"></param>
        /// <param name="session"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        protected IEnumerator<ITask> InitializeTasks(ITask task, IUserConnectionSession session, IAlarmFilter filter)
        {
            // With a null session or filter nothing happens, and any existing subscription is
            // kept.
            if (session != null && filter != null)
            {
                // The old subscription is released before a new one is created, so events from
                // both are never delivered into the queue at once.
                if (_isValid && _subscription != null)
                {
                    // Unsubscribing from the subscription
                    _subscription.SubscriptionChanged.Unregister(SubscriptionChangedHandler);

                    ITask releaseTask = _subscription.Release();
                    if (releaseTask != null)
                    {
                        releaseTask.Enqueue();
                    }
                    // _isValid is left true while the new subscription is pending; during that
                    // window the handler is unregistered, so it does not run.
                    _subscription = null;
                }

                ITask<ISubscription> subscribeTask = session.CreateSubscription(filter);
                if (subscribeTask != null)
                {
                    // Yielding the task suspends this iterator until the subscription task
                    // completes on the task queue.
                    yield return subscribeTask;

                    // If the subscription result is null, the queue stays without a subscription
                    // and _isValid keeps its old value.
                    _subscription = subscribeTask.Prop1;

                    if (_subscription != null)
                    {
                        // We have been connected to the server so lets subscribe to the events when
                        // we recieve the response back from ITask Call function.
                        _subscription.SubscriptionChanged.Register(_taskQueue, SubscriptionChangedHandler);
                        _isValid = true;
                    }
                }
            }
        }

        /// <summary>
        /// Event Handling Definition for the ISubscription Object and delegate that in SubscriptionEventArgs.
        /// </summary>
        /// <param name="args">WHen the Subscription object changes with data this event will be 
        /// delegated with EventHandlerArgs that are cast to be SubscriptionEventArgs</param>
        private void SubscriptionChangedHandler(SubscriptionEventArgs args)
        {
            // Guards against events delivered after release or arriving without arguments.
            if (!_isValid || args == null)
            {
                return;
            }

            // To prevent deadlocks and a lot of silly NotifyPropertyChange assertions
            // we want to do the processing of the incoming list and break them up and add the event to 
            // this objects FIFO call queue.
            var listEvents = new List<IAlarmRow>();
            if (args.UpdatedEvents != null)
            {
                // Updated and removed rows are merged into one list, so readers cannot tell them
                // apart from list position alone.
                listEvents.AddRange(args.UpdatedEvents.Select(row => new AlarmRow(row)));
            }

            if (args.RemovedEvents != null)
            {
                listEvents.AddRange(args.RemovedEvents.Select(row => new AlarmRow(row)));
            }

            // Order the messages in the queue.
            listEvents = listEvents.OrderBy(row => row.ReceiptTime).ToList();

            // Push all records onto this objects FIFO queue.
            foreach (IAlarmRow er in listEvents)
            {
                _queue.Enqueue(er);
            }
        }
    }

}
