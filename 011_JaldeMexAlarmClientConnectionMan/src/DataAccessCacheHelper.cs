/*
 * Builds and maintains in-memory DataTable caches of alarm records. The column schema is built
 * once from AlarmFilterConstants.AlarmModelFieldsTypes into a static name-to-type dictionary,
 * guarded by a shared lock. CreateCacheTable copies that schema into a new table and sets its
 * primary key from the key list for the filter type. CreateTableWithConfiguration joins runtime
 * event rows with configuration rows on RECNO into one table. MergeToCachedTable and
 * MergeRowToTable then update such tables by primary key. Key values are always read through
 * GetKeysFromDataRow in primary-key column order, which is the order DataRowCollection.Find
 * expects.
 */
namespace JaldeMex.Alarm.Client.Connection.Manager
{
    using JaldeMex.Alarm.Client.Model.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Helper methods to create/edit the cache as well as merging data in the cache.
    /// </summary>
    internal class DataAccessCacheHelper
    {
        /// <summary>
        /// Maps each cache column name to its .NET type. It stays null until InitializeDictionary
        /// fills it, is shared by every table CreateCacheTable builds, and its enumeration order
        /// decides the column order of those tables.
        /// </summary>
        private static Dictionary<string, Type> _cacheFields;

        /// <summary>
        /// Guards creation, filling and enumeration of _cacheFields. Monitor locks are reentrant,
        /// so AddCacheField can take it again while InitializeDictionary already holds it.
        /// </summary>
        private static object _cacheFieldsLock = new object();

        /// <summary>
        /// Strongly typed holder for one joined runtime/configuration row. Each property mirrors a
        /// column of the same name, and DBNull has already been replaced by an empty string, zero,
        /// false or DateTime.MinValue.
        /// </summary>
        private class CacheRow
        {
            public int RecNo { get; set; }
            /// <summary>
            /// For the DateTime properties, DateTime.MinValue marks a source value that was DBNull.
            /// </summary>
            public DateTime RecordTime { get; set; }
            public DateTime ReceiptTime { get; set; }
            public DateTime ActiveTime { get; set; }
            public DateTime AlarmLastUpdateTime { get; set; }
            public int EventCookie { get; set; }
            public string Source { get; set; }
            public string Tag { get; set; }
            public string TagEx { get; set; }
            public string Equipment { get; set; }
            public string Item { get; set; }
            public string Message { get; set; }
            public string Description { get; set; }
            public string Name { get; set; }
            public string Comment { get; set; }
            public string State { get; set; }
            public string StateDesc { get; set; }
            public string UserName { get; set; }
            public string UserLocation { get; set; }
            public string AlarmComment { get; set; }
            public int Area { get; set; }
            public int Category { get; set; }
            public int Privilege { get; set; }
            public string Help { get; set; }
            public bool Paging { get; set; }
            public string PagingGroup { get; set; }
            public string Custom1 { get; set; }
            public string Custom2 { get; set; }
            public string Custom3 { get; set; }
            public string Custom4 { get; set; }
            public string Custom5 { get; set; }
            public string Custom6 { get; set; }
            public string Custom7 { get; set; }
            public string Custom8 { get; set; }
            public long Delay { get; set; }
            public string RecordId { get; set; }
            public string InvariantRecordId { get; set; }
            public string Cluster { get; set; }
            public float Low { get; set; }
            public float LowLow { get; set; }
            public float High { get; set; }
            public float HighHigh { get; set; }
            public float Deviation { get; set; }
            public long LowDelay { get; set; }
            public long LowLowDelay { get; set; }
            public long HighDelay { get; set; }
            public long HighHighDelay { get; set; }
            public long DeviationDelay { get; set; }
            public float Rate { get; set; }
            public float Deadband { get; set; }
            public float Value { get; set; }
            public float Setpoint { get; set; }
            public int Format { get; set; }
            public int Priority { get; set; }
            public string StateDesc0 { get; set; }
            public string StateDesc1 { get; set; }
            public string StateDesc2 { get; set; }
            public string StateDesc3 { get; set; }
            public string StateDesc4 { get; set; }
            public string StateDesc5 { get; set; }
            public string StateDesc6 { get; set; }
            public string StateDesc7 { get; set; }
            public string AlarmType { get; set; }
            public bool Active { get; set; }
            public bool Acknowledged { get; set; }
            public bool Disabled { get; set; }
            public short TypeNum { get; set; }
            public string Type { get; set; }
            public int CommentNo { get; set; }
            public int SeqNo { get; set; }
            public DateTime AcknowledgedTime { get; set; }
            public DateTime OffTime { get; set; }
            public int DeltaTime { get; set; }
            public short StateNumeric { get; set; }
            public short StateBits { get; set; }
            public bool IsAlarmState { get; set; }
            /// <summary>
            /// Read with Field&lt;uint&gt;, so the source QUALITYNUMERIC column must hold UInt32
            /// values or the cast fails.
            /// </summary>
            public uint QualityNumeric { get; set; }
            public string FullName { get; set; }
            public string UserDesc { get; set; }
            public string NativeComment { get; set; }
        }        

