/*
 * Logs users in and out and finds them by credential, each asynchronously returning the matching
 * user connection session.
 */
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IUserServices
    {
        ITask<IUserConnectionSession> LoginUser(IDBCredential credential, int localeId);

        ITask<IUserConnectionSession> LogoutUser(IDBCredential credential);

        ITask<IUserConnectionSession> FindUser(IDBCredential credentials);
    }
}
