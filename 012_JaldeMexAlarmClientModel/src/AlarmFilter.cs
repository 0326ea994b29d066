using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.Platform.Tasks;
using Torleren.Platform.Logging;

namespace JaldeMex.Alarm.Client.Model
{
    /// <summary>
    /// The AlarmFilter class represents the filter that is passed to the AlarmModel
    /// class operations, in particular to thr QueryTask operation. The filter can
    /// be described as a combination of row filters, which select the alarms to return,
    /// a set of fields to return, the list of clusters to access for the filter operation, 
    /// and the required row order.
    /// </summary>
    public partial class AlarmFilter : IAlarmFilter, IAreaFilterable, ICategoryFilterable, IRowFilterBuilderTarget
    {
        /// <summary>
        /// Category name passed to the logger by the type-change and update paths; changing it
        /// moves those entries to another category.
        /// </summary>
        public const string LoggingCategory = "AlarmFilter";

        /// <summary>
        /// The parser used to parse filter strings if no user parser is passed to the ParseRowFilter method.
        /// Initilaised by the first call to ParseRowFilters.
        /// </summary>
        private static IFilterParser _defaultFilterParser = null;
        /// <summary>
        /// Guards the lazy creation of _defaultFilterParser so that concurrent first parses build
        /// only one parser.
        /// </summary>
        private static object _defaultFilterParserLock = new object();

        /// <summary>
        /// Per-instance copy of the field descriptors, keyed by upper-case field name. ParseFields
        /// and StringToPairList look names up here, so an empty dictionary makes every named field
        /// or order key invalid.
        /// </summary>
        private IDictionary<string,IFieldDescriptor> _fieldDictionary;
        /// <summary>
        /// Null means the filter selects by row filters only. When set, it holds a distinct
        /// sequence of key rows, and copies for one cluster expect a "CLUSTER" column.
        /// </summary>
        private IEnumerable<DataRow> _keys;

        #region ConstructorsMembers
        /// <summary>
        /// Sets the default sorting fields and modes.
        /// </summary>
        static AlarmFilter()
        {
            // Backlog default sort column; SetDefaultOrder reads these statics every time it runs,
            // so changing them affects filters whose order is reset later.
            DefaultSortingField = "ACTIVETIME";
            DefaultSortingMode = SortingDirection.Ascending;
            // Current-alarm default sort; it is used only for FilterType.CurrentAlarms.
            DefaultCAESortingField = "ACTIVETIME";
            DefaultCAESortingMode = SortingDirection.Ascending;
        }

        /// <summary>
        /// Constructor which takes the list of all parameters as strings.
        /// </summary>
        /// <param name="type">Defaults to a filter type of Alarms</param>
        /// <param name="rowFilterString">A semi colon separated list of unparsed SQL row filter fragments.  Defaults to no filter</param>
        /// <param name="fields">A comma separated list of queriable fields source tables for this filter. Defaults to all fields on the alarmtable</param>
        /// <param name="orderKeys">A comma separated list of fields and order. Defaults to the DefaultSortingField and DefaultSortingMode. 
        ///                        Can be set to null if no key order is desired</param>
        /// <param name="clusterNames">A comma separated list of clusters to get data from. Defaults to all clusters on a Client server</param>
        /// <param name="maxRows">The maximum number of rows to return in query. Defaults to all</param>
        /// <param name="areaFilterString">The area filter in filter string format. Eg "AREAS={AA1}"</param>
        /// <param name="categoryFilterString">The category filter in filter string format. Eg "CATEGORIES={CA1}"</param>
        public AlarmFilter(ITaskQueue taskQueue, FilterType type, string rowFilterString, string fields, string orderKeys, string clusterNames, int maxRows
                            , string areaFilterString, string categoryFilterString, IDictionary<string,IFieldDescriptor> fieldDictionary )
        {
            // The caller's dictionary is copied so that later changes to it do not alter this
            // filter's field lookups.
            if (fieldDictionary != null)
            {
                _fieldDictionary = new Dictionary<string,IFieldDescriptor>(fieldDictionary);
            }
            else
            {
                _fieldDictionary = new Dictionary<string,IFieldDescriptor>();
            }

            // The queue must be assigned before UpdateProperties runs, because the setters it
            // calls may raise change events.
            _taskQueue = taskQueue;

            // Builds one args object carrying every constructor value, so the properties are
            // applied through the same path that linked updates use. The CheckDefault steps decide
            // the value used for null or default inputs.
            FilterModifiedEventArgs typeCheck = FilterModifiedEventArgs.CreateBuilder(this).TypeCheckDefault(type).RowFiltersCheckDefault(rowFilterString).FieldNamesCheckDefault(fields).OrderbyKeysCheckDefault(orderKeys).ClusterNamesCheckDefault(clusterNames).MaxRowsCheckDefault(maxRows).AreaFilterCheckDefault(areaFilterString).CategoryFilterCheckDefault(categoryFilterString).Args;

            // No task exists yet, so null is passed as the task; the returned error becomes the
            // initial ErrorStatus instead of an exception being thrown.
            _errorStatus = this.UpdateProperties(null,typeCheck);
        }

