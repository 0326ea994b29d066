/*
 * Builds a row filter piece by piece: it sets a first part, appends further parts, then commits
 * the result through an asynchronous call.
 */
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IRowFilterBuilder
    {
        void SetPartialFilter(string firstFilterPart);

        void AddPartialFilter(string newFilterPart);

        ITask<ICommitFilterArgs> CommitFilter(ICommitFilterArgs args);
    }
}