        /// <summary>
        /// Creates a cache table that will save alarm data asynchronously.
        /// </summary>
        /// <param name="type">The subscription filter type for which the data table will be used.</param>
        /// <param name="singleClusterCache">True if the cache table is a single cluster cache table, false otherwise.</param>
        /// <returns>A <seealso cref="DataTable"/> object used as the cache table.</returns>
        internal static DataTable CreateCacheTable(FilterType type, bool singleClusterCache)
        {
            // Must run before the locked loop below, because _cacheFields is null until the first
            // call and enumerating null would throw.
            InitializeDictionary();

            DataTable table = new DataTable();
            // DataTable uses Locale when it compares string values, so sorting and key lookups on
            // string columns follow the current culture.
            table.Locale = CultureInfo.CurrentCulture;

            // Holding the lock keeps this enumeration from overlapping with another thread's
            // first-time initialization of the dictionary.
            lock (_cacheFieldsLock)
            {
                foreach (var kvp in _cacheFields)
                {
                    string fieldName = kvp.Key;
                    Type dataType = kvp.Value;
                    table.Columns.Add(fieldName, dataType);
                }
            }

            List<DataColumn> keyColumns = new List<DataColumn>();
            // The order of this list becomes the order of table.PrimaryKey, which in turn fixes
            // the order of the key arrays that GetKeysFromDataRow builds.
            List<string> keyFields = AlarmFilterConstants.PrimaryKeysByType[type];
            foreach (var keyField in keyFields)
            {
                // A single-cluster cache leaves CLUSTER out of the key, so rows are told apart by
                // the remaining fields only. For example, if the list held CLUSTER and one other
                // field, the key would be that other field alone.
                if (singleClusterCache && keyField == "CLUSTER")
                {
                    // cluster only needs one cluster
                    continue;
                }

                // Looked up by name in the columns created above, so every key field is expected
                // to be one of the cache fields.
                var cacheColumn = table.Columns[keyField];
                keyColumns.Add(cacheColumn);
            }

            // Setting the primary key adds a uniqueness constraint and enables Rows.Find, which
            // both merge methods depend on.
            table.PrimaryKey = keyColumns.ToArray();
            return table;
        }

        /// <summary>
        /// Gets the primary keys from a data row.
        /// </summary>
        /// <param name="row">The data row.</param>
        /// <param name="table">The table from where the keys will be extracted. If <c>null</c> the row's parent table will be the source.</param>
        /// <returns>Returns an array of keys with multiple values.</returns>
        internal static object[] GetKeysFromDataRow(DataRow row, DataTable table = null)
        {
            // With no table given, the row's own table supplies the key definition.
            // MergeToCachedTable passes the cache table instead, so a row from another table is
            // read with the cache's key.
            if (table == null)
            {
                table = row.Table;
            }

            List<object> keys = new List<object>();
            // Values are read by column name in PrimaryKey order. A row from another table
            // therefore only needs columns with the same names. A two-column key yields a
            // two-element array in that same order.
            foreach (DataColumn column in table.PrimaryKey)
            {
                keys.Add(row[column.ColumnName]);
            }

            return keys.ToArray();
        }

