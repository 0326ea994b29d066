/*
 * Gets and sets a query's boundaries, each asynchronously as a task.
 */
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IAlarmQueryBoundaries
    {
        ITask<QueryBoundaries> GetBoundaries();

        ITask SetBoundaries(QueryBoundaries boundaries);
    }
}