        /// <summary>
        /// Use this constructor for an alarm filter built from key values
        /// </summary>
        public AlarmFilter(ITaskQueue taskQueue, FilterType type, IEnumerable<DataRow> keys
                            , IDictionary<string,IFieldDescriptor> fieldDictionary )
        {
            if (fieldDictionary != null)
            {
                _fieldDictionary = new Dictionary<string,IFieldDescriptor>(fieldDictionary);
            }
            else
            {
                _fieldDictionary = new Dictionary<string,IFieldDescriptor>();
            }

            _taskQueue = taskQueue;

            // A key-based filter sets only its type and keys; the row, area and category filters
            // stay empty.
            FilterModifiedEventArgs typeCheck = FilterModifiedEventArgs.CreateBuilder(this).TypeCheckDefault(type).KeysCheckDefault(keys).Args;

            // Any failure is recorded in ErrorStatus and does not throw from the constructor.
            _errorStatus = this.UpdateProperties(null,typeCheck);
        }

        /// <summary>
        /// Constructor when no max rows is specified, which then defaults to value of -1, eg all rows are returned.
        /// </summary>
        /// <param name="taskQueue">The task queue to ensure thread safety during changes or reads to properties</param>
        /// <param name="type">Defaults to a filter type of Alarms</param>
        /// <param name="rowFilterString">A semi colon separated list of unparsed SQL row filter fragments. </param>
        /// <param name="fields">A comma separated list of queriable fields OR the UDT table names called by this filter. Defaults to null, equal to ALMAPI_DEFAULT</param>
        /// <param name="orderKeys">A comma separated list of fields and order. Defaults to the columns specified by the DefaultSortingField and
        /// DefaultSortingMode static properties. Can be set to null if no key order is desired</param>
        /// <param name="clusterNames">A comma separated list of clusters to get data from.</param>
        public AlarmFilter(ITaskQueue taskQueue, FilterType type, string rowFilterString, string fields, string orderKeys, string clusterNames)
            : this(taskQueue, type, rowFilterString, fields, orderKeys, clusterNames, -1, null, null, AlarmModel != null? AlarmModel.TranslationDictionary : null)
        {
        }

        /// <summary>
        /// Constructor takes a Filter in SQL based row filter string, no fields, default OrderBy keys, default ClusterNames
        /// </summary>
        /// <param name="taskQueue">The task queue to ensure thread safety during changes or reads to properties</param>
        /// <param name="type">Defaults to a filter type of Alarms</param>
        /// <param name="rowFilterString">A semi colon separated list of unparsed SQL row filter fragments.  Defaults to no filter</param>
        public AlarmFilter(ITaskQueue taskQueue, FilterType type, string rowFilterString)
            : this(taskQueue, type, rowFilterString, null, null, null)
        {
        }

        /// <summary>
        /// Constructor takes a Filter type, no filter.
        /// </summary>
        /// <param name="taskQueue">The task queue to ensure thread safety during changes or reads to properties</param>
        /// <param name="type">Defaults to a filter type of Alarms</param>
        public AlarmFilter(ITaskQueue taskQueue, FilterType type)
            : this(taskQueue, type, null)
        {
        }

        #endregion

        #region Properties


        /// <summary>
        /// The ClusterNamesAsString wrapper for the ClusterNameList. If one or more empty spaces is set as the value, the ClusterNameList
        /// is cleared, effectively setting the query to deafult to opc clusters.
        /// </summary>
        public string ClusterNamesAsString
        {
            get
            {
                // Returns null, not an empty string, when no clusters are set, because
                // ListToString returns null for an empty list.
                return ListToString(_clusterNameList, ',');
            }
        }

