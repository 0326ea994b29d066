/*
 * Carries the result of a data read to DataReady subscribers: the sender, whether it came from a
 * refresh, a cookie, and the rows updated and removed. All values are fixed at construction.
 * ReadyType is derived, so that a missing set of updated rows always reports Failed.
 */
using System.Data;
using System.Collections.Generic;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public class DataReadyEventArgs : IDataReadyEventArgs
    {
        private object _sender;
        private bool _isRefresh;
        private DataReadyType _readyType;
        private int _cookie;
        private IEnumerable<System.Data.DataRow> _updatedEvents;
        /// <summary>
        /// Unlike the updated rows, a null here does not change ReadyType.
        /// </summary>
        private IEnumerable<System.Data.DataRow> _removedEvents;
        
        public object Sender { get { return _sender; } }
        public bool IsRefresh { get { return _isRefresh; } }
        /// <summary>
        /// A null set of updated rows overrides the type that was passed; for example, Complete
        /// with null rows reads as Failed. An empty but non-null set keeps the given type.
        /// </summary>
        public DataReadyType ReadyType { get { return _updatedEvents == null ? DataReadyType.Failed : _readyType; } }
        public int Cookie { get { return _cookie; } }
        public IEnumerable<System.Data.DataRow> UpdatedEvents { get { return _updatedEvents; } }
        public IEnumerable<System.Data.DataRow> RemovedEvents { get { return _removedEvents; } }
        public DataReadyEventArgs(object sender, bool refresh, DataReadyType readyType, int cookie, IEnumerable<System.Data.DataRow> updatedEvents, IEnumerable<System.Data.DataRow> removedEvents)
        {
            _sender = sender;
            _isRefresh = refresh;
            _readyType = readyType;
            _cookie = cookie;
            _updatedEvents = updatedEvents;
            _removedEvents = removedEvents;
        }

        /// <summary>
        /// For callers without a cookie; it passes -1 as the cookie.
        /// </summary>
        public DataReadyEventArgs(object sender, bool refresh, DataReadyType readyType, IEnumerable<System.Data.DataRow> updatedEvents, IEnumerable<System.Data.DataRow> removedEvents)
            : this(sender, refresh, readyType, -1, updatedEvents, removedEvents)
        {
        }
    }
}
