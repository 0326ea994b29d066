using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Works on the currently logged-in session, so a user must be logged in first.
    /// </summary>
    public interface ISecurityServices
    {
        /// <summary>
        /// Assigns a credential to the current logged in session.  Does not support concurrent calls to SetCredential().
        /// </summary>
        ITask SetCredential(IDBCredential input);
    }
}