        /// <summary>
        /// The list of clusters that the Client will search for alarms that match the criteria of this filter.
        /// </summary>
        public IList<string> ClusterNameList
        {
            get
            {
                // The live internal list is returned, so callers that change it bypass change
                // notification.
                return _clusterNameList;
            }
        }

        /// <summary>
        ///  the FilterType to filter on.
        /// </summary>
        public FilterType Type
        {
            get
            {
                return _type;
            }
        }

        /// <summary>
        ///  Read only parameter indicating the error status of this filter. It will return AlarmError.Ok if this filter is valid, other
        ///  wise it will return the error detected while setting the filter properties.
        /// </summary>
        public AlarmError ErrorStatus 
        {
            get
            {
                return _errorStatus;
            }

        }

        /// <summary>
        ///  The list of fields are the source tables for the filters that require querying.
        /// </summary>
        public IList<string> FieldNameList
        {
            get 
            {
                // This list is replaced as a whole on each successful field parse, so a reference
                // held by a caller can become stale.
                return _fieldNameList;
            }
        }

        /// <summary>
        /// The FieldNamesAsString wrapper for the FieldNameList, which is the list of fields are the source tables for the filters that require querying.
        /// </summary>
        public string FieldNamesAsString
        {
            get
            {
                // Example: a field list of ["TAG","DESC"] gives "TAG,DESC". An empty list gives
                // null.
                return ListToString(_fieldNameList, ',');
            }
        }

        /// <summary>
        /// The list of pairs containing a field name and a sort order.  The field name MUST be an exact match of the Name of a field 
        /// in the data table of the filter Type.
        /// </summary>
        public IList<KeyValuePair<string, SortingDirection>> OrderbyKeyList
        {
            get
            {
                return _orderbyKeyList;
            }
        }

        /// <summary>
        ///  Sets the default sorting order for backlog alarms. If no sorting order is passed into the constructor
        /// this will get applied automatically
        /// </summary>
        public static SortingDirection DefaultSortingMode { get; set; }

        /// <summary>
        ///  Sets the default sorting field for backlog alarms. If no sorting order is passed into the constructor
        /// this will get applied automatically
        /// </summary>
        public static string DefaultSortingField  { get; set; }

        /// <summary>
        ///  Sets the default sorting order for CAE alarms. If no sorting order is passed into the constructor
        /// this will get applied automatically
        /// </summary>
        public static SortingDirection DefaultCAESortingMode { get; set; }

        /// <summary>
        ///  Sets the default sorting field for CAE alarms. If no sorting order is passed into the constructor
        /// this will get applied automatically
        /// </summary>
        public static string DefaultCAESortingField { get; set; }

        /// <summary>
        ///  The OrderByKeysAsString wrapper for the OrderByKeyList.
        /// </summary>
        public string OrderbyKeysAsString
        {
            get
            {
                // Each pair becomes "{NAME,n}", where n is the SortingDirection cast to int. An
                // empty list gives null.
                return PairListToString(_orderbyKeyList );
            }
        }

        /// <summary>
        ///  Contains the list of unparsed filter strings.
        /// </summary>
        public IList<string> RowFilterList
        {
            get
            {
                return _rowFilterList;
            }
        }

        /// <summary>
        ///  The RowFilterAsString wrapper for the RowFilterList. 
        /// </summary>
        public string RowFiltersAsString
        {
            get
            {
                // Joins with ';' so the result can be parsed again by StringToList using the same
                // delimiter.
                return ListToString(_rowFilterList,';' );
            }
        }

        /// <summary>
        /// The value of ParsedRowFilter is the SQL used to query Catalyst via the appropriate Provider.
        /// This takes the aggregate list of filters in the RowFilterList, and combines them all together
        /// with an 'OR'. This is done so that when a query is performed if any of the filters match it
        /// will return data to the user.To access each filter seperately, the QueryTask with UnionRowFilter = false. 
        /// </summary>
        public string ParsedRowFilter {get;private set;}

        /// <summary>
        /// The maximum number of rows to return as a result of the query.
        /// </summary>
        public int MaxRows 
        {
            get
            {
                return _maxRows;
            }
         }

        /// <summary>
        /// The alarm instance key rows to use to determin the alarm sets to return.
        /// </summary>
        public IEnumerable<DataRow> Keys
        {
            get
            {
                return _keys;
            }
        }

        /// <summary>
        ///  Area filter
        /// </summary>
        public string AreaFilterAsString { get; private set; }

