/*
 * Looks up the credential for a given cluster and server.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IDBCredentialsByServer
    {
        IDBCredential GetCredential(string cluster, string server);
    }
}
