/*
 * Carries the sender, the new RedundancyConnectorState and the preferred server name as read-only
 * properties set once at construction.
 */
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    public class RedundantConnectionStateChangedEventArgs
	{
		public RedundantConnectionStateChangedEventArgs(object sender, RedundancyConnectorState state, string preferredServer)
		{
            Sender = sender;
			State = state;
			PreferredServer = preferredServer;
		}

		public object Sender { get; private set; }

		public RedundancyConnectorState State { get; private set; }

		public string PreferredServer { get; private set; }
	}
}