        /// <summary>
        ///  Category filter
        /// </summary>
        public string CategoryFilterAsString { get; private set; }

        /// <summary>
        /// Gets or sets the Alarm Model
        /// </summary>
        internal static IAlarmModel AlarmModel { get; set; }

        #endregion

        #region Public Modifying Method


        /// <summary>
        /// The ClusterNamesAsString is the comma delimited list of clusters that this Filter will
        /// apply it's query to. If this column is not set, by default the Filter will query
        /// all the clusters.
        /// </summary>
        public ITask<AlarmError> SetClusterNamesAsString(string value)
        {
            // Runs on the filter's task queue so that changes to the property lists happen in
            // sequence. A setter error is caught, stored in the task result and also stored in
            // ErrorStatus.
            return new Task<AlarmError>(_taskQueue, t =>
            {
                t.Prop1 = AlarmError.Ok;
                try
                {
                    // A null or blank value empties the cluster list, because StringToList drops
                    // empty entries.
                    SetClusterNamesAsString(t, value);
                }
                catch (AlarmModelException e)
                {
                    t.Prop1 = e.AlarmError;
                }
                _errorStatus = t.Prop1;
            });
        }

        /// <summary>
        ///  The Type property sets the type of alarm that this filter returns
        /// </summary>
        public ITask<AlarmError> SetType(FilterType value)
        {
            return new Task<AlarmError>(_taskQueue, t =>
            {
                t.Prop1 = AlarmError.Ok;
                try
                {
                    SetType(t, value);
                }
                catch (AlarmModelException e)
                {
                    t.Prop1 = e.AlarmError;
                }
                _errorStatus = t.Prop1;
            });
        }

        /// <summary>
        ///  The FieldsAsString method wrapper for the FieldNameList. 
        /// </summary>
        public ITask<AlarmError> SetFieldNamesAsString(string value)
        {
            return new Task<AlarmError>(_taskQueue, t =>
            {
                t.Prop1 = AlarmError.Ok;
                try
                {
                    // A null args value makes the private setter raise its own change event.
                    SetFieldNamesAsString(t, value, null);
                }
                catch (AlarmModelException e)
                {
                    t.Prop1 = e.AlarmError;
                }
                _errorStatus = t.Prop1;
            });
        }

        /// <summary>
        /// Sets the order by keys from a string of {field,direction} pairs.
        /// </summary>
        public ITask<AlarmError> SetOrderbyKeysAsString(string value)
        {
            return new Task<AlarmError>(_taskQueue, t =>
            {
                t.Prop1 = AlarmError.Ok;
                try
                {
                    SetOrderbyKeysAsString(t, value);
                }
                catch (AlarmModelException e)
                {
                    t.Prop1 = e.AlarmError;
                }
                _errorStatus = t.Prop1;
            });
        }

        /// <summary>
        /// Sets the semi colon separated list of unparsed row filters.
        /// </summary>
        public ITask<AlarmError> SetRowFiltersAsString(string value)
        {
            return new Task<AlarmError>(_taskQueue, t =>
            {
                t.Prop1 = AlarmError.Ok;

                // Area and category filters are parsed together with the row filters, so a new row
                // filter is checked against the full combined filter.
                string filter = GetFilterAsString(value, AreaFilterAsString, CategoryFilterAsString);

                string parsedRowFilter;
                // This parse does not throw. It reports failure through the returned code, so no
                // try/catch is needed here.
                t.Prop1 = AlarmFilter.ParseRowFilters(filter, out parsedRowFilter);

                if (t.Prop1 == AlarmError.Ok)
                {
                    // The parsed SQL and the raw row list change only when parsing succeeds; on
                    // failure both keep their previous values.
                    SetParsedRowFilter(t,parsedRowFilter);
                    SetRowFiltersAsString(t, value);
                }
                _errorStatus = t.Prop1;
            });
        }

        /// <summary>
        /// The maximum number of rows to be returned.
        /// </summary>
        public ITask<AlarmError> SetMaxRows(int value)
        {
            return new Task<AlarmError>(_taskQueue, t =>
            {
                t.Prop1 = AlarmError.Ok;
                try
                {
                    SetMaxRows(t, value);
                }
                catch (AlarmModelException e)
                {
                    t.Prop1 = e.AlarmError;
                }
                _errorStatus = t.Prop1;
            });
        }

