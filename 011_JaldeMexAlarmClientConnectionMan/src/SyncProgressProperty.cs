using System;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// This class provides the Sync Progress as a percentage
    /// Clients should query this class for the current 
    /// syncronization progress whenever client peer connection has been established.
    /// </summary>
    /// <remarks>
    /// This class uses 4 OPC progress tags for its computation, they are
    /// Standby0.PercentConfigSync, PercentDataSync, PercentDynamicSync, PercentHisSync 
    /// </remarks>
    public class SyncProgressProperty : SyncPropertyBase, IServerProperty
    {
        /// <summary>
        /// Constructor for the SyncProgressProperty Class
        /// </summary>
        /// <param name="kernelTaskQueue">
        /// Tasking component on which the callbacks are invoked.
        /// </param>
        /// <param name="subscription">
        /// An Opc subscription watching for syncronization progress items whenever change.
        /// </param>
        public SyncProgressProperty(ITaskQueue kernelTaskQueue,
            IDaSubscription subscription)
            : base(kernelTaskQueue, subscription)
        {
        }

        /// <summary>
        /// Default value to be displayed on a Client Peer connection key not open.
        /// </summary>
        private const string DefaultValue = "0";

        /// <summary>
        /// Gets the default progress associated with the Server Property.
        /// 0 Percentage progress is considered as default.
        /// </summary>
        /// <remarks>
        /// Reads: Lock.
        /// Writes: N/A.
        /// </remarks>
        public static IServerProperty Default
        {
            get
            {
                // Double-checked lazy creation: the outer check skips the lock once the default
                // exists, and the inner check stops two threads from both creating it.
                if (_default == null)
                {
                    lock (_lockDefault)
                    {
                        if (_default == null)
                        {
                            _default = new DefaultServerProperty(ServerPropertyType.SyncProgress, DefaultValue);
                        }
                    }
                }

                return _default;
            }
        }

        /// <summary>
        /// Holds the lazily created default property.
        /// </summary>
        private static IServerProperty _default;

        /// <summary>
        /// Holds the lock on server property.
        /// </summary>
        private static object _lockDefault = new object();

        #region IServerProperty Members

        /// <summary>
        /// Implementation of 
        /// <see cref="IServerProperty.PropertyType">'PropertyType'</see>.
        /// </summary>
        public ServerPropertyType PropertyType
        {
            //
            // Always returned as SyncProgress
            //
            get { return ServerPropertyType.SyncProgress; }
        }

        /// <summary>
        /// Gets the Sync Progress of the Synchronization Job as a percentage implementation property.
        /// If client peer connection is not established it will be 0
        /// </summary>
        /// <returns>
        /// Synchronization progress as a percentage.
        /// See also <see cref="DefaultServerProperty">DefaultServerProperty</see>.
        /// </returns>
        public string GetPropertyValue()
        {
            // Until the peer is connected the value is "0", whatever the progress items hold.
            if (this.IsConnectedToPeer())
            {
                int progress = this.GetCurrentSyncProgress();

                // The value is the rounded average of the four progress items, for example 100,
                // 50, 100, 50 gives "75".
                return progress.ToString();
            }

            return DefaultValue;
        }

        #endregion // IServerProperty Members
    }
}
