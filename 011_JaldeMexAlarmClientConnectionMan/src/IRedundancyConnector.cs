/*
 * Declares the internal contract for a connector serving one named cluster of redundant servers,
 * combining status, configuration, localization, connection, cache-refresh, security and
 * data-subscription services. It adds a factory for connectors and their status proxies, plus
 * shared enums and a delegate for subscription events and sync status.
 */
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    internal interface IRedundancyConnector : IRedundancyConnectorStatus, IConfigurationServices, ILocalizable, IConnectionServices, IAlarmTagCacheRefreshServices,
            ISecurityServices, IDaSubscriptionProvider, IReleasable
    {
        string ClusterName { get; }
        IAlarmTagCache AlarmTagCache { get; }

        IRegisterTaskCallback<RedundantConnectionStateChangedEventArgs> RedundantConnectionStateChanged { get; }
        IRegisterTaskCallback<ServerLocaleChangedEventArgs> LocaleChanged { get; }

        ITask<ISingleClusterDataCount> CreateDataCount(IAlarmFilter filter);
        ITask<ITaskQueue, IList<IServerConnectorControlProxy>> CreateServerConnectorStatusProxies(ITaskQueue proxyTaskQueue);        
        ITask<IServerConnectorControlProxy> FindFirstAvailableServer();
    }

    internal interface IRedundancyConnectorFactory
    {
        IRedundancyConnector Create(string clusterName);
        IRedundancyConnectorStatusProxy CreateRedundancyConnectorStatusProxy(ITaskQueue taskQueue, IRedundancyConnector redundancyConnector);
    }

    internal interface IRedundancyConnectorProxy : IRedundancyConnectorStatusProxy
    {
        event RedundantConnectionStateChangedHandler RedundantConnectionStateChanged;

        ITask<ISubscription> CreateSubscription(IAlarmFilter filter);
    }

    public enum SubscriptionEventType
    {
        /// <summary>
        /// Unknown is the zero value, so an unset SubscriptionEventType reads as Unknown.
        /// </summary>
        Unknown,
        Condition,
        AlarmsDisabledTracking,
        AlarmsEnabledTracking,
        AlarmsAddedTracking,
        AlarmsDeletedTracking,
        AlarmsModifiedTracking
    }

    public enum SyncStatusValue
    {
        Complete,
        Pending,
        InProgress,
        /// <summary>
        /// Completed and Synchronizing share the values of Complete and InProgress, so a switch
        /// cannot list both names of a pair and converting to a string may give either name.
        /// </summary>
        Completed = Complete,
        Synchronizing = InProgress
    }

    public delegate void RedundantConnectionStateChangedHandler(object sender, RedundantConnectionStateChangedEventArgs args);

}
