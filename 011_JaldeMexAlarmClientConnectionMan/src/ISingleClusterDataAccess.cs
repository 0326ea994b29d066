/*
 * Narrows releasable data access to a single cluster, exposed by name.
 */
namespace JaldeMex.Alarm.Client.Connection.Manager
{
    internal interface ISingleClusterDataAccess : JaldeMex.Alarm.Client.Model.Interfaces.IDataAccess, JaldeMex.Alarm.Client.Model.Interfaces.IReleasable
    {
        string ClusterName { get; }
    }
}
