/*
 * Drives the alarm model directly through one shared user session, `Operator`, whose static
 * constructor waits for its cluster connection. Helpers build a refreshed display view over a row
 * filter, find a row by tag, and run a command task to completion to return its status. Tests
 * change alarms through `Node.SetState` or through commands, then poll views, counts and
 * connection status with `Node.WaitFor`. Alarm state is put back in `finally` blocks because these
 * tests share the node with `AdaptorTests` in one collection.
 */
namespace Tests.AlarmClient
{
    using System;
    using System.Data.Odbc;
    using System.Linq;
    using JaldeMex.Alarm.Client.Model.Interfaces;
    using Xunit;

    /// <summary>
    /// The alarm client's jobs through the model over the connection manager and the stand-ins
    /// (Node): sessions and status, the display view following the alarms, commands, counts and
    /// record lookups, and the server gone.
    /// </summary>
    [Collection("AlarmClient")]
    public class JobTests
    {
        /// <summary>
        /// `Node.Session` starts the node if needed, logs in, connects, and returns the session.
        /// </summary>
        private static readonly IUserConnectionSessionProxy Operator = Node.Session("Operator", "secret");

        static JobTests()
        {
            // The result of the wait is ignored here; the tests that need the connection assert it
            // themselves.
            Node.WaitFor(() => Node.Status(Operator) != null && Node.Status(Operator).State == RedundancyConnectorState.Connected);
        }

        private static IAlarmView DisplayView(string rowFilter)
        {
            // `RowCount` is set before the refresh so that the first fill brings up to 20 rows.
            var view = Node.Model.CreateView(Node.Model.CreateFilter(FilterType.Alarm, rowFilter), AlarmViewType.Display, Operator);
            ((IDisplayView)view).RowCount = 20;
            view.Refresh().EnqueueAndWait();
            return view;
        }

        /// <summary>
        /// Performs a linear search over the rows currently loaded. It returns null when there are
        /// no rows yet or the tag is absent. Because it reads the view live, it works inside
        /// `WaitFor`.
        /// </summary>
        private static IAlarmRow Row(IAlarmView view, string tag)
        {
            for (int index = 0; view.Rows != null && index < view.Rows.Count; index++)
            {
                if (view[index].Tag == tag)
                    return view[index];
            }
            return null;
        }

        /// <summary>
        /// `EnqueueAndWait` blocks until the task ends; the command's status is then in `Prop1`.
        /// </summary>
        private static CommandStatus Run(Torleren.Platform.Tasks.ITask<CommandStatus> task)
        {
            task.EnqueueAndWait();
            return task.Prop1;
        }

        [Fact]
        public void ASessionConnectsAndAWrongPasswordDoesNot()
        {
            Assert.True(Node.WaitFor(() => Node.Status(Operator) != null && Node.Status(Operator).State == RedundancyConnectorState.Connected));
            // The active server is the one named in `systems.xml`.
            Assert.Equal("AlarmServer1", Node.Status(Operator).ActiveServer.Name);

            var wrong = Node.Session("Engineer", "wrong");
            // The test waits 5 s and expects no connection. The session is logged out regardless.
            Assert.False(Node.WaitFor(() => Node.Status(wrong) != null && Node.Status(wrong).State == RedundancyConnectorState.Connected, 5));
            wrong.LogOut().EnqueueAndWait();
        }

        [Fact]
        public void TheDisplayViewFollowsTheAlarms()
        {
            var view = DisplayView("*");
            // Pump2 is expected as an active alarm from the start.
            Assert.True(Node.WaitFor(() => Row(view, "Pump2") != null));
            // Fan1 is cleared (another test may have just cleared it).
            Assert.True(Node.WaitFor(() => Row(view, "Fan1") == null));

            // Fan1 comes on, unacknowledged.
            Node.SetState("Fan1", 0x101);
            // Fan1 must appear as active and not yet acknowledged.
            Assert.True(Node.WaitFor(() => Row(view, "Fan1") != null && Row(view, "Fan1").Active && !Row(view, "Fan1").Acknowledged));
            view.Release().EnqueueAndWait();
        }

        [Fact]
        public void AcknowledgeDisableAndEnableChangeTheAlarms()
        {
            // This row filter is a bare pattern, with no field name.
            var view = DisplayView("Pump*");
            var command = Node.Model.CreateCommand(Operator);
            // Pump1 must begin unacknowledged for the acknowledge below to succeed.
            Assert.True(Node.WaitFor(() => Row(view, "Pump1") != null && !Row(view, "Pump1").Acknowledged));

            Assert.Equal(CommandStatus.Succeeded, Run(command.Acknowledge(Node.Model.CreateFilter(FilterType.Alarm, "TAG=Pump1"))));
            Assert.True(Node.WaitFor(() => Row(view, "Pump1") != null && Row(view, "Pump1").Acknowledged));
            // Nothing left to acknowledge.
            Assert.NotEqual(CommandStatus.Succeeded, Run(command.Acknowledge(Node.Model.CreateFilter(FilterType.Alarm, "TAG=Pump1"))));

            // A disabled alarm drops out of this view. Enabling it therefore uses a `Disabled`
            // filter, since that is where the alarm is now listed.
            Assert.Equal(CommandStatus.Succeeded, Run(command.Disable(Node.Model.CreateFilter(FilterType.Alarm, "TAG=Pump2"))));
            Assert.True(Node.WaitFor(() => Row(view, "Pump2") == null));
            Assert.Equal(CommandStatus.Succeeded, Run(command.Enable(Node.Model.CreateFilter(FilterType.Disabled, "TAG=Pump2"))));
            Assert.True(Node.WaitFor(() => Row(view, "Pump2") != null));
            view.Release().EnqueueAndWait();
        }

