using Torleren.Platform.Tasks;
using System;
using System.Data.Odbc;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IServerConnectorProxy : IServerConnectorStatus
    {
        /// <summary>
        /// Gets the value that determines if this server is the Main or Backup server
        /// </summary>
        bool IsMain { get; }

        /// <summary>
        /// Largest number of rows a query to this server may return.
        /// </summary>
        int QueryRowLimit { get; }
        int Priority { get; }
        int Cost { get; }
        short MaxClientLeases { get; }      
      
        event EventHandler ConnectionStateChanged;
        event EventHandler ConfigurationChanged;

        ITask<ISubscription> CreateSubscription(IAlarmFilter alarmFilter);
        /// <summary>
        /// A connection from GetOdbcConnection should be handed back through PutOdbcConnection.
        /// </summary>
        ITask<OdbcConnection> GetOdbcConnection();
        ITask PutOdbcConnection(OdbcConnection connection);        
    }
}
