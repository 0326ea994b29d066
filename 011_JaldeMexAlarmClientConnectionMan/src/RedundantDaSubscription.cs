using System.Collections.Generic;
using Torleren.Platform.Logging;

using Torleren.Platform.Tasks;
using ItemDataCallback = Torleren.Platform.Tasks.TaskCallbackMethod<JaldeMex.Alarm.Client.Model.Interfaces.IDataChangedEventArgs>;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// Provides data subscription from a redundant RalriFen DA Server.
    /// The following requirements will be met:
    ///  1- After a change of server, updates are obtained automatically
    ///  2- When the same server is returned, no other updates will be obtained
    ///  3- After a change of server, a consistant refresh is mandated, and no updates are reported until refresh is completed
    /// Notes: the IDaSubscriptionProvider server will return a provider for the primary server only.
    /// </summary>
    internal class RedundantDaSubscription : BaseDaSubscription, JaldeMex.Alarm.Client.Model.Interfaces.IRedundantDaSubscription, JaldeMex.Alarm.Client.Model.Interfaces.IDaSubscription, JaldeMex.Alarm.Client.Model.Interfaces.IReleasable
    {
        /// <summary>
        /// The subscription currently forwarding data; null when no provider is attached or no
        /// subscription could be obtained.
        /// </summary>
        private JaldeMex.Alarm.Client.Model.Interfaces.IDaSubscription _activeSubscription;
        private JaldeMex.Alarm.Client.Model.Interfaces.SequentialCompletionTaskQueue _sequentialCompletionTaskQueue;

        #region Constructor & Destructor
        /// <summary>
        /// Initializes a new instance of the <see cref="RedundantDaSubscription"/> class.
        /// </summary>
        /// <param name="taskQueue">The task queue.</param>
        /// <param name="provider">The subscription provider.</param>
        public RedundantDaSubscription(ITaskQueue taskQueue, JaldeMex.Alarm.Client.Model.Interfaces.IDaSubscriptionProvider provider)
            :base(taskQueue)
        {
            _activeSubscription = null;
            // Provider changes run on their own sequential queue so a change finishes its
            // subscribe and refresh before the next change starts.
            _sequentialCompletionTaskQueue = new JaldeMex.Alarm.Client.Model.Interfaces.SequentialCompletionTaskQueue(TaskQueue, TaskQueue.Name + "_SEQ" + this.GetHashCode());
            // The first provider is attached in the same way as any later change.
            ChangeSubscriptionProvider(provider).Enqueue();
        }
        #endregion

        #region IRedundantDaSubscription Members
        /// <summary>
        /// Changes the underlying subscription provider
        /// </summary>
        /// <param name="provider"></param>
        /// <returns></returns>
        public ITask ChangeSubscriptionProvider(JaldeMex.Alarm.Client.Model.Interfaces.IDaSubscriptionProvider provider)
        {
            return new IterativeTask(_sequentialCompletionTaskQueue,
                (IterativeTask updateTask) =>
                {
                    return ChangeSubscriptionProviderTasks(updateTask, provider);
                });
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Releases all managed resources
        /// </summary>
        /// <param name="releaseTask"></param>
        protected override void ReleaseTask(ITask releaseTask)
        {
            if (_isValid == true)
            {
                _isValid = false;
                // Queued provider changes check _isValid and stop after release.
                _sequentialCompletionTaskQueue = null;
                Dettach();
            }
        }

        /// <summary>
        /// Subscribes the incoming subscribed items to the underlying subscription. 
        /// </summary>
        /// <param name="subscribeTask"></param>
        /// <param name="itemNames"></param>
        protected override void SubscribeTask(ITask subscribeTask, string[] itemNames)
        {
            if (_isValid == true)
            {
                List<string> subscribedItems = RegisterItems(itemNames);
                // With no active subscription the items are only registered; they are passed on
                // when a subscription is attached.
                if ((subscribedItems.Count > 0) && (_activeSubscription != null))
                {
                    _activeSubscription.Subscribe(subscribedItems.ToArray()).Enqueue();
                }
            }
        }

        /// <summary>
        /// Refreshes the data
        /// </summary>
        /// <param name="refreshTask"></param>
        protected override void RefreshTask(ITask refreshTask)
        {
            if ((_isValid == true) && (_activeSubscription != null))
            {
                ITask task = _activeSubscription.Refresh();
                if (task != null)
                {
                    task.Enqueue();
                }
            }
        }
        #endregion

        #region Implementation
        /// <summary>
        /// Runs as an iterative task, so each yielded task finishes before the next step. Because
        /// the instance can be released while waiting, validity is checked again after each wait. A
        /// null provider detaches without attaching anything else.
        /// </summary>
        private IEnumerator<ITask> ChangeSubscriptionProviderTasks(IterativeTask updateTask, JaldeMex.Alarm.Client.Model.Interfaces.IDaSubscriptionProvider provider)
        {
            if (_isValid == true)
            {
                if (provider == null)
                {
                    Dettach();
                }
                else
                {
                    // Get a new subscription from the provider
                    JaldeMex.Alarm.Client.Model.Interfaces.IDaSubscription newSubscription = null;
                    ITask<JaldeMex.Alarm.Client.Model.Interfaces.IDaSubscription> getTask = provider.GetDaSubscription();
                    if (getTask != null)
                    {
                        yield return getTask;
                        newSubscription = getTask.Prop1;
                    }

                    // If the provider returns the same subscription, nothing is resubscribed or
                    // refreshed, so no duplicate updates are sent.
                    if ((_isValid == true) && (newSubscription != _activeSubscription))
                    {
                        // Stop listening to the old active subscription provider
                        Dettach();
                        
                        if (newSubscription != null)
                        {
                            _activeSubscription = newSubscription;
                            // The handler is registered before subscribing, so updates from the
                            // new server reach clients.
                            _activeSubscription.DataChanged.Register(TaskQueue, DataChangedEventHandler);

                            // Resubscribe and refresh the client
                            if (SubscribedItems.Count > 0)
                            {
                                ITask subscribeTask = _activeSubscription.Subscribe(SubscribedItems.ToArray());
                                if (subscribeTask != null)
                                {
                                    yield return subscribeTask;
                                    if (_isValid == false)
                                    {
                                        yield break;
                                    }
                                }
                            }

                            // A refresh follows every switch so clients get a full set of current
                            // values from the new server.
                            ITask refreshTask = _activeSubscription.Refresh();
                            if (refreshTask != null)
                            {
                                yield return refreshTask;
                            }
                        }
                    }
                }
            }
        }

        private void DataChangedEventHandler(JaldeMex.Alarm.Client.Model.Interfaces.IDataChangedEventArgs args)
        {
            OnDataChanged(args.ItemValue.Key, args.ItemValue.Value);
        }

        private void Dettach()
        {
            if (_activeSubscription != null)
            {
                // Unregistering first keeps the old server's late updates from being forwarded.
                _activeSubscription.DataChanged.Unregister(DataChangedEventHandler);
                _activeSubscription = null;
            }
        }
        #endregion
    }
}
