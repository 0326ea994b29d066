// Example host of the SQL data manager (002): it does the part of the runtime's script engine and
// no more. It starts the log, initialises DataManager with its kernel queue (a thread of its own),
// opens a connection with the connection string on its command line, and makes the calls that the
// lines of the statement file name, in order, printing what each call, its buffer and its
// completion handler return. Each call's buffer carries the connection's trace level, so a traced
// call writes its lines (the time it took, the rows it fetched) to the log named at the start.
//
//   PlatformData.exe "<connection string>" <statement file>
//
// Lines of the statement file ('#' starts a comment):
//   connect | create (a connection that a device opens) | close | begin | commit | rollback | trace on|off
//   param int|real|string <name> <value>      parameters of the next statement ('?' in it)
//   exec <sql> | scalar <sql> | recordset <sql>
//   query <sql> | append <sql> | run | dispose   a long statement, built in parts and run
//   device open <table> | device first | device next | device find <field> <value> | device query <sql>
//   device append <field>=<value>[,...] | device zap | device close
//   info <connection|recordset|query> <type> | pages
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Torleren.Platform.Data;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;

namespace Torleren.Examples.PlatformData
{
    public static class Program
    {
        private static DataManager _manager;
        /// <summary>
        /// The connection from the latest connect or create line, replaced by each such line even
        /// when no proxy comes back. Every line that uses it needs a connect or create line earlier
        /// in the file.
        /// </summary>
        private static DataConnectionProxy _connection;
        /// <summary>
        /// Holds -1 until a recordset line stores the handle that GetRecordset returned.
        /// PrintRecordset and "info recordset" read it.
        /// </summary>
        private static int _recordset = -1;
        /// <summary>
        /// Holds -1 until a query line stores the handle from QueryCreate. append, run, dispose and
        /// "info query" all pass this handle, so a query line has to come before them.
        /// </summary>
        private static int _query = -1;

        /// <summary>
        /// Returns 2 on a wrong argument count and 0 after the last line. The log starts before
        /// DataManager is initialised, and the manager is released before the log stops.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("PlatformData.exe \"<connection string>\" <statement file>");
                return 2;
            }

            Logger.Start(new LogOptions());
            // Prints BaseDirectory\Logs\<process name>.log. For PlatformData.exe this is
            // Logs\PlatformData.log beside the executable.
            Console.WriteLine("Trace lines go to " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", Process.GetCurrentProcess().ProcessName + ".log"));
            // The queue named Kernel is handed to DataManager here. Instance is called only after
            // this.
            DataManager.Initialize(BlockingTaskManager.Default.CreateQueue("Kernel"));
            _manager = DataManager.Instance();
            // The whole file is read at once. Each line finishes before the next one starts,
            // because Call waits for its completion handler.
            foreach (string raw in File.ReadAllLines(args[1]))
            {
                // Only trailing whitespace is trimmed. An indented "# x" line is therefore not a
                // comment: it reaches Run with an empty first word and prints "unknown line".
                string line = raw.TrimEnd();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                Console.WriteLine("> " + line);
                Run(args[0], line);
            }

            // Release and Stop run only when every line has returned. An exception thrown by a
            // line leaves Main before them.
            DataManager.Release();
            Logger.Stop();
            return 0;
        }

