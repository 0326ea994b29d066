/*
 * Checks connection-manager rules that run without a server. A helper builds a ConfigFilter by
 * awaiting its type and then its row filters, and each test feeds such filters to one rule:
 * DataAccess.WhereClause for SQL text, DataAccessFilterEngine for in-memory rows, and
 * ConnectionFilterParserHelper for the postfix token list. A stub single-cluster count drives
 * MultipleClusterAlarmCount, and Command.GetOverallStatus is checked on fixed status lists. All of
 * these share one static task queue.
 */
namespace Tests.AlarmConnection
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using JaldeMex.Alarm.Client.Connection.Manager;
    using JaldeMex.Alarm.Client.Model.Interfaces;
    using Torleren.Platform.Tasks;
    using Xunit;
    using Command = JaldeMex.Alarm.Client.Connection.Manager.Status.Command;

    /// <summary>
    /// The connection manager's rules that need no server: a filter's SQL WHERE text, the filter
    /// engine's row matching, the infix to postfix step, and a command's overall status.
    /// </summary>
    public class FilterRulesTests
    {
        private static readonly ITaskQueue Queue = TaskManager.Default.CreateQueue("AlarmConnection");

        /// <summary>
        /// Each setter returns a task that is awaited before the next starts, so the filter handed
        /// back already holds both its type and its parsed row filters.
        /// </summary>
        private static ConfigFilter Filter(FilterType type, string rowFilters)
        {
            var filter = new ConfigFilter(Queue);
            filter.SetType(type).EnqueueAndWait();
            filter.SetRowFiltersAsString(rowFilters).EnqueueAndWait();
            return filter;
        }

        [Fact]
        public void FilterBecomesSqlWhereText()
        {
            // As the data access factory builds a query data access for a cluster.
            var connector = new RedundancyConnector("C1", TaskManager.Default, null, null, null);
            // Keys are row filters and values the exact WHERE text expected. Traced: a bare
            // pattern is an upper-cased tag match with * as %; ';' joins terms with AND; TAG=*
            // becomes true=true; CLUSTER=C1 becomes a constant comparison against the connector's
            // own name C1; and in TAG<>X_1 the underscore is escaped (the C# literal holds one
            // backslash) so LIKE takes it literally.
            var cases = new Dictionary<string, string>
            {
                { "Pump*", "UPPER(CIAlarmObject.AlarmSource) LIKE 'PUMP%'" },
                { "(TAG=A OR TAG=B) AND PRIORITY=2", "((UPPER(CIAlarmObject.AlarmSource) = 'A') OR (UPPER(CIAlarmObject.AlarmSource) = 'B')) AND (CIAlarmObject.Priority = 2)" },
                { "(TAG=A OR TAG=*) AND PRIORITY=2", "((UPPER(CIAlarmObject.AlarmSource) = 'A') OR (true=true)) AND (CIAlarmObject.Priority = 2)" },
                { "CLUSTER=C1;TAG<>X_1", "('C1' = 'C1') AND (UPPER(CIAlarmObject.AlarmSource) NOT LIKE 'X\\_1')" },
            };
            foreach (var rowFilter in cases)
            {
                var filter = Filter(FilterType.CAE, rowFilter.Key);
                var dataAccess = new DataAccess(Queue, connector, filter, 1033, 100);
                var tables = new List<string>();
                HashSet<string> databaseFields, clientFields;
                // WhereClause adds the tables it reads to the list passed in, and every case here
                // needs only CIAlarmObject.
                Assert.Equal(rowFilter.Value, dataAccess.WhereClause(filter, tables, out databaseFields, out clientFields));
                Assert.Equal(new[] { "CIAlarmObject" }, tables);
            }
        }

        [Fact]
        public void EngineKeepsRowsOfTheTypeThatMatch()
        {
            // Every row but Pump1 fails the first filter for one reason, marked on its line, so
            // the kept and removed lists show which check each filter type applies.
            var table = new DataTable();
            table.Columns.Add("TAG", typeof(string));
            table.Columns.Add("PRIORITY", typeof(int));
            table.Columns.Add("ACTIVE", typeof(bool));
            table.Columns.Add("ACKNOWLEDGED", typeof(bool));
            table.Columns.Add("DISABLED", typeof(bool));
            table.Columns.Add("RECORDTIME", typeof(DateTime));
            var now = DateTime.UtcNow;
            table.Rows.Add("Pump1", 1, true, false, false, now);
            table.Rows.Add("Pump2", 1, true, false, true, now);             // disabled
            table.Rows.Add("Pump3", 5, true, false, false, now);            // priority
            table.Rows.Add("Fan1", 1, true, false, false, now);             // tag
            table.Rows.Add("Pump4", 2, false, true, false, now.AddHours(1)); // cleared and acknowledged

            // DefaultFieldName lets a bare pattern such as Pump* match on TAG. The same engine is
            // reused, each TrySetFilter replacing the filter, and success here is AlarmError.None.
            var engine = new DataAccessFilterEngine { DefaultFieldName = "TAG" };
            Assert.Equal(AlarmError.None, engine.TrySetFilter(Filter(FilterType.Alarm, "TAG=Pump*;PRIORITY<3")));
            IEnumerable<DataRow> kept, removed;
            engine.FilterRows(table.Rows.Cast<DataRow>(), out kept, out removed);
            Assert.Equal(new[] { "Pump1" }, kept.Select(row => (string)row["TAG"]));
            Assert.Equal(4, removed.Count());

            // Every alarm, in the filter's order.
            var all = Filter(FilterType.AllAlarms, "Pump*");
            // Kept rows come back with PRIORITY highest first: 5, 2, 1, 1, with Pump1 before Pump2
            // as in the table. Disabled Pump2 and cleared Pump4 stay, and only Fan1 fails the tag
            // pattern.
            all.SetOrderbyKeysAsString("{PRIORITY,0}").EnqueueAndWait();
            Assert.Equal(AlarmError.None, engine.TrySetFilter(all));
            engine.FilterRows(table.Rows.Cast<DataRow>(), out kept, out removed);
            Assert.Equal(new[] { "Pump3", "Pump4", "Pump1", "Pump2" }, kept.Select(row => (string)row["TAG"]));

            // The display types' states: unacknowledged, and cleared, of the enabled alarms.
            Assert.Equal(AlarmError.None, engine.TrySetFilter(Filter(FilterType.Unacknowledged, "Pump*")));
            // Pump2 is disabled and Pump4 is acknowledged, so only Pump1 and Pump3 are kept.
            engine.FilterRows(table.Rows.Cast<DataRow>(), out kept, out removed);
            Assert.Equal(new[] { "Pump1", "Pump3" }, kept.Select(row => (string)row["TAG"]));
            Assert.Equal(AlarmError.None, engine.TrySetFilter(Filter(FilterType.Off, "Pump*")));
            // Pump4 is the only inactive row.
            engine.FilterRows(table.Rows.Cast<DataRow>(), out kept, out removed);
            Assert.Equal(new[] { "Pump4" }, kept.Select(row => (string)row["TAG"]));
        }

        [Fact]
        public void InfixBecomesPostfix()
        {
            // The regex is built from the field names an expression may use.
            var regex = ConnectionFilterParserHelper.InitializeFiltersRegex(new[] { "TAG", "PRIORITY" }, ConnectionFilterParserHelper.FiltersRegexFormat);
            // Without brackets AND binds tighter than OR: TAG=B and PRIORITY=2 are joined by AND
            // first, and OR comes last.
            Assert.Equal(new[] { "TAG", "=", "A", "TAG", "=", "B", "PRIORITY", "=", "2", "AND", "OR" },
                ConnectionFilterParserHelper.InfixToPostfix("TAG=A OR TAG=B AND PRIORITY=2", regex));
            Assert.Equal(new[] { "TAG", "=", "A", "TAG", "=", "B", "OR", "PRIORITY", "=", "2", "AND" },
                ConnectionFilterParserHelper.InfixToPostfix("(TAG=A OR TAG=B) AND PRIORITY=2", regex));
            // An unclosed bracket throws AlarmModelException carrying AlarmError.Argument_Null
            // instead of returning a token list.
            var error = Assert.Throws<AlarmModelException>(() => ConnectionFilterParserHelper.InfixToPostfix("(TAG=A", regex));
            Assert.Equal(AlarmError.Argument_Null, error.AlarmError);
        }

        /// <summary>
        /// A one-cluster count named C1 whose Report pushes a count and state to listeners through
        /// OnCountChanged; Initialize returns a task with an empty body rather than null.
        /// </summary>
        private class ClusterCount : BaseDataCount, ISingleClusterDataCount
        {
            public ClusterCount() : base(Queue) { }
            public string ClusterName { get { return "C1"; } }
            public void Report(int count, DataCountState state) { OnCountChanged(count, 0, 1, state); }
            public override ITask Initialize(IAlarmFilter filter) { return new Task(Queue, t => { }); }
            public override ITask SetFilter(IAlarmFilter filter) { return null; }
            public override ITask Refresh() { return null; }
            public override ITask Release() { return null; }
            protected override FormatHelper LoggedInternals() { return FormatHelper.Create(""); }
        }

        [Fact]
        public void ACountOverClustersMergesACancelledOne()
        {
            var clusters = new[] { new ClusterCount(), new ClusterCount() };
            var count = new MultipleClusterAlarmCount(Queue, clusters);
            var changes = new System.Collections.Concurrent.BlockingCollection<IDataCountChangedEventArgs>();
            // Each change goes into a blocking collection so the loop below can wait for it.
            count.CountChanged.Register(null, changes.Add);
            count.Initialize(null).EnqueueAndWait();
            clusters[0].Report(2, DataCountState.Normal);
            clusters[1].Report(0, DataCountState.Cancelled);
            IDataCountChangedEventArgs change = null;
            // Changes may arrive in several steps, so the loop drains them until one is
            // PartialSuccess. If none comes within 5 seconds, TryTake leaves change null and the
            // assertion fails on change?.State instead of throwing.
            while (changes.TryTake(out change, 5000) && change.State != DataCountState.PartialSuccess)
            {
            }
            Assert.Equal(DataCountState.PartialSuccess, change?.State);
            // The merged count is 2 + 0 = 2: the cancelled cluster adds nothing but makes the
            // state PartialSuccess.
            Assert.Equal(2, change.NewCount);
        }

        [Fact]
        public void OverallStatusOfACommand()
        {
            // Traced over the cases: an empty or all-ignored list is Ignored, all pending is
            // Pending, pending mixed with completed is Began, completed with ignored is Completed,
            // and a failure beside a completion is Failed.
            Assert.Equal(CommandStatus.Ignored, Command.GetOverallStatus(new CommandStatus[0]));
            Assert.Equal(CommandStatus.Pending, Command.GetOverallStatus(new[] { CommandStatus.Pending, CommandStatus.Pending }));
            Assert.Equal(CommandStatus.Began, Command.GetOverallStatus(new[] { CommandStatus.Pending, CommandStatus.Completed }));
            Assert.Equal(CommandStatus.Completed, Command.GetOverallStatus(new[] { CommandStatus.Completed, CommandStatus.Ignored }));
            Assert.Equal(CommandStatus.Failed, Command.GetOverallStatus(new[] { CommandStatus.Completed, CommandStatus.Failed }));
            Assert.Equal(CommandStatus.Ignored, Command.GetOverallStatus(new[] { CommandStatus.Ignored }));
        }
    }
}