        /// <summary>
        /// Set the keys for the alarms to return
        /// </summary>
        public ITask<AlarmError> SetKeys(IEnumerable<DataRow> value)
        {
            return new Task<AlarmError>(_taskQueue, t =>
            {
                t.Prop1 = AlarmError.Ok;
                try
                {
                    // The input is copied into a list inside the task, so a lazy enumerable is
                    // evaluated on the filter's queue rather than at some later read.
                    var keys = value == null ? null : new List<DataRow>(value);
                    SetKeys(t, keys);
                }
                catch (AlarmModelException e)
                {
                    t.Prop1 = e.AlarmError;
                }
                _errorStatus = t.Prop1;
            });
        }

        /// <summary>
        /// Copies this filter 
        /// </summary>
        public ITask<IAlarmFilter> Copy( ITaskQueue newTaskQueue )
        {
            // The copy is built on this filter's queue, but the new filter runs on newTaskQueue.
            return new Task<IAlarmFilter>(_taskQueue, copyTask =>
                {
                    Copy(copyTask,newTaskQueue, null);
                });
        }

        /// <summary>
        /// Creates a copy of this filter with all callbacks removed. Also sets the cluster names to a single cluster.
        /// </summary>
        public ITask<IAlarmFilter> GetFilterForSingleCluster(ITaskQueue newTaskQueue, string cluster)
        {
            return new Task<IAlarmFilter>(_taskQueue, copyTask =>
                {
                    // May return a null filter when this filter has keys and none of them belong
                    // to the given cluster.
                    Copy(copyTask, newTaskQueue, cluster);
                });
        }

        /// <summary>
        /// This task links this lient filter to the server AlarmFilter, monitors the server for 
        /// FilterModifyEvents, and synchronises all changes made to the server AlarmFilter based 
        /// on the settings in the selection object.
        /// </summary>
        public ITask<bool> LinkTo(IAlarmFilter parent, IFilterModifiedEventFlags selection)
        {
            AlarmFilter referencedFilter = parent as AlarmFilter;

            // With a non-null parent, a parent that is not an AlarmFilter or a null selection
            // gives a null task, not a failing one. A null parent is allowed and means unlink.
            if ( (parent != null) && ((referencedFilter == null)||(selection == null)))
            {
                return null;
            }

            return new IterativeTask<bool>(_taskQueue, task =>
                {
                    return LinkTo(referencedFilter, selection, task);
                });
        }

        /// <summary>
        /// This task updates all the fields in this object using the values provided in the args parameter.
        /// </summary>
        public ITask<AlarmError> UpdateProperties(FilterModifiedEventArgs args)
        {
            return new Task<AlarmError>(_taskQueue, updateTask =>
            {
                updateTask.Prop1 = UpdateProperties(updateTask, args);
            });
        }


        /// <summary>
        /// Create a row filter session.
        /// </summary>
        public ITask<IRowFilterSessionCreateArgs> CreateRowFilterSession(ITaskQueue taskQueue, int maxFilterLength, IRowFilterSessionCreateArgs args)
        {
            if (args == null)
            {
                // A private args holder is used when the caller passes none, so the session can
                // always be returned through Prop1.
                args = new SimpleRowFilterSessionCreateArgs();
            }

            return new Task<IRowFilterSessionCreateArgs>(args, _taskQueue, createSessionTask =>
            {
                CreateRowFilterSession(createSessionTask, taskQueue, maxFilterLength);
            });
        }

        private class SimpleRowFilterSessionCreateArgs : IRowFilterSessionCreateArgs
        {
            #region IRowFilterSessionCreateArgs Members
            public IRowFilterSession RowFilterSession { get; set; }
            #endregion
        }


        /// <summary>
        /// send the unsubscribe event to linked listeners to say this filter is no longer valid.
        /// </summary>
        public ITask SendUnsubscribe()
        {
            return new Task( _taskQueue, task =>
            {
                // The event is raised only when listeners exist, which avoids building args nobody
                // receives. Linked children then drop their link in OnParentFilterModifiedEvent.
                if ( _filterModified.HasRegisteredCallbacks )
                {
                    FilterModifiedEventArgs unsubscribeArgs = new FilterModifiedEventArgs(this);
                    unsubscribeArgs.Unsubscribe = true;
                    _filterModified.EnqueueCallbackTasks( unsubscribeArgs );
                }
            });
        }

