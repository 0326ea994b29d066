/*
 * Runs the runtime's alarm functions through the legacy adaptor's handle-based API against the
 * shared test node. The static constructor starts the node once, initializes the adaptor singleton
 * on its own task queue and routes two completion events into blocking queues. It then logs in and
 * connects to the cluster before any test runs. Each command is tagged with a fresh short handle
 * from the `_code` counter, and `Result` drains the completion queue until that handle appears.
 * Alarm state is driven directly in the server database through `Node.SetState`, and tests put it
 * back in `finally` blocks because every class in the collection shares one node.
 */
namespace Tests.AlarmClient
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using JaldeMex.Alarm.Client.Adaptor;
    using JaldeMex.Alarm.Client.Model.Interfaces;
    using Torleren.Platform.Tasks;
    using Xunit;

    /// <summary>
    /// The runtime's alarm functions through the legacy adaptor, over the test node's model:
    /// view handles, commands, filter edit sessions and named filters, counts and status.
    /// </summary>
    [Collection("AlarmClient")]
    public class AdaptorTests
    {
        /// <summary>
        /// Filled by the adaptor's `CommandCompleted` event and emptied by `Result`. `Result`
        /// removes and drops entries for other handles, so a command's status must be read before
        /// the next command's status is awaited.
        /// </summary>
        private static readonly BlockingCollection<CommandCompletedArgs> Completed = new BlockingCollection<CommandCompletedArgs>();
        /// <summary>
        /// Filled by `BlockedCicodeCompleted`. The named-filter link test drains it until its own
        /// handle turns up.
        /// </summary>
        private static readonly BlockingCollection<UnblockCicodeArgs> Unblocked = new BlockingCollection<UnblockCicodeArgs>();
        /// <summary>
        /// Each command pre-increments this counter, so the first handle given out is 101, and the
        /// handle just used is read back as `_code`.
        /// </summary>
        private static short _code = 100;

        /// <summary>
        /// The order matters here. `Node.Start` must run before `Initialize` because it supplies
        /// `Node.Model`. The handlers are registered before any command so that no completion is
        /// missed. Login is awaited so that `Connect` runs for a logged-in user.
        /// </summary>
        static AdaptorTests()
        {
            Node.Start();
            LegacyAdaptor.Initialize(Node.Model, TaskManager.Default.CreateQueue("Adaptor"));
            LegacyAdaptor.Instance.CommandCompleted.Register(null, Completed.Add);
            LegacyAdaptor.Instance.BlockedCicodeCompleted.Register(null, Unblocked.Add);
            // `EnqueueAndWait` blocks until the login task has finished.
            LegacyAdaptor.Instance.LoginUser(new PlainTextDBCredential("Operator", "secret"), 1033).EnqueueAndWait();
            LegacyAdaptor.Instance.Connect(Node.Cluster);
        }

        private static LegacyAdaptor Adaptor
        {
            get { return LegacyAdaptor.Instance; }
        }

        /// <summary>
        /// Each `TryTake` waits up to 15 s. The first completion carrying the given handle returns
        /// its status. If the queue stays empty for 15 s, the result is `Unknown`. For example, if
        /// a completion for 101 arrives while 102 is awaited, it is taken, dropped, and the loop
        /// waits again.
        /// </summary>
        private static CommandStatus Result(short code)
        {
            CommandCompletedArgs args;
            while (Completed.TryTake(out args, 15000))
            {
                if (args.CommandHandle == code)
                    return args.Result;
            }
            return CommandStatus.Unknown;
        }

        /// <summary>
        /// Builds a filter of the given type over the row filter, then a display view of 20 rows
        /// over it, and starts a refresh. Only the view handle is returned.
        /// </summary>
        private static short DisplayView(string rowFilter, AlarmDisplayType type = AlarmDisplayType.Active)
        {
            short filter = Adaptor.CreateFilterHnd(type, rowFilter, null, null, null);
            short view = Adaptor.CreateViewHnd(1, AlarmViewType.Display, filter);
            Adaptor.SetDisplayViewRowCount(view, 20);
            Adaptor.RefreshView(view);
            return view;
        }

        [Fact]
        public void AViewHandleReadsPagesUpdatesAndGoes()
        {
            short filter = Adaptor.CreateFilterHnd(AlarmDisplayType.Active, "TAG=Pump*", null, null, null);
            short view = Adaptor.CreateViewHnd(1, AlarmViewType.Display, filter);
            Adaptor.SetDisplayViewRowCount(view, 20);
            Adaptor.RefreshView(view);
            // Refresh is asynchronous, so the test polls until rows have arrived.
            Assert.True(Node.WaitFor(() => Adaptor.GetNoRecords(view) >= 1));
            // `MoveTo` places the cursor on row 0 so that `GetCurrentRow` reads that row.
            Assert.True(Adaptor.MoveTo(view, 0));
            Assert.StartsWith("Pump", Adaptor.GetCurrentRow(view).Tag);

            // Swaps the row filter under the same filter and view handles. A further refresh is
            // still needed before the view reloads.
            Assert.True(Adaptor.UpdateFilterAndView(filter, view, AlarmDisplayType.Active, "TAG=Pump1", null, null, null));
            Adaptor.RefreshView(view);
            // The count and the first row are checked together because until the reload lands, the
            // earlier `Pump*` rows may still be listed.
            Assert.True(Node.WaitFor(() => Adaptor.GetNoRecords(view) == 1 && Adaptor.MoveTo(view, 0) && Adaptor.GetCurrentRow(view).Tag == "Pump1"));

            Assert.True(Adaptor.DeleteViewHnd(view));
            Assert.True(Adaptor.DeleteFilterHnd(filter));
            // A stale handle, and one never given, find nothing.
            Assert.False(Adaptor.DeleteViewHnd(view));
            Assert.False(Adaptor.MoveTo(view, 0));
            Assert.False(Adaptor.UpdateFilterAndView(filter, view, AlarmDisplayType.Active, "TAG=Pump1", null, null, null));
            // A row filter naming the field NOSUCH yields -1 instead of a handle.
            Assert.Equal(-1, Adaptor.CreateFilterHnd(AlarmDisplayType.Active, "NOSUCH=1", null, null, null));
        }

        [Fact]
        public void ABrowseViewTurnsToItsFirstAndLastPageByNumber()
        {
            // With the SOE type and `*`, the browse view covers all records.
            short filter = Adaptor.CreateFilterHnd(AlarmDisplayType.SOE, "*", null, null, null);
            // Unlike display views, no row count is set on a browse view.
            short view = Adaptor.CreateViewHnd(1, AlarmViewType.Browse, filter);
            Adaptor.RefreshView(view);
            Assert.True(Node.WaitFor(() => Adaptor.TotalPages(view) >= 1));
            // Page numbers count from 0, as PageIndex does.
            Assert.Equal(0, Adaptor.Page(view, 0));
            // `TotalPages - 1` is the last page index; for example, 3 pages gives index 2. `Page`
            // answers 0 for it, just as for the first page.
            Assert.Equal(0, Adaptor.Page(view, Adaptor.TotalPages(view) - 1));
            Adaptor.DeleteViewHnd(view);
            Adaptor.DeleteFilterHnd(filter);
        }

        [Fact]
        public void CommandsByRecordRowsAndTagChangeTheAlarms()
        {
            // The later checks show what the bits mean here: acknowledging clears bit 0x100 and
            // disabling sets bit 0x200. This value therefore makes Fan1 unacknowledged and not
            // disabled.
            Node.SetState("Fan1", 0x101);
            try
            {
                // Record number 3 is Fan1, as `JobTests` looks up, so acknowledging it must clear
                // Fan1's 0x100 bit.
                Assert.True(Adaptor.AcknowledgeRecordNumber(Node.Cluster, 3, ++_code));
                Assert.Equal(CommandStatus.Succeeded, Result(_code));
                Assert.True(Node.WaitFor(() => (Node.State("Fan1") & 0x100) == 0));
                // Nothing left to acknowledge.
                Assert.True(Adaptor.AcknowledgeTag(Node.Cluster, "Fan1", ++_code));
                // The repeated acknowledge still completes, but not with `Succeeded`.
                Assert.NotEqual(CommandStatus.Succeeded, Result(_code));

                short view = DisplayView("TAG=Fan1");
                Assert.True(Node.WaitFor(() => Adaptor.GetNoRecords(view) == 1));
                // Disables the view's single row, which is Fan1.
                Assert.True(Adaptor.DisableRows(view, 0, 1, ++_code));
                Assert.Equal(CommandStatus.Succeeded, Result(_code));
                Assert.True(Node.WaitFor(() => (Node.State("Fan1") & 0x200) != 0));
                // Enabling by record number 3 undoes the row-based disable on the same alarm.
                Assert.True(Adaptor.EnableRecordNumber(Node.Cluster, 3, ++_code));
                Assert.Equal(CommandStatus.Succeeded, Result(_code));
                Assert.True(Node.WaitFor(() => (Node.State("Fan1") & 0x200) == 0));
                // Commands by rows without a handle go out in batches, in the order given.
                Assert.True(Adaptor.DisableRows(view, 0, 1, -1));
                Assert.True(Adaptor.EnableRows(view, 0, 1, -1));
                Assert.True(Adaptor.DisableRows(view, 0, 1, -1));
                Assert.True(Node.WaitFor(() => (Node.State("Fan1") & 0x200) != 0));
                // The pause gives a late enable time to arrive; the disabled bit must still be set
                // afterwards.
                System.Threading.Thread.Sleep(1500);
                Assert.NotEqual(0, Node.State("Fan1") & 0x200);
                Adaptor.DeleteViewHnd(view);

                // The event time is passed as a UTC Windows file time in 100 ns ticks.
                Assert.True(Adaptor.AddEvent((ulong)System.DateTime.UtcNow.ToFileTimeUtc(), "From the adaptor", "Fan1", Node.Cluster, ++_code));
                Assert.Equal(CommandStatus.Succeeded, Result(_code));
                Assert.True(Adaptor.Archive(++_code));
                Assert.Equal(CommandStatus.Succeeded, Result(_code));
            }
            finally
            {
                // Fan1 is returned to 0 because `JobTests` waits for Fan1 to be cleared.
                Node.SetState("Fan1", 0);
            }
        }

        [Fact]
        public void DisabledAndUnacknowledgedViewsListTheirAlarms()
        {
            short disabled = DisplayView("TAG=Fan1", AlarmDisplayType.Disabled);
            short unacknowledged = DisplayView("TAG=Fan1", AlarmDisplayType.Unacknowledged);
            // True only when the view lists exactly one row and that row is Fan1.
            Func<short, bool> listsFan1 = view => Adaptor.GetNoRecords(view) == 1 && Adaptor.MoveTo(view, 0) && Adaptor.GetCurrentRow(view).Tag == "Fan1";
            try
            {
                // Disabled and unacknowledged bits are both set, yet the alarm must appear only in
                // the disabled view.
                Node.SetState("Fan1", 0x201);
                Assert.True(Node.WaitFor(() => listsFan1(disabled) && Adaptor.GetNoRecords(unacknowledged) == 0));
                // Unacknowledged and not disabled, so the alarm moves to the other view.
                Node.SetState("Fan1", 0x101);
                Assert.True(Node.WaitFor(() => listsFan1(unacknowledged) && Adaptor.GetNoRecords(disabled) == 0));
            }
            finally
            {
                Node.SetState("Fan1", 0);
                Adaptor.DeleteViewHnd(disabled);
                Adaptor.DeleteViewHnd(unacknowledged);
            }
        }

        [Fact]
        public void AFilterEditSessionCommitsAndNamedFiltersComeAndGo()
        {
            // The session edits a view's filter, built in parts.
            short filter = Adaptor.CreateFilterHnd(AlarmDisplayType.Active, null, null, null, null);
            // The filter is created with no row filter, so `HasRowFilter` starts out false.
            short view = Adaptor.CreateViewHnd(1, AlarmViewType.Display, filter);
            Assert.False(Adaptor.HasRowFilter(filter));
            // The returned object's `Value` is filled in asynchronously, so the test polls until
            // it is positive and the session can be found.
            var created = Adaptor.AddFilterSession(view, 2, ++_code);
            Assert.True(Node.WaitFor(() => created.Value > 0 && Adaptor.GetFilterSession(created.Value) != null));
            var builder = Adaptor.GetFilterSession(created.Value).Builder;
            // `SetPartialFilter` replaces the text and `AddPartialFilter` appends to it. The
            // commit applies the combined text to the view's filter.
            builder.SetPartialFilter("TAG=Pump1;");
            builder.AddPartialFilter("PRIORITY<3");
            Assert.True(Adaptor.CommitFilterEditSession(created.Value, ++_code));
            // The commit completes asynchronously; the filter only reports a row filter once it
            // has.
            Assert.True(Node.WaitFor(() => Adaptor.HasRowFilter(filter)));
            Adaptor.DeleteViewHnd(view);
            Adaptor.DeleteFilterHnd(filter);

            Assert.True(Adaptor.NamedAlarmFilterCreate("Pumps"));
            // Names compare without regard to case, so `PUMPS` counts as a duplicate of `Pumps`.
            Assert.False(Adaptor.NamedAlarmFilterCreate("PUMPS"));
            Assert.NotNull(Adaptor.NamedAlarmFilterFind("Pumps"));
            // A view linked to the named filter (the runtime's link function) unblocks its caller when linked.
            view = DisplayView("TAG=Fan1");
            // An unknown name is refused at once with 274, and no unblock follows.
            Assert.Equal(274, Adaptor.NamedAlarmFilterLink(view, "NoSuchFilter", ++_code));
            // A return of 0 means the link was accepted. The unblock for this handle arrives later
            // on the `Unblocked` queue.
            Assert.Equal(0, Adaptor.NamedAlarmFilterLink(view, "Pumps", ++_code));
            UnblockCicodeArgs unblocked;
            // The empty loop drops unblocks for other handles. It stops on a match or after 15 s
            // with nothing received.
            while (Unblocked.TryTake(out unblocked, 15000) && unblocked.CicodeHandle != _code)
            {
            }
            Assert.Equal(_code, unblocked.CicodeHandle);
            Assert.Equal(0, unblocked.Error);
            Adaptor.DeleteViewHnd(view);
            // Destroying the filter is asynchronous under a command handle, yet `Exists` is
            // already false right after the call.
            Assert.True(Adaptor.NamedAlarmFilterDestroy("Pumps", ++_code));
            Assert.False(Adaptor.NamedAlarmFilterExists("Pumps"));
        }

        [Fact]
        public unsafe void ABrowseRequestIsHandedTheViewsRowsWhenTheViewIsReady()
        {
            // 003's browse wrapper (in the native half's memory): the view handle at byte 8, the
            // record count at 59 and the valid flag at 58.
            byte* wrapper = (byte*)System.Runtime.InteropServices.Marshal.AllocHGlobal(64);
            // `AllocHGlobal` memory is not zeroed, so the block is cleared to make the count and
            // the valid flag start at 0.
            for (int i = 0; i < 64; i++)
                wrapper[i] = 0;
            short view = DisplayView("TAG=Pump*");
            *(short*)(wrapper + 8) = view;
            // The handler writes rows into the wrapper for the view handle stored at byte 8.
            var handler = new BrowseDataReadyEventHandler((AlarmBrowseWrapper*)wrapper, view, TaskManager.Default.CreateQueue("Browse"));
            BrowseDataReadyEventHandler.SetRequestInformation(handler.ID, 17, 1, 412);
            Adaptor.RefreshView(view);
            // The rows and the cursor on the first of them are handed on before the native half is
            // told (which is absent here).
            Assert.True(Node.WaitFor(() => *(int*)(wrapper + 59) > 0 && wrapper[58] == 1));
            // Once the handler is released, the refresh below must not write to the wrapper. The
            // -1 written to the count is checked after 1 s to confirm it is untouched.
            BrowseDataReadyEventHandler.ReleaseEventHandler(handler.ID);
            *(int*)(wrapper + 59) = -1;
            Adaptor.RefreshView(view);
            System.Threading.Thread.Sleep(1000);
            Assert.Equal(-1, *(int*)(wrapper + 59));
            Adaptor.DeleteViewHnd(view);
            // The block is freed only after the view is deleted, so no late write can reach freed
            // memory.
            System.Runtime.InteropServices.Marshal.FreeHGlobal((System.IntPtr)wrapper);
        }

        [Fact]
        public void ACountByHandleAndTheClusterStatus()
        {
            // A non-negative return is the count's handle.
            int count = Adaptor.AlarmCountCreate((short)AlarmDisplayType.Active, "TAG=Pump*", "", "", "", 60000, AlarmCountType.Count);
            Assert.True(count >= 0);
            bool ready = false;
            // `AlarmCountRead` reports readiness through `ref ready`, so the record count is read
            // a second time only after `ready` has been set.
            Assert.True(Node.WaitFor(() => Adaptor.AlarmCountRead(count, ref ready) != null && ready && Adaptor.AlarmCountRead(count, ref ready).RecordCount >= 1));
            // The same request shares the count.
            Assert.Equal(count, Adaptor.AlarmCountCreate((short)AlarmDisplayType.Active, "TAG=Pump*", "", "", "", 60000, AlarmCountType.Count));
            // An unknown handle reads as null.
            Assert.Null(Adaptor.AlarmCountRead(9999, ref ready));

            // Polls until the cluster status exists and reports `Connected`.
            Assert.True(Node.WaitFor(() => Adaptor.FindClusterStatus(Node.Cluster, null) != null
                && Adaptor.FindClusterStatus(Node.Cluster, null).State == RedundancyConnectorState.Connected));
        }
    }
}
