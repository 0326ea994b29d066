using System;
using System.Collections.Generic;
using System.Data;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// Event argument for used by OnConfigUpdatedEvent
    /// </summary>
    public class ConfigUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// New rows are rows added in back
        /// </summary>
        public IEnumerable<DataRow> NewRows { get; private set; }
        /// <summary>
        /// Removed rows are rows deleted in back
        /// </summary>
        public IEnumerable<DataRow> RemovedRows { get; private set; }
        /// <summary>
        /// True if config is refreshed, False if config is updated
        /// </summary>
        public bool IsRefresh { get; private set; }
        /// <summary>
        /// Constructor used to Initialize event arguments
        /// </summary>
        public ConfigUpdatedEventArgs(IEnumerable<DataRow> newRows, IEnumerable<DataRow> removedRows, bool refresh)
        {
            NewRows = newRows;
            RemovedRows = removedRows;
            IsRefresh = refresh;
        }
    }
}
