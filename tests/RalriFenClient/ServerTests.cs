/*
 * Tests the client library end to end against two server processes, one per node, each started
 * from a plain-text data description, with the second node marked as Standby. The constructor
 * starts both nodes. Start writes the data to the node's temporary file, picks a free loopback
 * port unless told to keep the old one, launches the server under mono and waits for its first
 * line of output. Dispose kills any server still running and deletes both files. Tests that need
 * other data restart node 0 with extra lines appended. Each test logs on through LoggedOn, and
 * every name, value, class and permission it asserts traces back to lines in Data.
 */
namespace Tests.RalriFenClient
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using global::RalriFen.Client;
    using global::RalriFen.Client.Advanced;
    using global::RalriFen.Client.Simple;
    using Xunit;

    /// <summary>The client's jobs through <see cref="Connection"/> against the stand-in server.</summary>
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// Each line declares one thing the server will hold, keyed by its first word: users,
        /// objects and their classes, properties with a type and a value (optionally readonly or
        /// live), methods and what invoking them does, parameters, areas, base classes, aggregates,
        /// severities, document content, alarms and events. The tests expect children and areas
        /// back in the order they are listed here.
        /// </summary>
        private const string Data =
            "user Operator secret\nobject Users CGroup\nobject Users.Operator CUser\nobject Plant CGroup\n" +
            "object Plant.Pump1 CAlarmPoint\nproperty Plant.Pump1 State string Active\nproperty Plant.Pump1 Setpoint double 42.5\n" +
            "property Plant.Pump1 Severity int 500 readonly\nobject Plant.Area2 CGroup\nobject Plant.Area2.Fan1 CAlarmPoint\n" +
            "object Journal CJournal\nmethod CAlarmPoint Accept set State string Accepted\nmethod CJournal LoadRecord record CJournalRecord\n" +
            "method CJournal DeleteRecord delete\n" +
            "area North\narea North.Pumps\nobject Node CServer\nmethod CServer ToMain state Main\nmethod CServer ToStandby state Standby\n" +
            "method CServer Stop state Shutdown\nobject Templates CGroup\nobject Templates.Pump CAlarmPoint\nobject Templates.Pump.Motor CMotor\n" +
            "object Templates.Fan CAlarmPoint\nobject Templates.Fan.Blades CMotor\nbase CAlarmPoint CPoint\nbase CAnalogPoint CPoint\n" +
            "property Users.Operator Locale uint 1033\nclass CAnalogPoint Value double 0 readonly live\nmethod CAnalogPoint SetLimit set Units string bar\n" +
            "parameter CAnalogPoint SetLimit Limit double\naggregate Plant.Pump1 Historic CHistoric\nseverity 500 Medium\n" +
            "object Queries CQuery\nproperty Queries Query string State = 'Active'\nobject Drive CMotor\nproperty Plant.Pump1 Drive ref Drive\n" +
            "object Docs CGroup\nobject Docs.Notes CDocument\ncontent Docs.Notes Check pump 2\n" +
            "alarm Plant.Area2.Fan1 UnacceptedUncleared 500 Fault Trip 2026-12-01T06:10:00Z Electrical Fan tripped\n" +
            "event Plant.Area2.Fan1 2026-11-30T22:00:00Z 500 Process Operator Started\nevent Plant.Area2.Fan1 2026-12-01T06:10:00Z 500 Process \"\" Tripped\n" +
            "method CHistoric Purge set Purged bool true\nparameter CHistoric Purge Before string optional\nproperty Plant.Pump1 Running bool true live\n";

        /// <summary>
        /// There is one temporary data file per node; index 0 is the Main node and index 1 the
        /// Standby, matching _servers and _ports.
        /// </summary>
        private readonly string[] _data = { Path.GetTempFileName(), Path.GetTempFileName() };
        private readonly Process[] _servers = new Process[2];
        private readonly int[] _ports = new int[2];

        public ServerTests()
        {
            // The first node is the Main one, the second its Standby.
            Start(0, Data);
            Start(1, Data + "state Standby\n");
        }

        /// <summary>Starts server s (stopping the one there) on the data given, on a new port or its own.</summary>
        private void Start(int s, string data, bool samePort = false)
        {
            // A restart kills the old process and waits for it to exit before the file is
            // rewritten and the port reused.
            if (_servers[s] != null)
            {
                _servers[s].Kill();
                _servers[s].WaitForExit();
            }
            File.WriteAllText(_data[s], data);
            if (!samePort)
            {
                // Binding to port 0 makes the system pick a free port, which is read back and then
                // released so the server can take it.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                _ports[s] = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
            }
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalriFenServer.exe");
            // The data file path and the port are passed on the command line, and standard output
            // is redirected so the next line can read from it.
            _servers[s] = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" \"{_data[s]}\" --port {_ports[s]}") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocking on the first output line means a test only connects after the server has
            // printed something.
            _servers[s].StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // A killed node counts as exited and is skipped, so tests that stop a server don't
            // make Dispose fail.
            foreach (Process server in _servers.Where(p => !p.HasExited))
                server.Kill();
            foreach (string data in _data)
                File.Delete(data);
        }

        private Connection LoggedOn(string user = "Operator", int server = 0)
        {
            // Each call builds a new Connection with its own ServerNode, and the password is the
            // one the data declares for Operator.
            var connection = new Connection("Tests");
            connection.Connect(new ServerNode(ConnectionType.Standard, "127.0.0.1", _ports[server]));
            connection.LogOn(user, "secret");
            return connection;
        }

        [Fact]
        public void LogsOnAndOffAndAWrongPasswordIsTheServersException()
        {
            using (Connection connection = LoggedOn())
            {
                Assert.True(connection.IsLoggedOn);
                // The user's object id resolves to Users.Operator, the object the data declares
                // for that user.
                Assert.Equal("Users.Operator", connection.GetObject(connection.UserObjectId).FullName);
                // Logging off keeps the connection itself, so the same object can try to log on
                // again.
                connection.LogOff();
                Assert.False(connection.IsLoggedOn);
                var error = Assert.Throws<InvalidPasswordException>(() => connection.LogOn("Operator", "wrong"));
                Assert.Contains("password", error.Message);
            }
        }

        [Fact]
        public void FromVersion4002PasswordsAreHashedWithTheServersNonce()
        {
            // The extra version line makes node 0 report build 4002, and the checks then show that
            // both user-and-password and password-only validation still accept the right password
            // and reject a wrong one.
            Start(0, Data + "version 6.69.4002\n");
            using (Connection connection = LoggedOn())
            {
                Assert.Equal(4002, connection.Server.PeerVersion.Build);
                Assert.True(connection.Server.ValidateUser("Operator", "secret"));
                Assert.False(connection.Server.ValidatePassword("wrong"));
                connection.LogOff();
                Assert.Throws<InvalidPasswordException>(() => connection.LogOn("Operator", "wrong"));
            }
        }

        [Fact]
        public void AServerThatRequiresASecureSessionGetsOneForLogOnAndPasswordChanges()
        {
            // With the secure line added, log-on and the password change still succeed without the
            // test starting a session, and ordinary reads such as Setpoint keep working
            // afterwards.
            Start(0, Data + "version 6.69.4002\nsecure\n");
            using (Connection connection = LoggedOn())
            {
                // The log-on ended its session: there is none to end.
                Assert.Throws<InvalidOperationException>(() => connection.Server.EndSecureSession());
                connection.ChangeUserPassword(connection.UserObjectId, "secret", "Better1");
                Assert.Equal(42.5, connection.GetObject("Plant.Pump1").GetProperty("Setpoint"));
                connection.LogOff();
                // After the change only the new password logs on.
                Assert.Throws<InvalidPasswordException>(() => connection.LogOn("Operator", "secret"));
                connection.LogOn("Operator", "Better1");
                Assert.True(connection.IsLoggedOn);
            }
        }

        [Fact]
        public void APasswordChangesInASecureSessionTheCallerStarted()
        {
            Start(0, Data + "version 6.69.4002\n");
            using (Connection connection = LoggedOn())
            {
                // Here the caller opens the session itself and closes it once the change is done;
                // the later log-on with the new password shows that the change took effect.
                connection.Server.StartSecureSession();
                connection.ChangeUserPassword(connection.UserObjectId, "secret", "Better1");
                connection.Server.EndSecureSession();
                connection.LogOff();
                connection.LogOn("Operator", "Better1");
                Assert.True(connection.IsLoggedOn);
            }
        }

        [Fact]
        public void FindsObjectsByIdAndNameAndListsChildrenAndDescendants()
        {
            using (Connection connection = LoggedOn())
            {
                DBObject plant = connection.GetObject("Plant");
                Assert.True(plant.IsGroup);
                Assert.Equal("Plant", connection.GetObject(plant.Id).FullName);
                // An unknown name gives null rather than an exception.
                Assert.Null(connection.GetObject("Plant.Nothing"));
                // Children come back in the order the data lists them; GetChildren stops at one
                // level, while GetDescendants also reaches Fan1 under Area2.
                Assert.Equal(new[] { "Plant.Pump1", "Plant.Area2" }, plant.GetChildren(string.Empty, "*").Select(o => o.FullName));
                Assert.Equal(new[] { "Plant.Pump1", "Plant.Area2", "Plant.Area2.Fan1" }, plant.GetDescendants(string.Empty, "*").Select(o => o.FullName));
                // The pattern is matched against each object's own name: all three full names
                // begin with P, yet only Pump1 comes back.
                Assert.Equal(new[] { "Plant.Pump1" }, plant.GetDescendants(string.Empty, "P*").Select(o => o.FullName));
            }
        }

        [Fact]
        public void GetsAndSetsPropertiesAndInvokesMethods()
        {
            using (Connection connection = LoggedOn())
            {
                DBObject pump = connection.GetObject("Plant.Pump1");
                pump.SetProperty("Setpoint", 50.0);
                Assert.Equal(50.0, pump.GetProperty("Setpoint"));
                Assert.False(pump.IsPropertyWritable("Severity"));
                // Severity is declared readonly, so the set is refused and the value stays 500.
                Assert.Throws<PropertyNotSettableException>(() => pump.SetProperty("Severity", 1));
                Assert.Equal(500, pump.GetProperty("Severity"));
                // A value whose type the double property can't hold is refused with
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => pump.SetProperty("Setpoint", DateTime.Now));

                // Accept is declared to set State to Accepted, and the call returns that value as
                // well.
                Assert.Equal("Accepted", pump.InvokeMethod("Accept"));
                Assert.Equal("Accepted", pump.GetProperty("State"));
                Assert.Throws<MethodNotFoundException>(() => pump.InvokeMethod("Explode"));

                DBObject journal = connection.GetObject("Journal");
                // LoadRecord creates a record object and returns its id as an int, and the 7
                // passed after "Action" is read back as the record's Arg1.
                int record = (int)journal.InvokeMethod("LoadRecord", "Action", 7);
                Assert.Equal(7, connection.GetObject((ObjectId)record).GetProperty("Arg1"));
            }
        }

        [Fact]
        public void AChangeByAnotherClientArrivesAsPropertyAndObjectUpdates()
        {
            using (Connection watcher = LoggedOn())
            using (Connection other = LoggedOn())
            {
                DBObject pump = watcher.GetObject("Plant.Pump1");
                PropertyUpdateEventArgs property = null;
                ObjectUpdateEventArgs updated = null;
                // The countdown needs both the pump's property update and the connection's object
                // update before Wait returns.
                var arrived = new CountdownEvent(2);
                pump.PropertyUpdated += (s, e) => { property = e; arrived.Signal(); };
                watcher.ObjectUpdated += (s, e) => { updated = e; arrived.Signal(); };
                // Both registrations are made before the other client writes, so neither update
                // can be missed.
                pump.RegisterForPropertyUpdates("Setpoint");
                watcher.RegisterForObjectUpdates("CAlarmPoint");

                other.GetObject("Plant.Pump1").SetProperty("Setpoint", 61.5);

                Assert.True(arrived.Wait(TimeSpan.FromSeconds(10)));
                // The property update carries the old value 42.5 from the data and the new value
                // 61.5 written by the other connection.
                Assert.Equal(42.5, property.PreviousValue);
                Assert.Equal(61.5, property.CurrentValue);
                Assert.Equal(ObjectUpdateType.Modified, updated.UpdateType);
                Assert.Equal("Plant.Pump1", updated.ObjectName);
                pump.UnregisterPropertyUpdates();
                watcher.UnregisterObjectUpdates();
            }
        }

        [Fact]
        public void AfterTheServerRestartsTheNextConnectionToTheNodeGetsEventsAgain()
        {
            // All connections share one node, unlike LoggedOn's, as the client keeps one event sink a node.
            var node = new ServerNode(ConnectionType.Standard, "127.0.0.1", _ports[0]);
            Connection Connect()
            {
                var connection = new Connection("Tests");
                connection.Connect(node);
                connection.LogOn("Operator", "secret");
                return connection;
            }

            using (Connection before = Connect())
            {
                // The connection named before stays open across the restart, holding a
                // registration made on the old server process; the new connections register on the
                // restarted one.
                before.GetObject("Plant.Pump1").RegisterForPropertyUpdates("Setpoint");
                // The restart keeps the port, so the shared node now points at a new server
                // process.
                Start(0, Data, true);
                using (Connection watcher = Connect())
                using (Connection other = Connect())
                {
                    DBObject pump = watcher.GetObject("Plant.Pump1");
                    var arrived = new ManualResetEventSlim();
                    pump.PropertyUpdated += (s, e) => arrived.Set();
                    pump.RegisterForPropertyUpdates("Setpoint");
                    other.GetObject("Plant.Pump1").SetProperty("Setpoint", 61.5);
                    // The update arrives, which shows that events flow again even though the node
                    // held a registration from before the restart.
                    Assert.True(arrived.Wait(TimeSpan.FromSeconds(10)));
                }
            }
        }

        [Fact]
        public void TheMonitorReportsANodeFailingWhenItsServerStops()
        {
            using (Connection connection = LoggedOn())
                Assert.Equal(ServerState.Main, connection.Server.GetServerState().State);

            var system = new ServerSystem("Plant");
            for (int s = 0; s < 2; s++)
                system.Nodes[s] = new ServerNode(ConnectionType.Standard, "127.0.0.1", _ports[s]) { PollInterval = 200 };
            var available = new CountdownEvent(2);
            var failed = new ManualResetEventSlim();
            using (var monitor = new ServerSystemMonitor(system))
            {
                monitor.NodeAvailable += (s, e) => available.Signal();
                monitor.NodeFailed += (s, e) => { if (e.Node == system.Nodes[1]) failed.Set(); };
                monitor.Start();
                // Both nodes must be seen as available before one is killed; otherwise the failure
                // could not be told apart from a node that never came up.
                Assert.True(available.Wait(TimeSpan.FromSeconds(10)));
                _servers[1].Kill();
                Assert.True(failed.Wait(TimeSpan.FromSeconds(10)));
                // Losing the Standby leaves the Main node reported as available.
                Assert.True(monitor.IsNodeAvailable(system.Nodes[0]));
                monitor.Stop();
            }
        }

        [Fact]
        public void TheMonitorPrefersTheMainNodeFollowsItsChangeAndReportsAShutdown()
        {
            var system = new ServerSystem("Plant");
            for (int s = 0; s < 2; s++)
                system.Nodes[s] = new ServerNode(ConnectionType.Standard, "127.0.0.1", _ports[s]) { PollInterval = 200 };
            var preferred = new System.Collections.Concurrent.BlockingCollection<ServerNode>();
            var shutdown = new ManualResetEventSlim();
            // Takes preferred-node reports until the given node appears, skipping any reports in
            // between; each take fails the test if nothing arrives within ten seconds.
            void Preferred(ServerNode node)
            {
                ServerNode next;
                do
                    Assert.True(preferred.TryTake(out next, TimeSpan.FromSeconds(10)));
                while (next != node);
            }

            // Logs on to one node by index and invokes a method on its Node object, whose methods
            // in the data switch the server's state.
            void Invoke(int server, string method)
            {
                using (Connection connection = LoggedOn("Operator", server))
                    connection.GetObject("Node").InvokeMethod(method);
            }

            using (var monitor = new ServerSystemMonitor(system))
            {
                monitor.PreferredNodeChanged += (s, e) => preferred.Add(e.Node);
                monitor.NodeShutdown += (s, e) => { if (e.Node == system.Nodes[1]) shutdown.Set(); };
                monitor.Start();
                // Node 0 starts as Main, so it is the first node the monitor prefers.
                Preferred(system.Nodes[0]);

                // Demoting node 0 before promoting node 1 moves the Main role across, and the
                // monitor's preference follows it to node 1.
                Invoke(0, "ToStandby");
                Invoke(1, "ToMain");
                Preferred(system.Nodes[1]);
                Assert.Equal(ServerState.Standby, monitor.GetNodeState(system.Nodes[0]).State);

                // Stop puts node 1 into the Shutdown state; the monitor reports the shutdown and
                // falls back to node 0, even though node 0 is now Standby.
                Invoke(1, "Stop");
                Assert.True(shutdown.Wait(TimeSpan.FromSeconds(10)));
                Preferred(system.Nodes[0]);
                monitor.Stop();
            }
        }

        [Fact]
        public void CreatesObjectsAndKeepsAreas()
        {
            using (Connection connection = LoggedOn())
            {
                // The class is not declared in the data, yet the object is still created under
                // Plant; SetProperties writes several properties in one call, matching names to
                // values by position.
                DBObject volume = connection.CreateObject("CHisArchive", connection.GetObject("Plant").Id, "Vol2");
                volume.SetProperties(new[] { "Path", "InService" }, new object[] { "/tmp/vol2", true });
                Assert.Equal(true, volume.GetProperty("InService"));

                AreaOfInterest north = connection.GetArea("North");
                AreaOfInterest west = north.CreateArea("West");
                // Rename changes only the last part of the name, so West under North becomes
                // North.East.
                west.Rename("East");
                Assert.Equal("North.East", connection.GetArea(west.Id).FullName);
                Assert.Equal(new[] { "North", "North.Pumps", "North.East" }, connection.GetAreas(string.Empty).Select(a => a.FullName));
                // Delete(false) refuses an area that still has sub-areas, while Delete(true)
                // removes it with all of them, leaving no areas.
                Assert.Throws<InvalidOperationException>(() => north.Delete(false));
                north.Delete(true);
                Assert.Empty(connection.GetAreas(string.Empty));
            }
        }

        [Fact]
        public void TheServerRefusesWithoutChangingAnythingOrEnding()
        {
            using (Connection connection = LoggedOn())
            {
                DBObject pump = connection.GetObject("Plant.Pump1");
                // The second value can't be a double, so the whole call fails and State is left
                // unchanged even though its new value was valid.
                Assert.Throws<ArgumentException>(() => pump.SetProperties(new[] { "State", "Setpoint" }, new object[] { "Changed", "high" }));
                Assert.Equal("Active", pump.GetProperty("State"));

                DBObject journal = connection.GetObject("Journal");
                int record = (int)journal.InvokeMethod("LoadRecord", "Action");
                // The comment is created under the record, so deleting the record with
                // DeleteRecord removes the comment too, leaving the journal with no descendants.
                connection.CreateObject("CJournalComment", (ObjectId)record, "Comment1");
                Assert.Equal(true, journal.InvokeMethod("DeleteRecord", record));
                Assert.Empty(journal.GetDescendants(string.Empty, "*"));

                AreaOfInterest north = connection.GetArea("North");
                // Copying an area into its own sub-area is refused, and the area list stays as it
                // was.
                Assert.Throws<InvalidOperationException>(() => north.CopyTo(connection.GetArea("North.Pumps"), "Copy"));
                Assert.Equal(new[] { "North", "North.Pumps" }, connection.GetAreas(string.Empty).Select(a => a.FullName));
            }

            // Node 1's file gets a method whose target state the server does not know; a fresh
            // server on this file, given port 0, reports that on standard error and exits within
            // ten seconds, while the running node 1 is left alone.
            File.WriteAllText(_data[1], Data + "method CServer Fly state Flying\n");
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalriFenServer.exe");
            using (Process refused = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" \"{_data[1]}\" --port 0") { UseShellExecute = false, RedirectStandardError = true }))
            {
                Assert.Contains("Unknown state: Flying", refused.StandardError.ReadToEnd());
                Assert.True(refused.WaitForExit(10000));
            }
        }

        [Fact]
        public void EditsObjectsAndTellsTheClientsThatAdvisedThem()
        {
            using (Connection connection = LoggedOn())
            using (Connection watcher = LoggedOn())
            {
                var updates = new System.Collections.Concurrent.BlockingCollection<string>();
                watcher.ObjectUpdated += (s, e) => updates.Add(e.UpdateType + " " + e.ObjectName);
                // The watcher follows both classes, so updates keep arriving after the copy is
                // converted to CAnalogPoint.
                watcher.RegisterForObjectUpdates("CAlarmPoint", "CAnalogPoint");
                DBObject plant = connection.GetObject("Plant");

                // The instance gets copies of the template's children, so Pump3 has a Motor.
                DBObject pump = plant.CreateInstance(connection.GetObject("Templates.Pump"), "Pump3");
                Assert.Equal("Templates.Pump", pump.TemplateObject.FullName);
                Assert.Equal(new[] { "Plant.Pump3.Motor" }, pump.GetDescendants(string.Empty, "*").Select(o => o.FullName));
                // Converting to the Fan template replaces the Motor child with the Fan template's
                // Blades.
                connection.ConvertInstance(pump.Id, connection.GetObject("Templates.Fan").Id, false);
                Assert.Equal(new[] { "Plant.Pump3.Blades" }, pump.GetDescendants(string.Empty, "*").Select(o => o.FullName));

                DBObject copy = pump.CopyTo(connection.GetObject("Plant.Area2"), "Pump4");
                // A name already used under the target is refused with ArgumentException, and
                // copying an object into its own descendant with InvalidOperationException;
                // neither adds to the updates checked below.
                Assert.Throws<ArgumentException>(() => pump.CopyTo(plant, "Pump1"));
                Assert.Throws<InvalidOperationException>(() => plant.CopyTo(pump, "Plant"));
                copy.Rename("Pump5");
                // Moving keeps the id, and the child's full name follows the object to its new
                // place.
                copy.MoveTo(plant);
                Assert.Equal("Plant.Pump5.Blades", connection.GetObject(copy.Id).GetChildren(string.Empty, "*").Single().FullName);

                // Delete(false) refuses an object that has children, while Delete(true) removes
                // the children as well.
                Assert.Throws<InvalidOperationException>(() => pump.Delete(false));
                pump.Delete(true);
                Assert.Null(connection.GetObject("Plant.Pump3.Blades"));

                // The copy is a CAlarmPoint, and the only other class derived from CPoint is
                // CAnalogPoint, so that is the one conversion offered.
                Assert.Equal(new[] { "CAnalogPoint" }, connection.Server.GetAvailableConversions(copy.Id).Select(c => c.Name));
                copy.Convert("CAnalogPoint");
                Assert.Equal("CAnalogPoint", connection.Server.LookupObject(copy.Id).ClassName);
                // An empty class name for the Historic aggregate gives back index -1.
                Assert.Equal(-1, connection.Server.SetAggregate(copy.Id, "Historic", string.Empty).Index);

                // One update arrives per change above, in order: the creation and conversion of
                // Pump3, the copy, its rename, its move (also reported as Renamed, under the new
                // parent) and the delete, followed by two Modified updates for Pump5 after its
                // conversion and aggregate change.
                var expected = new[] { "Created Plant.Pump3", "Modified Plant.Pump3", "Created Plant.Area2.Pump4", "Renamed Plant.Area2.Pump5",
                    "Renamed Plant.Pump5", "Deleted Plant.Pump3", "Modified Plant.Pump5", "Modified Plant.Pump5" };
                foreach (string update in expected)
                {
                    Assert.True(updates.TryTake(out string arrived, TimeSpan.FromSeconds(10)));
                    Assert.Equal(update, arrived);
                }
            }
        }

        [Fact]
        public void ChangesPasswordsAndPinsChecksThemAndGivesTheUsersProfile()
        {
            using (Connection connection = LoggedOn())
            {
                ObjectId user = connection.UserObjectId;
                // A wrong current password is refused before anything changes, so "secret" still
                // works for the next call.
                Assert.Throws<InvalidPasswordException>(() => connection.ChangeUserPassword(user, "wrong", "Better1"));
                connection.ChangeUserPassword(user, "secret", "Better1");
                Assert.True(connection.Server.ValidatePassword("Better1"));
                // After the change the old password fails validation as well as log-on.
                Assert.False(connection.Server.ValidateUser("Operator", "secret"));
                connection.LogOff();
                Assert.Throws<InvalidPasswordException>(() => connection.LogOn("Operator", "secret"));
                connection.LogOn("Operator", "Better1");

                // The voicemail PIN starts empty, so the first change passes an empty current PIN;
                // the second fails because the current PIN is now 1234.
                connection.ChangeUserVoicemailPin(user, string.Empty, "1234");
                Assert.Throws<InvalidPasswordException>(() => connection.ChangeUserVoicemailPin(user, string.Empty, "5678"));
                // Only user objects take a password change; other objects give
                // InvalidObjectException.
                Assert.Throws<InvalidObjectException>(() => connection.ChangeUserPassword(connection.GetObject("Plant").Id, "secret", "x"));

                // The locale comes from the Locale property the data declares on the user object.
                Assert.Equal(1033, connection.Server.GetUserProfile().Locale);
                // The inactivity log-off ends the session on this connection, after which profile
                // reads are refused as unauthorized.
                connection.Server.InactivityLogOff();
                Assert.False(connection.IsLoggedOn);
                Assert.Throws<UnauthorizedAccessException>(() => connection.Server.GetUserProfile());
            }
        }

        [Fact]
        public void DefinesTheClassesOfTheDataAndListsSeveritiesAndQueries()
        {
            using (Connection connection = LoggedOn())
            {
                ClassDefinition analog = connection.GetClasses("CAnalogPoint").Single();
                Assert.Equal("CPoint", analog.BaseClass.Name);
                // Both classes declared with CPoint as their base are listed as its derived
                // classes, and ListClasses by the base name gives the same two.
                Assert.Equal(new[] { "CAlarmPoint", "CAnalogPoint" }, analog.BaseClass.DerivedClasses.Select(c => c.Name));
                Assert.Equal(new[] { "CAlarmPoint", "CAnalogPoint" }, connection.Server.ListClasses("CPoint").Select(c => c.Name));
                // Value is declared live and readonly, which makes it the class's one dynamic
                // property and not writable.
                PropertyDefinition value = analog.DynamicProperties.Single();
                Assert.Equal(typeof(double), value.DataType);
                Assert.False(value.IsWritable);
                // SetLimit's return type is the string type of the value it sets, and its one
                // declared parameter, Limit, is a double.
                MethodDefinition setLimit = analog.Methods.Single();
                Assert.Equal(typeof(string), setLimit.ReturnType);
                Assert.Equal(typeof(double), setLimit.Parameters.Single().ParameterType);
                // The aggregate is declared on Plant.Pump1, yet it shows on the CAlarmPoint class
                // definition.
                Assert.Equal("CHistoric", connection.GetClass("CAlarmPoint").Aggregates.Single().AggregateClasses.Single().Name);
                Assert.Throws<ArgumentException>(() => connection.GetClass("CNothing"));

                // Severity 500 is declared as Medium, the only severity in the data.
                Assert.Equal("Medium", connection.GetSeverities().Single().Description);
                Assert.Equal("State = 'Active'", connection.Server.ListQueries().Single().Query);
            }
        }

        [Fact]
        public void KeepsSecurityPerObjectAndGivesRightsOverridesAndReferences()
        {
            using (Connection connection = LoggedOn())
            {
                DBObject plant = connection.GetObject("Plant");
                // Before any security is set, the operator has full rights on Plant.
                Assert.True(plant.CheckPermissions(ObjectPermissions.Full));
                var operators = new AccessControlList();
                operators.Add(new AccessControlEntry("Operator", ObjectPermissions.Operator));
                // Passing false applies the list to Plant only; Area2 then gets its own list
                // giving everyone Configure.
                plant.SetSecurity(operators, false);
                var everyone = new AccessControlList();
                everyone.Add(new AccessControlEntry(AccessControlEntry.Everyone, ObjectPermissions.Configure));
                connection.GetObject("Plant.Area2").SetSecurity(everyone, false);

                DBObject pump = connection.GetObject("Plant.Pump1");
                // Pump1 has no list of its own, so it takes Plant's, which grants Operator Control
                // but not Configure.
                Assert.True(pump.GetSecurity().InheritedFromParent);
                Assert.Equal(ObjectPermissions.Operator, pump.GetSecurity()["Operator"].Permissions.Permissions);
                Assert.True(pump.CheckPermissions(ObjectPermissions.Control));
                Assert.False(pump.CheckPermissions(ObjectPermissions.Configure));
                // Fan1 takes Area2's list instead, which grants Configure.
                Assert.True(connection.GetObject("Plant.Area2.Fan1").CheckPermissions(ObjectPermissions.Configure));
                // Passing true pushes Plant's list down to its descendants, replacing Area2's, so
                // Fan1 loses Configure.
                plant.SetSecurity(operators, true);
                Assert.False(connection.GetObject("Plant.Area2.Fan1").CheckPermissions(ObjectPermissions.Configure));
                // An id with no object behind it gives InvalidObjectException.
                Assert.Throws<InvalidObjectException>(() => connection.Server.GetSecurity((ObjectId)999));

                pump.SetPropertyOverrides(new PropertyOverrideCollection { "Setpoint" });
                Assert.Equal(new[] { "Setpoint" }, pump.GetPropertyOverrides());
                // Pump1's Drive property is declared as a reference to Drive, so the reference
                // shows from both ends.
                Assert.Equal(new[] { "Plant.Pump1" }, connection.GetObject("Drive").GetReferencesTo().Select(o => o.FullName));
                Assert.Equal(new[] { "Drive" }, pump.GetReferencesFrom().Select(o => o.FullName));
            }
        }

        [Fact]
        public void ImportsWhatItExportsAsACopyAndKeepsDocumentsByVersion()
        {
            using (Connection connection = LoggedOn())
            {
                var exported = new MemoryStream();
                connection.GetObject("Plant.Pump1").ExportConfiguration(exported);
                // Plant already has a Pump1, so importing there is refused; under Templates the
                // copy keeps the name, the values, the read-only flag and its reference to Drive.
                Assert.Throws<ArgumentException>(() => connection.GetObject("Plant").ImportConfiguration(exported));
                DBObject copy = connection.GetObject("Templates").ImportConfiguration(exported);
                Assert.Equal("Templates.Pump1", copy.FullName);
                Assert.Equal(42.5, copy.GetProperty("Setpoint"));
                Assert.False(copy.IsPropertyWritable("Severity"));
                Assert.Equal("Drive", copy.GetReferencesFrom().Single().FullName);
                // Deleting Drive leaves the copy's reference pointing nowhere, which
                // ValidateConfiguration then reports against Templates.Pump1.
                connection.DeleteObject(connection.GetObject("Drive").Id, false);
                Assert.Equal("Templates.Pump1", connection.Server.ValidateConfiguration(connection.GetObject("Templates").Id).Single().ObjectName);
                Assert.Single(connection.Server.GetExportVersions());

                // The one document store's single child is the document the test works on.
                ObjectId notes = connection.Server.ListDocumentStores().Single().Id;
                notes = connection.GetObject(notes).GetChildren(string.Empty, "*").Single().Id;
                // The first read is only for the current version and CRC; the content goes to a
                // stream that is thrown away.
                connection.Server.GetDocumentContent(notes, new MemoryStream(), out int version, out int crc);
                var content = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("Pump 2 checked"));
                // The version is passed by ref: the write succeeds because it matches the stored
                // version, and it comes back incremented to 2, with a new CRC for the new content.
                connection.Server.SetDocumentContent(notes, content, ref version, false, out int newCrc);
                Assert.Equal(2, version);
                Assert.NotEqual(crc, newCrc);
                int stale = 1;
                // A version older than the stored one is refused, so a write based on a stale read
                // can't replace a newer document.
                Assert.Throws<InvalidOperationException>(() => connection.Server.SetDocumentContent(notes, content, ref stale, false, out newCrc));
                var read = new MemoryStream();
                connection.Server.GetDocumentContent(notes, read, out version, out crc);
                Assert.Equal("Pump 2 checked", System.Text.Encoding.UTF8.GetString(read.ToArray()));
                // The content and CRC read back match what the write reported.
                Assert.Equal(newCrc, crc);
            }
        }

        [Fact]
        public void GivesAnObjectsAlarmsAndItsEventsInTheRange()
        {
            using (Connection connection = LoggedOn())
            {
                DBObject fan = connection.GetObject("Plant.Area2.Fan1");
                // All of these values come from Fan1's alarm line, with severity 500 resolving to
                // the Medium description.
                AlarmDetails alarm = fan.GetAlarms().Single();
                Assert.Equal(AlarmState.UnacceptedUncleared, alarm.State);
                Assert.Equal("Medium", alarm.Severity.Description);
                Assert.Equal(new DateTimeOffset(2026, 12, 1, 6, 10, 0, TimeSpan.Zero), alarm.ActiveTime);
                Assert.Equal("Plant.Area2.Fan1", alarm.Source);
                // The range covers one day and holds only the second event, while the wider range
                // below holds both.
                EventDetails tripped = fan.GetEvents(new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2026, 12, 2, 0, 0, 0, TimeSpan.Zero)).Single();
                Assert.Equal("Tripped", tripped.Message);
                Assert.Equal(2, fan.GetEvents(new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2027, 1, 1, 0, 0, 0, TimeSpan.Zero)).Count);
                // Pump1 has no alarm line in the data, so its list is empty.
                Assert.Empty(connection.GetObject("Plant.Pump1").GetAlarms());
            }
        }

        [Fact]
        public void GivesAnObjectsMethodsMenuAndStatus()
        {
            using (Connection connection = LoggedOn())
            {
                ObjectId pump = connection.GetObject("Plant.Pump1").Id;
                // An object's methods include those of its aggregates, named with the aggregate
                // first: Purge comes from Historic, the CHistoric aggregate of Pump1.
                Assert.Equal(new[] { "Accept", "Historic.Purge" }, connection.Server.GetObjectMethods(pump).Select(m => m.Name));
                MethodDetails purge = connection.Server.GetObjectMethod(pump, "Historic.Purge");
                Assert.Equal(MethodTargetType.Aggregate, purge.Target);
                // Purge's one parameter is the optional string Before.
                Assert.Equal(typeof(string), purge.Parameters.Single().DataType);
                Assert.Throws<MethodNotFoundException>(() => connection.Server.GetObjectMethod(pump, "Explode"));
                ObjectMenuDetails menu = connection.Server.GetObjectMenu(pump, GetObjectMenuOptions.None);
                // The menu lists the same two methods and a link for the Drive reference.
                Assert.Equal(2, menu.Methods.Count);
                Assert.Equal("Drive", menu.Links.Single().Details.FullName);
                // The status holds the live properties, and Running is declared live with the
                // value true.
                Assert.Equal(true, connection.Server.GetObjectStatus(pump).Single(s => s.Name == "Running").Value);
            }
        }

        [Fact]
        public void CommitsDeployedOfflineEditsOfTheirUserToTheTree()
        {
            using (Connection connection = LoggedOn())
            {
                IServer server = connection.Server;
                DBObject pump = connection.GetObject("Plant.Pump1");
                // OfflineObjectCreate takes parallel arrays; the returned ids serve as an offline
                // copy of Pump1 at index 0 and the new Pump9 at index 1, and neither is visible in
                // the live tree yet.
                ObjectId[] ids = server.OfflineObjectCreate(new[] { pump.Id }, new[] { connection.GetObject("Plant").Id }, new[] { "Pump9" }, new[] { "CAlarmPoint" })
                    .Select(o => o.Id).ToArray();
                Assert.Null(connection.GetObject("Plant.Pump9"));
                // Editing the offline copy leaves the live Pump1 at 42.5, and the change is listed
                // under Pump1 with its new value.
                connection.GetObject(ids[0]).SetProperty("Setpoint", 55.0);
                Assert.Equal(42.5, pump.GetProperty("Setpoint"));
                Assert.Equal(55.0, server.OfflineObjectQuery(new[] { pump.Id }).Single().Changes.Single().NewValue);

                // A commit is refused until the edits are deployed; once they are deployed but
                // assigned to another user, the operator's commit is refused as unauthorized.
                Assert.Throws<InvalidOperationException>(() => server.OfflineObjectCommit(ids));
                server.OfflineObjectAssign(ids, "Engineer");
                server.OfflineObjectSetDeployState(ids, true, out Warning[] warnings);
                Assert.Throws<UnauthorizedAccessException>(() => server.OfflineObjectCommit(ids));
                server.OfflineObjectAssign(ids, "Operator");
                // With the edits deployed and assigned to the committing user, the commit applies
                // them: Pump1 takes the new value, Pump9 appears with the id given earlier, and
                // nothing offline remains.
                server.OfflineObjectCommit(ids);
                Assert.Equal(55.0, pump.GetProperty("Setpoint"));
                Assert.Equal(ids[1], connection.GetObject("Plant.Pump9").Id);
                Assert.Empty(server.OfflineObjectQuery(ids));
            }
        }

        [Fact]
        public void ServesTagsAndTellsAnotherClientWhenOneIsWritten()
        {
            using (Connection connection = LoggedOn())
            using (Connection other = LoggedOn())
            {
                var updates = new System.Collections.Concurrent.BlockingCollection<TagUpdate>();
                // Each batch of updates is flattened into the collection, so the test can wait for
                // a single update.
                other.Server.TagsUpdated += (s, e) => { foreach (TagUpdate u in e.Updates) updates.Add(u); };
                // The other connection subscribes to the same path under its own id, 3.
                other.Server.AddTags(new TagDetails { Id = 3, Path = "Plant.Pump1.Setpoint", UpdateRate = TimeSpan.FromSeconds(1) });
                Assert.Equal(new[] { true, false }, connection.Server.ValidateTags("Plant.Pump1.Setpoint", "Plant.Pump1.Nothing").Select(t => t.IsValid));

                var tag = new TagDetails { Id = 1, Path = "Plant.Pump1.Setpoint", UpdateRate = TimeSpan.FromSeconds(1) };
                connection.Server.AddTags(tag);
                // AddTags fills in the tag's current value and data type on the object passed in.
                Assert.Equal(42.5, tag.InitialValue);
                Assert.Equal(typeof(double), tag.DataType);
                // The listing holds only this connection's tag, not the other connection's.
                Assert.Equal("Plant.Pump1.Setpoint", connection.Server.ListTags().Single().Path);
                connection.Server.WriteTagValue(1, 61.5);
                // The write reaches the other connection under the id that connection chose, 3,
                // not the writer's 1, and the property itself now reads 61.5.
                Assert.True(updates.TryTake(out TagUpdate update, TimeSpan.FromSeconds(10)));
                Assert.Equal(3, update.Id);
                Assert.Equal(61.5, update.Value);
                Assert.Equal(61.5, connection.Server.ReadTagValue(1));
                Assert.Equal(61.5, connection.GetObject("Plant.Pump1").GetProperty("Setpoint"));

                // Reading an id this connection never added gives back a string, and writing to it
                // is refused.
                Assert.IsType<string>(connection.Server.ReadTagValue(2));
                Assert.Throws<ArgumentException>(() => connection.Server.WriteTagValue(2, 1.0));
                connection.Server.RemoveTags(1);
                Assert.Empty(connection.Server.ListTags());
            }
        }

        [Fact]
        public void BrowsesTheTreeAndTheTagsOnALinkOfItsOwn()
        {
            using (Connection connection = LoggedOn())
            {
                ObjectId plant = connection.GetObject("Plant").Id;
                using (IBrowse browse = connection.Server.GetObjectBrowse(plant, "CPoint", string.Empty, null))
                {
                    // The class filter keeps Pump1 and Area2 at this level, and moving into Area2
                    // shows Fan1 as a leaf.
                    Assert.Equal(new[] { "Pump1", "Area2" }, browse.List().Select(n => n.Label));
                    browse.MoveTo("Area2");
                    BrowseNode fan = browse.List().Single();
                    Assert.Equal(BrowseNodeType.Leaf, fan.NodeType);
                    Assert.Equal("Plant.Area2.Fan1", browse.GetFullName(fan.Label));
                    // GetPath gives the steps from the browse root, leaving out Plant itself.
                    Assert.Equal(new[] { "Area2", "Fan1" }, browse.GetPath("Plant.Area2.Fan1"));
                    // Moving to a name that isn't present at the current level is refused.
                    Assert.Throws<ArgumentException>(() => browse.MoveTo("Nowhere"));
                }
                // The tag browse is limited to writable tags, so Setpoint shows as a tag under
                // Pump1 and the readonly Severity does not.
                using (IBrowse tags = connection.Server.GetTagBrowse(plant, null, TagAccessRights.Writable))
                {
                    tags.MoveTo("Pump1");
                    BrowseNode[] leaves = tags.List();
                    Assert.Contains(leaves, n => n.Label == "Setpoint" && n.IconType == BrowseIconType.Tag);
                    Assert.DoesNotContain(leaves, n => n.Label == "Severity");
                    Assert.Equal("Plant.Pump1.Setpoint", tags.GetFullName("Setpoint"));
                    // Tag paths are likewise relative to Plant and end in the property name.
                    Assert.Equal(new[] { "Pump1", "Setpoint" }, tags.GetPath("Plant.Pump1.Setpoint"));
                }
            }
        }
    }
}