        /// <summary>
        /// Sets the area filter as a string in filter string format eg "AREAS={ABC}".
        /// Only valid if this is an alarm filter. 
        /// </summary>
        public ITask<AlarmError> SetAreaFilterAsString(string filter)
        {
            return new Task<AlarmError>(_taskQueue, t =>
            {
                t.Prop1 = AlarmError.Ok;

                // Combines the current row filter, the new area filter and the current category
                // filter, so one bad part rejects the whole change.
                string filterString = GetFilterAsString(RowFiltersAsString, filter, CategoryFilterAsString);

                string parsedRowFilter;
                t.Prop1 =AlarmFilter.ParseRowFilters(filterString, out parsedRowFilter);

                if (t.Prop1 == AlarmError.Ok)
                {
                    SetParsedRowFilter(t,parsedRowFilter);
                    SetAreaFilterAsString(t, filter);
                }
                _errorStatus = t.Prop1;
            });
        }

        /// <summary>
        /// Sets the category filter as a string in filter string format eg "CATEGORIES={CA1}".
        /// Only valid if this is an alarm filter. 
        /// </summary>
        public ITask<AlarmError> SetCategoryFilterAsString(string filter)
        {
            return new Task<AlarmError>(_taskQueue, t =>
                {
                    t.Prop1 = AlarmError.Ok;

                    // Like the area setter, the category setter checks the full combination before
                    // it stores anything.
                    string filterString = GetFilterAsString(RowFiltersAsString, AreaFilterAsString, filter);

                    string parsedRowFilter;
                    t.Prop1 = AlarmFilter.ParseRowFilters(filterString, out parsedRowFilter);

                    if (t.Prop1 == AlarmError.Ok)
                    {
                        SetParsedRowFilter(t, parsedRowFilter);
                        SetCategoryFilterAsString(t, filter);
                    }
                    _errorStatus = t.Prop1;
                });
        }
        #endregion

        #region PrivateMethods

        /// <summary>
        /// Commit an edited row filter.
        /// </summary>
        public ITask<AlarmError> CommitRowFilter(IRowFilterCommitArgs args)
        {
            return new Task<AlarmError>(_taskQueue, task =>
            {
                task.Prop1 = CommitRowFilter(task, args);
            });
        }

        /// <summary>
        /// parse the user row filter and return the parse row filter.
        /// Uses a default filter parser.
        /// </summary>
        public static AlarmError ParseRowFilters(string userRowFilters, out string parsedRowFilters)
        {
            return AlarmFilter.ParseRowFilters(userRowFilters, out parsedRowFilters, null);
        }

        /// <summary>
        /// parse the user row filter and return the parse row filter, parse using the supplied parser
        /// </summary>
        public static AlarmError ParseRowFilters(string userRowFilters, out string parsedRowFilters, IFilterParser userFilterParser)
        {
            // Set first so the out value is defined on every return path, including the early
            // error.
            parsedRowFilters = string.Empty;
            IFilterParser filterParser;
            if (userFilterParser != null)
            {
                filterParser = userFilterParser;
            }
            else
            {
                // Get the default parser
                if (_defaultFilterParser == null)
                {
                    lock (_defaultFilterParserLock)
                    {
                        // Without a model translation dictionary no default parser can be built,
                        // so every parse without an explicit parser returns InvalidFilter.
                        if (AlarmModel == null || AlarmModel.TranslationDictionary == null)
                        {
                            Logger.Write("AlarmFilter::ParseRowFilters", "AlarmModel not initialised", 0, TraceEventType.Error, "FilterParse");
                            return AlarmError.InvalidFilter;
                        }
                        if (_defaultFilterParser == null)
                        {
                            _defaultFilterParser = new AlarmClientFilterParser(AlarmModel.TranslationDictionary, "TAG");
                        }
                    }
                }
                filterParser = _defaultFilterParser;
            }

            AlarmError status = AlarmError.Ok;

            // A null filter string is valid and yields an empty parsed filter with Ok.
            if ( userRowFilters != null)
            {
                HashSet<string> tableListFromRowFilter = null;
                HashSet<string> fieldList = null;
                return filterParser.Parse(userRowFilters, out tableListFromRowFilter, out fieldList, out parsedRowFilters);
            }

            return status;
        }

