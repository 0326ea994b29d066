/*
 * Exercises the scheduler controls' ResourceTree against a data file named by the CTAPI_DATA
 * variable. It covers cluster polling, the equipment tree of a chosen cluster, and loading,
 * adding, changing and deleting schedules. The constructor writes the file, points CTAPI_DATA at
 * it, then creates and starts the tree with a CTAPI worker and a queue of its own; Dispose
 * releases both and deletes the file. Results arrive through callbacks, so Load and Run turn each
 * call into a wait on a ManualResetEvent.
 */
namespace Tests.SchedulerControls
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using JaldeMex.CTAPIWrapper;
    using JaldeMex.TimeSchedulerControls;
    using Torleren.Platform.Tasks;
    using Xunit;
    using Recurrence = JaldeMex.TimeSchedulerControls.ScheduleEntryRecurrenceData;

    /// <summary>
    /// The scheduler controls' cluster list, equipment tree and schedules, through 014 and the
    /// ctapi stand-in, called as the view models call them; the rest of 017 needs WPF, which Mono
    /// lacks.
    /// </summary>
    public class ResourceTreeTests : IDisposable
    {
        /// <summary>
        /// Milliseconds each callback may take before the test fails.
        /// </summary>
        private const int Wait = 10000;
        /// <summary>
        /// Local time at 08:00; Load asks for the seven days starting at this date's midnight.
        /// </summary>
        private static readonly DateTime Monday = new DateTime(2026, 12, 14, 8, 0, 0, DateTimeKind.Local);
        private readonly string _data = Path.GetTempFileName();
        private readonly CTAPIBackgroundWorker _worker = new CTAPIBackgroundWorker(TaskManager.Default.CreateQueue("CTAPI"));
        private readonly ResourceTree _tree;

        /// <summary>
        /// Schedule times are written as UTC FILETIME numbers. Schedule 4 lies one day after
        /// Monday, inside the week Load asks for; schedule 5 lies a year earlier, outside it. In
        /// EQUIP only rows with SCHEDULED 1 are expected in the tree, which leaves out Plant.Fan1.
        /// </summary>
        public ResourceTreeTests()
        {
            // One schedule of Pump1 in the week, with no description, and one long before it.
            File.WriteAllText(_data, "[users]\nOperator=secret\n[table CLUSTER]\nNAME\nC1\nC2\n" +
                "[table EQUIP]\nNAME,CLUSTER,SCHEDULED\nPlant.Pump1,C1,1\nPlant.Pump2,C1,1\nPlant.Fan1,C1,0\nYard.Light,C1,1\nOther,C2,1\n" +
                "[table SCHEDULE]\nID,CLUSTER,EQUIPMENT,STATE,START,END,OCCURRENCESTART,OCCURRENCEEND,DESC,FREQ,INTERVAL,WEEKDAY,WEEKDAYMASK,MAXREC,RECUNTIL,DAYORD,DAY,MONTH,SPECIALINC,GROUPIDS\n" +
                string.Format("4,C1,Plant.Pump1,On,{0},{1},{0},{1},,0,,,,,,,,,,\n", Monday.AddDays(1).ToFileTimeUtc(), Monday.AddDays(1).AddHours(1).ToFileTimeUtc()) +
                string.Format("5,C1,Plant.Pump1,On,{0},{1},{0},{1},Old,0,,,,,,,,,,\n", Monday.AddYears(-1).ToFileTimeUtc(), Monday.AddYears(-1).AddHours(1).ToFileTimeUtc()));
            // Set before the tree is created and started, so the data file is in place when
            // StartCTAPI runs.
            Environment.SetEnvironmentVariable("CTAPI_DATA", _data);
            _tree = new ResourceTree(_worker, TaskManager.Default.CreateQueue("Tree"));
            _tree.StartCTAPI(TorlerenDisplayMode.TorlerenMode_PelnoVik_DisplayClient);
            _tree.StartRDBMemoryTimeAndSchedulingDiskTimeChecking();
        }

        public void Dispose()
        {
            // The tree is disposed before the worker it was given.
            _tree.Dispose();
            _worker.Dispose();
            File.Delete(_data);
        }

        private List<SchedulerResourceAppointment> Load(string resource)
        {
            List<SchedulerResourceAppointment> schedules = null;
            var loaded = new ManualResetEvent(false);
            // A null result is taken to mean no schedules. The callback may arrive on another
            // thread, and the event hands the list back to the test thread; the assertion fails if
            // nothing arrives within Wait.
            _tree.LoadSchedules(resource, Monday.Date, Monday.Date.AddDays(7),
                s => { schedules = s == null ? new List<SchedulerResourceAppointment>() : s.Schedules; loaded.Set(); }, null);
            Assert.True(loaded.WaitOne(Wait));
            return schedules;
        }

        private void Run(Action<ResourceTree.ScheduleOperationsCompletedEventHandler> operation)
        {
            var done = new ManualResetEvent(false);
            // The completion handler only signals the event; the operation passed in starts the
            // work and is given that handler.
            operation(() => done.Set());
            Assert.True(done.WaitOne(Wait));
        }

        [Fact]
        public void TheClusterListIsPolled()
        {
            var polls = new BlockingCollection<List<string>>();
            _tree.StartGetClusters(polls.Add);
            // Two polls are taken to show the list keeps being sent, each holding both clusters in
            // table order.
            for (int i = 0; i < 2; i++)
            {
                List<string> clusters;
                Assert.True(polls.TryTake(out clusters, Wait));
                Assert.Equal(new[] { "C1", "C2" }, clusters);
            }
        }

        [Fact]
        public void ChoosingAClusterBuildsItsTreeOfScheduledEquipmentAndAScheduleChangeRebuildsIt()
        {
            var trees = new BlockingCollection<List<SchedulerResource>>();
            _tree.ResourceTreeChanged += trees.Add;
            List<SchedulerResource> root;

            // C2 first: its only scheduled equipment, Other, becomes the single root.
            _tree.SetCluster("C2");
            Assert.True(trees.TryTake(out root, Wait));
            Assert.Equal(new[] { "Other" }, root.Select(r => r.Name));

            _tree.SetCluster("C1");
            Assert.True(trees.TryTake(out root, Wait));
            // Equipment names split at the dot: Plant.Pump1 and Plant.Pump2 become children of
            // Plant, and Yard.Light gives the root Yard. Plant.Fan1 is left out because it is not
            // scheduled.
            Assert.Equal(new[] { "Plant", "Yard" }, root.Select(r => r.Name));
            Assert.Equal(new[] { "Pump1", "Pump2" }, root[0].Children.Select(r => r.Name));

            // Deleting a schedule must raise ResourceTreeChanged again. Index 0 is schedule 4, the
            // only one in the week.
            Run(done => _tree.DeleteSchedule(Load("Plant.Pump1")[0], done));
            Assert.True(trees.TryTake(out root, Wait));
        }

        [Fact]
        public void TheSchedulesOfTheWeekLoadAndFollowAddModifyAndDelete()
        {
            _tree.SetCluster("C1");
            SchedulerResourceAppointment preset = Load("Plant.Pump1").Single();
            // The empty DESC field loads as an empty string, and FREQ 0 loads as no recurrence.
            Assert.Equal(new object[] { 4, "On", Monday.AddDays(1), "", null }, new object[] { preset.Id, preset.State, preset.Start, preset.Description, preset.Recurrence });

            Run(done => _tree.AddSchedule(new SchedulerResourceAppointment("Plant.Pump1", "Off", Monday, Monday.AddHours(2), "Morning \"stop\""), done));
            SchedulerResourceAppointment added = Load("Plant.Pump1").Single(s => s.Id != 4);
            // The new ID 6 follows IDs 4 and 5, which are already in the table, even though 5 lies
            // outside the loaded week. The quotes in the description must survive the round trip.
            Assert.Equal(new object[] { 6, "Off", Monday, Monday.AddHours(2), "Morning \"stop\"" }, new object[] { added.Id, added.State, added.Start, added.End, added.Description });

            added.State = "On";
            added.End = Monday.AddHours(3);
            // After reloading by ID, only the changed State and End are checked.
            Run(done => _tree.ModifySchedule(added, done));
            SchedulerResourceAppointment modified = Load("Plant.Pump1").Single(s => s.Id == 6);
            Assert.Equal(new object[] { "On", Monday.AddHours(3) }, new object[] { modified.State, modified.End });

            Run(done => _tree.DeleteSchedule(modified, done));
            // After the delete, only the preset schedule 4 is left in the week.
            Assert.Equal(new[] { 4 }, Load("Plant.Pump1").Select(s => s.Id));
        }

        [Fact]
        public void AWeeklyScheduleIsAddedWithItsRepeat()
        {
            _tree.SetCluster("C1");
            var weekly = new Recurrence(Recurrence.RecurrenceFrequency.Weekly, 1, DayOfWeek.Monday, Recurrence.RecurrenceDays.Monday | Recurrence.RecurrenceDays.Friday, maxOccurrences: 10);
            // The series starts 14 days before Monday, outside the loaded week. With interval 1
            // and two days a week, the two earlier weeks use only four of the 10 allowed
            // occurrences, so the series still reaches the loaded week and is found there.
            Run(done => _tree.AddSchedule(new SchedulerResourceAppointment("Plant.Pump2", "On", Monday.AddDays(-14), Monday.AddDays(-14).AddHours(1), "Weekly") { Recurrence = weekly }, done));

            Recurrence loaded = Load("Plant.Pump2").Single().Recurrence;
            // RecursUntil and DayOfMonth come back null because only a count of occurrences was
            // given.
            Assert.Equal(new object[] { Recurrence.RecurrenceFrequency.Weekly, 1, DayOfWeek.Monday, Recurrence.RecurrenceDays.Monday | Recurrence.RecurrenceDays.Friday, 10, null, null },
                new object[] { loaded.Frequency, loaded.Interval, loaded.FirstDayOfWeek, loaded.DaysOfWeekMask, loaded.MaxOccurrences, loaded.RecursUntil, loaded.DayOfMonth });
        }
    }
}
