using System.Collections.Generic;
using System.Linq;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Gathers every per-user service behind one logged-in session; call Release when the session
    /// ends.
    /// </summary>
    public interface IUserConnectionSession : IConnectionServices, IConfigurationServices, IRecordQuery, IReleasable, ISecurityServices, IEventQuery, ILocalizable
    {
        /// <summary>
        /// Event task queue should be a single threaded queue dedicated to handle ServerLocaleChanged event notification.
        /// DB users will notified here that there views needs updating, run callback handler in registered queue/thread space.
        /// </summary>
        IRegisterTaskCallback<ServerLocaleChangedEventArgs> ServerLocaleChanged { get; }

        /// <summary>
        /// Get associated credential of this session.
        /// </summary>
        IDBCredential UserCredential { get; }

        /// <summary>
        /// True for a session without a named user's credential; callers can use it to limit what
        /// is offered.
        /// </summary>
        bool IsGuestUserSession { get; }

        /// <summary>
        /// Register for call back to handle a ConfigurationChangedEvent.
        /// </summary>
        IRegisterTaskCallback<ConfigurationChangedEventArgs> ConfigurationChanged { get; }

        /// <summary>
        /// Initializes a new user logged in to Alarm server
        /// </summary>
        /// <param name="localeId">client UI locale, it is used to convert localized number, date formats. See MSDN for more details on LCID(Locale ID)</param>
        ITask<int> LogIn(int localeId);

        /// <summary>
        /// After LogOut, create any needed session again through IUserServices.LoginUser.
        /// </summary>
        ITask<int> LogOut();

        /// <summary>
        /// Creates an AlarmConnectionStatus object to listen to connection status from the current session
        /// and send notifications to registered callbacks.
        /// Client-owned taskqueue should be optional when Client passes null TaskQueue - the server uses a default config.
        /// </summary>
        IConnectionStatusProxy CreateConnectionStatusProxy(ITaskQueue taskQueue);

        /// <summary>
        /// Creates AlarmRedundancyConnectorStatusProxy objects to listen to connection status from the current session
        /// and send notifications to registered callbacks.
        /// </summary>
        /// <param name="taskQueue">Client-owned taskqueue should be optional when Client passes null TaskQueue - the server uses a default config.</param>
        /// <returns>An awaitable Task containing a list of AlarmRedundancyConnectorStatusProxy objects containing connection status instance.</returns>
        ITask<IList<IRedundancyConnectorStatusProxy>> CreateRedundancyConnectorStatusProxies(ITaskQueue taskQueue);

        /// <summary>
        /// Returns a DataCount interface for the DataCount feature.
        /// </summary>
        ITask<IDataCount> CreateDataCount(IAlarmFilter filter);
        
        /// <summary>
        /// Callbacks for property changes run on callbackTaskQueue.
        /// </summary>
        ITask<IServerProperty> CreateServerProperty(ServerPropertyType type, ITaskQueue callbackTaskQueue);
    }
}