        private static void Run(string connectionString, string line)
        {
            // Splits the line once at its first space. For "param int id 5", words is ["param",
            // "int id 5"] and rest is "int id 5", so exec, scalar and recordset get their whole
            // SQL text in rest.
            string[] words = line.Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1] : string.Empty;
            // Splits rest into at most three parts, so the last part keeps its spaces. "param int
            // id 5" gives ["int", "id", "5"], and "device find name a b" gives ["find", "name", "a
            // b"].
            string[] parts = rest.Split(new[] { ' ' }, 3);
            switch (words[0])
            {
                case "connect":
                // Both words create the connection in the same way. Only connect then opens it
                // through SQLConnect. A create line leaves it unopened.
                case "create":
                    int error = 0;
                    // The manager writes its error code into error through the ref argument. The
                    // handle and the error are printed before the proxy is looked up.
                    int handle = _manager.CreateConnection(connectionString, ref error, true);
                    Console.WriteLine("  connection handle {0}, error {1}", handle, error);
                    _connection = _manager.GetConnectionProxy(handle);
                    if (_connection != null && words[0] == "connect")
                        Call("SQLConnect", b => _connection.Open(b));
                    break;
                case "close":
                    Call("SQLDisconnect", b => _connection.CloseAndDispose(b));
                    break;
                case "begin":
                    Call("SQLBeginTran", b => _connection.BeginTransaction(b));
                    break;
                case "commit":
                    Call("SQLCommitTran", b => _connection.CommitTransaction(b));
                    break;
                case "rollback":
                    Call("SQLRollBack", b => _connection.RollBackTransaction(b));
                    break;
                case "param":
                    // int and real values go through int.Parse and double.Parse with the current
                    // culture. Any other type word, not just string, sets a VarChar string
                    // parameter.
                    if (parts[0] == "int")
                        Call("SQLParamsSetAsInt", b => _connection.ParameterSetAsInt(b, parts[1], int.Parse(parts[2])));
                    else if (parts[0] == "real")
                        Call("SQLParamsSetAsReal", b => _connection.ParameterSetAsReal(b, parts[1], double.Parse(parts[2])));
                    else
                        Call("SQLParamsSetAsString", b => _connection.ParameterSetAsString(b, parts[1], parts[2], (short)DataParameterType.eDataVarChar));
                    break;
                case "exec":
                    int affected = 0;
                    Call("SQLExec", b => _connection.ExecuteNonQuery(b, rest, ref affected));
                    break;
                case "scalar":
                    string scalar = null;
                    Call("SQLGetScalar", b => _connection.GetScalar(b, rest, ref scalar));
                    break;
                case "recordset":
                    // GetRecordset fills this local through the ref argument. It is copied to
                    // _recordset after Call returns, so PrintRecordset sees the new handle.
                    int recordset = -1;
                    Call("SQLGetRecordset", b => _connection.GetRecordset(b, rest, ref recordset));
                    _recordset = recordset;
                    PrintRecordset();
                    break;
                case "query":
                    int queryError = 0;
                    // A long statement takes these steps: QueryCreate gives a handle, SetStatement
                    // stores the first part, append lines add more, run executes it and dispose
                    // frees the handle. Each step prints its return value.
                    _query = _connection.QueryCreate(ref queryError);
                    Console.WriteLine("  query handle {0}, error {1}", _query, queryError);
                    Console.WriteLine("  SetStatement: {0}", _connection.SetStatement(_query, rest));
                    break;
                case "append":
                    Console.WriteLine("  AppendStatement: {0}", _connection.AppendStatement(_query, rest));
                    break;
                case "run":
                    int rows = 0;
                    // The SQL text is empty. ContextHandle, set on the buffer before the call,
                    // names the query built by the query and append lines.
                    Call("SQLExec", b => { b.ContextHandle = _query; return _connection.ExecuteNonQuery(b, string.Empty, ref rows); });
                    break;
                case "dispose":
                    Console.WriteLine("  QueryDispose: {0}", _manager.QueryDispose(_query));
                    break;
                case "device":
                    Device(parts);
                    break;
                case "info":
                    // The first word picks the handle: recordset and query use the stored handles
                    // (-1 if none has been stored), and any other word uses the connection's
                    // handle. parts[1] is parsed as the info type number.
                    int target = parts[0] == "recordset" ? _recordset : parts[0] == "query" ? _query : _connection.Handle;
                    string value = null;
                    int infoError = _manager.Info(target, int.Parse(parts[1]), ref value);
                    Console.WriteLine("  Info: error {0}, value \"{1}\"", infoError, value);
                    break;
                case "trace":
                    // "on" starts basic tracing into the temporary directory for this connection.
                    // Any other word turns tracing off. Call reads the level back into each later
                    // buffer.
                    Console.WriteLine("  Trace: {0}", parts[0] == "on"
                        ? _manager.TraceOn(Path.GetTempPath(), _connection.Handle, (int)DataTraceLevel.eDataTraceBasic)
                        : _manager.TraceOff(_connection.Handle));
                    break;
                case "pages":
                    Pages();
                    break;
                default:
                    Console.WriteLine("  unknown line");
                    break;
            }
        }

        /// <summary>
        /// parts[0] is the verb. An unknown verb prints nothing. Each reading verb is followed by a
        /// print of the default recordset's current row.
        /// </summary>
        private static void Device(string[] parts)
        {
            switch (parts[0])
            {
                case "open":
                    Call("SQLDeviceOpen", b => _connection.DeviceOpen(b, parts[1], -1, true));
                    PrintCurrentRow();
                    break;
                case "first":
                    Call("SQLDeviceFirst", b => _connection.DeviceFirst(b));
                    PrintCurrentRow();
                    break;
                case "next":
                    // next has no Device method here. It advances DefaultRecordsetProxy, which is
                    // the recordset that PrintCurrentRow reads.
                    Call("SQLDeviceNext", b => _connection.DefaultRecordsetProxy.Next(b));
                    PrintCurrentRow();
                    break;
                case "find":
                    Call("SQLDeviceFind", b => _connection.DeviceFind(b, parts[1], -1, parts[2]));
                    PrintCurrentRow();
                    break;
                case "query":
                    // Rejoins the parts so the SQL keeps its spaces. "device query select a from
                    // t" splits into ["query", "select", "a from t"] and becomes "select a from t"
                    // again.
                    Call("SQLDeviceQuery", b => _connection.DeviceQuery(b, string.Join(" ", parts.Skip(1))));
                    PrintCurrentRow();
                    break;
                case "append":
                    // Builds a one-row table in which each name=value pair adds a string column
                    // and a cell in the same order. "device append a=1,b=2" gives columns a and b
                    // and the row 1, 2. Every pair needs an '='.
                    var table = new DataTableCache(string.Empty, _manager.IniParameters);
                    var row = new DataTableCache.Row();
                    foreach (string pair in string.Join(" ", parts.Skip(1)).Split(','))
                    {
                        string[] nameValue = pair.Split('=');
                        table.Header.AddColumn(new DataTableCache.TableHeader.Column(nameValue[0], null, typeof(string)));
                        row.AddCell(new DataTableCache.Row.Cell(nameValue[1]));
                    }

                    table.Rows.Add(0, row);
                    Call("SQLDeviceAppend", b => _connection.DeviceAppend(b, table));
                    break;
                case "zap":
                    Call("SQLDeviceZap", b => _connection.DeviceZap(b));
                    break;
                case "close":
                    Call("SQLDeviceClose", b => _connection.DeviceClose(b));
                    break;
            }
        }

        /// <summary>
        /// Makes a call as the script engine does and waits for its completion handler.
        /// </summary>
        private static DataTaskBuffer Call(string function, Func<DataTaskBuffer, int> call)
        {
            var done = new ManualResetEvent(false);
            int traceError = 0;
            // TraceLevel is the current connection's trace level as the manager reports it, or -1
            // when no connection exists yet.
            var buffer = new DataTaskBuffer(0) { FunctionName = function, TraceLevel = _connection != null ? _manager.GetTraceLevel(_connection.Handle, ref traceError) : -1 };
            // The completion handler only sets the event, which releases the wait below.
            buffer.UnManagedHandler = b => { done.Set(); return 0; };
            int result = call(buffer);
            // Waits only when the call returned 0 and the buffer is not marked as non-blocking.
            // The wait is capped at 60000 ms. After that, "no completion" is printed and the
            // buffer is read as it stands.
            if (result == 0 && !buffer.ReturnNotBlockingCall && !done.WaitOne(60000))
                Console.WriteLine("  no completion");
            Console.WriteLine("  {0}: result {1}, error {2}, proxy error {3}, string \"{4}\", null {5}, rows {6}, handle {7}",
                function, result, buffer.ReturnError, buffer.ProxyError, buffer.ReturnGeneralString, buffer.ReturnIsNull, buffer.ReturnRowCount, buffer.ReturnGeneralHandle);
            // The message is taken from the connection's last error info, or from DataManager's
            // when there is no connection yet.
            string message = _connection != null ? _connection.LastErrorInfo.FormErrorMessage() : DataManager.LastErrorInfo.FormErrorMessage();
            // A ReturnError of kProxyNeedsInvalidation alone does not print the message. Any other
            // nonzero ReturnError does, and so does any nonzero result.
            if ((buffer.ReturnError != 0 && buffer.ReturnError != (int)kDataErrors.kProxyNeedsInvalidation) || result != 0)
                Console.WriteLine("  ErrorMessage: " + message);
            return buffer;
        }

        /// <summary>
        /// Prints counts and field names, then for each of rowCount rows calls Next through Call
        /// before reading the fields. With rowCount 3 there are three Next calls and rows 0 to 2. A
        /// final Previous is printed with the row it leaves.
        /// </summary>
        private static void PrintRecordset()
        {
            DataRecordsetProxy recordset = _manager.GetRecordsetProxy(_recordset);
            // Prints nothing when GetRecordsetProxy gives null for _recordset.
            if (recordset == null)
                return;
            int rowCount = 0, fields = 0;
            recordset.GetRowCount(ref rowCount);
            recordset.GetNumberOfFields(ref fields);
            Console.WriteLine("  rows {0}, fields {1}", rowCount, fields);
            // FieldInfo fills each slot through the ref argument. The names are then used to read
            // every row.
            var names = new string[fields];
            for (int f = 0; f < fields; f++)
            {
                int width = 0;
                recordset.FieldInfo(f, ref names[f], ref width);
                Console.WriteLine("  field {0}: {1}, width {2}", f, names[f], width);
            }

            for (int r = 0; r < rowCount; r++)
            {
                int next = Call("SQLNext", b => recordset.Next(b)).ReturnError;
                Console.WriteLine("  row {0}: {1}", r, string.Join(" | ", names.Select(n => Field(recordset, n))));
            }

            Console.WriteLine("  SQLPrev: {0}, row: {1}", recordset.Previous(), string.Join(" | ", names.Select(n => Field(recordset, n))));
        }

        private static void PrintCurrentRow()
        {
            // Reads the connection's default recordset, which the device calls move. Prints the
            // row as name=value pairs joined by ", ".
            DataRecordsetProxy recordset = _connection.DefaultRecordsetProxy;
            int fields = 0;
            recordset.GetNumberOfFields(ref fields);
            var values = new string[fields];
            for (int f = 0; f < fields; f++)
            {
                string name = null;
                int width = 0;
                recordset.FieldInfo(f, ref name, ref width);
                values[f] = name + "=" + Field(recordset, name);
            }

            Console.WriteLine("  current row: " + string.Join(", ", values));
        }

        /// <summary>
        /// Reads the field by name with index -1 and then its null flag. A set flag wins, giving
        /// "&lt;null&gt;" whatever text came back.
        /// </summary>
        private static string Field(DataRecordsetProxy recordset, string name)
        {
            string value = null;
            int isNull = 0;
            recordset.GetField(name, -1, ref value);
            recordset.IsNullField(name, -1, ref isNull);
            return isNull != 0 ? "<null>" : value;
        }

        private static void Pages()
        {
            int error = 0;
            // The manager advances row through the ref argument. The loop stops at the first null
            // or empty line, and the recordset pages are then walked the same way.
            for (int row = 0; ;)
            {
                string line = _manager.GetConnectionPageLine(ref row, string.Empty, ref error);
                if (string.IsNullOrEmpty(line))
                    break;
                Console.WriteLine("  connection page: " + line);
            }

            for (int row = 0; ;)
            {
                string line = _manager.GetRecordsetPageLine(ref row, string.Empty, ref error);
                if (string.IsNullOrEmpty(line))
                    break;
                Console.WriteLine("  recordset page: " + line);
            }
        }
    }
}