        internal static AlarmError ParseFields(string userfields, IDictionary<string,IFieldDescriptor> dictionary, out List<string> listOfFields)
        {
            AlarmError retVal = AlarmError.Ok;
            listOfFields = new List<string>();

            if (!string.IsNullOrEmpty(userfields) && dictionary != null)
            {
                List<string> list = new List<string>();
                // Names are upper-cased before lookup, so the dictionary must be keyed in upper
                // case. The stored value is the descriptor's Name, not the user's spelling.
                StringToList(userfields.ToUpperInvariant(), list, ',');

                IFieldDescriptor field;

                foreach (string fieldName in list)
                {
                    if (!dictionary.TryGetValue(fieldName, out field))
                    {
                        Logger.Write("AlarmFilter:ParsFields", string.Format("Field Name: [{0}] is not recognized.", fieldName), 0, TraceEventType.Error, "FilterParse");
                        // Parsing stops at the first unknown name. The caller discards the partial
                        // list because only an Ok result is applied.
                        retVal = AlarmError.InvalidFields;
                        break;
                    }

                    listOfFields.Add(field.Name);
                }
            }
            return retVal;
        }

        private void SetClusterNamesAsString(ITask task, string value)
        {
            // StringToList leaves the list unchanged if the value already matches its current
            // text.
            StringToList(value, _clusterNameList, ',');
            FilterModifiedEventArgs args = new FilterModifiedEventArgs(this);

            args.ClusterNames = value;
            OnChange( args );
        }

        private void SetType(ITask task, FilterType value)
        {
            // The type must be set before SetDefaultOrder, which chooses the keys by Type. Field
            // defaults are written into the same args so that one event carries both changes.
            _type = value;
            FilterModifiedEventArgs args = new FilterModifiedEventArgs(this);

            args.Type = value;

            switch (_type)
            {
                case FilterType.Soe :
                    SetFieldNamesAsString(task,AlarmFilterConstants.SOEDefaultFields,args);
                    break;
                case FilterType.CurrentAlarms :
                    SetFieldNamesAsString(task, AlarmFilterConstants.CAEDefaultFields, args);
                    break;
                case FilterType.ConfigAlarms :
                case FilterType.ConfigCurrentAlarms:
                    SetFieldNamesAsString(task, AlarmFilterConstants.ConfigDefaultFields, args);
                    break;
                // Undefined keeps the current fields.
                case FilterType.Undefined :
                    break;
                default :
                    SetFieldNamesAsString(task, AlarmFilterConstants.AlarmDefaultFields, args);
                    break;
            }
            // True clears any existing order and installs the type's default order.
            SetDefaultOrder(true);
            OnChange(args);
        }


        private void SetFieldNamesAsString(ITask task, string value, FilterModifiedEventArgs args)
        {
            List<string> listOfFields = null;
            AlarmError result = AlarmFilter.ParseFields(value,_fieldDictionary,out listOfFields);

            if (result == AlarmError.Ok)
            {
                // The list is replaced only on success. An invalid field list throws and leaves
                // the previous fields in place.
                _fieldNameList = listOfFields;

                if (args != null)
                {
                    args.FieldNames = FieldNamesAsString;
                }
                else
                {
                    FilterModifiedEventArgs nargs = new FilterModifiedEventArgs(this);

                    nargs.FieldNames = FieldNamesAsString;
                    OnChange(nargs);
                }
            }
            else
            {
                throw new AlarmModelException("invalid field detected in :" + value,result);
            }
        }

        private void SetOrderbyKeysAsString(ITask task, string value)
        {

            // Snapshot taken so the old order can be restored if parsing fails part way.
            string currentOrderByKeys = OrderbyKeysAsString;

            try
            {
                bool update = false;
                if (string.IsNullOrEmpty(value))
                {
                    // this call resets the OrderKeyList
                    SetDefaultOrder(true);
                    // NULL is a valid value for this field
                    update = true;
                }
                else if (string.IsNullOrEmpty(currentOrderByKeys) || value.ToUpperInvariant() != currentOrderByKeys.ToUpperInvariant())
                {
                    StringToPairList(value, _orderbyKeyList);
                    // this call ensures alarm state and client sequence data is returned
                    SetDefaultOrder(false);
                    update = true;
                }

                if (update)
                {
                    FilterModifiedEventArgs args = new FilterModifiedEventArgs(this);
                    args.OrderbyKeys = OrderbyKeysAsString;
                    OnChange(args);
                }
            }
            catch (AlarmModelException)
            {
                // StringToPairList may already have cleared or partly filled the list before it
                // threw, so the old order is rebuilt from the snapshot before the exception is
                // rethrown.
                _orderbyKeyList.Clear();
                StringToPairList(currentOrderByKeys, _orderbyKeyList);
                throw;
            }
        }
 