        [Fact]
        public void RecordCommandsChangeTheJournalAndTheArchive()
        {
            var command = Node.Model.CreateCommand(Operator);
            var all = Node.Model.CreateFilter(FilterType.SOE, null);
            // A comment is added to the record with this ID; an unknown ID fails.
            Assert.Equal(CommandStatus.Succeeded, Run(command.AddComment(all, "J-0010", "Checked on site")));
            Assert.NotEqual(CommandStatus.Succeeded, Run(command.AddComment(all, "J-9999", "No such record")));
            Assert.Equal(CommandStatus.Succeeded, Run(command.AddEvent(all, DateTimeOffset.UtcNow, "Started by hand", "Fan1")));
            // The effect is checked in SQL below: summary ID 1 must be gone.
            Assert.Equal(CommandStatus.Succeeded, Run(command.Delete(all, 1)));
            // Reads the server's tables over ODBC to confirm what the commands did.
            using (var connection = new OdbcConnection(Node.Odbc))
            {
                connection.Open();
                Assert.Equal(1L, Convert.ToInt64(new OdbcCommand("SELECT COUNT(*) FROM CDBEventJournal WHERE Message = 'Checked on site'", connection).ExecuteScalar()));
                Assert.Equal(1L, Convert.ToInt64(new OdbcCommand("SELECT COUNT(*) FROM CDBEventJournal WHERE Message = 'Started by hand'", connection).ExecuteScalar()));
                Assert.Equal(0L, Convert.ToInt64(new OdbcCommand("SELECT COUNT(*) FROM DTAlarmSummary WHERE SummaryId = 1", connection).ExecuteScalar()));
            }

            var archive = Node.Model.CreateArchiveCommand(Operator);
            // Mounts, archives and dismounts, each awaited in turn.
            Assert.Equal(CommandStatus.Succeeded, Run(archive.Mount("Archive.Vol3", "/tmp/vol3")));
            Assert.Equal(CommandStatus.Succeeded, Run(archive.Archive("Archive.Vol1")));
            Assert.Equal(CommandStatus.Succeeded, Run(archive.Dismount("Archive.Vol3")));
        }

        [Fact]
        public void ACountFollowsItsAlarms()
        {
            // An initial count of 1 shows that Valve1 starts disabled.
            var filter = Node.Model.CreateFilter(FilterType.Disabled, "TAG=Valve1");
            var create = Operator.CreateDataCount(filter);
            create.EnqueueAndWait();
            int count = -1;
            // The handler is registered before `Initialize`, so the first count is not missed.
            create.Prop1.CountChanged.Register(null, args => count = args.NewCount);
            create.Prop1.Initialize(filter).EnqueueAndWait();
            Assert.True(Node.WaitFor(() => count == 1));

            var command = Node.Model.CreateCommand(Operator);
            // Once Valve1 is enabled it leaves the disabled set, and the count drops to 0.
            Assert.Equal(CommandStatus.Succeeded, Run(command.Enable(filter)));
            Assert.True(Node.WaitFor(() => count == 0));
        }

