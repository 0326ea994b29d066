/*
 * Gives read-only access to a row filter: its first, next, previous and last parts, whether more
 * remain, the complete filter and a maximum length.
 */
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IRowFilterBrowser
    {
        int MaxFilterLength { get; }

        bool HasMore { get; }

        string FirstRowFilter { get; }

        string NextRowFilter { get; }

        string PrevRowFilter { get; }

        string LastRowFilter { get; }

        string CompleteFilter { get; }
    }
}
