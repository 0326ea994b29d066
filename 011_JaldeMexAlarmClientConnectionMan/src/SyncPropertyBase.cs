using JaldeMex.Alarm.Client.Model.Interfaces;
using System.Collections.Generic;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// Subscribes the five Standby0 items shared by the status and progress properties.
    /// </summary>
    public abstract class SyncPropertyBase : SubscribedServerPropertyBase
    {
        /// <summary>
        /// Opc Items names that are needed to compute the synchronization status.
        /// </summary>
        private static readonly IEnumerable<string> _syncOpcItems = new[]
                    {
                        "Standby0.Connected",
                        "Standby0.PercentConfigSync",
                        "Standby0.PercentDataSync",
                        "Standby0.PercentDynamicSync", 
                        "Standby0.PercentHisSync",   
                    };

        protected SyncPropertyBase(ITaskQueue kernelTaskQueue, IDaSubscription subscription) 
            : base(kernelTaskQueue, subscription, _syncOpcItems)
        {
        }
 
        /// <summary>
        /// Returns true if this client is in contact with the peer alarm server.
        /// </summary>
        /// <remarks>
        /// Reads: N/A.
        /// Writes: N/A.
        /// </remarks>
        protected bool IsConnectedToPeer()
        {
            bool connected = false;

            // The direct cast requires the subscription to deliver a bool; a null or other type
            // throws.
            connected = (bool)this.GetItemValue("Standby0.Connected");

            return connected;
        }

        /// <summary>
        /// Gets the current percentage of synchronization between the client peer pair.
        /// </summary>
        /// <returns>percentage of synchronization.</returns>
        /// <remarks>
        /// This property is updated by the Ds peer.
        /// Reads: N/A.
        /// Writes: N/A.
        /// </remarks>
        protected int GetCurrentSyncProgress()
        {
            // Each item must hold a boxed double; unboxing any other type, such as an int, throws
            // InvalidCastException.
            double currentProgress = 0;

            //
            // Read the 4 progress items and take average
            //
            currentProgress += (double)this.GetItemValue("Standby0.PercentConfigSync");
            currentProgress += (double)this.GetItemValue("Standby0.PercentDataSync");
            currentProgress += (double)this.GetItemValue("Standby0.PercentDynamicSync");
            currentProgress += (double)this.GetItemValue("Standby0.PercentHisSync");

            // A plain average of the four items, with no weighting.
            double count = currentProgress / 4;

            //
            // Rounding of the progress indicator percentage.
            //
            return System.Convert.ToInt32(count);
        }
    }
}
