namespace Tests.SchedulerControls
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using JaldeMex.CTAPIWrapper;
    using JaldeMex.TimeSchedulerControls;
    using Torleren.Platform.Tasks;
    using Xunit;

    /// <summary>
    /// The scheduler controls' equipment tree and schedule edits, through 014 and the ctapi
    /// stand-in; the rest of 017 needs WPF, which Mono lacks.
    /// </summary>
    public class ResourceTreeTests : IDisposable
    {
        private readonly string _data = Path.GetTempFileName();
        private readonly CTAPIBackgroundWorker _worker = new CTAPIBackgroundWorker(TaskManager.Default.CreateQueue("CTAPI"));
        private readonly ClusterTree _tree;

        private class ClusterTree : ResourceTree
        {
            public ClusterTree(CTAPIBackgroundWorker worker) : base(worker, TaskManager.Default.CreateQueue("Tree"))
            {
            }

            // The cluster the tree works on, as chosen in the cluster list.
            public override string Cluster
            {
                get { return "C1"; }
            }
        }

        public ResourceTreeTests()
        {
            File.WriteAllText(_data, "[server]\nhost=127.0.0.1\n[users]\nOperator=secret\n" +
                "[table EQUIP]\nNAME,CLUSTER,SCHEDULED\nPlant.Pump1,C1,1\nPlant.Pump2,C1,1\nPlant.Fan1,C1,0\nYard.Light,C1,1\nOther,C2,1\n" +
                "[table SCHEDULE]\nID,CLUSTER,RESOURCE,STATE,START,END,DESCRIPTION\n");
            Environment.SetEnvironmentVariable("CTAPI_DATA", _data);
            _tree = new ClusterTree(_worker);
            _tree.StartCTAPI(TorlerenDisplayMode.TorlerenMode_PelnoVik_DisplayClient);
        }

        public void Dispose()
        {
            _tree.Dispose();
            _worker.Dispose();
            File.Delete(_data);
        }

        [Fact]
        public void TheTreeHoldsTheScheduledEquipmentOfTheCluster()
        {
            List<SchedulerResource> root = null;
            var built = new ManualResetEvent(false);
            _tree.BuildResourceTree(r => { root = r; built.Set(); });
            Assert.True(built.WaitOne(10000));
            Assert.Equal(new[] { "Plant", "Yard" }, root.Select(r => r.Name));
            Assert.Equal(new[] { "Pump1", "Pump2" }, root[0].Children.Select(r => r.Name));
        }

        [Fact]
        public void AddingAScheduleRunsTheRuntimeFunctionThatAddsIt()
        {
            var added = new ManualResetEvent(false);
            var start = new DateTime(2026, 12, 14, 8, 0, 0, DateTimeKind.Local);
            _tree.AddSchedule(new SchedulerResourceAppointment("Plant.Pump1", "On", start, start.AddHours(2), "Morning \"run\""), () => added.Set());
            Assert.True(added.WaitOne(10000));

            CTAPIGetTableTask table = _worker.GetTable("SCHEDULE", "RESOURCE=Plant.Pump1", "C1", "ID", "STATE", "START", "END", "DESCRIPTION");
            table.EnqueueAndWait();
            Assert.Equal(new[] { "1", "On", start.ToFileTimeUtc().ToString(), start.AddHours(2).ToFileTimeUtc().ToString(), "Morning \"run\"" }, table.Table.Single().Columns);
        }
    }
}
