/*
 * Wraps the status proxy with the ability to open subscriptions and re-publishes redundancy state
 * changes to outside listeners. A subscription is created on whichever server connector the base
 * class reports as first available. A state change first lets the base class update State and then
 * raises RedundantConnectionStateChanged, so handlers already see the new State.
 */
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    internal class RedundancyConnectorProxy : RedundancyConnectorStatusProxy, IRedundancyConnectorProxy
    {
        public RedundancyConnectorProxy(ITaskQueue taskQueue, RedundancyConnector redundancyConnector) : base(taskQueue, redundancyConnector)
        {
        }

        public event RedundantConnectionStateChangedHandler RedundantConnectionStateChanged;

        /// <summary>
        /// Returns null rather than a task when the proxy is not initialized or has been released,
        /// or when no server connector is available.
        /// </summary>
        public ITask<ISubscription> CreateSubscription(IAlarmFilter filter)
        {
            if (!_isValid) { return null; }

            IServerConnectorControlProxy firstAvailable = FindFirstAvailable();

            if (firstAvailable == null)
            {
                return null;
            }
            return firstAvailable.CreateSubscription(filter);
        }

        protected override void RedundancyConnector_ConnectionStateChanged(RedundantConnectionStateChangedEventArgs e)
        {
            base.RedundancyConnector_ConnectionStateChanged(e);

            // Copied to a local so a handler removed between the check and the call cannot cause a
            // null invocation.
            var redundantConnectionStateChanged = RedundantConnectionStateChanged;
            if (redundantConnectionStateChanged != null)
            {
                redundantConnectionStateChanged(this, e);
            }
        }
    }
}
