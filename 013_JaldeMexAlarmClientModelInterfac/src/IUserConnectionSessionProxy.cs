using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IUserConnectionSessionProxy : IUserConnectionSession
    {
        /// <summary>
        /// The same callbacks as IConnectionStatus, surfaced directly on the proxy.
        /// </summary>
        TaskEvent<ConnectionStatusChangedEventArgs> ConnectionStatusChanged { get; }

        IConnectionStatus ConnectionStatus { get; }

        /// <summary>
        /// Applys session to view checks on view's BasicFilter to session's user-created filters.  Checks
        /// session's column list to view's column list when filter is empty at the view.
        /// </summary>
        ITask UpdateSessionOfView(IAlarmView view);
    }
}