        /// <summary>
        /// Creates a Cache Table populated with Event and Configuration data.
        /// </summary>
        /// <param name="runtimeEvents">The Runtime Events (NETEVENT) table.</param>
        /// <param name="configurations">The Config Events (NETALARM) table.</param>
        /// <returns>Returns a cache table.</returns>
        internal static DataTable CreateTableWithConfiguration(DataTable runtimeEvents, DataTable configurations)
        {
            // create an anonymous class that holds all the data from the two tables
            var joinedRows = from runtimeEvent in runtimeEvents.AsEnumerable()
                             join config in configurations.AsEnumerable()
                             on runtimeEvent.Field<int>("RECNO") equals config.Field<int>("RECNO")
                             select new CacheRow()
                             {
                                 // The join is an inner join on RECNO: runtime events without a
                                 // matching configuration row are dropped, and a RECNO found in
                                 // several configuration rows yields one result per match. Each
                                 // property is taken from whichever table owns that column, with
                                 // DBNull replaced by a default. The query is deferred and only
                                 // runs when the loop below enumerates it.
                                 RecNo = DBNull.Value.Equals(config["RECNO"]) ? 0 : config.Field<int>("RECNO"),
                                 RecordTime = DBNull.Value.Equals(runtimeEvent["RECORDTIME"]) ? DateTime.MinValue : runtimeEvent.Field<DateTime>("RECORDTIME"),
                                 ReceiptTime = DBNull.Value.Equals(runtimeEvent["RECEIPTTIME"]) ? DateTime.MinValue : runtimeEvent.Field<DateTime>("RECEIPTTIME"),
                                 ActiveTime = DBNull.Value.Equals(runtimeEvent["ACTIVETIME"]) ? DateTime.MinValue : runtimeEvent.Field<DateTime>("ACTIVETIME"),
                                 AlarmLastUpdateTime = DBNull.Value.Equals(runtimeEvent["ALARMLASTUPDATETIME"]) ? DateTime.MinValue : runtimeEvent.Field<DateTime>("ALARMLASTUPDATETIME"),
                                 EventCookie = DBNull.Value.Equals(runtimeEvent["EVENTCOOKIE"]) ? 0 : runtimeEvent.Field<int>("EVENTCOOKIE"),
                                 Source = DBNull.Value.Equals(runtimeEvent["SOURCE"]) ? string.Empty : runtimeEvent.Field<string>("SOURCE"),
                                 Tag = DBNull.Value.Equals(config["TAG"]) ? string.Empty : config.Field<string>("TAG"),
                                 TagEx = DBNull.Value.Equals(config["TAGEX"]) ? string.Empty : config.Field<string>("TAGEX"),
                                 Equipment = DBNull.Value.Equals(config["EQUIPMENT"]) ? string.Empty : config.Field<string>("EQUIPMENT"),
                                 Item = DBNull.Value.Equals(config["ITEM"]) ? string.Empty : config.Field<string>("ITEM"),
                                 Message = DBNull.Value.Equals(runtimeEvent["MESSAGE"]) ? string.Empty : runtimeEvent.Field<string>("MESSAGE"),
                                 Description = DBNull.Value.Equals(config["DESCRIPTION"]) ? string.Empty : config.Field<string>("DESCRIPTION"),
                                 Name = DBNull.Value.Equals(config["NAME"]) ? string.Empty : config.Field<string>("NAME"),
                                 Comment = DBNull.Value.Equals(runtimeEvent["COMMENT"]) ? string.Empty : runtimeEvent.Field<string>("COMMENT"),
                                 State = DBNull.Value.Equals(config["STATE"]) ? string.Empty : config.Field<string>("STATE"),
                                 StateDesc = DBNull.Value.Equals(runtimeEvent["STATEDESC"]) ? string.Empty : runtimeEvent.Field<string>("STATEDESC"),
                                 UserName = DBNull.Value.Equals(runtimeEvent["USERNAME"]) ? string.Empty : runtimeEvent.Field<string>("USERNAME"),
                                 UserLocation = DBNull.Value.Equals(runtimeEvent["USERLOCATION"]) ? string.Empty : runtimeEvent.Field<string>("USERLOCATION"),
                                 AlarmComment = DBNull.Value.Equals(config["ALMCOMMENT"]) ? string.Empty : config.Field<string>("ALMCOMMENT"),
                                 Area = DBNull.Value.Equals(config["AREA"]) ? 0 : config.Field<int>("AREA"),
                                 Category = DBNull.Value.Equals(config["CATEGORY"]) ? 0 : config.Field<int>("CATEGORY"),
                                 Privilege = DBNull.Value.Equals(config["PRIVILEGE"]) ? 0 : config.Field<int>("PRIVILEGE"),
                                 Help = DBNull.Value.Equals(config["HELP"]) ? string.Empty : config.Field<string>("HELP"),
                                 Paging = DBNull.Value.Equals(config["PAGING"]) ? false : config.Field<bool>("PAGING"),
                                 PagingGroup = DBNull.Value.Equals(config["PAGINGGROUP"]) ? string.Empty : config.Field<string>("PAGINGGROUP"),
                                 Custom1 = DBNull.Value.Equals(config["CUSTOM1"]) ? string.Empty : config.Field<string>("CUSTOM1"),
                                 Custom2 = DBNull.Value.Equals(config["CUSTOM2"]) ? string.Empty : config.Field<string>("CUSTOM2"),
                                 Custom3 = DBNull.Value.Equals(config["CUSTOM3"]) ? string.Empty : config.Field<string>("CUSTOM3"),
                                 Custom4 = DBNull.Value.Equals(config["CUSTOM4"]) ? string.Empty : config.Field<string>("CUSTOM4"),
                                 Custom5 = DBNull.Value.Equals(config["CUSTOM5"]) ? string.Empty : config.Field<string>("CUSTOM5"),
                                 Custom6 = DBNull.Value.Equals(config["CUSTOM6"]) ? string.Empty : config.Field<string>("CUSTOM6"),
                                 Custom7 = DBNull.Value.Equals(config["CUSTOM7"]) ? string.Empty : config.Field<string>("CUSTOM7"),
                                 Custom8 = DBNull.Value.Equals(config["CUSTOM8"]) ? string.Empty : config.Field<string>("CUSTOM8"),
                                 Delay = DBNull.Value.Equals(config["DELAY"]) ? 0L : config.Field<long>("DELAY"),
                                 RecordId = DBNull.Value.Equals(runtimeEvent["RECORDID"]) ? string.Empty : runtimeEvent.Field<string>("RECORDID"),
                                 InvariantRecordId = DBNull.Value.Equals(runtimeEvent["INVARIANTRECORDID"]) ? string.Empty : runtimeEvent.Field<string>("INVARIANTRECORDID"),
                                 Cluster = DBNull.Value.Equals(config["CLUSTER"]) ? string.Empty : config.Field<string>("CLUSTER"),
                                 Low = DBNull.Value.Equals(config["LOW"]) ? 0f : config.Field<float>("LOW"),
                                 LowLow = DBNull.Value.Equals(config["LOWLOW"]) ? 0f : config.Field<float>("LOWLOW"),
                                 High = DBNull.Value.Equals(config["HIGH"]) ? 0f : config.Field<float>("HIGH"),
                                 HighHigh = DBNull.Value.Equals(config["HIGHHIGH"]) ? 0f : config.Field<float>("HIGHHIGH"),
                                 Deviation = DBNull.Value.Equals(config["DEVIATION"]) ? 0f : config.Field<float>("DEVIATION"),
                                 LowDelay = DBNull.Value.Equals(config["LOWDELAY"]) ? 0L : config.Field<long>("LOWDELAY"),
                                 LowLowDelay = DBNull.Value.Equals(config["LOWLOWDELAY"]) ? 0L : config.Field<long>("LOWLOWDELAY"),
                                 HighDelay = DBNull.Value.Equals(config["HIGHDELAY"]) ? 0L : config.Field<long>("HIGHDELAY"),
                                 HighHighDelay = DBNull.Value.Equals(config["HIGHHIGHDELAY"]) ? 0L : config.Field<long>("HIGHHIGHDELAY"),
                                 DeviationDelay = DBNull.Value.Equals(config["DEVIATIONDELAY"]) ? 0L : config.Field<long>("DEVIATIONDELAY"),
                                 Rate = DBNull.Value.Equals(config["RATE"]) ? 0f : config.Field<float>("RATE"),
                                 Deadband = DBNull.Value.Equals(config["DEADBAND"]) ? 0f : config.Field<float>("DEADBAND"),
                                 Value = DBNull.Value.Equals(config["VALUE"]) ? 0f : config.Field<float>("VALUE"),
                                 Setpoint = DBNull.Value.Equals(config["SETPOINT"]) ? 0f : config.Field<float>("SETPOINT"),
                                 Format = DBNull.Value.Equals(config["FORMAT"]) ? 0 : config.Field<int>("FORMAT"),
                                 Priority = DBNull.Value.Equals(config["PRIORITY"]) ? 0 : config.Field<int>("PRIORITY"),
                                 StateDesc0 = DBNull.Value.Equals(config["STATEDESC0"]) ? string.Empty : config.Field<string>("STATEDESC0"),
                                 StateDesc1 = DBNull.Value.Equals(config["STATEDESC1"]) ? string.Empty : config.Field<string>("STATEDESC1"),
                                 StateDesc2 = DBNull.Value.Equals(config["STATEDESC2"]) ? string.Empty : config.Field<string>("STATEDESC2"),
                                 StateDesc3 = DBNull.Value.Equals(config["STATEDESC3"]) ? string.Empty : config.Field<string>("STATEDESC3"),
                                 StateDesc4 = DBNull.Value.Equals(config["STATEDESC4"]) ? string.Empty : config.Field<string>("STATEDESC4"),
                                 StateDesc5 = DBNull.Value.Equals(config["STATEDESC5"]) ? string.Empty : config.Field<string>("STATEDESC5"),
                                 StateDesc6 = DBNull.Value.Equals(config["STATEDESC6"]) ? string.Empty : config.Field<string>("STATEDESC6"),
                                 StateDesc7 = DBNull.Value.Equals(config["STATEDESC7"]) ? string.Empty : config.Field<string>("STATEDESC7"),
                                 AlarmType = DBNull.Value.Equals(config["ALARMTYPE"]) ? string.Empty : config.Field<string>("ALARMTYPE"),
                                 Active = DBNull.Value.Equals(runtimeEvent["ACTIVE"]) ? false : runtimeEvent.Field<bool>("ACTIVE"),
                                 Acknowledged = DBNull.Value.Equals(runtimeEvent["ACKNOWLEDGED"]) ? false : runtimeEvent.Field<bool>("ACKNOWLEDGED"),
                                 Disabled = DBNull.Value.Equals(runtimeEvent["DISABLED"]) ? false : runtimeEvent.Field<bool>("DISABLED"),
                                 TypeNum = DBNull.Value.Equals(config["TYPENUM"]) ? (short)0 : config.Field<short>("TYPENUM"),
                                 CommentNo = DBNull.Value.Equals(runtimeEvent["COMMENTNO"]) ? 0 : runtimeEvent.Field<int>("COMMENTNO"),
                                 SeqNo = DBNull.Value.Equals(runtimeEvent["SEQNO"]) ? 0 : runtimeEvent.Field<int>("SEQNO"),
                                 AcknowledgedTime = DBNull.Value.Equals(runtimeEvent["ACKTIME"]) ? DateTime.MinValue : runtimeEvent.Field<DateTime>("ACKTIME"),
                                 OffTime = DBNull.Value.Equals(runtimeEvent["OFFTIME"]) ? DateTime.MinValue : runtimeEvent.Field<DateTime>("OFFTIME"),
                                 DeltaTime = DBNull.Value.Equals(runtimeEvent["DELTATIME"]) ? 0 : runtimeEvent.Field<int>("DELTATIME"),
                                 StateNumeric = DBNull.Value.Equals(runtimeEvent["STATENUMERIC"]) ? (short)0 : runtimeEvent.Field<short>("STATENUMERIC"),
                                 StateBits = DBNull.Value.Equals(runtimeEvent["STATEBITS"]) ? (short)0 : runtimeEvent.Field<short>("STATEBITS"),
                                 IsAlarmState = DBNull.Value.Equals(runtimeEvent["ISALARMSTATE"]) ? false : runtimeEvent.Field<bool>("ISALARMSTATE"),
                                 QualityNumeric = DBNull.Value.Equals(runtimeEvent["QUALITYNUMERIC"]) ? 0U : runtimeEvent.Field<uint>("QUALITYNUMERIC"),
                                 FullName = DBNull.Value.Equals(config["FULLNAME"]) ? string.Empty : config.Field<string>("FULLNAME"),
                                 UserDesc = DBNull.Value.Equals(config["USERDESC"]) ? string.Empty : config.Field<string>("USERDESC"),
                                 NativeComment = DBNull.Value.Equals(config["NATIVE_COMMENT"]) ? string.Empty : config.Field<string>("NATIVE_COMMENT")
                             };

            // Clone copies the schema of runtimeEvents, including columns, constraints and primary
            // key, but no rows. Every column name written below must therefore exist in
            // runtimeEvents, or the row indexer throws.
            var table = runtimeEvents.Clone();
            // Enumerating joinedRows is what actually performs the join.
            foreach (var row in joinedRows)
            {
                var tableRow = table.NewRow();
                // Copies each CacheRow property back into the column of the same name. Because of
                // the defaults chosen above, no written value is DBNull.
                tableRow["RECNO"] = row.RecNo;
                tableRow["RECORDTIME"] = row.RecordTime;
                tableRow["RECEIPTTIME"] = row.ReceiptTime;
                tableRow["ACTIVETIME"] = row.ActiveTime;
                tableRow["ALARMLASTUPDATETIME"] = row.AlarmLastUpdateTime;
                tableRow["EVENTCOOKIE"] = row.EventCookie;
                tableRow["SOURCE"] = row.Source;
                tableRow["TAG"] = row.Tag;
                tableRow["TAGEX"] = row.TagEx;
                tableRow["EQUIPMENT"] = row.Equipment;
                tableRow["ITEM"] = row.Item;
                tableRow["MESSAGE"] = row.Message;
                tableRow["DESCRIPTION"] = row.Description;
                tableRow["NAME"] = row.Name;
                tableRow["COMMENT"] = row.Comment;
                tableRow["STATE"] = row.State;
                tableRow["STATEDESC"] = row.StateDesc;
                tableRow["USERNAME"] = row.UserName;
                tableRow["USERLOCATION"] = row.UserLocation;
                tableRow["ALMCOMMENT"] = row.AlarmComment;
                tableRow["AREA"] = row.Area;
                tableRow["CATEGORY"] = row.Category;
                tableRow["PRIVILEGE"] = row.Privilege;
                tableRow["HELP"] = row.Help;
                tableRow["PAGING"] = row.Paging;
                tableRow["PAGINGGROUP"] = row.PagingGroup;
                tableRow["CUSTOM1"] = row.Custom1;
                tableRow["CUSTOM2"] = row.Custom2;
                tableRow["CUSTOM3"] = row.Custom3;
                tableRow["CUSTOM4"] = row.Custom4;
                tableRow["CUSTOM5"] = row.Custom5;
                tableRow["CUSTOM6"] = row.Custom6;
                tableRow["CUSTOM7"] = row.Custom7;
                tableRow["CUSTOM8"] = row.Custom8;
                tableRow["DELAY"] = row.Delay;
                tableRow["RECORDID"] = row.RecordId;
                tableRow["INVARIANTRECORDID"] = row.InvariantRecordId;
                tableRow["CLUSTER"] = row.Cluster;
                tableRow["LOW"] = row.Low;
                tableRow["LOWLOW"] = row.LowLow;
                tableRow["HIGH"] = row.High;
                tableRow["HIGHHIGH"] = row.HighHigh;
                tableRow["DEVIATION"] = row.Deviation;
                tableRow["LOWDELAY"] = row.LowDelay;
                tableRow["LOWLOWDELAY"] = row.LowLowDelay;
                tableRow["HIGHDELAY"] = row.HighDelay;
                tableRow["HIGHHIGHDELAY"] = row.HighHighDelay;
                tableRow["DEVIATIONDELAY"] = row.DeviationDelay;
                tableRow["RATE"] = row.Rate;
                tableRow["DEADBAND"] = row.Deadband;
                tableRow["VALUE"] = row.Value;
                tableRow["SETPOINT"] = row.Setpoint;
                tableRow["FORMAT"] = row.Format;
                tableRow["PRIORITY"] = row.Priority;
                tableRow["STATEDESC0"] = row.StateDesc0;
                tableRow["STATEDESC1"] = row.StateDesc1;
                tableRow["STATEDESC2"] = row.StateDesc2;
                tableRow["STATEDESC3"] = row.StateDesc3;
                tableRow["STATEDESC4"] = row.StateDesc4;
                tableRow["STATEDESC5"] = row.StateDesc5;
                tableRow["STATEDESC6"] = row.StateDesc6;
                tableRow["STATEDESC7"] = row.StateDesc7;
                tableRow["ALARMTYPE"] = row.AlarmType;
                tableRow["ACTIVE"] = row.Active;
                tableRow["ACKNOWLEDGED"] = row.Acknowledged;
                tableRow["DISABLED"] = row.Disabled;
                tableRow["TYPENUM"] = row.TypeNum;
                tableRow["COMMENTNO"] = row.CommentNo;
                tableRow["SEQNO"] = row.SeqNo;
                tableRow["ACKTIME"] = row.AcknowledgedTime;
                tableRow["OFFTIME"] = row.OffTime;
                tableRow["DELTATIME"] = row.DeltaTime;
                tableRow["STATENUMERIC"] = row.StateNumeric;
                tableRow["STATEBITS"] = row.StateBits;
                tableRow["ISALARMSTATE"] = row.IsAlarmState;
                tableRow["QUALITYNUMERIC"] = row.QualityNumeric;
                tableRow["FULLNAME"] = row.FullName;
                tableRow["USERDESC"] = row.UserDesc;
                tableRow["NATIVE_COMMENT"] = row.NativeComment;

                // Rows.Add enforces the cloned constraints, so two joined rows with the same
                // primary key values make this throw.
                table.Rows.Add(tableRow);
            }

            return table;
        }

