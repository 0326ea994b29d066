/*
 * Pages through browse results. It reports totals and the current page, and loads pages by index
 * or by relative position as tasks. The total record count is a long, while the cache count and
 * page values are ints.
 */
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IBrowseResults
    {
        long TotalNumberOfRecords { get; }

        int RecordsInCache { get; }

        int TotalPages { get; }

        int PageIndex { get; }

        ITask ChangePage(int page);

        ITask LoadFirstPage();

        ITask LoadNextPage();

        ITask LoadPreviousPage();

        ITask LoadLastPage();

        ITask DeleteRows(int startIndex, int count);
    }
}
