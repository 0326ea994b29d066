namespace JaldeMex.Alarm.Client.Connection.Manager
{
    using System;
    using System.Data;

    /// <summary>
    /// A snapshot of a server connector's state with respect to it's connection state, 
    /// being main or buddy, and the connector's configuration
    /// </summary>
    internal class ServerConnectorSnapshot
    {
        /// <summary>
        /// Unlike the event args, every property is settable, so a snapshot can be updated in place
        /// as state and configuration events arrive.
        /// </summary>
        public ConnectionState State { get; set; }

        public bool IsMain { get; set; }

        public Int32 Priority { get; set; }

        public Int32 Cost { get; set; }

        public Int32 QueryRowLimit { get; set; }

        public Int16 MaxClientLeases { get; set; }
    }
}
