namespace JaldeMex.Alarm.Client.Connection.Manager
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text;

    using Torleren.Platform.Tasks;

    using JaldeMex.Alarm.Client.Model.Interfaces;

    using Task = Torleren.Platform.Tasks.Task;

    /// <summary>
    /// AlarmFilter implementation holding the settings of a configuration filter.
    /// </summary>
    internal class ConfigFilter : IAlarmFilter, IAreaFilterable, ICategoryFilterable
    {
        #region Private Fields

        private readonly ITaskQueue _taskQueue;

        private readonly List<string> _clusterNameList = new List<string>();

        private readonly List<string> _fieldNameList = new List<string>();

        private readonly List<string> _rowFilterList = new List<string>();

        private readonly List<KeyValuePair<string, SortingDirection>> _orderbyKeyList = new List<KeyValuePair<string, SortingDirection>>();

        private FilterType _type = FilterType.None;

        private int _maxRows;

        private IEnumerable<DataRow> _keys;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the ConfigFilter class.
        /// </summary>
        /// <param name="taskQueue">
        /// The task queue for this filter.
        /// </param>
        public ConfigFilter(ITaskQueue taskQueue)
        {
            this._taskQueue = taskQueue;
        }

        #endregion Public Constructors

        #region Public Static Properties

        /// <summary>
        /// Gets a commaseperated list of fields from <see cref="AlarmFilterConstants"/> FieldTypes
        /// AlarmModelFieldsTypes with FieldInfoTypes Basic attribute.
        /// </summary>
        public static string BasicFields
        {
            get { return _basicFields; }
        }

        /// <summary>
        /// Gets a commaseperated list of fields from <see cref="AlarmFilterConstants"/> FieldTypes
        /// AlarmModelFieldsTypes with FieldInfoType Detail attribute.
        /// </summary>
        public static string DetailFields
        {
            get { return _detailFields; }
        }

        /// <summary>
        /// Gets a commaseperated list of fields from <see cref="AlarmFilterConstants"/> FieldTypes
        /// AlarmModelFieldsTypes with FieldInfoType Key attribute.
        /// </summary>
        public static string KeyFields
        {
            get { return _keyFields; }
        }

        #endregion Public Static Properties

        #region Public Properties

        /// <summary>
        /// Gets a comma seperated list of cluster names for this filter.
        /// </summary>
        public string ClusterNamesAsString
        {
            get { return ListToString(this._clusterNameList, ','); }
        }

        /// <summary>
        /// Gets a collection of cluster names for this filter.
        /// </summary>
        public IList<string> ClusterNameList
        {
            get { return this._clusterNameList; }
        }

        /// <summary>
        /// Gets the type of filter.
        /// </summary>
        public FilterType Type
        {
            get { return this._type; }
        }

        /// <summary>
        /// Gets a collection of field names for this filter.
        /// </summary>
        public IList<string> FieldNameList
        {
            get { return this._fieldNameList; }
        }

        /// <summary>
        /// Gets a comma seperated list of field names for this filter.
        /// </summary>
        public string FieldNamesAsString
        {
            get { return ListToString(this._fieldNameList, ','); }
        }

        /// <summary>
        /// Gets a collection of Key and Direction pairs.
        /// </summary>
        public IList<KeyValuePair<string, SortingDirection>> OrderbyKeyList
        {
            get { return this._orderbyKeyList; }
        }

        /// <summary>
        /// Gets a '{key1,direction1}{key2,direction2}...'.
        ///
        /// Supported formats:
        /// '{Field1,0}{Field2,1}{Field3,0}...'
        /// </summary>
        public string OrderbyKeysAsString
        {
            get
            {
                return PairListToString(_orderbyKeyList);
            }
        }

        /// <summary>
        /// Gets a collection of row filters.
        /// </summary>
        public IList<string> RowFilterList
        {
            get { return this._rowFilterList; }
        }

        /// <summary>
        /// Gets a semicolon separated string containing the list of row filters.
        /// </summary>
        public string RowFiltersAsString
        {
            get { return ListToString(this._rowFilterList, ';'); }
        }

        /// <summary>
        /// Gets a semicolon delimited list of filters.
        /// Has to be mapped to filter list before sending to advapi.
        /// </summary>
        public string AreaFilterAsString
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Gets a semicolon delimited list of filters.
        /// Has to be mapped to filter list before sending to advapi.
        /// </summary>
        public string CategoryFilterAsString
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Gets a string consisting of the sorted filters that is unique among all filters.
        /// </summary>
        public string Identity
        {
            get
            {
                // Returns null when there are no row filters at all, even though Type would
                // otherwise be part of the identity.
                if (this._rowFilterList.Count < 1)
                {
                    return null;
                }

                var sortedFilters = new List<string>();
                foreach (var filter in this._rowFilterList)
                {
                    // Case and surrounding whitespace are normalized and the entries sorted, so
                    // "b; A" and "a;B" give the same identity, for example "Alarm:A;B". ToUpper
                    // uses the current culture.
                    string trimmedFilter = filter.Trim().ToUpper();
                    if (trimmedFilter.Length > 0)
                    {
                        sortedFilters.Add(trimmedFilter);
                    }
                }

                sortedFilters.Sort();
                return new StringBuilder().Append(Type).Append(":").Append(string.Join(";", sortedFilters)).ToString();
            }
        }

        /// <summary>
        /// Gets the formatted version of the RowFiltersAsString.
        /// </summary>
        public string ParsedRowFilter { get; private set; }

       /// <summary>
        /// Gets the maximum number of rows to return.
        /// </summary>
        public int MaxRows
        {
            get { return this._maxRows; }
        }

        /// <summary>
        /// Gets the list of keys in this filter.
        /// </summary>
        public IEnumerable<DataRow> Keys
        {
            get { return this._keys; }
        }

        /// <summary>
        /// Gets the error status of the filter.
        /// </summary>
        public AlarmError ErrorStatus
        {
            get { return AlarmError.Success; }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Sets the array of cluster names to use for this filter.
        /// </summary>
        /// <param name="value">
        /// Comma separated list of cluster names for this filter.
        /// </param>
        /// <returns>
        /// Task result value is AlarmError.Success if operation successful,
        /// otherwise indicates the failure reason.
        /// </returns>
        public ITask<AlarmError> SetClusterNamesAsString(string value)
        {
            // The change runs later on the filter's task queue. Reading the properties right after
            // this call can still return the old value until the task completes.
            return new Task<AlarmError>(
                this._taskQueue, 
                delegate(Task<AlarmError> t)
                {
                    // The result starts as Success and is replaced only when an
                    // AlarmModelException occurs. Any other exception leaves the task's delegate.
                    t.Prop1 = AlarmError.Success;
                    try
                    {
                        this.SetClusterNamesAsString(t, value);
                    }
                    catch (AlarmModelException alarmError)
                    {
                        t.Prop1 = alarmError.AlarmError;
                    }

                    return;
                });
        }

        /// <summary>
        /// Sets the filter's type.
        /// </summary>
        /// <param name="value">The filter's type</param>
        /// <returns>Task result value is AlarmError.Success if operation successful,
        /// otherwise indicates the failure reason.</returns>
        public ITask<AlarmError> SetType(FilterType value)
        {
            return new Task<AlarmError>(
                this._taskQueue,
                delegate(Task<AlarmError> t)
                {
                    t.Prop1 = AlarmError.Success;
                    try
                    {
                        this.SetType(t, value);
                    }
                    catch (AlarmModelException alarmError)
                    {
                        t.Prop1 = alarmError.AlarmError;
                    }

                    return;
                });
        }

        /// <summary>
        /// Sets the list of field names to use for this filter.
        /// </summary>
        /// <param name="value">
        /// Comma separated list of field names for this filter.
        /// </param>
        /// <returns>
        /// Task result value is AlarmError.Success if operation successful,
        /// otherwise indicates the failure reason.
        /// </returns>
        public ITask<AlarmError> SetFieldNamesAsString(string value)
        {
            return new Task<AlarmError>(
                this._taskQueue, 
                delegate(Task<AlarmError> t)
                {
                    t.Prop1 = AlarmError.Success;
                    try
                    {
                        this.SetFieldNamesAsString(t, value);
                    }
                    catch (AlarmModelException alarmError)
                    {
                        t.Prop1 = alarmError.AlarmError;
                    }

                    return;
                });
        }

        /// <summary>
        /// Sets the fields to use to order the filter.
        /// </summary>
        /// <param name="value">
        /// A Pair of key and Direction.
        /// {[FieldName],[Direction]}
        /// </param>
        /// <returns>
        /// Task result value is AlarmError.Success if operation successful,
        /// otherwise indicates the failure reason.
        /// </returns>
        public ITask<AlarmError> SetOrderbyKeysAsString(string value)
        {
            return new Task<AlarmError>(
                this._taskQueue, 
                delegate(Task<AlarmError> t)
                {
                    t.Prop1 = AlarmError.Success;
                    try
                    {
                        this.SetOrderbyKeysAsString(t, value);
                    }
                    catch (AlarmModelException alarmError)
                    {
                        t.Prop1 = alarmError.AlarmError;
                    }

                    return;
                });
        }
        
        /// <summary>
        /// If provided, the specified ADVAPI filter expression is applied. A semicolon
        /// separated string representing the list of filters used to filter the information that
        /// is returned.
        ///
        /// '' = no filtering (default)
        /// '(State&gt;0) ; (Category="Safety")'.
        /// </summary>
        /// <param name="value">semicolon separated row filters.</param>
        /// <returns>Task result value is AlarmError.Success if operation successful,
        /// otherwise indicates the failure reason.</returns>
        public ITask<AlarmError> SetRowFiltersAsString(string value)
        {
            return new Task<AlarmError>(
                this._taskQueue, 
                delegate(Task<AlarmError> t)
                {
                    t.Prop1 = AlarmError.Success;
                    try
                    {
                        this.SetRowFiltersAsString(t, value);
                    }
                    catch (AlarmModelException alarmError)
                    {
                        t.Prop1 = alarmError.AlarmError;
                    }

                    return;
                });
        }
        
        /// <summary>
        /// Sets the max rows.
        /// </summary>
        /// <param name="value">Specifies the maximum number of rows to return. 0 = unlimited</param>
        /// <returns>Task result value is AlarmError.Success if operation successful,
        /// otherwise indicates the failure reason.</returns>
        public ITask<AlarmError> SetMaxRows(int value)
        {
            return new Task<AlarmError>(
                this._taskQueue, 
                delegate(Task<AlarmError> t)
                {
                    t.Prop1 = AlarmError.Success;
                    try
                    {
                        this.SetMaxRows(t, value);
                    }
                    catch (AlarmModelException alarmError)
                    {
                        t.Prop1 = alarmError.AlarmError;
                    }

                    return;
                });
        }

        /// <summary>
        /// Sets the keys.
        /// </summary>
        /// <param name="value">The list of keys for this filter.</param>
        /// <returns>Task result value is AlarmError.Success if operation successful,
        /// otherwise indicates the failure reason.</returns>
        public ITask<AlarmError> SetKeys(IEnumerable<DataRow> value)
        {
            return new Task<AlarmError>(
                this._taskQueue,
                t =>
                    {
                        t.Prop1 = AlarmError.Success;
                        try
                        {
                            // Materializes the sequence on the queue thread before SetKeys applies
                            // Distinct. Otherwise later changes to the caller's source would show
                            // through the lazy Distinct.
                            var distinctSet = value == null ? null : new List<DataRow>(value);
                            this.SetKeys(t, distinctSet);
                        }
                        catch (AlarmModelException alarmError)
                        {
                            t.Prop1 = alarmError.AlarmError;
                        }

                        return;
                    });
        }

        /// <summary>
        /// Asynchronously copy the filter.
        /// </summary>
        /// <param name="newTaskQueue">The new task queue.</param>
        /// <returns>Task which returns the new filter;
        /// otherwise indicates the failure reason.</returns>
        public ITask<IAlarmFilter> Copy(ITaskQueue newTaskQueue)
        {
            return new Task<IAlarmFilter>(
                this._taskQueue,
                copyTask =>
                {
                    this.Copy(copyTask, newTaskQueue, null);
                    return;
                });
        }

        /// <summary>
        /// Asynchronously copy the filter for single a Connection.
        /// </summary>
        /// <param name="newTaskQueue">The new task queue.</param>
        /// <param name="cluster">The name of the Connection for which we need a copy of the filter.</param>
        /// <returns>Task which returns the new filter;
        /// otherwise indicates the failure reason.</returns>
        public ITask<IAlarmFilter> GetFilterForSingleCluster(ITaskQueue newTaskQueue, string cluster)
        {
            return new Task<IAlarmFilter>(
                this._taskQueue,
                copyTask =>
                {
                    this.Copy(copyTask, newTaskQueue, cluster);
                    return;
                });
        }

        /// <summary>
        /// Link this filter to an AlarmFilter that controls it, syncing the two.
        /// Once linked, any changes made to that parent filter will be propagated
        /// to this child filter, assuming the relevant modified flag is set.
        ///
        /// A similar message is sent from this filter to the parent.
        /// </summary>
        /// <param name="parent">The parent filter.</param>
        /// <param name="selection">Flags denoting which properties to sync.</param>
        /// <returns>Task result value is AlarmError.Success if operation successful,
        /// otherwise indicates the failure reason.</returns>
        public ITask<bool> LinkTo(IAlarmFilter parent, IFilterModifiedEventFlags selection)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// For a remote filter, we can revoke the subscription to allow immediate deletion.
        /// For a local filter this has no effect.
        /// </summary>
        /// <returns>Always null.</returns>
        public ITask SendUnsubscribe()
        {
            return null;
        }

        /// <summary>
        /// Setter for the properties that marks filter as modified as a whole
        /// in order to decrease notification overhead.
        /// </summary>
        /// <param name="args">Arguments for the changed properites.</param>
        /// <returns>Task result value is AlarmError.Success if operation successful,
        /// otherwise indicates the failure reason.</returns>
        public ITask<AlarmError> UpdateProperties(FilterModifiedEventArgs args)
        {
            return new Task<AlarmError>(
                this._taskQueue, 
                updateTask => { updateTask.Prop1 = this.UpdateProperties(updateTask, args); });
        }

        /// <summary>
        /// Create a row filter session.
        /// This session can be used for strong-typed row filtering.
        /// </summary>
        /// <param name="taskQueue">Task queue to complete the request onto.</param>
        /// <param name="maxFilterLength">Maximum filter length to be created.</param>
        /// <param name="args">Hando off args for session creation.</param>
        /// <returns>Task result value is AlarmError.Success if operation successful,
        /// otherwise indicates the failure reason.</returns>
        /// <exception cref="NotSupportedException">Always throws, as this functionality
        /// is only for the remote alarm filter</exception>
        /// <remarks>This should never be called, as it requires the ability to send commands
        /// between alarm server and client, which is not possible in Common</remarks>
        public ITask<IRowFilterSessionCreateArgs> CreateRowFilterSession(
            ITaskQueue taskQueue,
            int maxFilterLength,
            IRowFilterSessionCreateArgs args)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sets a string containing semicolon-delimited area filters.
        /// Has to be mapped to filter list before sending to advapi.
        /// </summary>
        /// <param name="filter">The area filter</param>
        /// <returns>
        /// Task result value is AlarmError.Success if operation successful,
        /// otherwise indicates the failure reason.
        /// </returns>
        public ITask<AlarmError> SetAreaFilterAsString(string filter)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sets a string containing semicolon-delimited category filters.
        /// Has to be mapped to filter list before sending to advapi.
        /// </summary>
        /// <param name="filter">The category filter</param>
        /// <returns>
        /// Task result value is AlarmError.Success if operation successful,
        /// otherwise indicates the failure reason.
        /// </returns>
        public ITask<AlarmError> SetCategoryFilterAsString(string filter)
        {
            throw new NotSupportedException();
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// sets the array of cluster names.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <param name="value">Comma separated list of cluster names for this filter.</param>
        private void SetClusterNamesAsString(ITask task, string value)
        {
            StringToList(value, this._clusterNameList, ',');
        }

        /// <summary>
        /// Sets the filter's type.
        /// </summary>
        /// <param name="task">The GENI task to use.</param>
        /// <param name="value">The filter's type.</param>
        private void SetType(ITask task, FilterType value)
        {
            // The type is assigned before the default order is set, because SetDefaultOrder reads
            // this.Type.
            _type = value;
            switch (this._type)
            {
                // Types not listed here, including None, keep their current field names.
                case FilterType.SOE:
                    SetFieldNamesAsString(
                        task,
                        AlarmFilterConstants.SOEDefaultFields);
                    break;
                case FilterType.ConfigAlarmEvent:
                    SetFieldNamesAsString(
                        task,
                        AlarmFilterConstants.CAEDefaultFields);
                    break;
                case FilterType.Alarm:
                case FilterType.RecentAlarm:
                case FilterType.History:
                case FilterType.Acknowledged:
                case FilterType.Unacknowledged:
                case FilterType.Commented:
                case FilterType.UnCommented:
                    SetFieldNamesAsString(
                        task, 
                        AlarmFilterConstants.AlarmDefaultFields);
                    break;
            }

            // Changing the type always discards any custom sort order.
            SetDefaultOrder(true);
        }

        /// <summary>
        /// sets the list of field names.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <param name="value">Comma separated list of field names for this filter.</param>
        private void SetFieldNamesAsString(ITask task, string value)
        {
            StringToList(value, this._fieldNameList, ',');
        }

        /// <summary>
        /// Sets the string for the Query.OrderbyKeys
        /// </summary>
        /// <param name="task">The task.</param>
        /// <param name="value">
        /// A Pair of key and Direction.
        /// {[FieldName],[Direction]}
        /// </param>
        private void SetOrderbyKeysAsString(ITask task, string value)
        {
            // The old value is captured before parsing so that the previous order can be restored
            // if an AlarmModelException escapes.
            var oldvalue = OrderbyKeysAsString;
            try
            {
                // A null or empty value resets the order to the type's default instead of leaving
                // an empty list.
                if (string.IsNullOrEmpty(value))
                {
                    this.SetDefaultOrder(true);
                }
                else if (string.IsNullOrEmpty(oldvalue) || value.ToUpperInvariant() != oldvalue.ToUpperInvariant())
                {
                    this.StringToPairList(value, this._orderbyKeyList);
                    // With false, the default RECNO key is appended only when the parsed list does
                    // not already contain it.
                    SetDefaultOrder(false);
                }
            }
            catch (AlarmModelException)
            {
                // Restores the previous order and rethrows, so the wrapper task can report the
                // error code.
                this._orderbyKeyList.Clear();
                this.StringToPairList(oldvalue, this._orderbyKeyList);
                throw;
            }
        }
        
        /// <summary>
        /// ses the list of filter strings.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <param name="value">The value.</param>
        private void SetRowFiltersAsString(ITask task, string value)
        {
            StringToList(value, _rowFilterList, ';');
            // ParsedRowFilter is the joined list after trimming and duplicate removal, not the raw
            // input. An empty list gives null.
            ParsedRowFilter = RowFiltersAsString;
        }

       /// <summary>
        /// Sets the max rows.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <param name="value">Specifies the maximum number of rows to return. 0 = unlimited</param>
        private void SetMaxRows(ITask task, int value)
        {
            this._maxRows = value;
        }

        /// <summary>
        /// Sets the keys.
        /// </summary>
        /// <param name="task">
        /// The task.
        /// </param>
        /// <param name="value">The keys; null clears them.</param>
        private void SetKeys(ITask task, IEnumerable<DataRow> value)
        {
            // Distinct is deferred and uses DataRow reference equality, so two rows with equal
            // values both stay.
            this._keys = value == null ? null : value.Distinct();
        }
        /// <summary>
        /// Copy the current filter into a new filter.
        /// </summary>
        /// <param name="copyTask">The task to use for information.</param>
        /// <param name="newTaskQueue">The new task queue.</param>
        /// <param name="cluster">Limit to this cluster; null/empty means no limit</param>
        private void Copy(ITask<IAlarmFilter> copyTask, ITaskQueue newTaskQueue, string cluster)
        {
            // The order of steps matters. SetType resets the field names and the order, so the
            // field names and the order keys are copied after it to override those defaults.
            var filterCopy = new ConfigFilter(newTaskQueue);
            filterCopy.SetType(copyTask, Type);
            filterCopy.SetMaxRows(copyTask, MaxRows);
            // A non-empty cluster replaces the cluster list entirely, even if that name is not in
            // this filter's own list.
            filterCopy.SetClusterNamesAsString(copyTask, string.IsNullOrEmpty(cluster) ? ClusterNamesAsString : cluster);
            filterCopy.SetFieldNamesAsString(copyTask, FieldNamesAsString);
            filterCopy.SetOrderbyKeysAsString(copyTask, OrderbyKeysAsString);
            if (this.Keys != null)
            {
                IEnumerable<DataRow> keys;
                // The keys are only narrowed when the field list contains "CLUSTER" with that
                // exact casing. The comparison against each key's CLUSTER value ignores case. A
                // row whose CLUSTER value is null does not match.
                if (!string.IsNullOrEmpty(cluster) && this.FieldNameList.Contains("CLUSTER"))
                {
                    keys = this.Keys.Where(key => string.Equals(key.Field<string>("CLUSTER"), cluster, StringComparison.InvariantCultureIgnoreCase));
                }
                else
                {
                    // A copy of the keys, so the new filter's keys do not share the deferred
                    // sequence held by this filter.
                    keys = new List<DataRow>(this.Keys);
                }
                filterCopy.SetKeys(copyTask, keys);
            }

            if (this._rowFilterList != null)
            {
                // Row filters are copied directly instead of being reparsed, so the copy keeps
                // them exactly as stored here.
                foreach (string rowFilter in this._rowFilterList)
                {
                    filterCopy._rowFilterList.Add(rowFilter);
                }
            }

            filterCopy.ParsedRowFilter = ParsedRowFilter;
            // The copy is built on this filter's queue, but it runs its own later tasks on
            // newTaskQueue.
            copyTask.Prop1 = filterCopy;
        }

        /// <summary>
        /// sets the properties flagged in the FilterModifiedEventArgs that differ from the current values
        /// </summary>
        /// <param name="updateTask">
        /// the task for this operation
        /// </param>
        /// <param name="args">
        /// the FilterModifiedEventArgs for the new values.
        /// </param>
        /// <returns>
        /// AlarmError.Success if the update was successful or no update was needed,
        /// otherwise the failure reason
        /// </returns>
        private AlarmError UpdateProperties(ITask updateTask, FilterModifiedEventArgs args)
        {
            var error = AlarmError.Success;
            try
            {
                // Each property is applied only when its flag is set and its value differs, so
                // unchanged values do not trigger work. The order matters: a Type change resets
                // the fields and the order first, and the explicit FieldNames and OrderbyKeys that
                // follow override those resets.
                if (args.IsSet(FilterModifiedEventType.Type) && args.Type != this.Type)
                {
                    this.SetType(updateTask, args.Type);
                }

                if (args.IsSet(FilterModifiedEventType.RowFilters) && args.RowFilters != this.RowFiltersAsString)
                {
                    this.SetRowFiltersAsString(updateTask, args.RowFilters);
                }

                if (args.IsSet(FilterModifiedEventType.FieldNames) && args.FieldNames != this.FieldNamesAsString)
                {
                    this.SetFieldNamesAsString(updateTask, args.FieldNames);
                }

                if (args.IsSet(FilterModifiedEventType.OrderByKeys) && args.OrderbyKeys != this.OrderbyKeysAsString)
                {
                    this.SetOrderbyKeysAsString(updateTask, args.OrderbyKeys);
                }

                if (args.IsSet(FilterModifiedEventType.ClusterNames) && args.ClusterNames != this.ClusterNamesAsString)
                {
                    this.SetClusterNamesAsString(updateTask, args.ClusterNames);
                }

                if (args.IsSet(FilterModifiedEventType.MaxRows) && args.MaxRows != this.MaxRows)
                {
                    this.SetMaxRows(updateTask, args.MaxRows);
                }

                // Keys have no equality check, so whenever the flag is set they are replaced, or
                // cleared if null. Unlike the public SetKeys, they are not materialized into a
                // list first.
                if (args.IsSet(FilterModifiedEventType.Keys))
                {
                    this.SetKeys(updateTask, args.Keys);
                }
            }
            catch (AlarmModelException alarmError)
            {
                error = alarmError.AlarmError;
            }

            return error;
        }

        /// <summary>
        /// Parse the provided delimited string to a list of strings.
        /// </summary>
        /// <param name="delimitedString">The string to parse.</param>
        /// <param name="listOfString">The returned collection of strings.</param>
        /// <param name="delimiter">single character delimiter</param>
        internal static void StringToList(string delimitedString, List<string> listOfString, char delimiter)
        {
            if (listOfString == null)
            {
                return;
            }

            // early out if no changes
            if (delimitedString == ListToString(listOfString, delimiter))
            {
                return;
            }

            listOfString.Clear();
            if (delimitedString == null)
            {
                return;
            }

            // RemoveEmptyEntries drops ",," gaps, but whitespace-only entries survive the split
            // and are removed by the trim and length check below.
            var strings = delimitedString.Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
            if (strings != null)
            {
                foreach (string filter in strings)
                {
                    string trimmedName = filter.Trim();
                    // The first spelling wins: "Area,AREA" keeps only "Area". The Exists scan
                    // makes parsing quadratic in the number of entries.
                    if (trimmedName.Length > 0 && !listOfString.Exists(s => s.ToUpperInvariant() == trimmedName.ToUpperInvariant()))
                    {
                        listOfString.Add(trimmedName);
                    }
                }
            }
        }

        /// <summary>
        /// get 'value1[delimiter]value2'.
        /// </summary>
        /// <param name="listOfString">
        /// The list of string.
        /// </param>
        /// <param name="delimiter">The delimiter.</param>
        /// <returns>
        /// delimited list, or null if the list is empty
        /// </returns>
        internal static string ListToString(List<string> listOfString, char delimiter)
        {
            // An empty list gives null, not "". Callers that compare strings, such as the
            // early-out in StringToList or UpdateProperties, treat null and "" as different
            // values.
            if (listOfString.Count < 1)
            {
                return null;
            }

            return string.Join(delimiter.ToString(), listOfString);
        }

        /// <summary>
        /// get 'comma seperated list of values'.
        /// </summary>
        /// <param name="formattedString">
        /// The list of string.
        /// </param>
        /// <param name="listOfPair">The returned collection of pairs.</param>
        private void StringToPairList(string formattedString, List<KeyValuePair<string, SortingDirection>> listOfPair)
        {
            if (listOfPair == null)
            {
                return;
            }

            listOfPair.Clear();
            if (formattedString == null)
            {
                return;
            }

            // '{Field1,0}{Field2,1}{Field3,0}' language
            var splitFormattedString = formattedString.Split(new[] { '{', '}' }, StringSplitOptions.RemoveEmptyEntries);
            if (splitFormattedString != null)
            {
                foreach (string pairString in splitFormattedString)
                {
                    if (!string.IsNullOrWhiteSpace(pairString))
                    {
                        var pair = pairString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        // A pair with an empty or whitespace key is dropped silently. A key
                        // without a direction, such as "{A}", is kept.
                        if (pair != null && pair.Length > 0 && !string.IsNullOrWhiteSpace(pair[0]))
                        {
                            var isValid = false;
                            var direction = 0;
                            // A direction that is missing or fails int.TryParse falls back to 0,
                            // so "{A,x}" becomes ("A", 0). TryParse sets direction to 0 when it
                            // fails, and the else branch resets it anyway. Every non-empty key
                            // ends up valid, so this method never throws.
                            if (pair.Length > 1 && (int.TryParse(pair[1], out direction) || string.IsNullOrWhiteSpace(pair[1])))
                            {
                                isValid = true;
                            }
                            else
                            {
                                direction = 0;
                                isValid = true;
                            }
                            if (isValid)
                            {
                                // The cast does not check the range, so "{A,7}" stores
                                // SortingDirection 7 unchanged. The key is not trimmed, so "{ A
                                // ,1}" keeps the spaces around A.
                                listOfPair.Add(new KeyValuePair<string, SortingDirection>(pair[0], (SortingDirection)direction));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// get '{key1,direction1}{key2,direction2}...'.
        /// </summary>
        /// <param name="listOfPair">
        /// The list of pair.
        /// </param>
        /// <returns>
        /// the formatted pairs, or null if the list is empty
        /// </returns>
        private static string PairListToString(List<KeyValuePair<string, SortingDirection>> listOfPair)
        {
            // Each pair is written as {key,int}: ("RECNO", Ascending) with Ascending = 0 gives
            // "{RECNO,0}". An empty list returns null, not "".
            var formattedPairOrString = new StringBuilder();
            if (listOfPair.Count < 1)
            {
                return null;
            }

            foreach (var kvp in listOfPair)
            {
                formattedPairOrString.AppendFormat("{{{0},{1}}}", kvp.Key, (int)kvp.Value);
            }

            return formattedPairOrString.ToString();
        }

        /// <summary>
        /// overridedirection option for after sorting in place.
        /// like sort by recno to verify for changes then
        /// overrite in place using the return value to promt for a forced transition.
        /// </summary>
        /// <param name="field">
        /// The field.
        /// </param>
        /// <param name="sort">
        /// The sort.
        /// </param>
        /// <param name="overridedirection">
        /// The overridedirection.
        /// </param>
        /// <returns>
        /// The transition been forced.
        /// </returns>
        private bool OrderByKey(string field, SortingDirection sort, bool overridedirection)
        {
            var istransition = false;
            // Keys are matched case-insensitively, so "recno" finds an existing "RECNO" entry.
            var index = this._orderbyKeyList.FindIndex(kvp => kvp.Key.ToUpperInvariant() == field.ToUpperInvariant());

            // An absent key is always appended to the end, whatever overridedirection is, and this
            // counts as a transition.
            if (index == -1)
            {
                var newOrder = new KeyValuePair<string, SortingDirection>(field, sort);
                this.OrderbyKeyList.Add(newOrder);
                istransition = true;
            }
            else if (overridedirection)
            {
                // When the key is present and overridedirection is false, the entry is left alone
                // and false is returned.
                istransition = !(this.OrderbyKeyList[index].Value == sort);
                if (istransition)
                {
                    // The replacement stores the new casing of field as well as the new direction.
                    KeyValuePair<string, SortingDirection> newOrder = new KeyValuePair<string, SortingDirection>(field, sort);
                    this.OrderbyKeyList[index] = newOrder;
                }
            }

            return istransition;
        }

        /// <summary>
        /// set the filter's default order. Cam append or override the current order.
        /// </summary>
        /// <param name="overrideOrder">if true, the current order will be overridden.</param>
        private void SetDefaultOrder(bool overrideOrder)
        {
            // With overrideOrder true the list is rebuilt from scratch. With false, the default
            // key is only appended when no entry with that name exists yet.
            if (overrideOrder)
            {
                this._orderbyKeyList.Clear();
            }

            // Only FilterType.None gets a default key. Every other type ends up with an empty
            // order list when overrideOrder is true.
            switch (this.Type)
            {
                case FilterType.None:
                    this.OrderByKey("RECNO", SortingDirection.Ascending, overrideOrder);
                    break;
                default:
                    break;
            }

            return;
        }

        /// <summary>
        /// Gets a commaseperated list of fields from <see cref="AlarmFilterConstants"/> FieldTypes
        /// AlarmModelFieldsTypes with FieldInfoTypes Detail attribute.
        /// </summary>
        private static readonly string _detailFields = string.Join(",",
            AlarmFilterConstants.AlarmModelFieldsTypes.Where(
                kvp => (kvp.Value.FieldInfoTypes & AlarmFilterConstants.FieldInfoType.Detail)
                    != 0)
                    .Select(kvp => kvp.Key).ToList());

        /// <summary>
        /// Gets a commaseperated list of fields from <see cref="AlarmFilterConstants"/> FieldTypes
        /// AlarmModelFieldsTypes with FieldInfoType Basic attribute.
        /// </summary>
        private static readonly string _basicFields = string.Join(",",
            AlarmFilterConstants.AlarmModelFieldsTypes.Where(
                kvp => (kvp.Value.FieldInfoTypes &
                    AlarmFilterConstants.FieldInfoType.Basic)
                    != 0)
                    .Select(kvp => kvp.Key).ToList());

        /// <summary>
        /// Gets a commaseperated list of fields from <see cref="AlarmFilterConstants"/> FieldTypes
        /// AlarmModelFieldsTypes with FieldInfoType Key attribute.
        /// </summary>
        private static readonly string _keyFields = string.Join(",",
            AlarmFilterConstants.AlarmModelFieldsTypes.Where(
                kvp =>
                (kvp.Value.FieldInfoTypes &
                    (AlarmFilterConstants.FieldInfoType.Key))
                    != 0)
                    .Select(kvp => kvp.Key).ToList());

        #endregion Private Methods
        #region Universal Stuff

        /// <summary>
        /// Gets the FilterModified registration point.
        /// This registration system will allow multiple tasks to listen/unlisten to
        /// this callback.
        /// </summary>
        public IRegisterTaskCallback<FilterModifiedEventArgs> FilterModified
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets the FilterUnsubscribed event occurs. When the filter was subscribed to.
        /// This events only happen on remote filters, although the event is available everywhere.
        /// This registration system will allow multiple tasks to listen/unlisten to
        /// this callback.
        /// </summary>
        /// <exception cref="NotSupportedException">Always thrown, as this functionality
        /// is only for the remote alarm filter</exception>
        /// <remarks>This should never be called, as it requires the ability to send commands
        /// between alarm server and client, which is not possible in Common</remarks>
        public IRegisterTaskCallback<FilterModifiedEventArgs> FilterUnsubscribed
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        #endregion Universal Stuff
    }
}
