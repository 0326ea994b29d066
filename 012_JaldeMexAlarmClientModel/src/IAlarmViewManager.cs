using System.Collections;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Model
{
    /// <summary>
    /// This interface defines an object that was created by Alarm Model to support
    /// an Alarm View.  These objects are created through a factory in Alarm Model. 
    /// </summary>
    public interface IAlarmViewManager : IReleasable
    {
        /// <summary>
        /// Gets the session.
        /// </summary>
        /// <value>The session.</value>
        IUserConnectionSession Session { get; }

        /// <summary>
        /// Refreshes the specified alarm view.
        /// </summary>
        /// <param name="alarmView">The alarm view.</param>
        /// <returns></returns>
        ITask<RefreshCompletedArgs> Refresh(IAlarmView alarmView);

        /// <summary>
        /// Gets the available rows.
        /// </summary>
        /// <param name="ready">if set to <c>true</c> [ready].</param>
        /// <returns></returns>
        int GetAvailableRecords(out bool ready);

        /// <summary>
        /// Updates the session: creates a new DataAccess object, and causes a refresh to occur. 
        /// </summary>
        /// <param name="session">The session.</param>
        /// <returns></returns>
        ITask UpdateSession(IUserConnectionSession session);
    }

    /// <summary>
    /// Implemented by an AlarmView that can be bound by internal Alarm Model 
    /// components.  
    /// </summary>
    public interface IBindableView
    {
        /// <summary>
        /// Binds the specified source rows.
        /// </summary>
        /// <param name="sourceRows">The source rows.</param>
        /// <param name="updateType">Type of the update.</param>
        /// <param name="isRefresh">if set to <c>true</c> [is refresh].</param>
        void Bind(IList sourceRows, DataReadyType updateType, bool isRefresh); 
    }
}
