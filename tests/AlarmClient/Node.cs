/*
 * Brings up, once per test process, a private alarm server and the alarm model that the test
 * classes share. `Start` is guarded by a lock and by the check on `Model`. It copies the example
 * files into a new temp folder, finds a free loopback port, and writes `systems.xml` pointing at
 * it. It then launches the server under mono and initializes the alarm model singleton with one
 * active cluster. `SetState` and `State` reach the alarm table over ODBC through the same
 * `systems.xml`, `Invoke` calls server objects over the server's client protocol, and `WaitFor`
 * polls a condition every 100 ms.
 */
namespace Tests.AlarmClient
{
    using System;
    using System.Data.Odbc;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using global::RalriFen.Client;
    using global::RalriFen.Client.Simple;
    using JaldeMex.Alarm.Client.Connection.Manager;
    using JaldeMex.Alarm.Client.Model;
    using JaldeMex.Alarm.Client.Model.Interfaces;
    using Torleren.Platform.Tasks;

    /// <summary>
    /// The alarm model of the test process, started as the graphics host starts it, over the
    /// example's alarm server node: the 004 stand-in on node.txt (a port of its own) and the alarm
    /// database built from alarms.sql, both copied into a folder of their own.
    /// </summary>
    public static class Node
    {
        public const string Cluster = "Cluster1";
        /// <summary>
        /// A fresh GUID gives each process a folder of its own.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "torleren-alarms-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Serializes `Start`, so concurrent first calls initialize only once.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Holds the last process started; `StartServer` replaces it and `StopServer` kills it.
        /// </summary>
        private static Process _server;
        private static int _port;

        public static IAlarmModel Model { get; private set; }

        public static string Odbc
        {
            // This is usable only after `Start` has written `systems.xml` into `Folder`.
            get { return "DRIVER={Torleren Alarm Driver};Server=AlarmServer1;SystemsXml=" + Path.Combine(Folder, "systems.xml") + ";"; }
        }

        public static void Start()
        {
            lock (Lock)
            {
                // Calls after the first return at once.
                if (Model != null)
                    return;
                Directory.CreateDirectory(Folder);
                string examples = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlarmClient");
                File.Copy(Path.Combine(examples, "node.txt"), Path.Combine(Folder, "node.txt"));
                File.Copy(Path.Combine(examples, "alarms.sql"), Path.Combine(Folder, "alarms.sql"));
                // A free port.
                for (_port = 20000 + new Random().Next(10000); ; _port++)
                {
                    try
                    {
                        // A successful bind shows the port is free at that moment. A
                        // `SocketException` moves on to the next port; for example, if 23456 is
                        // taken, 23457 is tried. The start is 20000 plus 0 to 9999.
                        var listener = new TcpListener(IPAddress.Loopback, _port);
                        listener.Start();
                        listener.Stop();
                        break;
                    }
                    catch (SocketException)
                    {
                    }
                }
                // The server entry points at loopback and the chosen port, and the model and ODBC
                // both read it.
                File.WriteAllText(Path.Combine(Folder, "systems.xml"), "<Systems><System name=\"AlarmServer1\" database=\"alarms.sql\">" +
                    "<Server name=\"127.0.0.1\" port=\"" + _port + "\"/></System></Systems>");
                // The server is started before the model is initialized, so the model's first
                // connection finds it.
                StartServer();
                // Ensures the child process does not outlive the test run.
                AppDomain.CurrentDomain.ProcessExit += (sender, args) => StopServer();

                var configuration = new AlarmModelConfiguration { SystemXmlPath = Path.Combine(Folder, "systems.xml"), QueryRowLimit = 100, DefaultLocaleId = 1033 };
                configuration.AddCluster(Cluster).IsActive = true;
                configuration.FindCluster(Cluster).AddServer("AlarmServer1", 1, 1000, 1000, 10000, true);
                // `Model` is assigned only once initialization has finished.
                AlarmModel.InitializeAlarmModel(configuration, ConnectionManager.Instance, TaskManager.Default.CreateQueue("AlarmModel")).EnqueueAndWait();
                Model = AlarmModel.Instance;
            }
        }