        private void SetRowFiltersAsString(ITask task, string value)
        {
            UpdateFilters(value);
        }

        private void SetAreaFilterAsString(ITask task, string value)
        {
            FilterModifiedEventArgs args = new FilterModifiedEventArgs(this);

            AreaFilterAsString = value;
            args.AreaFilter = AreaFilterAsString;
            OnChange(args);
        }

        private void SetCategoryFilterAsString(ITask task, string value)
        {
            FilterModifiedEventArgs args = new FilterModifiedEventArgs(this);

            CategoryFilterAsString = value;
            args.CategoryFilter = CategoryFilterAsString;
            OnChange(args);
        }

        private void SetParsedRowFilter(ITask task, string value)
        {
            ParsedRowFilter = value;
        }


        private void SetMaxRows(ITask task, int value)
        {
            // No range check is done here; -1 is the default and means all rows.
            _maxRows = value;
        }

        private void SetKeys(ITask task, IEnumerable<DataRow> value)
        {
            // Distinct is lazy, so it does not make a copy by itself. Callers pass a list that is
            // already materialized.
            _keys = value == null ? null : value.Distinct(); // copy
        }

        private void Copy( ITask<IAlarmFilter> copyTask, ITaskQueue newTaskQueue, string cluster )
        {
            // The row filter is passed as null and copied below as the raw list, together with the
            // stored parsed filter. This avoids reparsing it in the constructor.
            AlarmFilter newFilter = new AlarmFilter(newTaskQueue, Type , 
                    null, FieldNamesAsString, OrderbyKeysAsString, string.IsNullOrEmpty(cluster) ? ClusterNamesAsString : cluster );
            newFilter._maxRows = this.MaxRows;
            // The constructor already set the dictionary from the model's translation dictionary,
            // so it is overwritten here to keep this filter's own fields.
            newFilter._fieldDictionary = (this._fieldDictionary == null) ? null : new Dictionary<string, IFieldDescriptor>(this._fieldDictionary);

            // add all the filters
            if (_rowFilterList != null)
            {
                foreach (string filter in _rowFilterList)
                {
                    newFilter._rowFilterList.Add(filter);
                }
            }

            newFilter.AreaFilterAsString = this.AreaFilterAsString;
            newFilter.CategoryFilterAsString = this.CategoryFilterAsString;
            newFilter.ParsedRowFilter = this.ParsedRowFilter;

            if ((this.Keys != null) && this.Keys.Any())
            {
                if (string.IsNullOrEmpty(cluster))
                {
                    newFilter._keys = new List<DataRow>(this.Keys);
                }
                else
                {
                    // Keeps only the keys whose "CLUSTER" column matches, ignoring case. A row
                    // with a null CLUSTER value does not match.
                    newFilter._keys = this.Keys.Where(key => string.Equals(key.Field<string>("CLUSTER"), cluster, StringComparison.InvariantCultureIgnoreCase)).Distinct();
                    if (newFilter._keys.Count() == 0)
                    {
                        // A single-cluster copy with no matching keys is reported as null, so that
                        // cluster can be skipped.
                        newFilter = null;
                    }
                }
            }

            copyTask.Prop1 = newFilter;

        }

        private void UpdateFilters(string userFilter)
        {
            StringToList(userFilter, _rowFilterList, ';');

            FilterModifiedEventArgs args = new FilterModifiedEventArgs(this);

            args.RowFilters = RowFiltersAsString;

            OnChange(args);
        }



        private void OnChange(FilterModifiedEventArgs args)
        {
            // Events are suppressed while UpdateProperties applies a batch, so the batch raises
            // one combined event instead of one event per field.
            if ((args != null) && _filterModified.HasRegisteredCallbacks && !_filterModifiedEventDisabled)
            {
                _filterModified.EnqueueCallbackTasks(args);
            }
        }


        /// <summary>
        /// Overrides Object.ToString method and displays a string in format:
        /// "Filter Type as string / RowFilterAsString / OrderbyKeysAsString".
        /// </summary>
        public override string ToString()
        {
            string stringrep = Type.ToString() + " / " + RowFiltersAsString + " / " + OrderbyKeysAsString;
            return stringrep;
        }
        #endregion
    }
}
