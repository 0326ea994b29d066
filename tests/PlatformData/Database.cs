/*
 * Wraps one DataManager connection the way the script engine uses it: each operation runs through
 * Call, which builds a DataTaskBuffer and waits for its completion callback. The constructor
 * creates the connection and, by default, opens it and creates a table with a name unique to the
 * instance. Exec and Scalar are thin wrappers over Call. Dispose drops that table and disconnects,
 * but only while the connection is still connected.
 */
namespace Tests.PlatformData
{
    using System;
    using System.Threading;
    using Torleren.Platform.Data;
    using Torleren.Platform.Tasks;
    using Xunit;

    /// <summary>
    /// The test's side of the script engine: a connection to the local database that .ci/run
    /// starts (TORLEREN_TEST_ODBC names another), each call made and waited for as the engine does.
    /// </summary>
    internal sealed class Database : IDisposable
    {
        /// <summary>
        /// When the variable is unset, a local PostgreSQL connection string is used.
        /// </summary>
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("TORLEREN_TEST_ODBC")
            ?? "Driver={PostgreSQL Unicode};Server=localhost;Port=5432;Database=torleren;Uid=torleren;Pwd=torleren;";

        static Database()
        {
            // A static constructor runs once, before the first instance, so DataManager is
            // initialized before any constructor calls Instance().
            DataManager.Initialize(TaskManager.Default.CreateQueue("Kernel"));
        }

        public Database(bool open = true, string connectionString = null)
        {
            Manager = DataManager.Instance();
            int error = 0;
            Connection = Manager.GetConnectionProxy(Manager.CreateConnection(connectionString ?? ConnectionString, ref error, true));
            // "N" formatting gives 32 hex digits without hyphens, so the name is "t" plus 12 of
            // them. Starting with a letter keeps it a plain identifier, and each instance gets its
            // own table, so tests do not collide.
            Table = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
            if (open)
            {
                // The table is only created once the connection has opened with error 0.
                Assert.Equal(0, Call("SQLConnect", b => Connection.Open(b)).ReturnError);
                Exec("CREATE TABLE " + Table + " (id integer, name varchar(20), level double precision)");
            }
        }

        public DataManager Manager { get; }

        public DataConnectionProxy Connection { get; }

        public string Table { get; }

        public DataTaskBuffer Call(string function, Func<DataTaskBuffer, int> call)
        {
            var done = new ManualResetEvent(false);
            int error = 0;
            // As the host does, the buffer carries the connection's trace level.
            var buffer = new DataTaskBuffer(0) { FunctionName = function, TraceLevel = Manager.GetTraceLevel(Connection.Handle, ref error), UnManagedHandler = b => { done.Set(); return 0; } };
            int result = call(buffer);
            // The assertion passes right away on a nonzero immediate result or when the buffer
            // reports ReturnNotBlockingCall; otherwise it waits up to 30 seconds for the callback
            // to set the event.
            Assert.True(result != 0 || buffer.ReturnNotBlockingCall || done.WaitOne(30000), function + " did not complete");
            // An immediate failure is copied into ReturnError, so callers can check one field for
            // either kind of failure.
            if (result != 0)
                buffer.ReturnError = result;
            return buffer;
        }

        public DataTaskBuffer Exec(string sql)
        {
            int rows = 0;
            return Call("SQLExec", b => Connection.ExecuteNonQuery(b, sql, ref rows));
        }

        public string Scalar(string sql)
        {
            string value = null;
            // The value is taken from the buffer's ReturnGeneralString, not from the local passed
            // by ref.
            return Call("SQLGetScalar", b => Connection.GetScalar(b, sql, ref value)).ReturnGeneralString;
        }

        public void Dispose()
        {
            // An instance made with open set to false has no table, and the drop must run before
            // the connection is closed.
            if (Connection.IsConnected())
            {
                Exec("DROP TABLE IF EXISTS " + Table);
                Call("SQLDisconnect", b => Connection.CloseAndDispose(b));
            }
        }
    }
}