        public static void StartServer()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalriFenServer.exe");
            // `mono` runs the server with the copied `node.txt` and the chosen port. The call does
            // not wait for it to exit.
            _server = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" \"{Path.Combine(Folder, "node.txt")}\" --port {_port}") { UseShellExecute = false });
            // Polls for up to 15 s until a TCP connect succeeds; the result is ignored.
            WaitFor(() =>
            {
                try
                {
                    using (new TcpClient("127.0.0.1", _port))
                        return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        public static void StopServer()
        {
            if (_server != null && !_server.HasExited)
            {
                _server.Kill();
                // Waiting for exit releases the port before any restart.
                _server.WaitForExit();
            }
        }

        /// <summary>A session of the user, logged in and connected.</summary>
        public static IUserConnectionSessionProxy Session(string user, string password)
        {
            Start();
            var session = Model.CreateUserSession(new PlainTextDBCredential(user, password));
            session.LogIn(1033).EnqueueAndWait();
            session.Connect(null).EnqueueAndWait();
            return session;
        }

        /// <summary>What the field does: an alarm's state changes in the alarm server's database.</summary>
        public static void SetState(string tag, short state)
        {
            using (var connection = new OdbcConnection(Odbc))
            using (var command = new OdbcCommand("UPDATE CIAlarmObject SET StateNumeric = ?, AlarmLastUpdateTime = ? WHERE AlarmSource = ?", connection))
            {
                connection.Open();
                // ODBC binds `?` placeholders by position, so parameters must be added in the
                // order they appear in the SQL.
                command.Parameters.AddWithValue("state", state);
                command.Parameters.AddWithValue("time", DateTime.UtcNow);
                command.Parameters.AddWithValue("tag", tag);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>What the server does: a method of one of its objects runs (node.txt).</summary>
        public static void Invoke(string objectName, string method)
        {
            using (var connection = new Connection("Tests"))
            {
                // Uses the same port as the model, then logs on before reaching the object.
                connection.Connect(new ServerNode(ConnectionType.Standard, "127.0.0.1", _port));
                connection.LogOn("Operator", "secret");
                connection.GetObject(objectName).InvokeMethod(method);
            }
        }

        public static short State(string tag)
        {
            using (var connection = new OdbcConnection(Odbc))
            using (var command = new OdbcCommand("SELECT StateNumeric FROM CIAlarmObject WHERE AlarmSource = ?", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("tag", tag);
                // When no row matches, `ExecuteScalar` returns null, which `Convert.ToInt16` turns
                // into 0.
                return Convert.ToInt16(command.ExecuteScalar());
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 15)
        {
            // Makes `seconds * 10` tries, 100 ms apart; for example, 15 gives 150 tries. The
            // condition is checked before each sleep, so a true result returns at once. A value of
            // 0 seconds returns false without checking.
            for (int tries = 0; tries < seconds * 10; tries++)
            {
                if (condition())
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public static IRedundancyConnectorStatus Status(IUserConnectionSessionProxy session)
        {
            // If `ConnectionStatus` is not an `IConnectionStatusProxy`, the cast gives null and so
            // does the result.
            var status = session.ConnectionStatus as IConnectionStatusProxy;
            return status == null ? null : status.FindRedundancyConnectorStatus(Cluster);
        }
    }
}

namespace Tests.AlarmClient
{
    using Xunit;

    /// <summary>The tests on the alarm model; the node's server stops after them.</summary>
    [CollectionDefinition("AlarmClient")]
    public class NodeCollection : ICollectionFixture<NodeCollection>, System.IDisposable
    {
        /// <summary>
        /// xUnit calls this after the last test in the `AlarmClient` collection, which stops the
        /// shared server.
        /// </summary>
        public void Dispose()
        {
            Node.StopServer();
        }
    }
}
