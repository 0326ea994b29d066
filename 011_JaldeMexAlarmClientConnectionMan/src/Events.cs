/*
 * Two event argument types report a change in a server connector: one carries its connection state
 * and main flag, the other its priority, cost, query row limit and client lease limit. Every
 * property has a private setter and is set only by its constructor, so the values cannot change
 * after creation.
 */
namespace JaldeMex.Alarm.Client.Connection.Manager
{
    using System;
    using System.Data;

    #region ServerConnectionStateChangedEventArgs

    /// <summary>
    /// Event arguments for when a Server Connetor's state has changed
    /// </summary>
    internal class ServerConnectionStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Stored exactly as given, because the constructor does not check it for null.
        /// </summary>
        public object Sender { get; private set; }

        /// <summary>
        /// Uses System.Data.ConnectionState, for example Open or Closed.
        /// </summary>
        public ConnectionState State { get; private set; }
            
        public bool IsMain { get; private set; }

        public ServerConnectionStateChangedEventArgs(object sender, ConnectionState state, bool isMain)
        {
            Sender = sender;
            State = state;
            IsMain = isMain;
        }
    }

    #endregion ServerConnectionStateChangedEventArgs

    #region ServerConfigurationChangedEventArgs

    /// <summary>
    /// Event arguments for when a server connetor's configuration has changed
    /// </summary>
    internal class ServerConfigurationChangedEventArgs : EventArgs
    {
        public object Sender { get; private set; }

        public Int32 Priority { get; private set; }

        public Int32 Cost { get; private set; }

        public Int32 QueryRowLimit { get; private set; }

        /// <summary>
        /// As an Int16, this lease limit cannot exceed 32767.
        /// </summary>
        public Int16 MaxClientLeases { get; private set; }
    

        /// <summary>
        /// Arguments are copied without checks, so negative or zero limits pass through unchanged.
        /// </summary>
        public ServerConfigurationChangedEventArgs(object sender, Int32 priority, Int32 cost, Int32 queryRowLimit, Int16 maxClientLeases)
        {
            Sender = sender;
            Priority = priority;
            Cost = cost;
            QueryRowLimit = queryRowLimit;
            MaxClientLeases = maxClientLeases;
        }
    }

    #endregion ServerConfigurationChangedEventArgs
}
