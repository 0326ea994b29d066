using System;
using System.Collections.Generic;
using System.Data;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Alarm filter; the setters run as tasks and return AlarmError instead of throwing.
    /// </summary>
    public interface IAlarmFilter : IAreaFilterable, ICategoryFilterable
    {
        // Non-generic properties

        IList<string> ClusterNameList {get;}

        string ClusterNamesAsString {get;}

        FilterType Type { get; }

        AlarmError ErrorStatus { get; }

        IList<string> FieldNameList { get; }

        string FieldNamesAsString { get; }

        IList<KeyValuePair<string, SortingDirection>> OrderbyKeyList { get; }

        string OrderbyKeysAsString { get; }

        IList<string> RowFilterList { get; }

        string RowFiltersAsString { get; }

        int MaxRows { get; }

        /// <summary>
        /// Row filters after parsing into the form the server query uses.
        /// </summary>
        string ParsedRowFilter { get; }

        IEnumerable<DataRow> Keys { get; }

        // Generic properties and methods

        ITask<AlarmError> SetClusterNamesAsString(string value);

        ITask<AlarmError> SetType(FilterType value);

        ITask<AlarmError> SetFieldNamesAsString(string value);

        ITask<AlarmError> SetOrderbyKeysAsString(string value);

        ITask<AlarmError> SetRowFiltersAsString(string value);

        ITask<AlarmError> SetMaxRows(int value);

        ITask<AlarmError> SetKeys(IEnumerable<DataRow> value);


        // Copies the filter to a new filter.  Note the new filter's unsubscribe handler inherits from
        // the parent filter's handler.
        ITask<IAlarmFilter> Copy(ITaskQueue newTaskQueue);

        /// <summary>
        /// Copy of the filter limited to one cluster, run on the given queue.
        /// </summary>
        ITask<IAlarmFilter> GetFilterForSingleCluster(ITaskQueue newTaskQueue, string cluster);

        ITask SendUnsubscribe();

        /// <summary>
        /// Link this filter to a parent filter, so that anytime the parent filter changes its properties
        /// this filter will try to update to the parent filter as well with the given options in selection.
        /// </summary>
		ITask<bool> LinkTo(IAlarmFilter parent, IFilterModifiedEventFlags selection);

        /// <summary>
        /// Applies the changes described by args, as raised through FilterModified.
        /// </summary>
        ITask<AlarmError> UpdateProperties(FilterModifiedEventArgs args);

        /// <summary>
        /// maxFilterLength caps how long the row filter text can be.
        /// </summary>
        ITask<IRowFilterSessionCreateArgs> CreateRowFilterSession(ITaskQueue taskQueue, int maxFilterLength, IRowFilterSessionCreateArgs args);

        IRegisterTaskCallback<FilterModifiedEventArgs> FilterModified { get; }

        IRegisterTaskCallback<FilterModifiedEventArgs> FilterUnsubscribed { get; }
    }
}
