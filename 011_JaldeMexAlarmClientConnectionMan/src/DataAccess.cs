/*
 * Builds an ODBC SELECT for one alarm cluster from an alarm filter, runs it, and loads the rows
 * into the inherited result table. The constructor and SetFilterTask call InitializeDictionary and
 * then GenerateQuery. Those pick a field dictionary for the filter type and turn the required,
 * filtered and sorted fields into "expression AS alias" pairs. They collect the tables those
 * fields touch and assemble SELECT TOP, a nested join, WHERE and ORDER BY. RefreshTasks runs as an
 * iterative task: it finds a server, borrows a connection, fills the table, drops helper columns,
 * formats rows and hands the connection back. GenerateQuery rebuilds SelectedFields and
 * SelectedTables, and FormatTable reads them later, so a query must exist before data is
 * formatted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;
using System.Collections;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// Keeps the generated SQL plus the per-query record of selected fields and tables, which query
    /// building and row formatting both rely on. The task queue, connector and filter are passed to
    /// the base class and read back through its members.
    /// </summary>
    internal class DataAccess : BaseDataAccess, ISingleClusterDataAccess
    {
        /// <summary>
        /// SQL fragments used by SelectTOP, GenerateQuery, OrderByField and JoinTables. The two
        /// join strings carry their own surrounding spaces; the other keywords rely on SqlSpace or
        /// explicit spaces where they are concatenated.
        /// </summary>
        private const char SqlOpenBracket = '(';

        private const char SqlCloseBracket = ')';

        private const char SqlSpace = ' ';

        private const string SqlWhere = "WHERE";

        private const string SqlSelect = "SELECT";

        private const string SqlFrom = "FROM";

        private const string SqlOrderBy = "ORDER BY";

        private const string SqlDescending = "DESC";

        private const string SqlTop = "TOP";

        private const string SqlAs = "AS";

        private const string SqlOn = "ON";

        private const string SqlLeftOuterJoin = " LEFT OUTER JOIN ";

        private const string SqlInnerJoin = " INNER JOIN ";

        private const string SqlUpper = "UPPER";

        /// <summary>
        /// Suffix for the aliases of UPPER(...) sort columns. RefreshTasks drops every result
        /// column whose name contains it, in any case, so no real column alias may contain this
        /// text.
        /// </summary>
        private const string UpperFieldSuffix = "_upper";

        /// <summary>
        /// Stores the dictionary for the fields of the SOE type.
        /// </summary>
        private static Dictionary<string, IFieldDescriptor> _translateSOEField = null;

        /// <summary>
        /// Stores the dictionary for the fields of the Config type.
        /// </summary>
        private static Dictionary<string, IFieldDescriptor> _translateConfigField = null;

        /// <summary>
        /// Stores the dictionary for the field of the CAE type.
        /// </summary>
        private static Dictionary<string, IFieldDescriptor> _translateCAEField = null;

        /// <summary>
        /// The fields selected from the database as a dictionary.
        /// The key is the fieldname.
        /// The value is the table that contains the field.
        /// </summary>
        private Dictionary<string, IFieldDescriptor> _selectedfields;

        /// <summary>
        /// The tables selected from the database.
        /// </summary>
        private List<string> _selectedTables;

        /// <summary>
        /// Stores the type dependent dictionary.
        /// </summary>
        private Dictionary<string, IFieldDescriptor> _translateField;

        /// <summary>
        /// InitializeDictionary must run before GenerateQuery, because GenerateQuery resolves names
        /// through _translateField. A non-positive queryRowLimit is stored as -1. SelectTOP then
        /// clamps every requested row count to -1, so the SQL carries TOP(-1) until a server
        /// reports a different limit during a refresh.
        /// </summary>
        internal DataAccess(Torleren.Platform.Tasks.ITaskQueue taskQueue, IRedundancyConnector connector, IAlarmFilter filter, int defaultLocaleId, int queryRowLimit)
            : base(taskQueue, connector, filter)
        {
            // Both collections must exist before GenerateQuery, which clears and refills them
            // through Reset and SelectField.
            _selectedfields = new Dictionary<string, IFieldDescriptor>();
            _selectedTables = new List<string>();
            // Captured once; FormatRowValues writes this value into the CLUSTER column of every
            // fetched row.
            ClusterName = connector.ClusterName;
            // Example: 0 or -5 become -1, while 250 stays 250. RefreshTasks later replaces this
            // value with the server's own limit whenever the two differ.
            QueryRowLimit = (queryRowLimit > 0) ? queryRowLimit : -1;
            InitializeDictionary(Filter);
            Query = this.GenerateQuery(Filter);
            DefaultLocaleId = defaultLocaleId;
        }

        /// <summary>
        /// Gets the <see cref="ClusterName"/> of the connector.
        /// </summary>
        public virtual string ClusterName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the cluster time range filter for historical alarms.
        /// </summary>
        public static int DefaultSoeTimeRangeDays
        {
            // Shared by every instance. WhereClause adds a RECORDTIME lower bound only when this
            // is above zero, the filter is SOE and the filter has no key rows.
            get;
            internal set;
        }

        /// <summary>
        /// Gets or sets the SQL command string.
        /// </summary>
        private string Query
        {
            // Null or empty means no SQL should run. SetFilterTask leaves it null when the
            // filter's key rows name only other clusters, and RefreshTasks then clears the data
            // instead of querying.
            get;
            set;
        }

        /// <summary>
        /// Gets the field(s) that were selected from the database.
        /// </summary>
        private Dictionary<string, IFieldDescriptor> SelectedFields
        {
            get
            {
                // Keys are upper-case client field names; values are the DataPath recorded for
                // each, possibly a clone with a Prefix set.
                return this._selectedfields;
            }
        }

        /// <summary>
        /// Gets the table(s) that were selected from the database.
        /// </summary>
        private List<string> SelectedTables
        {
            get
            {
                // Table names in the order they were first needed, until FromTable reorders the
                // same list in place through PrioritizeTables.
                return this._selectedTables;
            }
        }

        /// <summary>
        /// Tables moved to the front of a multi-table join, in this order, before FromTable picks
        /// the first table as the join base. Set once by CreateDictionary.
        /// </summary>
        private static List<string> TableJoinPriorities { get; set; }

        /// <summary>
        /// A Windows LCID for the thread culture during a refresh; zero or below leaves the current
        /// culture alone.
        /// </summary>
        private int DefaultLocaleId { get; set; }

        /// <summary>
        /// Returns a task rather than a number. Its delegate stores the row count, or -1 when no
        /// table exists, in Prop1 when the task runs.
        /// </summary>
        public override Torleren.Platform.Tasks.ITask<int> GetAvailableRecords()
        {
            Torleren.Platform.Tasks.Task<int> task = new Torleren.Platform.Tasks.Task<int>(this.TaskQueue, t => { t.Prop1 = this.Table == null ? -1 : this.Table.Rows.Count; });
            return task;
        }

        protected override IEnumerator<Torleren.Platform.Tasks.ITask> RefreshTasks(Torleren.Platform.Tasks.IterativeTask task)
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"),
                LoggingHelper.FormattedMethodName("DataAccess.Refresh"),
                LoggedInternals());

            // Starts as Error so every early exit reports failure. It becomes UpdatedData only
            // after the fill and column cleanup succeed, or for an empty query.
            DataReadyType ready = DataReadyType.Error;
            // A released instance only reports; it never contacts a server.
            if (_isValid == false)
            {
                OnDataReady(true, null, null, ready);
                yield break;
            }
            // The OnDataReady override forwards only while State is Filtering and then sets Idle,
            // so this must be set before the paths below that should reach listeners.
            State = AlarmViewState.Filtering;
            if (!String.IsNullOrEmpty(Query))
            {
                // A null task means no server could even be asked, and that is treated the same as
                // no server found.
                Torleren.Platform.Tasks.ITask<IServerConnectorControlProxy> filterconnectprom = Connector.FindFirstAvailableServer();
                if (filterconnectprom == null)
                {
                    OnDataReady(true, null, null, ready);
                    yield break;
                }
                // Yielding suspends this iterator until the server lookup finishes; its result is
                // then read from Prop1.
                yield return filterconnectprom;
                // Checked again because the instance may have been released while the lookup was
                // pending.
                if (_isValid == false || filterconnectprom.Prop1 == null)
                {
                    OnDataReady(true, null, null, ready);
                    yield break;
                }
                IServerConnectorProxy server = filterconnectprom.Prop1;
                // The server's row limit wins. Regenerating rebuilds the selected fields and
                // tables as well. Example: a local limit of 1000 and a server limit of 500 give
                // TOP(500) whenever the filter asks for 0 rows or more than 500.
                if (server.QueryRowLimit != QueryRowLimit)
                {
                    QueryRowLimit = server.QueryRowLimit;
                    Query = GenerateQuery(Filter);
                }
                // The connection is borrowed from the server and must be returned with
                // PutOdbcConnection on every path once obtained.
                Torleren.Platform.Tasks.ITask<OdbcConnection> getOdbcConnection = server.GetOdbcConnection();
                if (getOdbcConnection != null)
                {
                    yield return getOdbcConnection;
                }

                // Covers release during the wait, a missing task and a missing connection. Any
                // connection actually obtained is handed back before the error is reported.
                if (_isValid == false || getOdbcConnection == null || getOdbcConnection.Prop1 == null)
                {
                    if (getOdbcConnection != null && getOdbcConnection.Prop1 != null)
                    {
                        Torleren.Platform.Tasks.ITask conntask = server.PutOdbcConnection(getOdbcConnection.Prop1);
                        if (conntask != null)
                        {
                            conntask.Enqueue();
                        }
                    }
                    OnDataReady(true, null, null, ready);
                    yield break;
                }

                // The culture is switched outside the try block and restored in its finally block,
                // so the fill and FormatTable run under DefaultLocaleId when it is set.
                CultureInfo originalInfo = Thread.CurrentThread.CurrentCulture;
                if ((DefaultLocaleId > 0) && (Thread.CurrentThread.CurrentCulture.LCID != DefaultLocaleId))
                {
                    Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo(DefaultLocaleId);
                }

                OdbcConnection conn = getOdbcConnection.Prop1;
                try
                {
                    // A borrowed connection may already be open; only a closed one is opened and
                    // logged.
                    if (conn.State != ConnectionState.Open)
                    {
                        conn.Open();

                        Logger.Write(string.Format("Opened an ODBC connection to server {0}", server.Name), 
                            40, 
                            TraceEventType.Verbose, 
                            "ConnectionManager");
                    }

                    using (OdbcCommand command = new OdbcCommand(this.Query, conn))
                    {
                        using (OdbcDataAdapter adapter = new OdbcDataAdapter(command))
                        {
                            // Fill adds one column per alias in the SELECT, including the "_upper"
                            // sort copies and the numbered aliases that the loop below and
                            // FormatTable remove.
                            adapter.Fill(Table);

                            // remove columns
                            int tableColCount = Table.Columns.Count;
                            // The loop walks backwards so that RemoveAt does not shift columns
                            // that have not been checked yet. The match ignores case, so column
                            // names containing "_upper" in any case are dropped.
                            for (int columnNdx = tableColCount - 1; columnNdx >= 0; columnNdx--)
                            {
                                DataColumn column = Table.Columns[columnNdx];
                                if (column.ColumnName.IndexOf(UpperFieldSuffix, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    Table.Columns.RemoveAt(columnNdx);
                                }
                            }
                            // Set before FormatTable. If FormatTable throws an ODBC or constraint
                            // exception, ClearData therefore receives UpdatedData rather than
                            // Error.
                            ready = DataReadyType.UpdatedData;
                            // Removes the extra numbered columns for fields found in several
                            // tables, then writes the cluster name and string formatting into each
                            // row.
                            FormatTable(Table);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The log entry carries the full SQL text, so a failing query can be read back
                    // from the log.
                    Logger.Write(
                        "Exception", 
                        "An error occurred whilst refreshing data with {0}: {1}", 
                        0, 
                        TraceEventType.Error, 
                        "ConnectionManager", 
                        new object[] { this.Query, ex.ToString() });

                    // close the connection in case this caused the error
                    conn.Close();

                    // clear the data when we see an ODBC exception or constraint exception
                    if (ex is OdbcException || ex is ConstraintException)
                    {
                        // ODBC and constraint failures end the refresh here without calling
                        // OnDataReady. The data is cleared and the instance is queued for Release.
                        this.ClearData(ready);

                        // we are no longer valid: the data could be stale
                        Release().Enqueue();
                        yield break;
                    }
                    else
                    {
                        // Other exceptions propagate out of the iterator. The finally block still
                        // returns the connection and restores the culture.
                        throw;
                    }
                }
                finally
                {
                    // Runs on success, on the catch block's yield break and on a rethrow. The
                    // connection goes back to the server even after the catch block closed it.
                    Torleren.Platform.Tasks.ITask puttask = server.PutOdbcConnection(conn);
                    if (puttask != null)
                    {
                        puttask.Enqueue();
                    }
                    // Compares by LCID so the culture is reassigned only when the earlier switch
                    // changed it.
                    if (Thread.CurrentThread.CurrentCulture.LCID != originalInfo.LCID)
                    {
                        Thread.CurrentThread.CurrentCulture = originalInfo;
                    }
                }
            }
            else
            {
                // An empty query counts as a successful empty result: the table is cleared with
                // UpdatedData and no OnDataReady call is made.
                ready = DataReadyType.UpdatedData;

                ClearData(ready);

                Logger.Write("", "Query is empty", 0, TraceEventType.Warning, "ConnectionManager");

                yield break; // table is empty.
            }

            // Reached only after a successful fill; the override forwards this once and moves
            // State back to Idle.
            OnDataReady(true, null, null, ready);
        }

        /// <summary>
        /// Runs the base filter step first and then rebuilds the field dictionary and the query
        /// from this.Filter, not from originalFilter. If the filter's key rows target other
        /// clusters only, Query stays null so that the next refresh clears the data.
        /// </summary>
        protected override IEnumerator<Torleren.Platform.Tasks.ITask> SetFilterTask(Torleren.Platform.Tasks.IterativeTask parentTask, IAlarmFilter originalFilter, int cookie)
        {
            LoggingHelper.WriteLog(
                    LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"),
                    LoggingHelper.FormattedMethodName("DataAccess.SetFilter"),
                    LoggedInternals(),
                    FormatHelper.Create(" filter=({0}:{1})", (originalFilter != null) ? originalFilter.Type : (FilterType)(-1), (originalFilter != null) ? originalFilter.RowFiltersAsString : "<null>"));
            // A released instance ignores filter changes entirely, including the base step.
            if (_isValid == false)
            {
                yield break;
            }
            // Wrapping the base iterator in its own IterativeTask lets this method wait for it
            // with a single yield.
            Torleren.Platform.Tasks.IterativeTask task = new Torleren.Platform.Tasks.IterativeTask(TaskQueue, (t) => base.SetFilterTask(parentTask, originalFilter, cookie));
            yield return task;
            if (_isValid)
            {
                // Cleared first so that a filter not aimed at this cluster leaves no stale SQL
                // behind.
                this.Query = null;
                // The filter type may have changed, so the dictionary must be swapped before
                // GenerateQuery resolves any field names.
                this.InitializeDictionary(this.Filter);
                if (this.IsClusterTargeted(this.Filter))
                {
                    this.Query = this.GenerateQuery(this.Filter);
                }
            }
        }

        /// <summary>
        /// SelectField gives the second and later tables of a field the aliases name1, name2 and so
        /// on. Only the first column is kept. Example: a field with tables [A, B] is fetched as X
        /// and X1, and X1 is removed here. Columns.Remove throws when a name is absent, so this
        /// relies on the current Query having selected those aliases.
        /// </summary>
        protected override void FormatTable(DataTable table)
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"),
                LoggingHelper.FormattedMethodName("DataAccess.FormatTable"),
                LoggedInternals());

            // remove extra columns we added for joins
            IEnumerable<DataPath> selectedFields = from selectedField in SelectedFields.Values.Cast<DataPath>()
                                                   where selectedField != null
                                                   select selectedField;
            foreach (DataPath sField in selectedFields)
            {
                for (int i = 1; i < sField.CSTableNames.Count; i++)
                {
                    DataColumnCollection cols = null;
                    cols = table.Columns;
                    cols.Remove(sField.CSFieldName + i.ToString(CultureInfo.InvariantCulture));
                }
            }
            // Row formatting runs after the column removal, so FormatRowValues only sees the kept
            // columns.
            foreach (DataRow row in table.AsEnumerable())
            {
                FormatRowValues(row);
            }
        }

        /// <summary>
        /// Gates notifications: only the first call after State became Filtering reaches the base
        /// class. Calls made while Idle are dropped without effect.
        /// </summary>
        protected override void OnDataReady(bool isRefresh, IEnumerable<DataRow> updatedEvents, IEnumerable<DataRow> removedEvents, DataReadyType ready)
        {
            if (State == AlarmViewState.Filtering)
            {
                State = AlarmViewState.Idle;
                base.OnDataReady(isRefresh, updatedEvents, removedEvents, ready);
            }
        }

        /// <summary>
        /// The CLUSTER column is written for every row. This class skips selecting CLUSTER when a
        /// cluster name is known, so the table must already provide that column. Only string fields
        /// are rewritten.
        /// </summary>
        internal void FormatRowValues(DataRow row)
        {
            if ((row != null) && (row.Table != null))
            {
                row["CLUSTER"] = ClusterName;

                foreach (string fieldName in SelectedFields.Keys)
                {
                    DataPath selectField = SelectedFields[fieldName] as DataPath;
                    if (selectField != null)
                    {
                        switch (selectField.Type)
                        {
                            case TypeCode.String:
                                {
                                    // DBNull and non-string values give null here and are left
                                    // untouched.
                                    string value = row[fieldName] as string;
                                    if (!String.IsNullOrWhiteSpace(value))
                                    {
                                        bool changed = false;
                                        // Normalize reports through the ref flag whether it
                                        // altered the text.
                                        value = Normalize(value, ref changed);
                                        // The prefix is set only on the clone SelectField makes
                                        // for TAGEX. Example: cluster "C1" and value "T5" become
                                        // "C1.T5".
                                        if (!String.IsNullOrWhiteSpace(value) && !string.IsNullOrEmpty(selectField.Prefix))
                                        {
                                            value = selectField.Prefix + value;
                                            changed = true;
                                        }

                                        // Writing back only changed values avoids marking
                                        // unchanged rows as modified.
                                        if (changed)
                                        {
                                            row[fieldName] = value;
                                        }
                                    }
                                    break;
                                }
                            default:
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lookup is case-insensitive because dictionary keys are stored upper-case. An unknown
        /// name returns null, so callers such as KeyExpr that dereference the result need every
        /// name to be in the active dictionary.
        /// </summary>
        internal DataPath GetDataPath(string cifield)
        {
            IFieldDescriptor result = null;
            _translateField.TryGetValue(cifield.ToUpperInvariant(), out result);
            return result as DataPath;
        }

        /// <summary>
        /// Builds the FROM clause. With more than one table, the caller's list is reordered in
        /// place by PrioritizeTables. The first table's Id column is then the join key for every
        /// table that has no special join rule.
        /// </summary>
        internal static string FromTable(List<string> tables, FilterType type)
        {
            string from = "FROM ";
            if (tables.Count > 1)
            {
                // Example: [DTAlarmSummary, CIAlarmObject] stays in that order. JoinTables then
                // yields "(DTAlarmSummary INNER JOIN CIAlarmObject ON <key
                // name>=CIAlarmObject.Id)", where the key name comes from the DataPath built
                // below.
                PrioritizeTables(tables);
                IEnumerator<string> tableEnum = tables.GetEnumerator();
                tableEnum.Reset();
                DataPath keyField = new DataPath(tables[0], "Id", TypeCode.Int32, false);
                from += JoinTables(String.Empty, keyField, tableEnum);
            }
            else if (tables.Count == 1)
            {
                // The Count is already 1 here, so the fallback name in this expression is never
                // used.
                from += tables.Count > 0 ? tables[0] : "CIAlarmObject";
            }
            else
            {
                // With no tables at all, the default table for the filter type is used on its own.
                from += DefaultTable(type);
            }
            return from;
        }

        /// <summary>
        /// Sorts the names and then moves each name in TableJoinPriorities to the next front slot,
        /// in priority order. Example: [DTAlarmType, CIAlarmObject, DTAlarmSummary] sorts to
        /// [CIAlarmObject, DTAlarmSummary, DTAlarmType] and ends as [DTAlarmSummary, CIAlarmObject,
        /// DTAlarmType]. A duplicated name has only its first copy moved.
        /// </summary>
        internal static void PrioritizeTables(List<string> tables)
        {
            int tableCount = tables.Count;
            tables.Sort();

            if (TableJoinPriorities != null)
            {
                int insertIndex = 0;
                foreach (string priority in TableJoinPriorities)
                {
                    // The search starts at insertIndex so that names already placed are never
                    // moved again. tableCount stays valid because RemoveAt and Insert keep the
                    // count unchanged.
                    for (int i = insertIndex; i < tableCount; ++i)
                    {
                        string tableName = tables[i];
                        if (priority == tableName)
                        {
                            if (i > insertIndex)
                            {
                                tables.RemoveAt(i);
                                tables.Insert(insertIndex, tableName);
                            }
                            ++insertIndex;
                            // Assigning tableCount ends the inner loop once the priority name has
                            // been placed.
                            i = tableCount;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the select tuples for one client field name and adds its tables to the list. It
        /// returns null when the field is already selected, for CLUSTER with a known cluster, and
        /// for some expressions. Pseudo fields become SQL expressions; everything else is resolved
        /// through the active dictionary.
        /// </summary>
        internal List<Tuple<string, string>> SelectField(string field, List<string> tables, string cluster, bool isOrderedBy, FilterType type)
        {
            List<Tuple<string, string>> select = null;
            if (SelectedFields != null)
            {
                // Trimming and upper-casing make " tag " and "TAG" the same field for every check
                // below.
                string cifield = field.Trim().ToUpperInvariant();
                if (IsFieldSelected(cifield) == false)
                {
                    if ((cifield == "CLUSTER".ToUpperInvariant()) && (!string.IsNullOrEmpty(cluster)))
                    {
                        // the cluster column is filled in from the cluster name, not selected from the database
                    }
                    else if (cifield == "ACTIVE".ToUpperInvariant())
                    {
                        select = SelectFieldActive(tables, type);
                    }
                    else if (cifield == "ACKNOWLEDGED".ToUpperInvariant())
                    {
                        select = SelectFieldAcknowledged(tables, type);
                    }
                    else if (cifield == "DISABLED".ToUpperInvariant())
                    {
                        select = SelectFieldDisabled(tables, type);
                    }
                    else if (cifield == "STATEBITS".ToUpperInvariant())
                    {
                        select = SelectFieldStateBits(tables, type);
                    }
                    else if (cifield == "ISALARMSTATE".ToUpperInvariant())
                    {
                        select = SelectFieldIsAlarmState(tables, type);
                    }
                    else if (type == FilterType.CAE && cifield == "STATEDESC".ToUpperInvariant())
                    {
                        select = SelectFieldStateDesc(tables, type, isOrderedBy);
                    }
                    else
                    {
                        // An unknown name gives a null DataPath, and the overload then returns an
                        // empty list.
                        select = SelectField(GetDataPath(cifield), cifield, tables, cluster, isOrderedBy);
                    }
                }
            }
            return select;
        }

        /// <summary>
        /// Each filter type keeps the state numeric in a different column. The expression is TRUE
        /// when the low 4 bits equal 1, when they are 8 or more, or when bit 2048 is set. Example:
        /// 265 gives MOD(265,16)=9, which is 8 or more, so the field is TRUE.
        /// </summary>
        private List<Tuple<string, string>> SelectFieldActive(List<string> tables, FilterType type)
        {
            string[] tablesInExpression;
            string targettable;
            switch (type)
            {
                case FilterType.SOE:
                    targettable = "CDBEventJournal.CustomNumericField2";
                    tablesInExpression = new string[] { "CDBEventJournal" };
                    break;
                case FilterType.CAE:
                    targettable = "DTAlarmSummary.StateNumeric";
                    tablesInExpression = new string[] { "DTAlarmSummary" };
                    break;
                default:
                    targettable = "CIAlarmObject.StateNumeric";
                    tablesInExpression = new string[] { "CIAlarmObject" };
                    break;
            }

            // ToString("d") writes the flag values as decimals (1, 8 and 2048), and the expression
            // treats value/2048 as integer division to test that bit.
            string active = "(CASE WHEN MOD(" + targettable + ", 16)=" + (StateNumericValue.DigOn).ToString("d") +
                " OR MOD(" + targettable + ", 16)>=" + (StateNumericValue.AnaOnFirst).ToString("d") +
                " OR MOD(" + targettable + "/" + (StateNumericValue.MultiDigOn).ToString("d") + ", 2)=1" +
                " THEN TRUE ELSE FALSE END)";

            // SelectExpression records the pseudo field and adds its table, so the FROM clause
            // will contain the table the expression reads.
            return SelectExpression(
                active,
                new DataPath(String.Empty, "ACTIVE", TypeCode.Boolean, false),
                "ACTIVE",
                tablesInExpression,
                tables,
                false);
        }

        /// <summary>
        /// The field is FALSE when bit 256 is set. Example: 257/256=1 and MOD(1,2)=1 give FALSE,
        /// while 1/256=0 gives TRUE. For SOE, a value of exactly 0 is also FALSE.
        /// </summary>
        private List<Tuple<string, string>> SelectFieldAcknowledged(List<string> tables, FilterType type)
        {
            string[] tablesInExpression;
            string targettable;
            string acksel;
            switch (type)
            {
                case FilterType.SOE:
                    // check the unack bit is set - note default StateNumeric is 0 so we need and extra check
                    targettable = "CDBEventJournal.CustomNumericField2";
                    tablesInExpression = new string[] { "CDBEventJournal" };
                    acksel = "(CASE WHEN MOD(" + targettable + "/" + (StateNumericValue.Unack).ToString("d") + ", 2)=1" +
                        " OR " + targettable + "=0 THEN false ELSE true END)";
                    break;
                case FilterType.CAE:
                    targettable = "DTAlarmSummary.StateNumeric";
                    tablesInExpression = new string[] { "DTAlarmSummary" };
                    acksel = "(CASE WHEN MOD(" + targettable + "/" + (StateNumericValue.Unack).ToString("d") + ", 2)=1" +
                        " THEN false ELSE true END)";
                    break;
                default:
                    // check StateNumeric unack bit
                    targettable = "CIAlarmObject.StateNumeric";
                    tablesInExpression = new string[] { "CIAlarmObject" };
                    acksel = "(CASE WHEN MOD(" + targettable + "/" + (StateNumericValue.Unack).ToString("d") + ", 2)=1" +
                        " THEN false ELSE true END)";
                    break;
            }

            return SelectExpression(
                acksel,
                new DataPath(String.Empty, "ACKNOWLEDGED", TypeCode.Boolean, false),
                "ACKNOWLEDGED",
                tablesInExpression,
                tables,
                false);
        }

        /// <summary>
        /// The disabled bit is 512 and is cast to a boolean. Example: 513/512=1 is TRUE. Config and
        /// CIDistinct filters read the AlarmDisabled column directly instead of a bit.
        /// </summary>
        private List<Tuple<string, string>> SelectFieldDisabled(List<string> tables, FilterType type)
        {
            string checktable = null;
            string[] tablesInExpression = null;
            string disabled = null;
            switch (type)
            {
                case FilterType.SOE:
                    checktable = "CDBEventJournal.CustomNumericField2";
                    tablesInExpression = new string[] { "CDBEventJournal" };
                    disabled = "CAST (Mod(" + checktable + "/" + (StateNumericValue.Disabled).ToString("d") + ", 2) AS BOOL)";
                    break;
                case FilterType.CAE:
                    checktable = "DTAlarmSummary.StateNumeric";
                    tablesInExpression = new string[] { "DTAlarmSummary" };
                    disabled = "CAST (Mod(" + checktable + "/" + (StateNumericValue.Disabled).ToString("d") + ", 2) AS BOOL)";
                    break;
                case FilterType.Config:
                case FilterType.CIDistinct:
                    // use alarm disabled not disabled config
                    checktable = "CIAlarmObject.AlarmDisabled";
                    tablesInExpression = new string[] { "CIAlarmObject" };
                    disabled = checktable;
                    break;
                default:
                    checktable = "CIAlarmObject.StateNumeric";
                    tablesInExpression = new string[] { "CIAlarmObject" };
                    disabled = "CAST (Mod(" + checktable + "/" + (StateNumericValue.Disabled).ToString("d") + ", 2) AS BOOL)";
                    break;
            }

            return SelectExpression(
                disabled,
                new DataPath(String.Empty, "DISABLED", TypeCode.Boolean, false),
                "DISABLED",
                tablesInExpression,
                tables,
                false);
        }

        /// <summary>
        /// Yields the low 4 bits of the state value. Example: 265 gives 9. The alias is typed
        /// Int16.
        /// </summary>
        private List<Tuple<string, string>> SelectFieldStateBits(List<string> tables, FilterType type)
        {
            string[] tablesInExpression;
            string targettable;
            switch (type)
            {
                case FilterType.SOE:
                    // get the state bits from the state numeric
                    targettable = "CDBEventJournal.CustomNumericField2";
                    tablesInExpression = new string[] { "CDBEventJournal" };
                    break;
                case FilterType.CAE:
                    targettable = "DTAlarmSummary.StateNumeric";
                    tablesInExpression = new string[] { "DTAlarmSummary" };
                    break;
                default:
                    // get the state bits from the state numeric
                    targettable = "CIAlarmObject.StateNumeric";
                    tablesInExpression = new string[] { "CIAlarmObject" };
                    break;
            }

            return SelectExpression(
                "MOD(" + targettable + ", 16)",
                new DataPath(String.Empty, "STATEBITS", TypeCode.Int16, false),
                "STATEBITS",
                tablesInExpression,
                tables,
                false);
        }

        /// <summary>
        /// For SOE, bits 4 to 7 of the state value decide the result: x/16 MOD 16 is cast to a
        /// boolean. Example: 17/16=1 gives a non-zero result, while 5/16=0 gives zero. Every other
        /// filter type selects the constant TRUE.
        /// </summary>
        private List<Tuple<string, string>> SelectFieldIsAlarmState(List<string> tables, FilterType type)
        {
            string sel;
            string[] tablesInExpression;
            switch (type)
            {
                // for soe filters, check the event flag
                case FilterType.SOE:
                    tablesInExpression = new string[] { "CDBEventJournal" };
                    string isevent = (StateNumericValue.EventState).ToString("d");
                    // EventState is 16, so the text is both the divisor and the modulus; the
                    // expression isolates all four bits, not just one.
                    sel = "CAST (Mod(" + tablesInExpression[0] + ".CustomNumericField2" + "/" + isevent + ", " + isevent + ") AS BOOL)";
                    break;
                case FilterType.CAE:
                    tablesInExpression = new string[] { "DTAlarmSummary" };
                    sel = "TRUE";
                    break;
                default:
                    tablesInExpression = new string[] { "CIAlarmObject" };
                    sel = "TRUE";
                    break;
            }

            return SelectExpression(
                sel,
                new DataPath(String.Empty, "ISALARMSTATE", TypeCode.Boolean, false),
                "ISALARMSTATE",
                tablesInExpression,
                tables,
                false);
        }

        /// <summary>
        /// CAE only. The low 4 bits of the state value index the StateDescriptions array when they
        /// are below 8, and the CASE has no ELSE, so other values give NULL. Example: 3 selects
        /// StateDescriptions[3], while 9 gives NULL.
        /// </summary>
        private List<Tuple<string, string>> SelectFieldStateDesc(List<string> tables, FilterType type, bool isOrderedBy)
        {
            string targettable;
            string[] tablesInExpression;
            switch (type)
            {
                case FilterType.CAE:
                    targettable = "DTAlarmSummary.StateNumeric";
                    tablesInExpression = new string[] { "DTAlarmSummary" };
                    break;
                default:
                    // Callers receive null for any non-CAE type.
                    return null;
            }

            string expr = string.Format("(CASE WHEN MOD({0}, 16) < 8 THEN {1}[MOD({0}, 16)] END)", targettable, "CIMultiStateDigAlarm.StateDescriptions");
            // CIAlarmObject and CIMultiStateDigAlarm are added to the tables, so the join brings
            // in the array the expression indexes.
            return SelectExpression(
                expr,
                new DataPath(string.Empty, "STATEDESC", TypeCode.String, false),
                "STATEDESC",
                new string[] { tablesInExpression[0], "CIAlarmObject", "CIMultiStateDigAlarm" },
                tables,
                isOrderedBy);
        }

        /// <summary>
        /// Clamps the filter's row count to QueryRowLimit. Example: with a limit of 500, inputs 0
        /// and 2000 both give "SELECT TOP(500) " and 100 gives TOP(100). The trailing space lets
        /// the field list follow directly.
        /// </summary>
        internal string SelectTOP(int maxrows)
        {
            if ((maxrows <= 0) || (maxrows > QueryRowLimit))
            {
                maxrows = QueryRowLimit;
            }
            return string.Format("{0} {1}({2}) ", DataAccess.SqlSelect, DataAccess.SqlTop, maxrows.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Example: "NAME" becomes "NAME_upper", the alias SelectField gives the UPPER(...) copy of
        /// a sorted string column.
        /// </summary>
        internal static string FieldNameToUpperAlias(string fieldName)
        {
            return fieldName + UpperFieldSuffix;
        }

        /// <summary>
        /// Returns one ORDER BY item, or an empty string for CLUSTER, which has no database column.
        /// String fields with a table sort by their upper-case alias. Example: NAME descending
        /// gives "NAME_upper DESC ". Unknown names are returned unchanged.
        /// </summary>
        internal string OrderByField(KeyValuePair<string, SortingDirection> order, List<string> tables)
        {
            if (order.Key.Equals("CLUSTER", StringComparison.InvariantCultureIgnoreCase))
            {
                return "";
            }
            DataPath path = GetDataPath(order.Key);
            if (path != null)
            {
                // e.g. "test ASC" or "test DESC"
                StringBuilder orderkey = new StringBuilder();

                // normalise case for string fields
                orderkey.Append((path.Type == TypeCode.String && path.HasTable) ? FieldNameToUpperAlias(order.Key) : order.Key);

                orderkey.Append(' ');
                if (order.Value == SortingDirection.Descending)
                {
                    orderkey.Append(DataAccess.SqlDescending);
                    orderkey.Append(' ');
                }
                // The field's tables are added so that the join contains every table the sort
                // column comes from.
                if (tables != null)
                {
                    foreach (string tableName in path.CSTableNames)
                    {
                        if (tables.Find(s => s == tableName) == null)
                        {
                            tables.Add(tableName);
                        }
                    }
                }

                return orderkey.ToString();
            }
            // e.g. "test"
            return order.Key;
        }

        /// <summary>
        /// Parses the filter's row filter into SQL through the active dictionary. It adds each
        /// table named by a used database field and, for SOE filters without key rows, appends a
        /// default time bound. Both out sets stay null when there is no row filter.
        /// </summary>
        internal string WhereClause(IAlarmFilter filter, List<string> tables, out HashSet<string> usedDatabaseFields, out HashSet<string> usedClientFields)
        {
            string whereexpr = String.Empty;
            usedDatabaseFields = null;
            usedClientFields = null;

            if (!string.IsNullOrWhiteSpace(filter.ParsedRowFilter))
            {
                IFilterParser parser = new DataAccessFilterParser(_translateField, "TAG", ClusterName, filter.Type);
                AlarmError parseres = parser.Parse(filter.ParsedRowFilter, out usedDatabaseFields, out usedClientFields, out whereexpr);
                if (parseres == AlarmError.NoError && !string.IsNullOrWhiteSpace(whereexpr))
                {
                    if (tables != null && usedDatabaseFields != null)
                    {
                        foreach (String fld in usedDatabaseFields)
                        {
                            // Example: "CIAlarmObject.DisplayName" gives "CIAlarmObject", the
                            // table that must join into FROM.
                            string[] flds = fld.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                            if (flds != null && flds.Length > 0)
                            {
                                string tablename = flds[0];
                                // List.Find returns null when a name is absent, so each table is
                                // added only once.
                                if (tables.Find(s => s == tablename) == null)
                                {
                                    tables.Add(tablename);
                                }
                            }
                        }
                    }
                }
            }

            // take this opportunity to add in the default time range for cluster soe queries
            if ((filter.Type == FilterType.SOE) && (DefaultSoeTimeRangeDays > 0) && (filter.Keys == null))
            {
                // only add the time clause if no time clause was specified by the user
                if ((usedClientFields == null) || (usedClientFields.Contains("RECORDTIME") == false))
                {
                    DateTime stampDays = DateTime.UtcNow;
                    // Example: with 7 days, the bound is the current UTC time minus 7 days. It is
                    // written in ODBC {TS '...'} escape form with seven fractional digits and the
                    // invariant culture.
                    string stamp = stampDays.Subtract(new TimeSpan(DefaultSoeTimeRangeDays, 0, 0, 0)).ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
                    string toadd = string.Format("{0} > {{TS '{1}'}}", "RECORDTIME", stamp);
                    // An existing expression is wrapped in parentheses so that its own OR terms
                    // stay grouped before the AND.
                    whereexpr = !string.IsNullOrEmpty(whereexpr) ? string.Format("({0}) AND {1}", whereexpr, toadd) : toadd;
                }
            }

            return whereexpr;
        }

        /// <summary>
        /// Recursive, one table per call. The first non-blank table becomes the base, and each
        /// later table wraps the text so far as "(current JOIN table ON condition)". Only a join
        /// whose left side is exactly DTAlarmSummary is INNER; all others are LEFT OUTER. The
        /// lookup tables join on bits computed from whichever state column matches the key field's
        /// table.
        /// </summary>
        internal static string JoinTables(string currentjoin, DataPath keyfield, IEnumerator<string> tables)
        {
            string jointables = currentjoin;
            if (keyfield == null)
            {
                throw new AlarmModelException("keyfield", AlarmError.InvalidArguments);
            }
            // The enumerator is shared across the recursion, so each MoveNext consumes a table for
            // every later call.
            if (tables != null && tables.MoveNext())
            {
                if (!String.IsNullOrWhiteSpace(tables.Current))
                {
                    // The first table becomes the base text, with no join yet.
                    if (string.IsNullOrWhiteSpace(currentjoin))
                    {
                        return JoinTables(tables.Current, keyfield, tables);
                    }
                    // Only the second table, and only when the first is DTAlarmSummary, gets an
                    // INNER join, because later join text always starts with a parenthesis.
                    string outerinner = (currentjoin == "DTAlarmSummary") ? DataAccess.SqlInnerJoin : DataAccess.SqlLeftOuterJoin;
                    // When the left side already contains CDBEventJournal, the summary is matched
                    // to the event row by InvariantRecordId instead of the key column.
                    if ((tables.Current == "DTAlarmSummary") && (currentjoin.Contains("CDBEventJournal")))
                    {
                        // special case: join this table with the Event table
                        jointables = JoinTables(
                            "(" + currentjoin + outerinner + tables.Current +
                            " ON CDBEventJournal.InvariantRecordId=" + tables.Current + ".InvariantRecordId)",
                            keyfield,
                            tables);
                    }
                    else if (tables.Current == "DTAlarmState")
                    {
                        // StateNumeric column name could differ depending on table being joined
                        currentjoin = "(" + currentjoin + outerinner + tables.Current + " ON";
                        // The key field's name tells which base table is in use, and with it which
                        // column holds the state value.
                        if (keyfield.Name.StartsWith("DTAlarmSummary"))
                        {
                            currentjoin += " MOD(DTAlarmSummary.StateNumeric,16)=";
                        }
                        else if (keyfield.Name.StartsWith("CDBEventJournal"))
                        {
                            currentjoin += " MOD(CDBEventJournal.CustomNumericField2,16)=";
                        }
                        else
                        {
                            currentjoin += " MOD(CIAlarmObject.StateNumeric,16)=";
                        }
                        currentjoin += "DTAlarmState.StateBits)";
                        jointables = JoinTables(currentjoin, keyfield, tables);
                    }
                    else if (tables.Current == "DTAlarmSumState")
                    {
                        // only join this table with the Summary table or Event table
                        if (keyfield.Name.StartsWith("DTAlarmSummary")
                            || keyfield.Name.StartsWith("CDBEventJournal"))
                        {
                            // Joins on the low 4 bits of SumState. When the key field is neither
                            // summary nor event, no recursive call is made, so this table and any
                            // still left in the enumerator are not joined.
                            currentjoin = "(" + currentjoin + outerinner + tables.Current +
                                " ON MOD(DTAlarmSummary.SumState,16)=" + tables.Current + ".StateBits)";
                            jointables = JoinTables(currentjoin, keyfield, tables);
                        }
                    }
                    else if (tables.Current == "DTAlarmLogState")
                    {
                        currentjoin = "(" + currentjoin + outerinner + tables.Current + " ON";
                        string navailfield = String.Empty;
                        // StateNumeric column name could differ depending on table being joined
                        if (keyfield.Name.StartsWith("DTAlarmSummary"))
                        {
                            navailfield = "DTAlarmSummary.StateNumeric";
                        }
                        else if (keyfield.Name.StartsWith("CDBEventJournal"))
                        {
                            navailfield = "CDBEventJournal.CustomNumericField2";
                        }
                        else
                        {
                            navailfield = "CIAlarmObject.StateNumeric";
                        }
                        // If bits 4 to 7 equal 10, the low 4 bits are matched; otherwise bits 4 to
                        // 7 are kept in place with the low bits cleared. Example: 163 (163/16=10)
                        // matches StateBits 3, while 37 (37/16=2) matches 32.
                        currentjoin += string.Format(
                            " (CASE WHEN MOD({0}/16,16)=10 THEN MOD({0}, 16) ELSE MOD((({0}/16)*16),256) END)={1}.StateBits)",
                            navailfield, "DTAlarmLogState");
                        jointables = JoinTables(currentjoin, keyfield, tables);
                    }
                    else if (tables.Current == "DTTimeQuality")
                    {
                        // TimeQuality column name could differ depending on table being joined
                        string mappedField = String.Empty;
                        if (keyfield.Name.StartsWith("CDBEventJournal"))
                        {
                            // Dividing by 256 drops the low 8 bits. Example: a value of 773
                            // matches TimeQuality 3.
                            mappedField = "CDBEventJournal.CustomNumericField3 / 256 =";
                        }
                        else if (keyfield.Name.StartsWith("CIAlarmObject"))
                        {
                            mappedField = "CIAlarmObject.Quality / 256 =";
                        }
                        jointables = JoinTables("(" + currentjoin + outerinner + tables.Current + " ON " +
                            mappedField + tables.Current + ".TimeQuality)", keyfield, tables);
                    }
                    else if (tables.Current == "DTAlarmType")
                    {
                        // StateNumeric column name could differ depending on table being joined
                        string prefix;
                        if (keyfield.Name.StartsWith("DTAlarmSummary"))
                        {
                            prefix = "DTAlarmSummary.StateNumeric";
                        }
                        else if (keyfield.Name.StartsWith("CDBEventJournal"))
                        {
                            prefix = "CDBEventJournal.CustomNumericField2";
                        }
                        else
                        {
                            prefix = "CIAlarmObject.StateNumeric";
                        }

                        string typefield = "DTAlarmType.TypeBits";

                        // The first test needs a positive state value. The second keeps bits 8 and
                        // 9. Example: 513 gives Mod(513,1024)-Mod(513,256)=512, which matches a
                        // TypeBits of 512.
                        string match = string.Format(
                            " ({0} + {1} > {1}) AND (Mod({0}, 1024) - Mod({0}, 256) = {1})",
                            prefix, typefield);
                        currentjoin = "(" + currentjoin + outerinner + tables.Current + " ON" + match + ")";
                        jointables = JoinTables(currentjoin, keyfield, tables);
                    }
                    else
                    {
                        // The default join pairs the key field with the same-named column of the
                        // new table, for example the Id of each table when FromTable built the
                        // key.
                        jointables = JoinTables("(" + currentjoin + outerinner + tables.Current + " ON " + keyfield.Name + "=" + tables.Current + "." + keyfield.CSFieldName + ")", keyfield, tables);
                    }
                }
                else
                {
                    // A blank table name is skipped and the next one is tried with the same join
                    // text.
                    return JoinTables(currentjoin, keyfield, tables);
                }
            }
            return jointables;
        }

        /// <summary>
        /// ORs one parenthesised key match per key row belonging to clusterName. Example: two rows
        /// give "(K1=1 AND K2='a') OR (K1=2 AND K2='b')". CLUSTER is left out of the key fields
        /// because no database column holds it. Returns an empty string when no row matches.
        /// </summary>
        internal string KeyFilterExpr(IEnumerable<DataRow> keys, string clusterName, FilterType type)
        {
            StringBuilder query = new StringBuilder();
            if (keys != null)
            {
                string[] fields = (from field in AlarmFilterConstants.PrimaryKeysByType[type] where field != "CLUSTER" select field).ToArray();
                foreach (string keyExpr in from keyRow in keys where keyRow.Field<string>("CLUSTER") == clusterName select KeyExpr(keyRow, fields) into row where !string.IsNullOrEmpty(row) select row)
                {
                    if (query.Length > 0)
                    {
                        query.Append(" OR ");
                    }
                    query.AppendFormat("({0})", keyExpr);
                }
            }
            return query.ToString();
        }

        /// <summary>
        /// ANDs "field=value" for each key field, quoting values of string-typed fields and
        /// doubling embedded quotes. Example: a'b becomes TAG='a''b'. Every key field must be in
        /// the active dictionary, because a null DataPath is dereferenced. Other values are
        /// formatted by AppendFormat under the current culture.
        /// </summary>
        internal string KeyExpr(DataRow keyRow, string[] keyFields)
        {
            StringBuilder keyexpr = new StringBuilder();
            if (keyRow != null && keyRow.Table != null && keyFields != null)
            {
                foreach (string field in keyFields)
                {
                    if (keyexpr.Length > 0)
                    {
                        keyexpr.Append(" AND ");
                    }
                    DataPath path = GetDataPath(field);
                    string fmt = path.Type == TypeCode.String ? "{0}='{1}'" : "{0}={1}";
                    object value = keyRow[field];
                    string text = value as string;
                    if (path.Type == TypeCode.String && text != null)
                    {
                        value = text.Replace("'", "''");
                    }
                    keyexpr.AppendFormat(fmt, field, value);
                }
            }
            return keyexpr.ToString();
        }

        /// <summary>
        /// True when the filter has no key rows, or when at least one key row names this cluster.
        /// Example: keys for clusters A and B give a count of 0 on cluster C, so it returns false.
        /// </summary>
        internal bool IsClusterTargeted(IAlarmFilter filter)
        {
            int count = -1; // no filter so all clusters
            if ((filter != null) && (filter.Keys != null) && filter.Keys.Any())
            {
                // count the number of keys targeted at this cluster
                count = (from keyRow in filter.Keys where keyRow.Field<string>("CLUSTER") == Connector.ClusterName select keyRow).Count();
            }
            return !(count == 0);
        }

        /// <summary>
        /// Emits one (table.column, alias) pair per table of the field, with aliases name, name1,
        /// name2 and so on. Sorted string fields also get an UPPER copy. Example: a string X on
        /// tables T1 and T2 gives X, X_upper, X1 and X1_upper. FormatTable removes X1, and
        /// RefreshTasks removes both upper copies.
        /// </summary>
        private List<Tuple<string, string>> SelectField(DataPath field, string name, List<string> tables, string cluster, bool isOrderedBy)
        {
            List<Tuple<string, string>> selectionstrings = new List<Tuple<string, string>>();
            if (field != null)
            {
                int idx = 0;
                if (!IsFieldSelected(name))
                {
                    // loop over all possible tables for this field
                    foreach (string table in field.CSTableNames)
                    {
                        string tableColName = table + '.' + field.CSFieldName;
                        string columnName = name + ((idx > 0) ? idx.ToString(CultureInfo.InvariantCulture) : null);

                        selectionstrings.Add(Tuple.Create(tableColName, columnName));
                        if (isOrderedBy
                            && field.Type == TypeCode.String)
                        {
                            // if results are sorted on string data type, we need to sort using upper case
                            // Note: Generates something like "UPPER(CIAlarmObject.DisplayName) AS DisplayName_Upper"
                            selectionstrings.Add(Tuple.Create<string, string>(DataAccess.SqlUpper + DataAccess.SqlOpenBracket + tableColName + DataAccess.SqlCloseBracket, FieldNameToUpperAlias(columnName)));
                        }

                        if (tables.Find(s => s == table) == null)
                        {
                            tables.Add(table);
                        }
                        ++idx;
                    }
                    // we need to take a copy of the field in case we modify it
                    DataPath usedField = field.Clone();
                    if (name.ToUpperInvariant() == "TAGEX".ToUpperInvariant())
                    {
                        usedField.Prefix = cluster + ".";
                    }
                    this.AddField(usedField, name);
                }
            }

            return selectionstrings;
        }

        /// <summary>
        /// Select the given SQL expression.
        /// </summary>
        /// <param name="sqlExpression">Math or string expression to select e.g. CIAlarmObject.StateNumeric % 512</param>
        /// <param name="field">Pseude field structure to be added for use in order-by / where clauses</param>
        /// <param name="name">Name to be used</param>
        /// <param name="tablesInExpr">Tables used in the expression to be added for outer join tracking</param>
        /// <param name="tables">Existing select tables</param>
        /// <param name="isOrderedBy"><c>True</c> if the item is an "order by" sort</param>
        /// <returns>Normalised expression for DB select</returns>
        private List<Tuple<string, string>> SelectExpression(string sqlExpression, DataPath field, string name, string[] tablesInExpr = null, List<string> tables = null, bool isOrderedBy = false)
        {
            // Returns null rather than an empty list when the input is blank or the name is
            // already selected. A sorted string expression gets its UPPER copy placed before the
            // plain expression.
            List<Tuple<string, string>> tups = new List<Tuple<string, string>>();
            if (string.IsNullOrWhiteSpace(sqlExpression)
                || field == null
                || string.IsNullOrWhiteSpace(name)
                || IsFieldSelected(name))
            {
                return null;
            }
            // Recording the name first means any later request for it stops at IsFieldSelected.
            AddField(field, name);
            if (isOrderedBy && field.Type == TypeCode.String)
            {
                tups.Add(Tuple.Create<string, string>(DataAccess.SqlUpper + DataAccess.SqlOpenBracket + sqlExpression + DataAccess.SqlCloseBracket, FieldNameToUpperAlias(name)));
            }

            if (tablesInExpr != null)
            {
                foreach (string table in tablesInExpr)
                {
                    if (tables.Find(s => s == table) == null)
                    {
                        tables.Add(table);
                    }
                }
            }
            tups.Add(Tuple.Create(sqlExpression, name));
            return tups;
        }

        /// <summary>
        /// Picks the shared dictionary for the filter type. A null filter, and any type other than
        /// CAE or Config, use the SOE mapping.
        /// </summary>
        private void InitializeDictionary(IAlarmFilter filter)
        {
            CreateDictionary();
            if (filter != null)
            {
                switch (filter.Type)
                {
                    // full alarm info based on event summary and alarm objects
                    case FilterType.CAE:
                        this._translateField = _translateCAEField;
                        break;
                    case FilterType.SOE:
                        // join the event log with summary/alarm state for historical alarms
                        this._translateField = _translateSOEField;
                        break;
                    case FilterType.Config:
                        // alarm info based on alarm objects
                        this._translateField = _translateConfigField;
                        break;
                    default:
                        this._translateField = _translateSOEField;
                        break;
                }
            }
            else
            {
                this._translateField = _translateSOEField;
            }
        }

        /// <summary>
        /// Each static dictionary and the priority list is built on first use and then kept for the
        /// life of the process.
        /// </summary>
        private static void CreateDictionary()
        {
            if (_translateSOEField == null)
            {
                _translateSOEField = CreateDictionary(FilterType.SOE);
            }
            if (_translateConfigField == null)
            {
                _translateConfigField = CreateDictionary(FilterType.Config);
            }
            if (_translateCAEField == null)
            {
                _translateCAEField = CreateDictionary(FilterType.CAE);
            }
            if (TableJoinPriorities == null)
            {
                // These tables come first in this order, so FromTable's key field belongs to the
                // first of them that the query uses.
                TableJoinPriorities = new List<string>
                    {
                        "CDBEventJournal",
                        "DTAlarmSummary",
                        "CIAlarmObject"
                    };
            }
        }

        /// <summary>
        /// Adds the type-specific entries first and then the shared ones. Dictionary.Add throws on
        /// a repeated key, so a shared entry must never repeat a type-specific name.
        /// </summary>
        private static Dictionary<string, IFieldDescriptor> CreateDictionary(FilterType filterType)
        {
            var translate = new Dictionary<string, IFieldDescriptor>();

            switch (filterType)
            {
                case FilterType.CAE:
                    AddTranslation(translate, "SUMMARYID", new DataPath("DTAlarmSummary", "SummaryId", TypeCode.Int32, false));
                    AddTranslation(translate, "RECNO", new DataPath("CIAlarmObject", "Id", TypeCode.Int32, true));
                    AddTranslation(translate, "INVARIANTRECORDID", new DataPath("DTAlarmSummary", "InvariantRecordId", TypeCode.String, false));
                    AddTranslation(translate, "COMMENT", new DataPath("DTAlarmSummary", "NativeComment", TypeCode.String, false));
                    AddTranslation(translate, "ACTIVETIME", new DataPath("DTAlarmSummary", "OnTime", TypeCode.DateTime, false));
                    AddTranslation(translate, "OFFTIME", new DataPath("DTAlarmSummary", "OffTime", TypeCode.DateTime, false));
                    AddTranslation(translate, "ACKTIME", new DataPath("DTAlarmSummary", "AckTime", TypeCode.DateTime, false));
                    AddTranslation(translate, "DELTATIME", new DataPath("DTAlarmSummary", "Duration", TypeCode.Int32, false));
                    AddTranslation(translate, "USERNAME", new DataPath("DTAlarmSummary", "UserName", TypeCode.String, false));
                    AddTranslation(translate, "FULLNAME", new DataPath("DTAlarmSummary", "UserFullName", TypeCode.String, false));
                    AddTranslation(translate, "USERDESC", new DataPath("DTAlarmSummary", "UserDesc", TypeCode.String, false));
                    AddTranslation(translate, "USERLOCATION", new DataPath("DTAlarmSummary", "UserLocation", TypeCode.String, false));
                    AddTranslation(translate, "DESCRIPTION", new DataPath("DTAlarmSummary", "NativeSumDesc", TypeCode.String, false));
                    AddTranslation(translate, "NATIVE_COMMENT", new DataPath("DTAlarmSummary", "NativeComment", TypeCode.String, false));
                    AddTranslation(translate, "RECORDTIME", new DataPath("DTAlarmSummary", "OnTime", TypeCode.DateTime, false));
                    AddTranslation(translate, "VALUE", new DataPath("DTAlarmSummary", "Value", TypeCode.Single, false));
                    AddTranslation(translate, "SETPOINT", new DataPath("DTAlarmSummary", "SetPoint", TypeCode.Single, false));
                    AddTranslation(translate, "SUMSTATENUMERIC", new DataPath("DTAlarmSummary", "SumState", TypeCode.Int16, false));
                    AddTranslation(translate, "STATENUMERIC", new DataPath("DTAlarmSummary", "StateNumeric", TypeCode.Int16, false));
                    // this is a "calc" field not a raw database field so create a DatPath with no tables to indicate the field is generated e.g. "(CASE WHEN ...)"
                    AddTranslation(translate, "STATEDESC", new DataPath(string.Empty, "STATEDESC", TypeCode.String, false));
                    break;
                case FilterType.SOE:
                // Any type not listed, CIDistinct included, gets the SOE mapping.
                default:
                    AddTranslation(translate, "RECNO", new DataPath("CDBEventJournal", "Id", TypeCode.Int32, false));
                    AddTranslation(translate, "RECORDTIME", new DataPath("CDBEventJournal", "RecordTime", TypeCode.DateTime, false));
                    AddTranslation(translate, "RECORDID", new DataPath("CDBEventJournal", "RecordId", TypeCode.String, false));
                    AddTranslation(translate, "INVARIANTRECORDID", new DataPath("CDBEventJournal", "InvariantRecordId", TypeCode.String, false));
                    AddTranslation(translate, "RECEIPTTIME", new DataPath("CDBEventJournal", "ReceiptTime", TypeCode.DateTime, false));
                    AddTranslation(translate, "SOURCE", new DataPath("CDBEventJournal", "Source", TypeCode.String, false));
                    AddTranslation(translate, "MESSAGE", new DataPath("CDBEventJournal", "Message", TypeCode.String, false));
                    AddTranslation(translate, "DESCRIPTION", new DataPath("CDBEventJournal", "CustomStringField", TypeCode.String, false));
                    AddTranslation(translate, "COMMENT", new DataPath("DTAlarmSummary", "NativeComment", TypeCode.String, false));
                    AddTranslation(translate, "NATIVE_COMMENT", new DataPath("DTAlarmSummary", "NativeComment", TypeCode.String, false));
                    AddTranslation(translate, "USERNAME", new DataPath("CDBEventJournal", "User", TypeCode.String, false));
                    AddTranslation(translate, "USERLOCATION", new DataPath("CDBEventJournal", "ClientAddressDesc", TypeCode.String, false));
                    AddTranslation(translate, "COMMENTNO", new DataPath("CDBEventJournal", "CommentNo", TypeCode.Int32, false));
                    AddTranslation(translate, "SEQNO", new DataPath("CDBEventJournal", "SeqNo", TypeCode.Int32, false));
                    AddTranslation(translate, "CLASSIFICATION", new DataPath("CDBEventJournal", "Category", TypeCode.String, false));
                    AddTranslation(translate, "ACTIVETIME", new DataPath("DTAlarmSummary", "Ontime", TypeCode.DateTime, false));
                    AddTranslation(translate, "OFFTIME", new DataPath("DTAlarmSummary", "OffTime", TypeCode.DateTime, false));
                    AddTranslation(translate, "ACKTIME", new DataPath("DTAlarmSummary", "AckTime", TypeCode.DateTime, false));
                    AddTranslation(translate, "VALUE", new DataPath("DTAlarmSummary", "Value", TypeCode.Single, false));
                    AddTranslation(translate, "SETPOINT", new DataPath("DTAlarmSummary", "SetPoint", TypeCode.Single, false));
                    AddTranslation(translate, "OLDSTATEDESC", new DataPath("CIMultiStateDigAlarm", "OldStateDesc", TypeCode.String, true));
                    AddTranslation(translate, "STATEDESC", new DataPath("CIMultiStateDigAlarm", "CurrentStateDesc", TypeCode.String, false));
                    AddTranslation(translate, "DELTATIME", new DataPath("DTAlarmSummary", "Duration", TypeCode.Int32, true));
                    AddTranslation(translate, "STATENUMERIC", new DataPath("CDBEventJournal", "CustomNumericField2", TypeCode.Int16, false));
                    AddTranslation(translate, "STATE", new DataPath("DTAlarmState", "StateDesc", TypeCode.String, true));
                    AddTranslation(translate, "SUMSTATENUMERIC", new DataPath("DTAlarmSummary", "SumState", TypeCode.Int16, false));
                    AddTranslation(translate, "QUALITYNUMERIC", new DataPath("CDBEventJournal", "CustomNumericField3", TypeCode.UInt32, false));
                    break;
                case FilterType.Config:
                    AddTranslation(translate, "RECNO", new DataPath("CIAlarmObject", "Id", TypeCode.Int32, true));
                    AddTranslation(translate, "RECORDTIME", new DataPath("CIAlarmObject", "DisplayTime", TypeCode.DateTime, true));
                    AddTranslation(translate, "DESCRIPTION", new DataPath("CIAlarmObject", "Description", TypeCode.String, true));
                    AddTranslation(translate, "VALUE", new DataPath("CIAnalogAlarm", "Value", TypeCode.Single, true));
                    AddTranslation(translate, "SETPOINT", new DataPath("CIAnalogAlarm", "SetPoint", TypeCode.Single, true));
                    AddTranslation(translate, "SOURCE", new DataPath("CIAlarmObject", "AlarmSource", TypeCode.String, true));
                    AddTranslation(translate, "ACTIVETIME", new DataPath("CIAlarmObject", "OnTime", TypeCode.DateTime, true));
                    AddTranslation(translate, "OFFTIME", new DataPath("CIAlarmObject", "OffTime", TypeCode.DateTime, true));
                    AddTranslation(translate, "ACKTIME", new DataPath("CIAlarmObject", "AckTime", TypeCode.DateTime, true));
                    AddTranslation(translate, "STATEDESC", new DataPath("CIMultiStateDigAlarm", "CurrentStateDesc", TypeCode.String, true));
                    AddTranslation(translate, "OLDSTATEDESC", new DataPath("CIMultiStateDigAlarm", "OldStateDesc", TypeCode.String, true));
                    AddTranslation(translate, "RECEIPTTIME", new DataPath("CAlarm", "ReceiptTime", TypeCode.DateTime, true));
                    AddTranslation(translate, "MESSAGE", new DataPath("CAlarm", "Message", TypeCode.String, true));
                    AddTranslation(translate, "DELTATIME", new DataPath("CIAlarmObject", "DeltaTime", TypeCode.Int32, true));
                    AddTranslation(translate, "STATENUMERIC", new DataPath("CIAlarmObject", "StateNumeric", TypeCode.Int16, false));
                    AddTranslation(translate, "STATE", new DataPath("DTAlarmState", "StateDesc", TypeCode.String, true));
                    AddTranslation(translate, "QUALITYNUMERIC", new DataPath("CIAlarmObject", "Quality", TypeCode.UInt32, false));
                    break;
            }

            AddTranslation(translate, "CONFIGTIME", new DataPath("CIAlarmObject", "ConfigTime", TypeCode.DateTime, true));
            AddTranslation(translate, "EVENTCOOKIE", new DataPath("CAlarm", "Cookie", TypeCode.Int32, true));
            AddTranslation(translate, "ACQERROR", new DataPath("CIAlarmObject", "AcqError", TypeCode.Int16, true));
            AddTranslation(translate, "HISTORIAN", new DataPath("CIAlarmObject", "Historian", TypeCode.Int16, true));
            AddTranslation(translate, "NAME", new DataPath("CIAlarmObject", "DisplayName", TypeCode.String, true));
            AddTranslation(translate, "AREA", new DataPath("CIAlarmObject", "AlarmArea", TypeCode.Int32, true));
            AddTranslation(translate, "CATEGORY", new DataPath("CIAlarmObject", "AlarmCategory", TypeCode.Int32, true));
            AddTranslation(translate, "PRIORITY", new DataPath("CIAlarmObject", "Priority", TypeCode.Int32, true));
            AddTranslation(translate, "ALMCOMMENT", new DataPath("CIAlarmObject", "Comment", TypeCode.String, true));
            AddTranslation(translate, "EQUIPMENT", new DataPath("CIAlarmObject", "Equipment", TypeCode.String, true));
            AddTranslation(translate, "ITEM", new DataPath("CIAlarmObject", "Name", TypeCode.String, true));
            AddTranslation(translate, "PRIVILEGE", new DataPath("CIAlarmObject", "AlarmPrivilege", TypeCode.Int32, true));
            AddTranslation(translate, "HELP", new DataPath("CIAlarmObject", "HelpPage", TypeCode.String, true));
            AddTranslation(translate, "PAGING", new DataPath("CIAlarmObject", "PagingEnabled", TypeCode.Boolean, true));
            AddTranslation(translate, "PAGINGGROUP", new DataPath("CIAlarmObject", "PagingGroup", TypeCode.String, true));
            AddTranslation(translate, "TAG", new DataPath("CIAlarmObject", "AlarmSource", TypeCode.String, true));
            AddTranslation(translate, "TAGEX", new DataPath("CIAlarmObject", "AlarmSource", TypeCode.String, true));
            AddTranslation(translate, "ALARMTYPE", new DataPath("CIAlarmObject", "AlarmType", TypeCode.String, true));
            AddTranslation(translate, "DELAY", new DataPath("CIAlarmObject", "Delay", TypeCode.Int64, true));
            AddTranslation(translate, "TYPENUM", new DataPath("CIAlarmObject", "TypeNum", TypeCode.Int16, true));
            AddTranslation(translate, "ALARMLASTUPDATETIME", new DataPath("CIAlarmObject", "AlarmLastUpdateTime", TypeCode.DateTime, true));
            AddTranslation(translate, "LOGSTATE", new DataPath("DTAlarmLogState", "StateDesc", TypeCode.String, true));
            AddTranslation(translate, "SUMSTATE", new DataPath("DTAlarmSumState", "StateDesc", TypeCode.String, true));
            AddTranslation(translate, "TIMESTAMPQUALITY", new DataPath("DTTimeQuality", "TimeQualityDesc", TypeCode.String, true));
            AddTranslation(translate, "TYPE", new DataPath("DTAlarmType", "TypeDesc", TypeCode.String, true));
            AddTranslation(translate, "HIGH", new DataPath("CIAnalogAlarm", "High", TypeCode.Single, true));
            AddTranslation(translate, "HIGHHIGH", new DataPath("CIAnalogAlarm", "HighHigh", TypeCode.Single, true));
            AddTranslation(translate, "LOW", new DataPath("CIAnalogAlarm", "Low", TypeCode.Single, true));
            AddTranslation(translate, "LOWLOW", new DataPath("CIAnalogAlarm", "Lowlow", TypeCode.Single, true));
            AddTranslation(translate, "DEVIATION", new DataPath("CIAnalogAlarm", "Deviation", TypeCode.Single, true));
            AddTranslation(translate, "HIGHDELAY", new DataPath("CIAnalogAlarm", "HighDelay", TypeCode.Int64, true));
            AddTranslation(translate, "HIGHHIGHDELAY", new DataPath("CIAnalogAlarm", "HighHighDelay", TypeCode.Int64, true));
            AddTranslation(translate, "LOWDELAY", new DataPath("CIAnalogAlarm", "LowDelay", TypeCode.Int64, true));
            AddTranslation(translate, "LOWLOWDELAY", new DataPath("CIAnalogAlarm", "LowLowDelay", TypeCode.Int64, true));
            AddTranslation(translate, "DEVIATIONDELAY", new DataPath("CIAnalogAlarm", "DeviationDelay", TypeCode.Int64, true));
            AddTranslation(translate, "RATE", new DataPath("CIAnalogAlarm", "Rate", TypeCode.Single, true));
            AddTranslation(translate, "DEADBAND", new DataPath("CIAnalogAlarm", "DeadBand", TypeCode.Single, true));
            AddTranslation(translate, "FORMAT", new DataPath("CIAnalogAlarm", "Format", TypeCode.Int32, true));
            // CUSTOM1 to CUSTOM8 map to CustomFilters[0] to [7]. Example: CUSTOM3 maps to
            // CustomFilters[2].
            for (int i = 1; i < 9; i++)
            {
                AddTranslation(translate, 
                    "CUSTOM" + i.ToString(CultureInfo.InvariantCulture),
                    new DataPath(
                        "CIAlarmObject", 
                        "CustomFilters[" + (i - 1).ToString(CultureInfo.InvariantCulture) + "]", 
                        TypeCode.String, 
                        true));
            }
            AddTranslation(translate, "SUPRESSIONLEVEL", new DataPath("CIMultiStateDigAlarm", "SuppressionLevel", TypeCode.Int32, true));
            AddTranslation(translate, "SUPRESSIONGROUP", new DataPath("CIMultiStateDigAlarm", "SuppressionGroup", TypeCode.Int32, true));
            // STATEDESC0 to STATEDESC7 map to StateDescriptions[0] to [7], the array
            // SelectFieldStateDesc indexes.
            for (int i = 0; i < 8; i++)
            {
                AddTranslation(translate,
                    "STATEDESC" + i.ToString(CultureInfo.InvariantCulture),
                    new DataPath(
                        "CIMultiStateDigAlarm",
                        "StateDescriptions[" + i.ToString(CultureInfo.InvariantCulture) + "]",
                        TypeCode.String,
                        true));
            }
            // pseude fields non-database
            AddTranslation(translate, "CLUSTER", new DataPath(string.Empty, "CLUSTER", TypeCode.String, false));
            // Pseudo fields have an empty table name. SelectField turns them into SQL expressions,
            // and IsDatabaseField treats them as non-database fields.
            AddTranslation(translate, "ACTIVE", new DataPath(string.Empty, "ACTIVE", TypeCode.Boolean, false));
            AddTranslation(translate, "ACKNOWLEDGED", new DataPath(string.Empty, "ACKNOWLEDGED", TypeCode.Boolean, false));
            AddTranslation(translate, "DISABLED", new DataPath(string.Empty, "DISABLED", TypeCode.Boolean, false));
            AddTranslation(translate, "STATEBITS", new DataPath(string.Empty, "STATEBITS", TypeCode.Int16, false));
            AddTranslation(translate, "ISALARMSTATE", new DataPath(string.Empty, "ISALARMSTATE", TypeCode.Boolean, false));

            return translate;
        }

        private static void AddTranslation(Dictionary<string, IFieldDescriptor> translateDictionary, string fieldname, DataPath path)
        {
            // Keys are stored upper-case, matching the upper-cased lookups in GetDataPath and
            // IsFieldSelected.
            translateDictionary.Add(fieldname.ToUpperInvariant(), path);
        }

        /// <summary>
        /// Only the first registration of a name is kept; later calls for the same name do nothing.
        /// </summary>
        private void AddField(DataPath select, string field)
        {
            if (!IsFieldSelected(field))
            {
                SelectedFields.Add(field.ToUpperInvariant(), select);
            }
        }

        /// <summary>
        /// Trimmed and upper-cased, so the check agrees with SelectField's normalisation.
        /// </summary>
        private bool IsFieldSelected(String fieldname)
        {
            string name = fieldname.Trim().ToUpperInvariant();
            IFieldDescriptor selected = null;
            if (SelectedFields != null)
            {
                SelectedFields.TryGetValue(name.ToUpperInvariant(), out selected);
            }
            return (selected != null);
        }

        /// <summary>
        /// Reset comes first so that no stale selections block re-adding fields. The primary keys
        /// and requested fields are selected, then the WHERE clause is built, adding tables and
        /// client-only fields, and then the sort columns. FROM is built last, because every earlier
        /// step can add tables. Example result: "SELECT TOP(500) x AS A, ... FROM (...) WHERE ...
        /// ORDER BY ...".
        /// </summary>
        private string GenerateQuery(IAlarmFilter filter)
        {
            Reset();
            string cluster = String.Empty;
            // This is the SelectedTables list itself, so every addition persists, and FromTable
            // reorders it in place.
            List<string> usedTables = this.SelectedTables;
            List<Tuple<string, string>> usedFieldTuple = null;
            List<string> requiredFields = null;
            bool isOrderedBy = false;
            if (Connector != null && Connector.ClusterName != null)
            {
                cluster = Connector.ClusterName;
            }
            usedFieldTuple = new List<Tuple<string, string>>();
            if (filter != null)
            {
                requiredFields = new List<string>();
                // Primary keys are listed first, so they are always selected even when the field
                // list omits them.
                requiredFields.AddRange(AlarmFilterConstants.PrimaryKeysByType[filter.Type]);
                if (filter.FieldNameList != null)
                {
                    requiredFields.AddRange(filter.FieldNameList);
                }
                foreach (string field in requiredFields)
                {
                    isOrderedBy = false;
                    if (filter.OrderbyKeyList != null)
                    {
                        foreach (KeyValuePair<string, SortingDirection> pair in filter.OrderbyKeyList)
                        {
                            // The comparison ignores case, so a sort key "name" marks field "NAME"
                            // for an upper-case copy.
                            if (string.Compare(field, pair.Key, true /*Ignore Case*/) == 0)
                            {
                                isOrderedBy = true;
                                break;
                            }
                        }
                    }

                    // need to add these fields to the "select" list
                    // take the select field and add to the SelectedFields 
                    // and take the tables and add it to the Tables
                    usedFieldTuple.CheckedAddRange(SelectField(field, usedTables, cluster, isOrderedBy, filter.Type));
                }
            }
            else
            {
                // Without a filter, every dictionary entry is selected with type -1, so pseudo
                // fields take the default branches of their expression builders.
                foreach (string field in _translateField.Keys)
                {
                    usedFieldTuple.CheckedAddRange(SelectField(field, usedTables, cluster, false, (FilterType)(-1)));
                }
            }

            string wherecriteria = string.Empty;
            if (filter != null)
            {
                HashSet<string> usedDBFields = null;
                HashSet<string> usedClientFields = null;
                wherecriteria = this.WhereClause(filter, usedTables, out usedDBFields, out usedClientFields);
                if (filter.Keys != null && filter.Keys.Any())
                {
                    string keyexpr = KeyFilterExpr(filter.Keys, cluster, filter.Type);
                    if (!string.IsNullOrEmpty(keyexpr))
                    {
                        if (!string.IsNullOrEmpty(wherecriteria))
                        {
                            // Both parts are parenthesised so that OR terms in either part keep
                            // their grouping.
                            wherecriteria = "(" + wherecriteria + ") AND (" + keyexpr + ")";
                        }
                        else
                        {
                            wherecriteria = keyexpr;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(wherecriteria))
                {
                    // The leading space lets the clause be concatenated straight after the FROM
                    // text.
                    wherecriteria = DataAccess.SqlSpace + DataAccess.SqlWhere + DataAccess.SqlSpace + wherecriteria;
                }
                if (usedClientFields != null)
                {
                    foreach (String fld in usedClientFields)
                    {
                        // Fields the parser reports as client fields and that have no database
                        // table, such as ACTIVE, are added as expressions to the select list.
                        if (!IsDatabaseField(fld))
                        {
                            usedFieldTuple.CheckedAddRange(SelectField(fld, usedTables, cluster, false, filter.Type));
                        }
                    }
                }
            }

            string orderbycriteria = string.Empty;
            if ((filter != null) && (filter.OrderbyKeyList != null) && (filter.OrderbyKeyList.Count > 0))
            {
                bool isFirst = true;
                orderbycriteria += DataAccess.SqlOrderBy + DataAccess.SqlSpace;
                foreach (KeyValuePair<string, SortingDirection> order in filter.OrderbyKeyList)
                {
                    string column = OrderByField(order, usedTables);
                    // An empty item (CLUSTER) is skipped, and isFirst changes only once an item
                    // has been written, so no leading comma appears.
                    if(!string.IsNullOrEmpty(column))
                    {
                        orderbycriteria += isFirst ? column : ", " + column;
                        // The sort field is selected with the ordered flag so that its "_upper"
                        // alias exists. If it was already selected, this adds nothing.
                        usedFieldTuple.CheckedAddRange(SelectField(order.Key, usedTables, cluster, true, filter.Type));
                        isFirst = false;
                    }
                }
            }

            // A null filter asks for 0 rows, which SelectTOP turns into QueryRowLimit.
            string querypartial = SelectTOP((filter != null) ? filter.MaxRows : 0);

            string fieldsPart = String.Join(", ", from obj in usedFieldTuple select obj.Item1 + DataAccess.SqlSpace + DataAccess.SqlAs + DataAccess.SqlSpace + obj.Item2);
            querypartial += fieldsPart;
            // A null filter uses the Config default table here, even though InitializeDictionary
            // chose the SOE mapping for it.
            string fromPart = FromTable(usedTables, (filter == null) ? FilterType.Config : filter.Type);

            LoggingConstraint constraint = LoggingConstraint.Create(40, TraceEventType.Information, "ConnectionManager");
            // Checking Accepted first avoids building the logged strings when this level is off.
            if (constraint != null && constraint.Accepted())
            {
                LoggingHelper.WriteLog(constraint, LoggingHelper.FormattedMethodName("DataAccess.GenerateQuery"), LoggedInternals(),
                    FormatHelper.Create(" filter=({0}:{1})", (filter != null) ? filter.Type : (FilterType)(-1), (filter != null) ? filter.RowFiltersAsString : "<null>"));
                LoggingHelper.WriteLog(constraint, LoggingHelper.FormattedMethodName("DataAccess.GenerateQuery"), LoggedInternals(),
                    FormatHelper.Create(" tables={0}", String.Join(", ", usedTables)));
                LoggingHelper.WriteLog(constraint, LoggingHelper.FormattedMethodName("DataAccess.GenerateQuery"), LoggedInternals(),
                    FormatHelper.Create(" allSelections={0}", String.Join(", ", from obj in usedFieldTuple select obj.Item1 + '/' + obj.Item2)));
                LoggingHelper.WriteLog(constraint, LoggingHelper.FormattedMethodName("DataAccess.GenerateQuery"), LoggedInternals(),
                    FormatHelper.Create(" select={0}", querypartial));
                LoggingHelper.WriteLog(constraint, LoggingHelper.FormattedMethodName("DataAccess.GenerateQuery"), LoggedInternals(),
                    FormatHelper.Create(" from={0}", fromPart));
                LoggingHelper.WriteLog(constraint, LoggingHelper.FormattedMethodName("DataAccess.GenerateQuery"), LoggedInternals(),
                    FormatHelper.Create(" where={0}", String.IsNullOrEmpty(wherecriteria) ? String.Empty : wherecriteria));
                LoggingHelper.WriteLog(constraint, LoggingHelper.FormattedMethodName("DataAccess.GenerateQuery"), LoggedInternals(),
                    FormatHelper.Create(" orderby={0}", orderbycriteria));
            }

            // wherecriteria already begins with a space, so this SQL has two spaces before WHERE,
            // which is harmless.
            return querypartial + DataAccess.SqlSpace + fromPart + DataAccess.SqlSpace
                + (String.IsNullOrEmpty(wherecriteria) ? String.Empty : wherecriteria + DataAccess.SqlSpace)
                + orderbycriteria;
        }

        /// <summary>
        /// True only for a known field whose DataPath reports a table.
        /// </summary>
        private bool IsDatabaseField(string field)
        {
            DataPath path = GetDataPath(field);
            return (path != null && path.HasTable);
        }

        private static string DefaultTable(FilterType filter)
        {
            string table = null;
            switch (filter)
            {
                case FilterType.SOE:
                    table = "CDBEventJournal";
                    break;
                case FilterType.CAE:
                    table = "DTAlarmSummary";
                    break;
                default:
                    table = "CIAlarmObject";
                    break;
            }
            return table;
        }

        // This resets the query and return value.
        private void Reset()
        {
            // Clearing the selected fields lets SelectField add them again; otherwise
            // IsFieldSelected would reject every field on a rebuild and the select list would be
            // empty.
            this.Query = null;
            this.SelectedFields.Clear();
            this.SelectedTables.Clear();
        }

        /// <summary>
        /// Values are written into SQL with ToString("d") as decimals. DigOn, Unack, Disabled and
        /// MultiDigOn are tested as single bits. AnaOnFirst is a threshold on the low 4 bits, and
        /// EventState is both divisor and modulus for bits 4 to 7.
        /// </summary>
        [FlagsAttribute]
        private enum StateNumericValue
        {
            DigOn = 0x0001,
            AnaOnFirst = 0x0008,
            Unack = 0x0100,
            Disabled = 0x0200,
            MultiDigOn = 0x0800,
            EventState = 0x0010
        }
    }
}
