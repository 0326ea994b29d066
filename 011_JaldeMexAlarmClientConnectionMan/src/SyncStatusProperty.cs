using System;
using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// Reports SyncStatusValue as its integer text: Completed at exactly 100 percent, Synchronizing
    /// below that, Pending without a peer.
    /// </summary>
    public class SyncStatusProperty : SyncPropertyBase, IServerProperty
    {
        /// <summary>
        /// Used only as the Default property's value; GetPropertyValue computes its value from the
        /// enum instead.
        /// </summary>
        private const string DefaultValue = "1";
        private const int MaxPercentage = 100;

        /// <summary>
        /// Constructor for the SyncStatusProperty Class
        /// </summary>
        /// <param name="kernelTaskQueue">
        /// Tasking component on which the callbacks are invoked.
        /// </param>
        /// <param name="subscription">
        /// An Opc subscription watching for syncronization progress items whenever change.
        /// </param>
        public SyncStatusProperty(ITaskQueue kernelTaskQueue, IDaSubscription subscription) 
            : base(kernelTaskQueue, subscription)
        {
        }

        /// <summary>
        /// Gets the default status associated with the Server Property.
        /// Pass as default status for SyncStatusProperty.
        /// </summary>
        /// <remarks>
        /// Reads: Lock.
        /// Writes: N/A.
        /// </remarks>
        public static IServerProperty Default
        {
            get
            {
                // Double-checked lazy creation, as in SyncProgressProperty.Default.
                if (_default == null)
                {
                    lock (_lockDefault)
                    {
                        if (_default == null)
                        {
                            _default = new DefaultServerProperty(
                                ServerPropertyType.SyncStatus, DefaultValue);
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
        /// Each property class has its own lock and default instance.
        /// </summary>
        private static object _lockDefault = new object();

        #region IServerProperty Members

        /// <summary>
        /// Implementation of 
        /// <see cref="IServerProperty.PropertyType">'PropertyType'</see>.
        /// </summary>
        public ServerPropertyType PropertyType
        {
            get { return ServerPropertyType.SyncStatus; }
        }

        /// <summary>
        /// Gets the synchronization status either of the peers.
        /// </summary>
        /// <returns>
        /// Synchronization status value.
        /// <see cref="DefaultServerProperty">DefaultServerProperty</see>.
        /// </returns>
        public string GetPropertyValue()
        {
            SyncStatusValue status;

            //
            // If Client is connected with peer 
            // Check for Sync Progress - if progress 100 it is completed
            // else it is synchronizing
            //
            if (this.IsConnectedToPeer())
            {
                // The average is rounded first, so an average of 99.5 already counts as 100 and
                // reports Completed.
                status = this.GetCurrentSyncProgress() == MaxPercentage
                    ? SyncStatusValue.Completed : SyncStatusValue.Synchronizing;
            }
            else
            {
                //
                // If client is disconnected, it is standalone client.
                // Hence status show be pending
                //
                status = SyncStatusValue.Pending;
            }

            // The enum is returned as its numeric value, not its name.
            return ((int)status).ToString();
        }

        #endregion // IServerProperty Members
    }
}
