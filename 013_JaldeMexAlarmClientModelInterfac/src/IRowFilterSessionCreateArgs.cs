/*
 * Holds a row filter session that can be both read and assigned.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IRowFilterSessionCreateArgs
    {
        IRowFilterSession RowFilterSession { get; set; }
    }
}