        /// <summary>
        /// Merges rows into a cache table.
        /// </summary>
        /// <param name="cacheTable">The cache table where the rows will get merged. After this method finishes, the cache table will have the new values.</param>
        /// <param name="newSortedRows">The rows that will be merged to the cache table.</param>
        /// <param name="sortOrder">The order according to which the source rows are already sorted.</param>
        internal static void MergeToCachedTable(ref DataTable cacheTable, IEnumerable<DataRow> newSortedRows, IList<KeyValuePair<string, SortingDirection>> sortOrder)
        {
            // A null cache or null input silently leaves everything unchanged.
            if (cacheTable == null || newSortedRows == null)
            {
                return;
            }

            // BeginLoadData suspends notifications, index maintenance and constraint checks during
            // the bulk removal and insertion below. EndLoadData restores them.
            cacheTable.BeginLoadData();
            var cacheRows = cacheTable.Rows;

            // first delete all commonly found entries in the cached table
            foreach (DataRow newRow in newSortedRows)
            {
                // Keys come from the cache table's key definition, so each new row must have
                // columns with those names.
                object[] keys = GetKeysFromDataRow(newRow, cacheTable);
                // Find needs a primary key on cacheTable, such as the one CreateCacheTable sets.
                DataRow foundRow = cacheRows.Find(keys);
                if (foundRow != null)
                {
                    // Remove takes the row out of the collection immediately, unlike Delete. The
                    // updated copy can then be inserted below without a key clash, and the
                    // positions used for insertion count only live rows.
                    cacheRows.Remove(foundRow);
                }
            }

            // second insert in order the new values into the cached table
            var rows = new List<DataRow>(newSortedRows);
            // index is never reset between new rows. Both the cache and the new rows are sorted by
            // sortOrder, so each new row belongs at or after the previous one, and insertion is
            // one forward pass. Example: cached values 1,3,5 and new values 2,4. For 2, index
            // stops at 1 and gives 1,2,3,5. For 4, index moves from 1 to 3 and gives 1,2,3,4,5.
            // newSortedRows is enumerated a second time by the list copy above.
            int index = 0;
            for (int j = 0; j < rows.Count; ++j)
            {
                // Skips cached rows that compare below the new row. The new row therefore lands
                // before any cached rows that compare equal to it. If the cache is not already
                // sorted, the positions found here will not keep it sorted.
                while (index < cacheRows.Count && DataAccessFilterEngineHelper.CompareDataRows(cacheRows[index], rows[j], sortOrder) < 0)
                {
                    ++index;
                }

                // NewRow gives a row with the cache schema. ItemArray copies values by position,
                // not by name, so the source columns must line up in order and type with the cache
                // columns.
                DataRow newRow = cacheTable.NewRow();
                newRow.ItemArray = rows[j].ItemArray;
                // When index equals the row count, InsertAt appends at the end.
                cacheRows.InsertAt(newRow, index);
            }

            // Turns constraint checking and index maintenance back on, which validates the
            // inserted rows.
            cacheTable.EndLoadData();
        }

