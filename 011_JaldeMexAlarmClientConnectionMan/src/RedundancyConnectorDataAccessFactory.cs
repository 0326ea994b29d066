/*
 * Builds subscriptions, alarm counts and data-access objects tied to one redundancy connector.
 * CreateDataAccess chooses by filter type. Subscription-backed types get a SubscribedDataAccess
 * built from CreateSubscription and CreateDataCount, while the rest get a DataAccess that uses the
 * default locale and row limit. Every subscription is a FilteredSubscriptionProxy over the shared
 * unfiltered proxy, and named queues come from the task manager. Failures are logged and returned
 * as null.
 */
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using System;
using System.Diagnostics;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    internal class RedundancyConnectorDataAccessFactory
    {
        private readonly RedundancyConnector _redundancyConnector;
        private readonly ITaskManager _taskManager;
        /// <summary>
        /// Both defaults are passed only to plain DataAccess objects. DefaultQueryRowLimit starts
        /// at 0, since the constructor sets only the locale.
        /// </summary>
        public int DefaultLocaleId { get; set; }
        public int DefaultQueryRowLimit { get; set; }

        /// <summary>
        /// Suffixes the queue names in CreateQueue, so queues created for different connectors get
        /// distinct names.
        /// </summary>
        private string Identifier
        {
            get
            {
                return _redundancyConnector.Identifier;
            }
        }

        private readonly UnfilteredSubscriptionProxy _unfilteredSubscriptionProxy;

        public RedundancyConnectorDataAccessFactory(RedundancyConnector redundancyConnector, ITaskManager taskManager, UnfilteredSubscriptionProxy unfilteredSubscriptionProxy)
        {
            _redundancyConnector = redundancyConnector;
            _taskManager = taskManager;
            _unfilteredSubscriptionProxy = unfilteredSubscriptionProxy;
            DefaultLocaleId = 0;
        }

        /// <summary>
        /// A fresh DataAccessFilterEngine validates the filter first. Only AlarmError.Succeeded
        /// produces a proxy, which receives that same engine, its own queue and the connector's tag
        /// cache. Any other result is logged and null is returned.
        /// </summary>
        public virtual ISubscription CreateSubscription(IAlarmFilter filter)
        {
            ISubscription subscription = null;

            var filterEngine = new DataAccessFilterEngine();
            var filterErr = filterEngine.TrySetFilter(filter);

            if (filterErr == AlarmError.Succeeded)
            {
                subscription = new FilteredSubscriptionProxy(
                    _unfilteredSubscriptionProxy,
                    filter,
                    filterEngine,
                    _taskManager.CreateQueue("FilteredSubscriptionProxy"),
                    _redundancyConnector.AlarmTagCache);
            }
            else
            {
                Logger.Write(
                    "Exception",
                    "An error occurred creating a subscription with filter {0}. Error was {1}.",
                    0,
                    TraceEventType.Error,
                    "ConnectionManager",
                    filter.ToString(),
                    filterErr.ToString());
            }

            return subscription;
        }

        public virtual IDataAccess CreateDataAccess(IAlarmFilter alarmFilter)
        {
            IDataAccess dataAccess = null;

            try
            {
                // Alarm, grouping and state filter types go through a subscription. ALARM_FIELD,
                // UNKNOWN and any other value fall back to DataAccess.
                switch (alarmFilter.Type)
                {
                    case FilterType.ALARM:
                    case FilterType.ALARM_SUMMARY:
                    case FilterType.PORT:
                    case FilterType.CLUSTER:
                    case FilterType.ALARM_CLASS:
                    case FilterType.AREA:
                    case FilterType.SOURCE_GROUP:
                    case FilterType.DisabledAlarm:
                    case FilterType.Unacknowledged:
                    case FilterType.Acknowledged:
                    case FilterType.On:
                    case FilterType.Off:
                        var subscription = CreateSubscription(alarmFilter);
                        // CreateDataCount builds a second subscription of its own, so each
                        // subscribed access holds two filtered proxies for the same filter.
                        var dataCount = CreateDataCount(alarmFilter);

                        // If either piece is missing, a warning is logged and the method returns
                        // null.
                        if ((subscription != null) && (dataCount != null))
                        {
                            dataAccess = new SubscribedDataAccess(
                                CreateQueue("SubscribedDataAccess"), 
                                _redundancyConnector, 
                                alarmFilter, 
                                subscription, 
                                dataCount);
                        }
                        else
                        {
                            Logger.Write("Error", 
                                "Could not create data access for filter {0}.",
                                0,
                                TraceEventType.Warning,
                                "ConnectionManager",
                                alarmFilter.ToString());
                        }

                        break;
                    case FilterType.ALARM_FIELD:
                    case FilterType.UNKNOWN:
                    default:
                        dataAccess = new DataAccess(
                            CreateQueue("DataAccess"), 
                            _redundancyConnector, 
                            alarmFilter, 
                            DefaultLocaleId, 
                            DefaultQueryRowLimit);
                        break;
                }
            }
            catch (ObjectDisposedException e)
            {
                // Only ObjectDisposedException is caught here, and it leaves dataAccess null;
                // other exceptions propagate to the caller.
                Logger.Write(
                    "Exception",
                    "An error occurred creating the queue for data access",
                    0,
                    TraceEventType.Warning,
                    "ConnectionManager",
                    e.ToString());
            }

            return dataAccess;
        }

        /// <summary>
        /// Takes its queue straight from the task manager under an unsuffixed name, unlike
        /// CreateQueue, and then creates a new subscription. If either is null, it logs the
        /// failure, writing "&lt;null&gt;" for a null filter, and returns null.
        /// </summary>
        public ISingleClusterDataCount CreateDataCount(IAlarmFilter filter)
        {
            var taskQueue = _taskManager.CreateQueue("SingleClusterAlarmCount");
            var subscription = CreateSubscription(filter);

            if (subscription != null && taskQueue != null)
            {
                return new SingleClusterAlarmCount(
                    taskQueue, 
                    _redundancyConnector.ClusterName,
                    subscription,
                    _redundancyConnector);
            }

            Logger.Write(
                "Exception",
                "Failed to create data count for filter {0}",
                0,
                TraceEventType.Warning,
                "ConnectionManager",
                filter == null ? "<null>" : filter.ToString());

            return null;
        }

        /// <summary>
        /// Returns null when no task manager is set. For example, the name "DataAccess" on
        /// connector X becomes "DataAccess_X".
        /// </summary>
        private ITaskQueue CreateQueue(string queueName)
        {
            if (_taskManager != null)
            {
                return _taskManager.CreateQueue(queueName + "_" + Identifier);
            }

            return null;
        }
    }
}