        [Fact]
        public void ACountOfUnacknowledgedAlarmsFollowsAnAcknowledge()
        {
            // Pump2 (priority 2) and Fan1 (priority 3) come on, unacknowledged.
            Node.SetState("Pump2", 0x101);
            Node.SetState("Fan1", 0x101);
            try
            {
                // Handlers run off the test thread, so a concurrent map keeps the latest event per
                // filter type.
                var counts = new System.Collections.Concurrent.ConcurrentDictionary<FilterType, IDataCountChangedEventArgs>();
                foreach (var type in new[] { FilterType.Unacknowledged, FilterType.Alarm })
                {
                    var filter = Node.Model.CreateFilter(type, "TAG=Pump2 OR TAG=Fan1");
                    var create = Operator.CreateDataCount(filter);
                    create.EnqueueAndWait();
                    // Each iteration has its own `type` variable in the loop, so each handler
                    // writes under its own key.
                    create.Prop1.CountChanged.Register(null, args => counts[type] = args);
                    create.Prop1.Initialize(filter).EnqueueAndWait();
                }
                // Matches a filter type whose latest event shows this record count and this
                // highest unacknowledged priority.
                Func<FilterType, int, int, bool> count = (type, records, priority) =>
                    counts.ContainsKey(type) && counts[type].NewCount == records && counts[type].UnackHighestPriority == priority;
                // With both alarms unacknowledged, the highest priority is Pump2's 2.
                Assert.True(Node.WaitFor(() => count(FilterType.Unacknowledged, 2, 2) && count(FilterType.Alarm, 2, 2)));

                var command = Node.Model.CreateCommand(Operator);
                Assert.Equal(CommandStatus.Succeeded, Run(command.Acknowledge(Node.Model.CreateFilter(FilterType.Alarm, "TAG=Pump2"))));
                // After Pump2 is acknowledged, the priority becomes Fan1's 3, while the Alarm
                // count stays at 2.
                Assert.True(Node.WaitFor(() => count(FilterType.Unacknowledged, 1, 3) && count(FilterType.Alarm, 2, 3)));
                Assert.Equal(CommandStatus.Succeeded, Run(command.Acknowledge(Node.Model.CreateFilter(FilterType.Alarm, "TAG=Fan1"))));
                // With no alarm unacknowledged, the priority reads -1 for both counts.
                Assert.True(Node.WaitFor(() => count(FilterType.Unacknowledged, 0, -1) && count(FilterType.Alarm, 2, -1)));
            }
            finally
            {
                // Sets Pump2 to 177 and Fan1 to 0, so later tests find Pump2 listed and Fan1
                // cleared.
                Node.SetState("Pump2", 177);
                Node.SetState("Fan1", 0);
            }
        }

        [Fact]
        public void RecordNumbersAndTagsLookEachOtherUp()
        {
            // Once the tag cache holds the configuration.
            Assert.True(Node.WaitFor(() =>
            {
                // The lookup is retried inside `WaitFor` until it yields 4, since the cache fills
                // asynchronously.
                var byTag = Operator.GetRecordNumberByTag("Valve1", Node.Cluster);
                byTag.EnqueueAndWait();
                return byTag.Prop1 == 4;
            }));
            var byRecord = Operator.GetTagByRecordNumber(3, Node.Cluster);
            byRecord.EnqueueAndWait();
            Assert.Equal("Fan1", byRecord.Prop1.Tag);
            var none = Operator.GetRecordNumberByTag("NoSuchTag", Node.Cluster);
            none.EnqueueAndWait();
            // An unknown tag yields -1.
            Assert.Equal(-1, none.Prop1);

            // Fan1's journal of the day, newest first, and the record before it (none: -1).
            var events = Operator.GetEvents(Node.Cluster, "Fan1", new DateTime(2026, 12, 1), new DateTime(2026, 12, 2));
            events.EnqueueAndWait();
            // `RECORDID` values are read as strings. The final -1 marks that there is no earlier
            // record.
            Assert.Equal(new[] { "J-0006", "J-0005", "J-0004", "-1" }, events.Prop1.Select(row => (string)row["RECORDID"]));
        }

        [Fact]
        public void WithTheServerGoneTheClusterDisconnectsCommandsFailAndItComesBack()
        {
            Assert.True(Node.WaitFor(() => Node.Status(Operator) != null && Node.Status(Operator).State == RedundancyConnectorState.Connected));
            // The server process is killed, not paused.
            Node.StopServer();
            try
            {
                Assert.True(Node.WaitFor(() => Node.Status(Operator).State != RedundancyConnectorState.Connected, 20));
                // With the cluster down, commands complete as `Failed` instead of waiting.
                Assert.Equal(CommandStatus.Failed, Run(Node.Model.CreateArchiveCommand(Operator).Archive("Archive.Vol1")));
                Assert.Equal(CommandStatus.Failed, Run(Node.Model.CreateCommand(Operator).Acknowledge(Node.Model.CreateFilter(FilterType.Alarm, "*"))));
            }
            finally
            {
                // Restarting in `finally` leaves a server for later tests even if an assert fails.
                Node.StartServer();
            }
            Assert.True(Node.WaitFor(() => Node.Status(Operator).State == RedundancyConnectorState.Connected, 30));
        }

        [Fact]
        public void AHangingServerLeavesTheClusterUntilItRunsAgain()
        {
            Assert.True(Node.WaitFor(() => Node.Status(Operator) != null && Node.Status(Operator).State == RedundancyConnectorState.Connected));
            // `Hang` keeps the server process up, yet the session leaves `Connected`.
            Node.Invoke("ServerStatus", "Hang");
            try
            {
                Assert.True(Node.WaitFor(() => Node.Status(Operator).State != RedundancyConnectorState.Connected));
            }
            finally
            {
                // `Run` lets it answer again.
                Node.Invoke("ServerStatus", "Run");
            }
            Assert.True(Node.WaitFor(() => Node.Status(Operator).State == RedundancyConnectorState.Connected));
        }
    }
}
