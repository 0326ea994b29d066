/*
 * Holds the per-instance state of AlarmFilter: the lists behind the AsString properties, the type,
 * row limit and task queue, the link to a parent with the selection kept for it, and the two
 * events listeners register on.
 */
using System.Collections.Generic;
using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model
{
    public partial class AlarmFilter
    {
        List<string> _clusterNameList = new List<string>();
        List<string> _fieldNameList = new List<string>();
        List<string> _rowFilterList = new List<string>();
        List<KeyValuePair<string, SortingDirection>> _orderbyKeyList = new List<KeyValuePair<string, SortingDirection>>();
        int _maxRows = -1;
        FilterType _type = FilterType.Undefined;
        ITaskQueue _taskQueue;

        //list of all the parents and the selections for those parents
        Dictionary<IAlarmFilter, IFilterModifiedEventFlags> _linkedProperties = new Dictionary<IAlarmFilter, IFilterModifiedEventFlags>();

        AlarmError _errorStatus;

        TaskEvent<FilterModifiedEventArgs> _filterModified = new TaskEvent<FilterModifiedEventArgs>();
        TaskEvent<FilterModifiedEventArgs> _filterUnsubscribed = new TaskEvent<FilterModifiedEventArgs>();

        AlarmFilter _linkedParent;

        /// <summary>
        /// Set by UpdateProperties while it applies several properties, so OnChange queues nothing
        /// until the combined event.
        /// </summary>
        bool _filterModifiedEventDisabled;
    }
}