        /// <summary>
        /// Merges a row from the source table into the target table.
        /// </summary>
        /// <param name="targetTable">The target table where the merge will occure.</param>
        /// <param name="sourceRow">The source row that will be merged.</param>
        /// <returns>Returns the merged value row.</returns>
        /// <exception cref="ArgumentException">Throws when the targetTable argument is null.</exception>
        /// <exception cref="ArgumentException">Throws when the sourceRow argument is null.</exception>
        /// <exception cref="ArgumentException">Throws when the sourceRow argument does not have a valid parent table.</exception>
        /// <exception cref="ArgumentException">Throws when given rows and tables do not have matching primary keys.</exception>
        internal static DataRow MergeRowToTable(DataTable targetTable, DataRow sourceRow)
        {
            // validity checks
            if (targetTable == null)
            {
                // Each failed check throws ArgumentException, including the null checks, and the
                // checks run in the order documented above.
                throw new ArgumentException("MergeRowToTable: targetTable argument is null.");
            }

            if (sourceRow == null)
            {
                throw new ArgumentException("MergeRowToTable: sourceRow argument is null");
            }

            if (sourceRow.Table == null)
            {
                throw new ArgumentException("MergeRowToTable: sourceRow argument does not have a valid parent table.");
            }

            // Both key definitions must be non-empty and have the same column names in the same
            // order. Otherwise a key read from the source row could not be used with
            // targetTable.Rows.Find.
            if (!AreEqualPrimaryKeys(targetTable.PrimaryKey, sourceRow.Table.PrimaryKey))
            {
                throw new ArgumentException("MergeRowToTable: sourceRow and targetTable have different primary keys.");
            }

            // A row merged into its own table would only be compared with itself.
            if (sourceRow.Table == targetTable)
            {
                throw new ArgumentException("MergeRowToTable: sourceRow is from the targetTable unexpected.");
            }

            // first check to see if the row already exists in the target table
            object[] keys = DataAccessCacheHelper.GetKeysFromDataRow(sourceRow);
            // The keys are read with the source table's key definition, which the check above has
            // shown matches the target's by name and order.
            DataRow targetRow = targetTable.Rows.Find(keys);
            if (targetRow == null)
            {
                // if it does not exist simply import it
                targetTable.ImportRow(sourceRow);
                // ImportRow appends a copy of the row, so the last row of the target table is the
                // copy that was just imported.
                return targetTable.Rows[targetTable.Rows.Count - 1];
            }

            // if the row in the source table contains new values or new columns
            // that do not exist in the target table, then the target row must be modified
            foreach (DataColumn sourceColumn in sourceRow.Table.Columns)
            {
                // first check if the target table has the fields created
                if (!targetTable.Columns.Contains(sourceColumn.ColumnName))
                {
                    // Adding the column gives every existing target row an empty value in it. The
                    // comparison below then sees a null target value and copies the source value.
                    targetTable.Columns.Add(sourceColumn.ColumnName, sourceColumn.DataType);
                }

                // check if the column in the source row table has different values
                // than the respective column in the target row
                IComparable targetValue = targetRow.Field<IComparable>(sourceColumn.ColumnName);
                // Field<IComparable> returns null for DBNull, so a DBNull source value never
                // overwrites the target. Example: target 5 with source DBNull stays 5, while
                // target DBNull with source 7 becomes 7. CompareTo between values of different
                // types can throw, so matching columns should share a data type.
                IComparable sourceValue = sourceRow.Field<IComparable>(sourceColumn);
                if (sourceValue != null && (targetValue == null || targetValue.CompareTo(sourceValue) != 0))
                {
                    // replace/set targetValue = sourceValue
                    targetRow[sourceColumn.ColumnName] = sourceValue;
                }
            }

            // An existing row is updated in place and returned. No new row is added in this case.
            return targetRow;
        }

