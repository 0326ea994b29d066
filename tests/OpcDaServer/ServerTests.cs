namespace Tests.OpcDaServer
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;
    using MELSALIO.SCADA.OPC.DaServer;
    using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
    using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da205;
    using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da300;
    using Torleren.Platform.Tasks;
    using Torleren.Examples.OpcDaServer;
    using Torleren.Stubs.PsiServer;
    using Xunit;

    /// <summary>The host's setup: the stand-in I/O server over a tag file, the factories, one server.</summary>
    internal sealed class Host : IDisposable
    {
        /// <summary>
        /// One tag per row, pipe-separated. Item ids join the first two columns (Plant.Level), the
        /// unit and description columns come back as item properties, the seventh column places the
        /// tag in the hierarchical browse tree, and the last holds the initial value, one per
        /// element for Temps with its four elements.
        /// </summary>
        private const string Tags =
            "Plant   | Level    | REAL    | 1 | m   | Tank level        | Tanks.Tank1 | 12.5\n" +
            "Plant   | Temps    | INT     | 4 | degC| Zone temperatures | Oven        | 20;21;22;23\n" +
            "Plant   | Recipe   | STRING  | 1 |     | Active recipe     | Line        | Bread\n" +
            "Utility | Pump1    | LONG    | 1 | rpm | Pump 1 speed      | Water.Pumps | 1450\n" +
            "Utility | Pump2    | LONG    | 1 | rpm | Pump 2 speed      | Water.Pumps | 0\n" +
            "Utility | Pressure | REAL    | 1 | bar | Header pressure   | Water       | 3.2\n";

        /// <summary>
        /// Tests also change values here (SetValue) to make the server send data updates.
        /// </summary>
        public readonly PsiServer Io;
        /// <summary>
        /// Owned by the host and disposed last, after everything that queues work on it.
        /// </summary>
        public readonly ITaskManager Tasks = new TaskManager();
        public readonly IServerFactory Factory;
        public readonly IServer Server;
        /// <summary>
        /// Every browse made through Browse, kept so that Dispose can release each one.
        /// </summary>
        private readonly List<IBrowse> _browses = new List<IBrowse>();
        /// <summary>
        /// Each AddGroup takes the next number, so groups made through the host are numbered 1, 2,
        /// 3 and so on.
        /// </summary>
        private uint _nextGroup = 1;

        public Host()
        {
            // PsiServer.Load takes a path, so the table goes through a temporary file; the file is
            // deleted right after Load, so Load must already have read what the tests need.
            var path = Path.GetTempFileName();
            File.WriteAllText(path, Tags);
            Io = PsiServer.Load(path);
            File.Delete(path);
            // The status test reads 7 back as BuildNumber and the vendor string as VendorInfo; the
            // server itself uses the flat hierarchy, while Browse builds its own factories.
            Factory = ServerFactory.CreateOpcDaServerFactory(Io, Tasks, DateTime.UtcNow.ToFileTimeUtc(), 1, 0, 7, "Test vendor", new HostConfiguration(ScadaBrowseHierarchy.Flat));
            // The diagnostics test expects this server to report ServerHandle 1.
            Server = Factory.CreateOpcDaServer(1);
        }

        /// <summary>
        /// Asserts S_OK, so a rate the server would revise (0 gives OPC_S_UNSUPPORTEDRATE) fails
        /// the test here; such cases call Server.AddGroup directly.
        /// </summary>
        public IGroup AddGroup(string name, uint rate = 100)
        {
            uint revised; IGroup group;
            var handle = _nextGroup++;
            Assert.Equal(OpcError.S_OK, Server.AddGroup(name, true, rate, 1000 + handle, null, null, 0, handle, out revised, out group));
            return group;
        }

        public static OpcError AddItems(IGroup group, string[] ids, out uint[] handles, out OpcError[] errors)
        {
            // Client handles are 1-based positions in ids, so a data callback's ClientHandle tells
            // which id it is: the first id is 1. VT_EMPTY leaves the value type to the server,
            // which is why reads come back as double, short or int.
            var defs = ids.Select((id, i) => new OpcItemDef { ItemId = id, Active = true, ClientHandle = (uint)i + 1, RequestedVariantType = VarEnum.VT_EMPTY, RequestedDataType = TypeCode.Object }).ToArray();
            OpcAddItemResult[] results;
            var e = group.AddItems(defs, out results, out errors);
            // Server handles keep the order of ids, so handles[i] belongs to ids[i], refused ids
            // included.
            handles = results.Select(r => r.ServerHandle).ToArray();
            return e;
        }

        /// <summary>
        /// Shorthand for the common case; it asserts S_OK, so every id given must be accepted.
        /// </summary>
        public static uint[] AddItems(IGroup group, params string[] ids)
        {
            uint[] handles; OpcError[] errors;
            Assert.Equal(OpcError.S_OK, AddItems(group, ids, out handles, out errors));
            return handles;
        }

        /// <summary>
        /// Returns only the bare values, in the order of the handles, after asserting the read as a
        /// whole succeeded.
        /// </summary>
        public static object[] Read(IGroup group, MaxAge source, params uint[] handles)
        {
            OpcItemState[] states; OpcError[] errors;
            Assert.Equal(OpcError.S_OK, group.SyncRead(source, handles, out states, out errors));
            return states.Select(s => s.Value.Value).ToArray();
        }

        /// <summary>
        /// The entries are fetched as a task on the runtime and waited for; Assert.Single holds
        /// because the host makes exactly one server.
        /// </summary>
        public OpcServerDiagnostics Diagnostics()
        {
            var task = Factory.ServerDiagnostics.GetServerEntries();
            task.EnqueueAndWait();
            return Assert.Single(task.Prop1);
        }

        /// <summary>
        /// Each call makes a separate browse factory with the hierarchy asked for, independent of
        /// the server's flat configuration.
        /// </summary>
        public IBrowse Browse(ScadaBrowseHierarchy hierarchy)
        {
            var browse = BrowseFactory.CreateOpcDaBrowseFactory(Io, Tasks, new HostConfiguration(hierarchy)).CreateOpcDaBrowse(1);
            _browses.Add(browse);
            return browse;
        }

        /// <summary>
        /// Browses and the server are released before the task manager is disposed.
        /// </summary>
        public void Dispose()
        {
            _browses.ForEach(b => b.ReleaseBrowse());
            Server.ReleaseServer();
            Tasks.Dispose();
        }
    }

    public class ServerTests
    {
        /// <summary>
        /// Polls every 20 ms for up to five seconds and returns true as soon as the condition
        /// holds; the condition runs on the test thread, so callers lock the lists that callbacks
        /// fill.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (var end = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < end; Thread.Sleep(20))
                if (condition())
                    return true;
            return false;
        }

        [Fact]
        public void StatusLocaleAndErrorStringComeFromTheServer()
        {
            using (var host = new Host())
            {
                OpcServerStatus status;
                Assert.Equal(OpcError.S_OK, host.Server.GetStatus(out status));
                Assert.Equal(OpcServerState.OpcStatusRunning, status.ServerState);
                Assert.Equal("Test vendor", status.VendorInfo);
                Assert.Equal(7, status.BuildNumber);
                Assert.Equal(0, (int)status.GroupCount);

                Assert.Equal(OpcError.S_OK, host.Server.SetClientName("Tester"));
                string name;
                host.Server.GetClientName(out name);
                Assert.Equal("Tester", name);

                int locale;
                IEnumerable<int> locales;
                Assert.Equal(OpcError.S_OK, host.Server.GetLocaleId(out locale));
                Assert.Equal(OpcError.S_OK, host.Server.QueryAvailableLocaleIDs(out locales));
                Assert.Contains(locale, locales);
                Assert.Contains(1033, locales);

                string text;
                // The text is asked for in locale 1033, which the server lists among its available
                // locales.
                Assert.Equal(OpcError.S_OK, host.Server.GetErrorString((uint)OpcError.OPC_E_UNKNOWNITEMID, 1033, out text));
                Assert.Equal("Unknown item ID", text);
            }
        }

        [Fact]
        public void GroupsAreAddedRenamedSetClonedAndRemoved()
        {
            using (var host = new Host())
            {
                uint revised;
                IGroup unnamed;
                // A rate of 0 is revised to 100 and reported with OPC_S_UNSUPPORTEDRATE, yet the
                // group is created; an empty name gets a generated one, which later shows up among
                // the existing groups.
                Assert.Equal(OpcError.OPC_S_UNSUPPORTEDRATE, host.Server.AddGroup("", true, 0, 10, null, null, 0, 50, out revised, out unnamed));
                Assert.False(string.IsNullOrEmpty(unnamed.Name));
                Assert.Equal(100u, revised);

                var group = host.AddGroup("A", 250);
                Assert.Equal(OpcError.S_OK, group.SetName("B"));
                IGroup found;
                Assert.Equal(OpcError.S_OK, host.Server.GetGroupByName("B", out found));
                IGroup duplicate;
                // The duplicate check sees the group's new name B, not the old A.
                Assert.Equal(OpcError.OPC_E_DUPLICATENAME, host.Server.AddGroup("B", true, 100, 11, null, null, 0, 9, out revised, out duplicate));

                bool refresh;
                // The same revision applies to SetState: 0 becomes 100; the null arguments are
                // left as they were.
                Assert.Equal(OpcError.OPC_S_UNSUPPORTEDRATE, group.SetState(0, out revised, null, null, null, null, null, out refresh));
                Assert.Equal(100u, revised);
                Assert.Equal(OpcError.S_OK, group.SetState(500, out revised, false, null, null, null, null, out refresh));
                uint rate, clientHandle, serverHandle; bool active; string name; int bias, locale; float deadband;
                group.GetState(out rate, out active, out name, out bias, out deadband, out locale, out clientHandle, out serverHandle);
                Assert.Equal(500u, rate);
                Assert.False(active);
                Assert.Equal("B", name);

                IGroup clone;
                Assert.Equal(OpcError.S_OK, group.CloneGroup("C", 7, out clone));
                Assert.Equal("C", clone.Name);
                IDictionary<string, uint> groups;
                host.Server.QueryExistingGroups(out groups);
                // Three groups exist: B, its clone C and the unnamed one; both sides are sorted
                // because the order of the keys is not fixed.
                Assert.Equal(new[] { "B", "C", unnamed.Name }.OrderBy(x => x), groups.Keys.OrderBy(x => x));

                Assert.Equal(OpcError.S_OK, host.Server.RemoveGroup(clone.ServerGroupHandle, false));
                OpcServerStatus status;
                host.Server.GetStatus(out status);
                // Two remain after removing the clone: B and the unnamed group.
                Assert.Equal(2, (int)status.GroupCount);
            }
        }

        [Fact]
        public void ItemsAreAddedRefusedRemovedAndDeactivated()
        {
            using (var host = new Host())
            {
                var group = host.AddGroup("G");
                uint[] handles;
                OpcError[] errors;
                // S_FALSE because one item failed. An unknown tag is still accepted when added;
                // only the malformed Bad-Name is refused with OPC_E_INVALIDITEMID.
                Assert.Equal(OpcError.S_FALSE, Host.AddItems(group, new[] { "Plant.Level", "Plant.Temps[2]", "Plant.NoSuchTag", "Bad-Name" }, out handles, out errors));
                Assert.Equal(new[] { OpcError.S_OK, OpcError.S_OK, OpcError.S_OK, OpcError.OPC_E_INVALIDITEMID }, errors);
                // A tag the I/O server does not have answers through its quality.
                OpcItemState[] states;
                // A device read of the unknown tag fails per item with OPC_E_UNKNOWNITEMID.
                group.SyncRead(MaxAge.ReadFromDevice, new[] { handles[2] }, out states, out errors);
                Assert.Equal(OpcError.OPC_E_UNKNOWNITEMID, errors[0]);
                Assert.Equal(OpcError.S_OK, group.RemoveItems(new[] { handles[2] }, out errors));

                Assert.Equal(OpcError.S_OK, group.SetActiveState(new[] { handles[0] }, false, out errors));
                Assert.Equal(OpcError.S_OK, group.RemoveItems(new[] { handles[1] }, out errors));
                // Removing the same handle again gives S_FALSE overall and OPC_E_INVALIDHANDLE for
                // the item.
                Assert.Equal(OpcError.S_FALSE, group.RemoveItems(new[] { handles[1] }, out errors));
                Assert.Equal(OpcError.OPC_E_INVALIDHANDLE, errors[0]);

                OpcItemAttributes[] attributes;
                Assert.Equal(OpcError.S_OK, group.GetItemAttributes(out attributes));
                // Only Plant.Level is left: the unknown tag and Temps[2] were removed and Bad-Name
                // was never added; it keeps the inactive state set above.
                var level = Assert.Single(attributes);
                Assert.Equal("Plant.Level", level.ItemID);
                Assert.False(level.Active);
                Assert.Equal(AccessRights.OpcReadable | AccessRights.OpcWritable, level.AccessRights);
            }
        }

        [Fact]
        public void ReadsWritesAndReadsBackThroughTheGroup()
        {
            using (var host = new Host())
            {
                var group = host.AddGroup("G");
                var h = Host.AddItems(group, "Plant.Level", "Plant.Temps[2]", "Utility.Pump1");
                // Element index 2 of Temps (20;21;22;23) is 22, counted from 0. REAL comes back as
                // double, INT as short and LONG as int, and cache and device give the same values.
                Assert.Equal(new object[] { 12.5, (short)22, 1450 }, Host.Read(group, MaxAge.ReadFromDevice, h));
                Assert.Equal(new object[] { 12.5, (short)22, 1450 }, Host.Read(group, MaxAge.ReadFromCache, h));

                OpcError[] errors;
                // The string value is converted to the item's type; text that is not a number
                // fails for the REAL item with OPC_E_BADTYPE, and the call returns S_FALSE.
                Assert.Equal(OpcError.S_OK, group.SyncWrite(new[] { h[1] }, new[] { new OpcItemVQT { Value = "88" } }, out errors));
                Assert.Equal(OpcError.S_FALSE, group.SyncWrite(new[] { h[0] }, new[] { new OpcItemVQT { Value = "not-a-number" } }, out errors));
                Assert.Equal(OpcError.OPC_E_BADTYPE, errors[0]);

                var done = new List<OpcWriteItemResult>();
                uint transaction = 0, cancel;
                // The callback runs on another thread, so results and the transaction id are
                // stored under the lock.
                group.ItemWriteCompletedCallback += (g, results, t) => { lock (done) { done.AddRange(results); transaction = t; } };
                // The transaction id 42 given here must come back in the write-completed callback.
                Assert.Equal(OpcError.S_OK, group.AsyncWrite(new[] { h[2] }, new[] { new OpcItemVQT { Value = "1500" } }, 42, out cancel, out errors));
                Assert.True(WaitFor(() => { lock (done) return done.Count == 1; }));
                Assert.Equal(42u, transaction);
                Assert.Equal(OpcError.S_OK, done[0].Error);

                // The read-back shows both successful writes, Temps[2] as 88 and Pump1 as 1500,
                // while Level keeps 12.5 after its failed write.
                Assert.Equal(new object[] { 12.5, (short)88, 1500 }, Host.Read(group, MaxAge.ReadFromDevice, h));
            }
        }

        [Fact]
        public void AReadWithAMaximumAgeTakesAYoungEnoughValueFromTheCache()
        {
            using (var host = new Host())
            {
                var group = host.AddGroup("G");
                var first = new ManualResetEventSlim();
                // The first update means the cache now holds a value, so the 60000 ms read below
                // can be answered from it.
                group.ItemUpdateCallback += (g, states, t, type) => first.Set();
                var h = Host.AddItems(group, "Plant.Level");
                Assert.True(first.Wait(5000));
                foreach (var maxAge in new uint[] { 60000, 0 })
                {
                    OpcItemState[] states; OpcError[] errors;
                    Assert.Equal(OpcError.S_OK, group.SyncReadMaxAge(new[] { maxAge }, h, out states, out errors));
                    Assert.Equal(12.5, states[0].Value.Value);
                }
                // Only the read with a maximum age of 0 went to the device.
                Assert.Equal(1ul, host.Diagnostics().ReadCount);
            }
        }

        [Fact]
        public void ARemovedItemsPendingValueIsNotSent()
        {
            using (var host = new Host())
            {
                // With a 2000 ms update rate the first values are still pending when Pump1 is
                // removed 300 ms in; the test expects the callback to carry only client handle 2,
                // never Pump1's value.
                var group = host.AddGroup("G", 2000);
                var updates = new List<OpcItemState>();
                group.ItemUpdateCallback += (g, states, t, type) => { lock (updates) updates.AddRange(states); };
                var h = Host.AddItems(group, "Utility.Pump1", "Utility.Pump2");
                Thread.Sleep(300);
                OpcError[] errors;
                Assert.Equal(OpcError.S_OK, group.RemoveItems(new[] { h[0] }, out errors));
                Assert.True(WaitFor(() => { lock (updates) return updates.Count > 0; }));
                lock (updates)
                    Assert.Equal(new uint[] { 2 }, updates.Select(s => s.ClientHandle));
            }
        }

        [Fact]
        public void TheFirstValueAndAChangeInTheIoServerReachTheDataCallback()
        {
            using (var host = new Host())
            {
                var group = host.AddGroup("G");
                var updates = new List<OpcItemState>();
                group.ItemUpdateCallback += (g, states, t, type) => { lock (updates) updates.AddRange(states); };
                Host.AddItems(group, "Utility.Pump1");
                // First the initial 1450 from the table must arrive, then the 1600 set through the
                // I/O server.
                Assert.True(WaitFor(() => { lock (updates) return updates.Any(s => s.ClientHandle == 1 && Equals(s.Value.Value, 1450)); }));
                Assert.True(host.Io.SetValue("Utility.Pump1", "1600"));
                Assert.True(WaitFor(() => { lock (updates) return updates.Any(s => s.ClientHandle == 1 && Equals(s.Value.Value, 1600)); }));
            }
        }

        [Fact]
        public void BrowsesFlatHierarchicalAndDa3WithPropertiesOfAnItem()
        {
            using (var host = new Host())
            {
                var flat = host.Browse(ScadaBrowseHierarchy.Flat);
                // The flat browse lists bare tag names without the area prefix; both sides are
                // sorted because no order is asserted.
                Assert.Equal(OpcNamespaceType.OPC_NS_FLAT, (OpcNamespaceType)flat.QueryOrganization());
                string[] names;
                flat.BrowseOPCItemIDs((int)BrowseFilterType.OPC_FLAT, "", 0, out names);
                Assert.Equal(new[] { "Level", "Pressure", "Pump1", "Pump2", "Recipe", "Temps" }, names.OrderBy(n => n));

                var tree = host.Browse(ScadaBrowseHierarchy.Hierarchy);
                Assert.Equal(OpcNamespaceType.OPCOPC_NS_HIERARCHIAL, (OpcNamespaceType)tree.QueryOrganization());
                tree.BrowseOPCItemIDs((int)BrowseFilterType.OPC_BRANCH, "", 0, out names);
                // The top branches are compared in table order, without sorting.
                Assert.Equal(new[] { "Plant", "Utility" }, names);
                Assert.Equal(0u, tree.ChangeBrowsePosition((int)BrowseDirection.OPC_BROWSE_DOWN, "Utility"));
                // Under Utility.Water the only leaf is Pressure; the pumps sit one level lower, in
                // Water.Pumps.
                Assert.Equal(0u, tree.ChangeBrowsePosition((int)BrowseDirection.OPC_BROWSE_DOWN, "Water"));
                tree.BrowseOPCItemIDs((int)BrowseFilterType.OPC_LEAF, "", 0, out names);
                Assert.Equal(new[] { "Pressure" }, names);
                string itemId;
                tree.GetItemID("Pressure", out itemId);
                // GetItemID gives the item id (area and tag), not the browse path.
                Assert.Equal("Utility.Pressure", itemId);

                string cp = ""; bool more; OpcBrowseElement[] elements;
                // At most two elements per call: the first call returns the branches Tanks and
                // Line and a continuation point, the second returns the remaining Oven branch and
                // clears the point.
                tree.Browse("#Plant", ref cp, 2, (int)OpcBrowseFilter.OPC_BROWSE_FILTER_ALL, "", "", false, false, new uint[0], out more, out elements);
                Assert.Equal(new[] { "Tanks", "Line" }, elements.Select(e => e.szName));
                Assert.NotEmpty(cp);
                tree.Browse("#Plant", ref cp, 2, (int)OpcBrowseFilter.OPC_BROWSE_FILTER_ALL, "", "", false, false, new uint[0], out more, out elements);
                Assert.Equal("#Plant.Oven", Assert.Single(elements).szItemID);
                Assert.Empty(cp ?? "");

                // The name filter P?mp1 picks Pump1 out of Water.Pumps, and its item id is
                // Utility.Pump1, not its browse path.
                tree.Browse("#Utility.Water.Pumps", ref cp, 10, (int)OpcBrowseFilter.OPC_BROWSE_FILTER_ALL, "P?mp1", "", false, false, new uint[0], out more, out elements);
                var pump = Assert.Single(elements);
                Assert.Equal("Utility.Pump1", pump.szItemID);
                Assert.Equal(BrowseElementType.OPC_BROWSE_ISITEM, (BrowseElementType)pump.dwFlagValue);

                object[] values; uint[] errors;
                // Ids 2, 100 and 101 give the value, unit and description from the table; 6000
                // gives the first column, Plant. A return of 0 means all succeeded.
                Assert.Equal(0u, tree.GetItemProperties("Plant.Level", new uint[] { 2, 100, 101, 6000 }, out values, out errors));
                Assert.Equal(new object[] { 12.5, "m", "Tank level", "Plant" }, values);
                OpcItemProperties[] props;
                // Errors are reported per property: 100 succeeds while 5002 gives
                // OPC_E_INVALID_PID.
                tree.GetProperties(new[] { "Plant.Level" }, true, new uint[] { 100, 5002 }, out props);
                Assert.Equal(new[] { (uint)OpcError.S_OK, (uint)OpcError.OPC_E_INVALID_PID }, props[0].itemProperties.Select(p => (uint)p.hrErrorID));
            }
        }

        [Fact]
        public void DiagnosticsCountWhatWasDone()
        {
            using (var host = new Host())
            {
                var group = host.AddGroup("G");
                var h = Host.AddItems(group, "Plant.Level", "Utility.Pump1");
                Host.Read(group, MaxAge.ReadFromDevice, h);
                OpcError[] errors;
                group.SyncWrite(new[] { h[0] }, new[] { new OpcItemVQT { Value = "1" } }, out errors);
                IGroup clone;
                group.CloneGroup("C", 9, out clone);

                // Expected: two groups (G and clone C), one active, four items (two in each), two
                // items read from the device in one call and one written; the clone adds no reads
                // or writes.
                var d = host.Diagnostics();
                Assert.Equal(1u, d.ServerHandle);
                // The clone (inactive) counts with its two items.
                Assert.Equal(new object[] { 2, 1, 4u, 2ul, 1ul }, new object[] { d.GroupCount, d.ActiveGroupCount, d.ItemCount, d.ReadCount, d.WriteCount });
            }
        }

        /// <summary>
        /// The library assembly, used to reach its internal types by name.
        /// </summary>
        private static readonly Assembly Core = typeof(ServerFactory).Assembly;

        [Fact]
        public void LikeFilterMatchesPatterns()
        {
            // Match is static, so it is invoked with a null target; the arguments are text,
            // pattern and case sensitivity.
            var match = Core.GetType("MELSALIO.SCADA.OPC.DaServer.OpcLikeFilterOperation").GetMethod("Match");
            Func<string, string, bool, bool> like = (t, p, cs) => (bool)match.Invoke(null, new object[] { t, p, cs });
            Assert.True(like("", "", true));
            Assert.False(like("", "*", true));
            Assert.True(like("Pump1", "P*", true));
            Assert.False(like("Pump1", "p*", true));
            Assert.True(like("Pump1", "p*", false));
            Assert.True(like("Pump1", "P?mp1", true));
            // '#' matches a single digit, so Pump# takes Pump1 but not PumpX.
            Assert.True(like("Pump1", "Pump#", true));
            Assert.False(like("PumpX", "Pump#", true));
            // A bracket class matches one character in its range; a leading '!' inverts it, so
            // P[!a-t]mp1 matches because u lies outside a-t.
            Assert.True(like("Pump1", "P[a-u]mp1", true));
            Assert.False(like("Pump1", "P[a-t]mp1", true));
            Assert.True(like("Pump1", "P[!a-t]mp1", true));
            Assert.False(like("Pump1", "P[!a-u]mp1", true));
            Assert.False(like("Pump1", "*2", true));
            // A class or '#' that ends the pattern takes one character, and nothing may follow.
            Assert.True(like("Pump1", "Pump[0-2]", true));
            Assert.False(like("Pump5", "Pump[0-2]", true));
            Assert.False(like("Pump12", "Pump#", true));
            Assert.False(like("Pump1x", "Pump1", true));
            // After '*' the rest of the pattern is matched against what is left of the target.
            Assert.False(like("AB", "A*A?", true));
            // A class the pattern leaves open matches nothing.
            Assert.False(like("Pump1", "Pump[", true));
            Assert.False(like("Pump1", "Pump[!", true));
        }

        [Fact]
        public void IndexParsingAndContinuationPoints()
        {
            // TryParseIndex is static with two out parameters, read back from the argument array
            // after Invoke.
            var parse = Core.GetType("MELSALIO.SCADA.OPC.DaServer.Item").GetMethod("TryParseIndex");
            Func<string, Tuple<bool, string, int>> index = id =>
            {
                var args = new object[] { id, null, null };
                return Tuple.Create((bool)parse.Invoke(null, args), (string)args[1], (int)args[2]);
            };
            Assert.Equal(Tuple.Create(true, "Tag", 2), index("Tag[2]"));
            Assert.Equal(Tuple.Create(true, "Tag", -1), index("Tag"));
            // A negative index does not parse as one: the whole text stays the name and the index
            // is -1, as for a tag without brackets.
            Assert.Equal(Tuple.Create(true, "Tag[-1]", -1), index("Tag[-1]"));
            foreach (var bad in new[] { "Tag[]", "Tag[x]", "Tag[2", "Tag[2]x" })
                Assert.False(index(bad).Item1, bad);

            var pointsType = Core.GetType("MELSALIO.SCADA.OPC.DaServer.BrowseContinuationPoints");
            var elementType = Core.GetType("MELSALIO.SCADA.OPC.DaServer.Interfaces.OpcBrowseElementInternal");
            var propertiesType = Core.GetType("MELSALIO.SCADA.OPC.DaServer.Interfaces.OpcItemPropertiesInternal");
            // The second argument allows a non-public constructor.
            var points = Activator.CreateInstance(pointsType, true);
            // A Queue of the internal element type, built with MakeGenericType because the type is
            // not visible here.
            var queue = (IEnumerable)Activator.CreateInstance(typeof(Queue<>).MakeGenericType(elementType));
            foreach (var n in new[] { "A", "B", "C" })
                queue.GetType().GetMethod("Enqueue").Invoke(queue, new[] { Activator.CreateInstance(elementType, n, n, BrowseElementType.OPC_BROWSE_ISITEM, Activator.CreateInstance(propertiesType)) });
            Func<string, object, string> create = (id, q) => (string)pointsType.GetMethod("CreateContinuationPoint").Invoke(points, new[] { id, q });
            Func<string, uint, Tuple<int, bool>> consume = (cp, max) =>
            {
                var args = new object[] { cp, max, null };
                var got = (Array)pointsType.GetMethod("ConsumeContinuationPoint").Invoke(points, args);
                return Tuple.Create(got == null ? -1 : got.Length, (bool)args[2]);
            };

            // An empty queue yields no continuation point at all.
            Assert.Null(create("X", Activator.CreateInstance(queue.GetType())));
            var first = create("", queue);
            // The first point for the root (empty id) is named Root_CP_0.
            Assert.Equal("Root_CP_0", first);
            // With a maximum of 2 the three elements come out as 2 with more true, then 1 with
            // more false; after that the point is used up, so the call returns null, counted here
            // as -1.
            Assert.Equal(Tuple.Create(2, true), consume(first, 2));
            Assert.Equal(Tuple.Create(1, false), consume(first, 2));
            Assert.Equal(Tuple.Create(-1, false), consume(first, 2));
        }
    }
}
