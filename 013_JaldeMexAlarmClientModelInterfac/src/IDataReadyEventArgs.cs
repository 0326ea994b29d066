/*
 * A read-only data-ready notification. DataReadyEventArgs implements it, and its ReadyType reports
 * Failed whenever the updated rows are null.
 */
using System.Data;
using System.Collections.Generic;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
	public interface IDataReadyEventArgs
    {
        object Sender { get; }
        bool IsRefresh { get; }
        DataReadyType ReadyType { get; }
        int Cookie { get; }
        IEnumerable<System.Data.DataRow> UpdatedEvents { get; }
        IEnumerable<System.Data.DataRow> RemovedEvents { get;  }
    }
}