        /// <summary>
        /// Checks to see if two primary key descriptions are equal.
        /// </summary>
        /// <param name="primaryKey1">A <see cref="DataColumn"/> array that represents the primary key description.</param>
        /// <param name="primaryKey2">A <see cref="DataColumn"/> array that represents the primary key description.</param>
        /// <returns>Returns <c>true</c> if the primary keys contain the same number of columns having the same name structure.</returns>
        private static bool AreEqualPrimaryKeys(DataColumn[] primaryKey1, DataColumn[] primaryKey2)
        {
            // A missing or empty key on either side counts as unequal, so tables without primary
            // keys can never be merged.
            if (primaryKey1 == null
                || primaryKey2 == null
                || primaryKey1.Length == 0
                || primaryKey2.Length == 0)
            {
                return false;
            }

            // Keys with different column counts are unequal.
            if (primaryKey1.Length != primaryKey2.Length)
            {
                return false;
            }

            for (int i = 0; i < primaryKey1.Length; i++)
            {
                // Names are compared position by position, with case-sensitive ordinal string
                // equality. Column data types are not compared.
                if (primaryKey1[i].ColumnName != primaryKey2[i].ColumnName)
                {
                    return false;
                }
            }

            return true;
        }

        #region Lazy Initialization

        /// <summary>
        /// Initializes the cache fields dictionary on first use.
        /// </summary>
        private static void InitializeDictionary()
        {
            // The lock together with the null check makes only the first caller build the
            // dictionary. Later callers wait for the lock and then find it already set.
            lock (_cacheFieldsLock)
            {
                if (_cacheFields == null)
                {
                    // The dictionary is assigned before it is filled. Every reader takes the same
                    // lock, so none of them sees it half filled.
                    _cacheFields = new Dictionary<string, Type>();

                    // this initialization must be IDENTICAL to the native Connection.Model.Field implementation!!!!
                    foreach (KeyValuePair<string, AlarmFilterConstants.FieldType> keyValuePair in AlarmFilterConstants.AlarmModelFieldsTypes)
                    {
                        Type fieldType = typeof(void);
                        // Maps each field's TypeCode to the matching CLR type for its column. Any
                        // other code throws.
                        switch (keyValuePair.Value.TypeCode)
                        {
                            case TypeCode.Boolean:
                                fieldType = typeof(bool);
                                break;
                            case TypeCode.DateTime:
                                fieldType = typeof(DateTime);
                                break;
                            case TypeCode.Single:
                                fieldType = typeof(float);
                                break;
                            case TypeCode.Double:
                                fieldType = typeof(double);
                                break;
                            case TypeCode.Int64:
                                fieldType = typeof(long);
                                break;
                            case TypeCode.Int32:
                                fieldType = typeof(int);
                                break;
                            case TypeCode.UInt32:
                                fieldType = typeof(uint);
                                break;
                            case TypeCode.Int16:
                                fieldType = typeof(short);
                                break;
                            case TypeCode.String:
                                fieldType = typeof(string);
                                break;
                            default:
                                fieldType = typeof(void);
                                // Any field whose TypeCode is not listed above stops
                                // initialization here with NotImplementedException, thrown while
                                // the lock is still held.
                                throw new NotImplementedException(string.Format("Data type not supported: {0}", keyValuePair.Value.ToString()));
                        }

                        // Fields are added in the enumeration order of AlarmModelFieldsTypes, and
                        // that order becomes the column order of every cache table.
                        AddCacheField(keyValuePair.Key, fieldType);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a field to the cache fields.
        /// </summary>
        /// <param name="fieldname">The field name.</param>
        /// <param name="type">The .NET type of the field.</param>
        private static void AddCacheField(string fieldname, Type type)
        {
            lock (_cacheFieldsLock)
            {
                // Names are only recorded once the dictionary exists. A call made before
                // initialization is silently ignored.
                if (_cacheFields != null)
                {
                    // Dictionary.Add throws ArgumentException if the same field name is added
                    // twice.
                    _cacheFields.Add(fieldname, type);
                }
            }
        }
        #endregion
    }
}
