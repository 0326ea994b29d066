using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Globalization;
using Torleren.Platform.Tasks;

namespace Torleren.Platform.Data
{
    /// <summary>
    /// Provides abstract methods and properties to establish a connection to a
    /// data source. 
    /// </summary>
    /// <remarks>This class is inherited by all other provider's ones.
    /// <seealso cref="DataConnectionProxy"/>
    /// <seealso cref="DataCommandProxy"/>
    /// <seealso cref="DataParameterProxy"/>
    /// <seealso cref="DataRecordsetDisconnectedProxy"/>
    /// <seealso cref="DataRecordsetConnectedProxy"/>
    /// <seealso cref="DataRecordsetConnectedProxy"/>
    /// </remarks>
    public abstract class DataConnection : DataObjectInTask
    {
        /// <summary>
        /// The proxy owns the default recordset. Every query task closes that recordset first,
        /// through CloseDefaultRecordset.
        /// </summary>
        protected DataConnectionProxy _connectionProxy; // A connection's proxy object
        protected StateChangeEventHandler _stateChangeEvent; // An event

        protected DbConnection _connection; // A connection related to the connection proxy
        protected DbConnectionStringBuilder _stringBuilder; // Allows to manage the strings' connection
        /// <summary>
        /// This holds the command only while one task runs, and it is cleared afterwards. Cancel
        /// reads it from another thread.
        /// </summary>
        protected DbCommand _currentCommand; // Allows to manage the current command
        /// <summary>
        /// While this is non-null, every new command is enlisted in it. Commit, rollback, Close,
        /// Dispose and the device append and zap all end it.
        /// </summary>
        private DbTransaction _transaction; // A representation of a transaction by a connection
        private string _currentStatement = "";

        private int _numberOfAffectedRows; // The total number of rows affected by all queries run over the connection.
        /// <summary>
        /// A value above 0 makes every queued task except EndCanceling, CloseAndDispose, Shutdown,
        /// DeviceClose and ChangeIniParameter return 10 without running.
        /// </summary>
        private int _cancelingCounter; // The number of beginnings of Cancel tasks.
        private object _cancelCountLock = new object(); // Guards the counter of Cancel tasks
        /// <summary>
        /// These two fields are shared with FillErrorHandler and are valid only during one
        /// dataTable.Load.
        /// </summary>
        private int _fillingError; // Security variable for recordset fill method
        private string _fillingErrorsMessage = ""; // Variable for messages in fill event
        private int _numberOfExecutedQueries; // The total number of queries for current session 
        private int _numberOfDisconnectedRecordsets; // The total number of disconnected recordests for current session
        /// <summary>
        /// This stays null until a DeviceOpen read succeeds, and DeviceFind and DeviceAppend refuse
        /// to run without it.
        /// </summary>
        private DataTableCache DeviceTableDefinition { get; set; } // Device's definition
        private bool _isDevice;

        #region Properties

        /// <summary>
        /// The origical string is kept without any changes.
        /// </summary>
        protected string _connectionStringOriginal = "";

        /// <summary>
        /// The working string is processed: need code has been removed
        /// </summary>
        protected string _connectionStringProcessed = "";

        /// <summary>
        /// A set of parameters for a working sql-query 
        /// </summary>
        protected List<DataParameter> DataParameters { get; set; }

        /// <summary>
        /// Allows to know the total number of rows affected by the last query.
        /// </summary>
        protected int NumberOfAffectedRows { get { return _numberOfAffectedRows; } set { _numberOfAffectedRows = value; } }

        /// <summary>
        /// Allows to choose a provider in string connection overriding a provider switch in .ini-file
        /// </summary>
        private string _strSCADADataProvider = "";
        protected string SCADADataProvider { get { return _strSCADADataProvider; } set { _strSCADADataProvider = value; } }

        /// <summary>
        /// Allows to choose a connection time-out in the string connection overriding a connection time-out value in .ini-file
        /// </summary>
        private string _strSCADAConnectionTimeOut = "";
        protected string SCADAConnectionTimeOut { get { return _strSCADAConnectionTimeOut; } set { _strSCADAConnectionTimeOut = value; } }

        /// <summary>
        /// Allows to choose a query time-out in the string connection overriding a query time-out value in .ini-file
        /// </summary>
        private string _strSCADAQueryTimeOut = "";
        protected string SCADAQueryTimeOut { get { return _strSCADAQueryTimeOut; } set { _strSCADAQueryTimeOut = value; } }

        private string _connectionTimeoutKey = "";
        protected string ConnectionTimeoutKey { get { return _connectionTimeoutKey; } set { _connectionTimeoutKey = value; } }

        /// <summary>
        /// Allows to know the total number of queries for current session 
        /// </summary>
        public int NumberOfExecutedQueries { get { return _numberOfExecutedQueries; } }

        /// <summary>
        /// Allows to know the total number of disconnected recordests for current session
        /// </summary>
        public int NumberOfDisconnectedRecordsets { get { return _numberOfDisconnectedRecordsets; } }

        /// <summary>
        /// Returns current connection state: device opened or not
        /// </summary>
        public bool IsDevice { get { return _isDevice; } }

        #endregion

        #region main methods specific for each connection

        /// <summary>
        /// This method moves a chain of parameters into a sql-query.
        /// </summary>
        /// <param name="parameters">A set of parameters that are implied</param>
        /// <returns>A error code, otherwise 0.</returns>
        protected abstract int AddParametersToCommand(List<DataParameter> parameters);

        #endregion

        /// <summary>
        /// Allows to initialize a new instance of the DataConnection class.
        /// </summary>
        /// <param name="connectionString">A strin that defines connection characteristics.
        /// Note: This class is abstract and cannot be instantiated directly.</param>
        /// <param name="connectionProxy">A proxy object for current connection object.</param>
        /// <param name="iNIParameters">A set of settings for the connection.</param>
        /// <param name="lastErrorInfo">An information about an error.</param>
        /// <param name="dataTaskQueue">task queue that will be used when processing Tasks</param>
        /// <seealso cref="DataIniParameters"/>
        /// <seealso cref="DataErrorLogAndInfo"/>
        /// <seealso cref="DataConnectionProxy"/>
        /// <seealso cref="ITaskQueue"/>
        public DataConnection(string connectionString, DataConnectionProxy connectionProxy,
                                DataIniParameters iNIParameters, DataErrorLogAndInfo lastErrorInfo,
                                ITaskQueue dataTaskQueue)
            : base(iNIParameters, lastErrorInfo, dataTaskQueue)
        {
            _connectionStringOriginal = connectionString;
            // The SCADA keywords are removed here, once, so the stored processed string is the one
            // a provider can accept.
            _connectionStringProcessed = InitialAnalyzeConnectionString(_connectionStringOriginal); // _stringBuilder will be filled as well
            _connectionProxy = connectionProxy;

            DataParameters = new List<DataParameter>();
            DeviceTableDefinition = null;
        }

        #region Methods that need tasks processing

        /// <summary>
        /// Each public method only builds a task bound to the queue. The work runs later in the
        /// private overload of the same name on the queue thread, so calls run in queue order.
        /// </summary>
        public Task<DataTaskBuffer, DataTaskBufferCallback> Open()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, Open);
        }

        public Task<DataTaskBuffer, DataTaskBufferCallback> OpenAndDisposeIfError()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, OpenAndDisposeIfError);
        }

        public Task<DataTaskBuffer, DataTaskBufferCallback> DeviceOpen()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, DeviceOpen);
        }

        public Task<DataTaskBuffer, DataTaskBufferCallback> Close()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, Close);
        }

        public Task<DataTaskBuffer, DataTaskBufferCallback> CloseAndDispose()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, CloseAndDispose);
        }

        public Task<DataTaskBuffer, DataTaskBufferCallback> Shutdown()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, Shutdown);
        }

        public Task<DataTaskBuffer, DataTaskBufferCallback> DeviceClose()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, DeviceClose);
        }

        public Task<DataTaskBuffer, DataTaskBufferCallback> BeginTransaction()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, BeginTransaction);
        }

        public Task<DataTaskBuffer, DataTaskBufferCallback> CommitTransaction()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, CommitTransaction);
        }

        public Task<DataTaskBuffer, DataTaskBufferCallback> RollBackTransaction()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, RollBackTransaction);
        }

        public Task<DataTaskBuffer, DataTaskBufferCallback> GetRecordset()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, GetRecordset);
        }

        public Task<DataTaskBuffer, DataTaskBufferCallback> LoadDefaultRecordset()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, LoadDefaultRecordset);
        }

        public Task<DataTaskBuffer, DataTaskBufferCallback> ExecuteNonQuery()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, ExecuteNonQuery);
        }

        public Task<DataTaskBuffer, DataTaskBufferCallback> GetScalar()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, GetScalar);
        }

        #endregion

        /// <summary>
        /// Releases all resources used by the current instance of the DataConnection class
        /// </summary>
        /// <remarks>Even if inside this method a error might be occured (all exceptions are handled), 
        /// any exception isn't thrown to the invoker
        /// </remarks>
        /// <seealso cref="ExecuteProcedure(Action, string, ref DataException)"/>
        public override void Dispose()
        {
            // Errors during Dispose are collected in dataExc and discarded, so Dispose never
            // throws to its caller.
            DataException dataExc = null;

            // close default recordset; dispose it
            if (_connectionProxy != null)
            {
                // The default recordset is disposed first, while the connection it reads from
                // still exists.
                DataRecordsetConnectedProxy recProxy = _connectionProxy.DefaultRecordsetProxy;
                if (recProxy != null)
                {
                    DataRecordsetConnected rec = recProxy.Recordset;
                    if (rec != null) rec.Dispose();
                }
            }

            if (_currentCommand != null)
            {
                _currentCommand.Dispose();
                _currentCommand = null;
            }

            if (_transaction != null)
            {
                // An open transaction is rolled back before the connection is disposed, so
                // uncommitted work is never committed by teardown.
                ExecuteProcedure(_transaction.Rollback, "Dispose", ref dataExc);

                _transaction.Dispose();
                _transaction = null;
            }

            // _stringBuilder is cleared so that SetConnectionTimeOut returns 1 after disposal
            // instead of writing to a dead connection.
            _stringBuilder = null;

            if (_connection != null)
            {
                ExecuteProcedure(_connection.Dispose, "Dispose", ref dataExc);
                _connection = null;
            }
        }

        /// <summary>
        /// Increments a total number of Cancel commands
        /// </summary>
        /// <returns><b>0</b> in all cases</returns>
        /// <seealso cref="EndCanceling(ITask)"/>
        public int StartCanceling()
        {
            // Critical section: sensitive data
            lock (_cancelCountLock)
            {
                // The lock guards the increment against EndCanceling, which decrements the counter
                // on the task thread.
                _cancelingCounter++;
            }

            return 0;
        }

        /// <summary>
        /// This method enables user interface to decrement cancel command counter 
        /// </summary>
        /// <returns>A Task object</returns>
        /// <seealso cref="EndCanceling(ITask)"/>
        public Task<DataTaskBuffer, DataTaskBufferCallback> EndCanceling()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, this.EndCanceling);
        }

        /// <summary>
        /// Returns whether a cancelling command is running now
        /// </summary>
        /// <returns>True if user interface is trying stop current command</returns>
        /// <seealso cref="EndCanceling(ITask)"/>
        public bool IsCanceling()
        {
            // This read is not locked, because a single int read is atomic. A value read just
            // before a concurrent change can still be stale by one task.
            return (_cancelingCounter > 0);
        }

        /// <summary>
        /// A method tries to cancel a running sql command
        /// </summary>
        /// <remarks>Do not use tasks to do this</remarks>
        /// <returns>A error code of cancelling</returns>
        public int Cancel()
        {
            // The field is copied into a local because Cancel is called directly from outside the
            // task queue, while the queue thread may set _currentCommand to null at any moment.
            // Without the copy, the null check and the call could see different values.
            DbCommand tmpCommand = _currentCommand;
            int error = 0;
            DataException dataExc = null;

            if (tmpCommand != null)
            {
                error = ExecuteProcedure(tmpCommand.Cancel, "Cancel", ref dataExc);
            }

            return error;
        }

        /// <summary>
        /// This method determines whether user has begun an transaction
        /// </summary>
        /// <returns>True if a transaction is in progress on the current source, otherwise false.</returns>
        public bool IsTransactionInProgress()
        {
            return (_transaction != null);
        }

        /// <summary>
        /// This method enables user interface to change parameters
        /// </summary>
        /// <returns>A Task object</returns>
        /// <seealso cref="DataIniParameters.DataIniParam"/>
        public Task<DataIniParameters.DataIniParam> ChangeIniParameter()
        {
            return new Task<DataIniParameters.DataIniParam>(DataTaskQueue, this.ChangeIniParameter);
        }

        #region Methods for simulation of Torleren recordsets

        /// <summary>
        /// This method simulates a TorleRen command "DevFind"
        /// </summary>
        /// <returns>A Task object</returns>
        public Task<DataTaskBuffer, DataTaskBufferCallback> DeviceFind()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, DeviceFind);
        }

        /// <summary>
        /// This methos simulates TorleRen command "DevFirst"
        /// </summary>
        /// <returns>A Task object</returns>
        public Task<DataTaskBuffer, DataTaskBufferCallback> DeviceFirst()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, DeviceFirst);
        }

        /// <summary>
        /// This method simulates TorleRen command "DevAppend"
        /// </summary>
        /// <returns>A Task object</returns>
        public Task<DataTaskBuffer, DataTaskBufferCallback> DeviceAppend()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, DeviceAppend);
        }

        /// <summary>
        /// This method simulates Torleren command "DevZap"
        /// </summary>
        /// <returns>A Task object</returns>
        public Task<DataTaskBuffer, DataTaskBufferCallback> DeviceZap()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, DeviceZap);
        }

        /// <summary>
        /// This method simulates TorleRen command "DevQuery"
        /// </summary>
        /// <returns>A Task object</returns>
        public Task<DataTaskBuffer, DataTaskBufferCallback> DeviceQuery()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, DeviceQuery);
        }

        #endregion

        #region Task methods that add and clear parameters for sql-query
        public Task<DataTaskBuffer, DataTaskBufferCallback> AddParameterToDataParameters()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, AddParameterToDataParameters);
        }

        public Task<DataTaskBuffer, DataTaskBufferCallback> ClearDataParameters()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, ClearDataParameters);
        }
        #endregion

        /// <summary>
        /// This method enables user interface to decrement the counter of disconnected recordsets
        /// </summary>
        /// <returns>A Task object</returns>
        public Task<DataTaskBuffer, DataTaskBufferCallback> DecrementNumberOfDisconnectedRecordsets()
        {
            return new Task<DataTaskBuffer, DataTaskBufferCallback>(DataTaskQueue, DecrementNumberOfDisconnectedRecordsets);
        }

        #region Parameterized connection

        /// <summary>
        /// This method finds a value for a keyword in the connection string. If the keyword is found,
        /// it is moved from the connection string. After that all op spaces are removed.
        /// </summary>
        /// <param name="strConnectionString">A connection string</param>
        /// <param name="strKey">A keyword for that a value is searched in the connection string</param>
        /// <returns>An empty string if a keyword isn't found, otherwise a value for the keyword</returns>
        public static string CheckAttributeInConnectionString(ref string strConnectionString, string strKey, bool remove)
        {
            // The caller's string is only replaced at the end, through the ref argument, so a
            // keyword that is never found leaves it exactly as it was passed in.
            string strNewConnectionString = strConnectionString;
            int intPos = -1;
            string keyValue = "";
            // The stack holds the quote characters that are currently open. While it is non-empty,
            // ';' and '=' are part of a quoted value and do not split anything. A different quote
            // char nested inside an open quote is pushed, and only the same char pops it, so
            // "a='x"y'" keeps the double quote as literal text.
            Stack<KeyValuePair<int, char>> stack = new Stack<KeyValuePair<int, char>>();
            string conditionString = "";
            int start = -1;
            int end = -1;

            for (int i = 0; i < strNewConnectionString.Length; i++)
            {
                if ((strNewConnectionString[i] == '"') || (strNewConnectionString[i] == '\''))
                {
                    if (stack.Count == 0)
                    {
                        stack.Push(new KeyValuePair<int, char>(i, strNewConnectionString[i]));
                    }
                    else
                    {
                        char quote = stack.Peek().Value;

                        if (strNewConnectionString[i] == quote)
                        {
                            stack.Pop();
                        }
                        else
                        {
                            stack.Push(new KeyValuePair<int, char>(i, strNewConnectionString[i]));
                        }
                    }
                }
                else
                {
                    // Characters inside quotes are skipped here. If the string ends inside a
                    // quote, the last segment is never checked, so a keyword there is not found.
                    if (stack.Count > 0) continue;

                    bool check = false;

                    // Each ';' closes the segment that began after the previous ';' (intPos), or
                    // at index 0 for the first one. start and end mark the span that is removed
                    // when the key matches, and the span includes the ';' itself.
                    if (strNewConnectionString[i] == ';')
                    {
                        if (intPos == -1)
                        {
                            start = 0;
                            end = i;
                            conditionString = strNewConnectionString.Substring(0, i);
                        }
                        else
                        {
                            start = intPos + 1;
                            end = i;
                            conditionString = strNewConnectionString.Substring(intPos + 1, i - intPos - 1);
                        }
                        check = true;
                        intPos = i;
                    }
                    else if (i == strNewConnectionString.Length - 1)
                    {
                        start = intPos + 1;
                        end = i;
                        conditionString = strNewConnectionString.Substring(intPos + 1, i - intPos);
                        check = true;
                        intPos = i;
                    }

                    // Empty segments, such as the one between ";;", are skipped, so doubled
                    // separators never match a key.
                    if (check && (conditionString != ""))
                    {
                        string keyword = "";
                        string value = "";
                        bool isKey = true;

                        for (int j = 0; j < conditionString.Length; j++)
                        {
                            if (conditionString[j] == '=')
                            {
                                // A doubled "==" is an escaped '=' that belongs to the keyword.
                                // The first single '=' ends the keyword, and every later '=' goes
                                // into the value.
                                if ((j < conditionString.Length - 1) && (conditionString[j + 1] == '='))
                                {
                                    keyword += "==";

                                    j++;
                                }
                                else
                                {
                                    isKey = false;
                                }
                            }
                            else
                            {
                                if (isKey)
                                {
                                    keyword += conditionString[j];
                                }
                                else
                                {
                                    value += conditionString[j];
                                }
                            }
                        }

                        // Keywords are compared trimmed and case-insensitively. Only the first
                        // matching segment is taken, because of the break. The value is returned
                        // untrimmed, and callers trim it themselves.
                        if (keyword.Trim().ToLower() == strKey.Trim().ToLower())
                        {
                            if (remove)
                            {
                                // The removed span keeps the character before start, so removing
                                // the first of "A=1;B=2" leaves "B=2", while removing the last one
                                // leaves a trailing ';'.
                                strNewConnectionString = strNewConnectionString.Remove(start, end - start + 1);
                            }
                            keyValue = value;
                            break;
                        }
                    }
                }
            }

            strConnectionString = strNewConnectionString;

            return keyValue;
        }

        #endregion

        #region methods used for default recordset

        /// <summary>
        /// Pushes container containing the original sql-query results 
        /// </summary>
        /// <param name="statement">A original sql-query</param>
        /// <param name="parameters"> A set of parameters</param>
        /// <param name="dataExc">A getting error</param>
        /// <param name="dataTable">This output container is filled with result that are returned after query executing</param>
        /// <returns>a error code</returns>
        private int GetRecordset(DataTaskBuffer contextBuff, string statement, List<DataParameter> parameters, ref DataException dataExc, out DataTable dataTable)
        {
            dataTable = null;
            int error = 0;

            // GetRecordset returns 6 for a missing connection, while the other query methods
            // return 1.
            if (_connection == null)
            {
                // A connection must be opened
                error = (int)DataErrorCode.eDataErrorConnectionNotExists;
                return error;
            }

            _currentStatement = statement;

            _currentCommand = _connection.CreateCommand();
            _currentCommand.CommandText = statement;
            _currentCommand.CommandType = CommandType.Text;
            _currentCommand.Connection = _connection;
            // set ambient transaction
            if (_transaction != null)
                _currentCommand.Transaction = _transaction;

            {
                bool isTimeoutDefined = false;
                int timeOut = this.GetQueryTimeOut(out error, ref isTimeoutDefined); // if error occuraed, usefult parameter isn't assigned

                if (error != 0)
                {
                    SetAndLogError("GetRecordset", "", this.Handle, "Reading QueryTimeout", error);
                }

                _currentCommand.CommandTimeout = timeOut;
            }

            // Set parameters
            error = AddParametersToCommand(parameters);

            if (error != 0)
            {
                SetAndLogError("GetScalar", "", this.Handle, "Adding Parameters to command", error);
            }

            // Both counts are reset before execution, so a failure in ExecuteReader reports 0 rows
            // rather than the previous query's count.
            NumberOfAffectedRows = 0;
            contextBuff.ReturnRowCount = 0;

            // Increment the counter of statements
            IncrementNumberOfExecutedQueries();

            DbDataReader reader = null;

            // Execute
            error = this.ExecuteFunction(_currentCommand.ExecuteReader, out reader, "GetRecordset", ref dataExc);

            // dataTable stays null on an execution failure, and the task wrapper uses that null to
            // skip incrementing the disconnected-recordset count.
            if (error != 0) return error;

            dataTable = new DataTable();

            try
            {
                // RecordsAffected is read before Load, while the reader is still open. For a plain
                // SELECT, ADO.NET reports -1 here.
                NumberOfAffectedRows = reader.RecordsAffected;
                contextBuff.ReturnRowCount = reader.RecordsAffected;

                // The flag is reset just before Load so that FillErrorHandler, which can run
                // several times during one Load, only reports failures from this fill.
                _fillingError = 0; // isolate of asynchronous modifications
                // OverwriteChanges together with a handler that sets Continue lets bad rows be
                // skipped while the rest of the table still loads. The error code then marks the
                // result as partial.
                dataTable.Load(reader, LoadOption.OverwriteChanges, FillErrorHandler);

                if (_fillingError != 0)
                {
                    SetAndLogError("GetRecordset", "", this.Handle, _fillingErrorsMessage, _fillingError);
                    error = _fillingError;
                }

                reader.Close();
                reader.Dispose();
                reader = null;
            }
            catch (Exception exc)
            {
                error = 4; // internal

                // The reader is closed here too, so the connection can run further commands.
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }

                SetAndLogError("GetRecordset", "", this.Handle, exc.Message, error);
                dataExc = new DataException(_lastErrorInfo);
                dataExc.OriginalException = exc;
            }

            return error; // OK
        }

        /// <summary>
        /// A method that provides fill event handler working
        /// </summary>
        /// <param name="sender">An object that raised the event</param>
        /// <param name="e">An event situation describer</param>
        private void FillErrorHandler(object sender, FillErrorEventArgs e)
        {
            // The handler runs once per failing row, so only the message of the last failing row
            // survives into the log.
            _fillingError = 4; // internal execution error

            _fillingErrorsMessage = e.Errors.Message;

            // Continue = true is what keeps Load going past a row that fails conversion instead of
            // throwing.
            e.Continue = true;
        }

        /// <summary>
        /// Pushes a container for an original sql query with additional parameters
        /// </summary>
        /// <param name="task">A task object</param>
        /// <returns>General error situation</returns>
        /// <seealso cref="DataTaskBuffer"/>
        private void GetRecordset(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            if (IsCanceling())
            {
                tk.Prop1.ReturnError = 10; // E_CANCELED

                return;
            }

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            int error = 0;
            DataException dataExc = null;

            string strStat = tk.Prop1.InStrArg1;
            List<DataParameter> dataParameters = tk.Prop1.DataParameters;

            DataTable table = null;
            error = GetRecordset(tk.Prop1, strStat, dataParameters, ref dataExc, out table);

            error = PrepareResultForProxy(tk.Prop1, dataExc, error);

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LastStatement = strStat;
            tk.Prop2.LegacySelect = strStat;
            tk.Prop2.DisconnectedRecordsetTable = table;

            // Only a returned table is counted. DecrementNumberOfDisconnectedRecordsets is the
            // matching call that lowers this count, and it floors at zero.
            if (table != null)
                IncrementNumberOfDisconnectedRecordsets();

            // The command is disposed and cleared after every task, so Cancel, which reads
            // _currentCommand, has nothing to cancel between tasks.
            if (_currentCommand != null)
            {
                _currentCommand.Dispose();
                _currentCommand = null;
            }
        }

        /// <summary>
        /// Allows to load data into recordsets on edge of connection
        /// </summary>
        /// <param name="statement">An original sql-query</param>
        /// <param name="recordset">A recordset object that is modifed after execution the query</param>
        /// <param name="parameters">A set of parameters that specify the original sql-query</param>
        /// <param name="dataExc">Error while executing</param>
        /// <param name="table">An internal representation of execution result</param>
        /// <returns>Error code</returns>
        /// <seealso cref="DataRecordsetConnected"/>
        /// <seealso cref="DataParameter"/>
        /// <seealso cref="DataTableCache"/>
        /// <seealso cref="DataException"/>
        /// <seealso cref="DataErrorLogAndInfo"/>
        private int LoadDefaultRecordset(DataTaskBuffer contextBuff, string statement, DataRecordsetConnected recordset, List<DataParameter> parameters,
                                        ref DataException dataExc, out DataTableCache table)
        {
            table = null;
            int error = 0;

            // Connection is not opened!
            if (_connection == null)
            {
                error = 1;
                return error;
            }

            // Set a statement
            this._currentStatement = statement;

            // Add parameters to the command
            this._currentCommand = this._connection.CreateCommand();
            this._currentCommand.CommandText = statement;
            this._currentCommand.CommandType = CommandType.Text;
            this._currentCommand.Connection = this._connection;
            // set ambient transaction
            if (_transaction != null)
                this._currentCommand.Transaction = this._transaction;

            {
                // Set time-out
                bool isTimeoutDefined = false;
                int timeOut = this.GetQueryTimeOut(out error, ref isTimeoutDefined); // if error occuraed, usefult parameter isn't assigned

                if (error != 0)
                {
                    SetAndLogError("LoadDefaultRecordset", "", this.Handle, "Reading QueryTimeout", error);
                }

                this._currentCommand.CommandTimeout = timeOut;
            }

            // Set parameters
            error = this.AddParametersToCommand(parameters);

            if (error != 0)
            {
                SetAndLogError("LoadDefaultRecordset", "", this.Handle, "Adding parameters to command", error);
            }

            this.NumberOfAffectedRows = 0;

            // Execute a query.
            error = recordset.ExecuteReader(_currentCommand, ref dataExc);
            // FirstRead runs only when both the error code and the exception are clear. The row
            // count is copied to the buffer only on success.
            if ((error == 0) && (dataExc == null))
            {
                this.NumberOfAffectedRows = recordset.NumberOfAffectedRows;
                contextBuff.ReturnRowCount = NumberOfAffectedRows;

                // Move to the first row and return it to user
                error = recordset.FirstRead(ref dataExc, out table, true);
            }

            // Increment the counter
            this.IncrementNumberOfExecutedQueries();

            return error;
        }

        /// <summary>
        /// Using DataReader and recordset objects, inner tables are created. Only the first row will be stored
        /// </summary>
        /// <param name="task">A task objecct that is used to pass data from current thread to task queue</param>
        /// <seealso cref="DataRecordsetConnected"/>
        private void LoadDefaultRecordset(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            if (IsCanceling())
            {
                tk.Prop1.ReturnError = 10; // E_CANCELED

                return;
            }

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            int error = 0;
            DataException dataExc = null;

            DataRecordsetConnected recordset = (DataRecordsetConnected)tk.Prop1.InObjArg1;
            string strStat = tk.Prop1.InStrArg1;
            List<DataParameter> dataParameters = tk.Prop1.DataParameters;
            
            DataTableCache table = null;
            error = this.LoadDefaultRecordset(tk.Prop1, strStat, recordset, dataParameters, ref dataExc, out table);

            error = this.PrepareResultForProxy(tk.Prop1, dataExc, error);

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LastStatement = strStat;
            tk.Prop2.LegacySelect = strStat;
            tk.Prop2.ConnectedRecordsetTable = table;
        }

        /// <summary>
        /// Executes statements like DELETE, INSERT, UPDATE. In addition, a user can create and execute other INSERT, UPDATE statements that don't meet necessary requirements.
        /// It is neccessary to note that a query like SELECT that doesn't correspond such a standards doesn't lead to any erros, only the number of reflected cant will be reset.
        /// </summary>
        /// <param name="statement">A sql-query</param>
        /// <param name="parameters">A set of used parametrs. Sometimes leads to unexpected results</param>
        /// <param name="dataExc">Error was raised while executing</param>
        /// <returns>A general error</returns>
        private int ExecuteNonQuery(DataTaskBuffer contextBuff, string statement, List<DataParameter> parameters, ref DataException dataExc)
        {
            int error = 0;

            // Connection is not opened!
            if (_connection == null)
            {
                error = 1;
                return error;
            }

            // Set a statement
            _currentStatement = statement;

            _currentCommand = _connection.CreateCommand();
            _currentCommand.CommandText = statement;
            _currentCommand.CommandType = CommandType.Text;
            _currentCommand.Connection = _connection;
            // set ambient transaction
            if (_transaction != null)
                _currentCommand.Transaction = _transaction;

            // Execute a query; return number of rows are affected
            {
                error = 0; // if error occuraed, usefult parameter isn't assigned
                bool isTimeoutDefined = false;
                int timeOut = GetQueryTimeOut(out error, ref isTimeoutDefined);

                if (error != 0)
                {
                    SetAndLogError("ExecuteNonQuery", "", this.Handle, "Reading QueryTimeout", error);
                }

                _currentCommand.CommandTimeout = timeOut;
            }

            // Set parameters
            error = AddParametersToCommand(parameters);

            if (error != 0)
            {
                SetAndLogError("ExecuteNonQuery", "", this.Handle, "Adding parameters to command", error);
            }

            int iNumberOfAffectedRows = 0;
            error = this.ExecuteFunction(_currentCommand.ExecuteNonQuery, out iNumberOfAffectedRows, "ExecuteNonQuery", ref dataExc);

            NumberOfAffectedRows = iNumberOfAffectedRows;
            // Increment the counter
            IncrementNumberOfExecutedQueries();
            contextBuff.ReturnRowCount = iNumberOfAffectedRows;

            return error;
        }

        /// <summary>
        /// Executes statements like DELETE, INSERT, UPDATE
        /// </summary>
        /// <param name="task">A task object to pass and retrieve data from and to a task queue</param>
        private void ExecuteNonQuery(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            if (IsCanceling())
            {
                tk.Prop1.ReturnError = 10; // E_CANCELED

                return; 
            }

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            string strStat = tk.Prop1.InStrArg1;
            List<DataParameter> dataParameters = tk.Prop1.DataParameters;

            int error = 0;
            DataException dataExc = null;
            error = this.ExecuteNonQuery(tk.Prop1, strStat, dataParameters, ref dataExc);

            // Is any error occurred?
            error = PrepareResultForProxy(tk.Prop1, dataExc, error);

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LastStatement = strStat;
            tk.Prop2.LegacySelect = strStat;

            if (_currentCommand != null)
            {
                _currentCommand.Dispose();
                _currentCommand = null;
            }
        }

        /// <summary>
        /// Executes a SQL statement that is used to retrieve a scalar value from a database
        /// </summary>
        /// <param name="statement">A SQL statement</param>
        /// <param name="parameters">A set of parameters that are used for statement</param>
        /// <param name="strScalar">A scalar value is returned as string</param>
        /// <param name="dataExc">Internal error situation</param>
        /// <returns>General error</returns>
        private int GetScalar(DataTaskBuffer contextBuff, string statement, List<DataParameter> parameters, ref string strScalar, ref DataException dataExc)
        {
            int error = 0;

            // Connection is not opened!
            if (_connection == null)
            {
                error = 1;
                return error;
            }

            // Set an statement
            _currentStatement = statement;

            _currentCommand = _connection.CreateCommand();
            _currentCommand.CommandText = statement;
            _currentCommand.CommandType = CommandType.Text;
            _currentCommand.Connection = _connection;
            // set ambient transaction
            if (_transaction != null)
                _currentCommand.Transaction = _transaction;

            {
                // Set time-out
                error = 0; // if error occuraed, usefult parameter isn't assigned
                bool isTimeoutDefined = false;
                int timeOut = this.GetQueryTimeOut(out error, ref isTimeoutDefined);

                if (error != 0)
                {
                    SetAndLogError("GetScalar", "", this.Handle, "Reading QueryTimeout", error);
                }

                _currentCommand.CommandTimeout = timeOut;
            }

            // Set parameters
            error = this.AddParametersToCommand(parameters);

            if (error != 0)
            {
                SetAndLogError("GetScalar", "", this.Handle, "Adding Parameters to command", error);
            }

            // Execute and return value
            object scalar = null;
            error = this.ExecuteFunction(_currentCommand.ExecuteScalar, out scalar, "GetScalar", ref dataExc);
            // A scalar query reports 0 affected rows whatever ExecuteScalar did.
            NumberOfAffectedRows = 0;
            contextBuff.ReturnRowCount = 0;

            // Increment the counter
            this.IncrementNumberOfExecutedQueries();

            // Set null to false and set text to "" for default
            bool isNull = true;
            string text = "";

            // On failure the buffer gets IsNull true and an empty string, so the caller never
            // reads a value from an earlier scalar.
            if ((error != 0) || (dataExc != null))
            {
                contextBuff.ReturnIsNull = isNull;
                contextBuff.ReturnGeneralString = text;

                return error;
            }

            // Convert object scalar to a string representation
            // Get a maximum length of a text column
            error = 0; // if error occuraed, usefult parameter isn't assigned
            // TextColWidth caps the length of the string conversion, and 255 is the fallback when
            // the INI read fails.
            int maxLength = IniParameters.GetAsInt("SQL", "TextColWidth", out error);

            if (error != 0)
            {
                maxLength = 255;
            }

            // Get a format for a date parameter with a string representation of time
            error = 0; // if error occuraed, usefult parameter isn't assigned
            // DefaultTimestampFormat falls back to "s", the .NET sortable pattern (for example
            // 2000-01-02T03:04:05).
            string sFormat = IniParameters.GetAsString("SQL", "DefaultTimestampFormat", out error);
            if (error != 0)
            {
                sFormat = "s"; 
            }

            // A new type is determined
            error = DataTableCache.Row.Cell.GetStringRepresentation(scalar, out isNull, out text, maxLength, sFormat);

            contextBuff.ReturnIsNull = isNull;
            contextBuff.ReturnGeneralString = text;

            return error;
        }

        /// <summary>
        /// Get a scalar value from execution query
        /// </summary>
        /// <param name="task">A task object to pass and retrieve data from atnd to a task queue</param>
        private void GetScalar(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            if (IsCanceling())
            {
                tk.Prop1.ReturnError = 10; // E_CANCELED

                return;
            }

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            string strStat = tk.Prop1.InStrArg1;
            List<DataParameter> dataParameters = tk.Prop1.DataParameters;

            string scalarString = "";
            int error = 0;
            DataException dataExc = null;
            error = GetScalar(tk.Prop1, strStat, dataParameters, ref scalarString, ref dataExc);

            // Is any error occurred?
            error = PrepareResultForProxy(tk.Prop1, dataExc, error);

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LastStatement = strStat;
            tk.Prop2.LegacySelect = strStat;

            if (_currentCommand != null)
            {
                _currentCommand.Dispose();
                _currentCommand = null;
            }
        }
        #endregion

        #region Open and close methods
        /// <summary>
        /// Open and initialize a connection to a media source
        /// </summary>
        /// <remarks>Task's flag doesn't control this method: recordsets aren't cleaned</remarks>
        /// <param name="iErr">A exception handler; used on exception levels</param>
        /// <returns>A general error</returns>
        private int Open(ref DataException dataExc)
        {
            int error = 0;

            {
                error = this.ParameterizeConnectionBeforeOpen();
            }

            //// Try to open the connection
            if (_connection != null)
            {
                error = ExecuteProcedure(_connection.Open, "Open", ref dataExc);

                if (error != 0)
                {
                    return error;
                }
            }
            else
            {
                error = 1;
            }

            return error;
        }

        /// <summary>
        /// Open and initialize a connection to a media source
        /// </summary>
        /// <param name="iErr">A exception handler; used on exception levels</param>
        /// <returns>A general error</returns>
        private void Open(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            if (IsCanceling())
            {
                tk.Prop1.ReturnError = 10; // E_CANCELED

                return; 
            }

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            int error = 0;
            DataException dataExc = null;
            error = Open(ref dataExc);

            error = PrepareResultForProxy(tk.Prop1, dataExc, error);

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LegacySelect = "";
        }

        /// <summary>
        /// If the open fails, this wrapper raises the canceling counter before disposing. Every
        /// later task on this instance then returns 10, unless EndCanceling is queued.
        /// </summary>
        private void OpenAndDisposeIfError(ITask task){
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            if (IsCanceling())
            {
                tk.Prop1.ReturnError = 10; // E_CANCELED 

                return;
            }

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            int error = 0;
            DataException dataExc = null;
            error = Open(ref dataExc);

            error = PrepareResultForProxy(tk.Prop1, dataExc, error);

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LegacySelect = "";

            if (error != 0)
            {
                // StartCanceling comes before Dispose so that tasks already queued behind this one
                // do not touch the disposed connection.
                StartCanceling();
                Dispose();
            }
        }

        /// <summary>
        /// This method read a table into a recordset object
        /// </summary>
        /// <param name="deviceTableName">A table name</param>
        /// <param name="hFmt">A table's format handle</param>
        /// <param name="recordset">A indicator to a recordset</param>
        /// <param name="dataExc">A indicator to devie open error</param>
        /// <param name="table">Output parameter value is a table that is filled whith data from database device</param>
        /// <returns>A general error</returns>
        private int DeviceOpen(string deviceTableName, int hFmt, bool bFetchData, DataRecordsetConnected recordset, ref DataException dataExc,
                                out DataTableCache table)
        {
            int error = 0;
            table = null;

            // The name and format handle are stored on the recordset before opening, because
            // DeviceFind, DeviceFirst, DeviceAppend, DeviceZap and DeviceQuery later build their
            // SQL from recordset.DeviceTableName.
            recordset.DeviceTableName = deviceTableName;
            recordset.DeviceExternalFormatHandle = hFmt;

            {
                error = this.ParameterizeConnectionBeforeOpen();
            }

            // Try to open the connection
            if (_connection != null)
            {
                error = ExecuteProcedure(_connection.Open, "DeviceOpen", ref dataExc);

                if (error != 0)
                {
                    return error;
                }
            }
            else
            {
                error = 1;
            }

            // _isDevice is set whether or not the open succeeded. DeviceClose is the only place
            // that clears it.
            _isDevice = true;

            // Global parameter that controls on rolling back on apeending is not used
            bool doResetDifference = IniParameters.GetAsBool("SQL", "BodgyConnect", out error);
            if (error != 0)
            {
                SetAndLogError("DeviceOpen", "", this.Handle, "Reading BodgyConnect", error);
            }

            // With BodgyConnect on, an empty transaction is begun and committed right away. A
            // transaction that is already in progress makes the method return 1 before anything
            // else is done.
            if (doResetDifference)
            {
                if (_transaction != null)
                {
                    return 1;
                }

                error = this.ExecuteFunction(_connection.BeginTransaction, out _transaction, "DeviceOpen", ref dataExc);

                if (error != 0)
                {
                    // A failed BeginTransaction can still have assigned the out field, so any
                    // partial transaction is disposed and cleared, leaving IsTransactionInProgress
                    // false.
                    if (_transaction != null)
                    {
                        _transaction.Dispose();
                        _transaction = null;
                    }
                    return error;
                }

                error = ExecuteProcedure(_transaction.Commit, "DeviceOpen", ref dataExc);

                // The transaction is disposed and cleared whether or not the commit succeeded, so
                // a later BeginTransaction is never refused with 11 because of this step.
                _transaction.Dispose();
                _transaction = null;

                if (error != 0)
                {
                    return error;
                }
            }

            // The connection is checked again here because the earlier branch only set error 1 and
            // went on.
            if (_connection == null)
            {
                return 1;
            }

            // Set a statement to match all records from the database device
            _currentStatement = "SELECT * FROM " + deviceTableName;

            _currentCommand = _connection.CreateCommand();
            _currentCommand.CommandText = _currentStatement;
            _currentCommand.CommandType = CommandType.Text;
            _currentCommand.Connection = _connection;
            // set ambient transaction
            if (_transaction != null)
                _currentCommand.Transaction = _transaction;

            // Set time-out
            error = 0; // if error occuraed, usefult parameter isn't assigned
            bool isTimeoutDefined = false;
            int timeOut = this.GetQueryTimeOut(out error, ref isTimeoutDefined);

            if (error != 0)
            {
                SetAndLogError("DeviceOpen", "", this.Handle, "Reading QueryTimeout", error);
            }

            _currentCommand.CommandTimeout = timeOut;

            // Execute a query.
            error = recordset.ExecuteReader(_currentCommand, ref dataExc);
            if ((error == 0) && (dataExc == null))
            {
                // Move to the first row and read it
                error = recordset.FirstRead(ref dataExc, out table, bFetchData);

                if (error == 0)
                {
                    // Form simiulated table definition
                    this.DeviceTableDefinition = null;

                    if (table != null)
                        this.DeviceTableDefinition = table.CreateCopyOfTableDefinition(); // Create a clear table that has header, but no rows
                }
            }

            this.NumberOfAffectedRows = 0;

            // Increment the counter
            this.IncrementNumberOfExecutedQueries();

            // On a failed read the connection is closed again, so a failed DeviceOpen never leaves
            // an open connection behind.
            if (error != 0)
            {
                Close(ref dataExc);
            }

            return error;
        }

        /// <summary>
        /// This method read a table into a recordset object
        /// </summary>
        /// <param name="task">A task object</param>
        private void DeviceOpen(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            if (IsCanceling())
            {
                tk.Prop1.ReturnError = 10; // E_CANCELED 

                return; 
            }

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            int error = 0;
            DataException dataExc = null;

            DataRecordsetConnected recordset = (DataRecordsetConnected)tk.Prop1.InObjArg1;
            string deviceTable = tk.Prop1.InStrArg1;

            // The arguments are taken from the Device* fields of the buffer. recordset and
            // deviceTable, read from InObjArg1 and InStrArg1, are not passed on.
            DataTableCache table = null;
            DataTaskBuffer taskContext = tk.Prop1;
            error = DeviceOpen(taskContext.DeviceTable, taskContext.DeviceFmt, taskContext.DeviceFetchData, taskContext.DeviceRecordset, ref dataExc, out table);

            error = PrepareResultForProxy(tk.Prop1, dataExc, error);

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LegacySelect = "";
            tk.Prop2.DevTableName = taskContext.DeviceTable;
            tk.Prop2.ConnectedRecordsetTable = table;

            // This wrapper tears down on failure just like OpenAndDisposeIfError. The failure path
            // in DeviceOpen has already called Close.
            if (error != 0)
            {
                StartCanceling();
                Dispose();
            }
        }

        /// <summary>
        /// Close the current connection
        /// </summary>
        /// <param name="iErr">A exception handler; used on exception levels</param>
        /// <returns>A general error</returns>
        private int Close(ref DataException dataExc)
        {
            int error = 0;

            // Rollback must happen before Close. Even so, closing the connection discards
            // uncommitted work on most providers.
            if (_transaction != null)
            {
                error = ExecuteProcedure(_transaction.Rollback, "Close", ref dataExc);
            }

            // Close the connection
            if (_connection != null)
            {
                // This result replaces the rollback error, so only the close status is returned. A
                // null connection gives 6 even if a rollback was attempted.
                error = ExecuteProcedure(_connection.Close, "Close", ref dataExc);
            }
            else
            {
                error = (int)DataErrorCode.eDataErrorConnectionNotExists;
            }

            // The transaction is disposed after Close, because disposing it earlier would leave
            // _connection.Close to act on a live transaction.
            if (_transaction != null)
            {
                _transaction.Dispose();
                _transaction = null;
            }

            if (_currentCommand != null)
            {
                _currentCommand.Dispose();
                _currentCommand = null;
            }

            // Clearing the statement marks the connection as having no current query.
            this._currentStatement = "";

            return error;
        }

        /// <summary>
        /// Close the current connection
        /// </summary>
        /// <param name="task">A task object</param>
        private void Close(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            if (IsCanceling())
            {
                tk.Prop1.ReturnError = 10; // E_CANCELED
 
                return; 
            }

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            int error = 0;
            DataException dataExc = null;
            error = Close(ref dataExc);

            error = PrepareResultForProxy(tk.Prop1, dataExc, error);

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LegacySelect = "";
        }

        /// <summary>
        /// There is no canceling check here, so close-and-dispose still runs after StartCanceling.
        /// That is the path used to tear down a canceled connection.
        /// </summary>
        private void CloseAndDispose(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            int error = 0;
            DataException dataExc = null;
            error = this.Close(ref dataExc);

            error = this.PrepareResultForProxy(tk.Prop1, dataExc, error);

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LegacySelect = "";

            this.Dispose();
        }

        /// <summary>
        /// Shutdown ignores canceling and never writes a result into the task buffer.
        /// </summary>
        private void Shutdown(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            // Close is called only when NeedToBeClosed says the state requires it. Errors are
            // swallowed because Dispose follows in every case.
            if ((_connection != null) && DataConnectionProxy.NeedToBeClosed(_connection.State))
            {
                DataException dataExc = null;
                this.ExecuteProcedure(_connection.Close, "Shutdown", ref dataExc);
            }

            this.Dispose();
        }
        #endregion

        /// <summary>
        /// A task method that decrements the counter of disconnected recordsets
        /// </summary>
        /// <param name="task">A task object</param>
        private void DecrementNumberOfDisconnectedRecordsets(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            // The count is lowered through a copy and clamped at 0, so extra decrements never make
            // it negative.
            int count = NumberOfDisconnectedRecordsets;
            count--;

            if (count < 0)
            {
                count = 0;
            }

            _numberOfDisconnectedRecordsets = count;
        }

        #region methods that have no useful purpose now

        /// <summary>
        /// This method is used to close a device
        /// </summary>
        /// <param name="dataExc">Handling a exception</param>
        /// <returns>A general error result</returns>
        private int DeviceClose(ref DataException dataExc)
        {
            int error = 0;

            // Connection is not opened!
            if (_connection == null)
            {
                error = (int)DataErrorCode.eDataErrorConnectionNotExists;
                return error;
            }

            // Global parameter that controls on rolling back or commiting on close
            if (_transaction != null)
            {
                // BodgyConnect decides how an open transaction ends at device close: on means
                // commit, off or unreadable means rollback. An INI read failure is logged, and
                // then the bool read is used as it is.
                bool doResetDifference = IniParameters.GetAsBool("SQL", "BodgyConnect", out error);
                if (error != 0)
                {
                    SetAndLogError("DeviceClose", "", this.Handle, "Reading BodgyConnect", error);
                }

                if (doResetDifference)
                {
                    error = ExecuteProcedure(_transaction.Commit, "DeviceClose", ref dataExc);
                }
                else
                {
                    error = ExecuteProcedure(_transaction.Rollback, "DeviceClose", ref dataExc);
                }
            }

            // The close result replaces the commit or rollback result, so only the close status is
            // returned.
            error = ExecuteProcedure(_connection.Close, "DeviceClose", ref dataExc);

            this._isDevice = false;

            if (_transaction != null)
            {
                _transaction.Dispose();
                _transaction = null;
            }

            if (_currentCommand != null)
            {
                _currentCommand.Dispose();
                _currentCommand = null;
            }

            this._currentStatement = "";

            return error;
        }

        private void DeviceClose(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            int error = 0;
            DataException dataExc = null;
            error = DeviceClose(ref dataExc);

            error = PrepareResultForProxy(tk.Prop1, dataExc, error);

            // The proxy is told to drop all cached table data, because the device is closed and
            // this instance is then disposed.
            tk.Prop1.ReturnedCleanProxyCache = ClearTableCache.clearAll; // Allow to cean state with old data

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LegacySelect = "";

            // DeviceClose always disposes the instance, so the connection object cannot be
            // reopened after a device close.
            this.Dispose();
        }

        #endregion

        #region Transactions

        /// <summary>
        /// Allows to run a transaction: a group of sql-queries
        /// </summary>
        /// <param name="iErr">A exception handler; used on exception levels</param>
        /// <returns>A error code</returns>
        private int BeginTransaction(ref DataException dataExc)
        {
            // Only one transaction per connection is allowed, and a second BeginTransaction
            // returns 11. The stored _transaction is attached to every command created afterwards.
            if (_transaction != null)
            {
                return (int)DataErrorCode.eDataErrorTransactionAlreadyPending; // Tansaction is in progress.
            }

            int error = 0;

            if (_connection != null)
            {
                // The out field is assigned directly, so on an exception ExecuteFunction leaves it
                // at its default of null.
                error = this.ExecuteFunction(_connection.BeginTransaction, out _transaction, "BeginTransaction", ref dataExc);
            }
            else
            {
                error = 1;
            }

            return error;
        }

        private void BeginTransaction(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            if (IsCanceling())
            {
                tk.Prop1.ReturnError = 10; // E_CANCELED

                return; 
            }

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            int error = 0;
            DataException dataExc = null;
            error = BeginTransaction(ref dataExc);

            error = PrepareResultForProxy(tk.Prop1, dataExc, error);

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LegacySelect = "";
        }

        /// <summary>
        /// Allows to commit a transaction
        /// </summary>
        /// <param name="iErr">A exception handler; used on exception levels</param>
        /// <returns>A error code</returns>
        private int CommitTransaction(ref DataException dataExc)
        {
            int error = 0;

            if (_transaction != null)
            {
                error = ExecuteProcedure(_transaction.Commit, "CommitTransaction", ref dataExc);

                // The transaction is disposed and cleared even when the commit fails, so after any
                // attempt IsTransactionInProgress is false and a new one can begin.
                _transaction.Dispose();
                _transaction = null;
            }
            else
            {
                // 12 means no transaction is in progress, for both commit and rollback.
                error = (int)DataErrorCode.eDataErrorNoActiveTransaction;
            }

            return error;
        }

        private void CommitTransaction(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            if (IsCanceling())
            {
                tk.Prop1.ReturnError = 10; // E_CANCELED

                return; 
            }

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            int error = 0;
            DataException dataExc = null;
            error = CommitTransaction(ref dataExc);

            error = PrepareResultForProxy(tk.Prop1, dataExc, error);

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LegacySelect = "";
        }

        /// <summary>
        /// Allows to rollback a transaction
        /// </summary>
        /// <param name="iErr">A exception handler; used on exception levels</param>
        /// <returns>A error code</returns>
        private int RollBackTransaction(ref DataException dataExc)
        {
            int error = 0;

            if (_transaction != null)
            {
                error = ExecuteProcedure(_transaction.Rollback, "RollbackTransaction", ref dataExc);

                // As with commit, a failed rollback still ends the transaction on this object.
                _transaction.Dispose();
                _transaction = null;
            }
            else
            {
                error = (int)DataErrorCode.eDataErrorNoActiveTransaction;
            }

            return error;
        }

        private void RollBackTransaction(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            if (IsCanceling())
            {
                tk.Prop1.ReturnError = 10; // E_CANCELED

                return; 
            }

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            int error = 0;
            DataException dataExc = null;
            error = RollBackTransaction(ref dataExc);

            error = PrepareResultForProxy(tk.Prop1, dataExc, error);

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LegacySelect = "";
        }
        #endregion

        /// <summary>
        /// Allows an user interface to finish a cancel command
        /// </summary>
        /// <param name="task">A task object</param>
        /// <seealso cref="StartCanceling()"/>
        private void EndCanceling(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            int error = 0;

            // Critical section: sensitive data
            lock (_cancelCountLock)
            {
                // Extra EndCanceling calls are clamped to 0 and reported as error 1, so unbalanced
                // calls never leave the counter negative. A negative value would let later
                // StartCanceling calls have no effect.
                _cancelingCounter--;

                if (_cancelingCounter < 0)
                {
                    _cancelingCounter = 0;
                    error = 1;
                }
            }

            tk.Prop1.ReturnError = error;
        }

        #region Device methods

        /// <summary>
        /// Turns a value into a literal for a device statement: numbers of unquoted fields stay as they are,
        /// everything else is quoted with its quotes doubled
        /// </summary>
        /// <param name="value">A value of a field</param>
        /// <param name="quoted">True if the field's type is always quoted</param>
        /// <returns>A literal for the statement</returns>
        private static string ToSqlLiteral(string value, bool quoted)
        {
            // A null value is treated as an empty string, and for an unquoted field that becomes
            // the literal ''.
            string text = value ?? "";
            decimal number;

            // Numbers are checked with InvariantCulture and Float, so "1.5" and "1e3" are written
            // as they stand whatever the machine's locale. "1,5" fails the parse and is quoted.
            if (!quoted && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return text;
            }

            // Doubling the single quote keeps a value such as O'Brien inside one SQL string
            // literal: 'O''Brien'.
            return "'" + text.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Finds records of the device's table whose field is equal to a value; the first one is read
        /// </summary>
        /// <param name="recordset">A device's recordset</param>
        /// <param name="strField">A field's name</param>
        /// <param name="strValue">A searched value</param>
        /// <param name="dataExc">Error while executing</param>
        /// <param name="table">The first found row</param>
        /// <returns>A general error</returns>
        private int DeviceFind(DataRecordsetConnected recordset, string strField, string strValue, ref DataException dataExc, out DataTableCache table)
        {
            Type fieldType = null;
            int error = 0;
            table = null;

            // Get the field's type from the device's definition
            if ((DeviceTableDefinition != null) && !string.IsNullOrWhiteSpace(strField))
            {
                foreach (DataTableCache.TableHeader.Column column in DeviceTableDefinition.Header.Columns)
                {
                    // Column names match case-insensitively, and the first match wins.
                    if ((column != null) && (string.Compare(column.ColumnName, strField, true) == 0))
                    {
                        fieldType = column.NETType;
                        break;
                    }
                }
            }

            if (fieldType == null)
            {
                error = (int)DataErrorCode.eDataErrorWrongArgument;
                return error;
            }

            // Connection is not opened!
            if (_connection == null)
            {
                error = (int)DataErrorCode.eDataErrorConnectionNotExists;
                return error;
            }

            // The field name is put into the SQL as given. Only the value goes through
            // ToSqlLiteral.
            _currentStatement = "SELECT * FROM " + recordset.DeviceTableName + " WHERE " + strField + " = ";
            // Strings and DateTimes are always quoted. Any other type is written bare when it
            // parses as a number, and quoted otherwise.
            _currentStatement += ToSqlLiteral(strValue, (fieldType == typeof(string)) || (fieldType == typeof(DateTime)));

            _currentCommand = _connection.CreateCommand();
            _currentCommand.CommandText = _currentStatement;
            _currentCommand.CommandType = CommandType.Text;
            _currentCommand.Connection = _connection;
            // set ambient transaction
            if (_transaction != null)
                _currentCommand.Transaction = _transaction;

            // Set time-out
            bool isTimeoutDefined = false;
            int timeOut = GetQueryTimeOut(out error, ref isTimeoutDefined);

            if (error != 0)
            {
                SetAndLogError("DeviceFind", "", this.Handle, "Reading QueryTimeout", error);
            }

            _currentCommand.CommandTimeout = timeOut;

            // Execute a query and read the first row
            error = recordset.ExecuteReader(_currentCommand, ref dataExc);
            if ((error == 0) && (dataExc == null))
            {
                error = recordset.FirstRead(ref dataExc, out table, true);
            }

            NumberOfAffectedRows = 0;
            IncrementNumberOfExecutedQueries();

            return error;
        }

        private void DeviceFind(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            if (IsCanceling())
            {
                tk.Prop1.ReturnError = 10; // E_CANCELED

                return;
            }

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            int error = 0;
            DataException dataExc = null;
            DataTableCache table = null;
            error = DeviceFind(tk.Prop1.DeviceRecordset, tk.Prop1.DeviceFieldName, tk.Prop1.DeviceFieldValue, ref dataExc, out table);

            error = PrepareResultForProxy(tk.Prop1, dataExc, error);

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LegacySelect = "";
            tk.Prop2.ConnectedRecordsetTable = table;
        }

        /// <summary>
        /// Reads all records of the device's table again; the first one is read
        /// </summary>
        /// <param name="recordset">A device's recordset</param>
        /// <param name="dataExc">Error while executing</param>
        /// <param name="table">The first row</param>
        /// <returns>A general error</returns>
        private int DeviceFirst(DataRecordsetConnected recordset, ref DataException dataExc, out DataTableCache table)
        {
            table = null;
            int error = 0;

            // Connection is not opened!
            if (_connection == null)
            {
                error = (int)DataErrorCode.eDataErrorConnectionNotExists;
                return error;
            }

            _currentStatement = "SELECT * FROM " + recordset.DeviceTableName;

            _currentCommand = _connection.CreateCommand();
            _currentCommand.CommandText = _currentStatement;
            _currentCommand.CommandType = CommandType.Text;
            _currentCommand.Connection = _connection;
            // set ambient transaction
            if (_transaction != null)
                _currentCommand.Transaction = _transaction;

            // Set time-out
            bool isTimeoutDefined = false;
            int timeOut = GetQueryTimeOut(out error, ref isTimeoutDefined);

            if (error != 0)
            {
                SetAndLogError("DeviceFirst", "", this.Handle, "Reading QueryTimeout", error);
            }

            _currentCommand.CommandTimeout = timeOut;

            // Execute a query and read the first row
            error = recordset.ExecuteReader(_currentCommand, ref dataExc);
            if ((error == 0) && (dataExc == null))
            {
                error = recordset.FirstRead(ref dataExc, out table, true);
            }

            NumberOfAffectedRows = 0;
            IncrementNumberOfExecutedQueries();

            return error;
        }

        private void DeviceFirst(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            if (IsCanceling())
            {
                tk.Prop1.ReturnError = 10; // E_CANCELED

                return;
            }

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            int error = 0;
            DataException dataExc = null;
            DataTableCache table = null;
            error = DeviceFirst(tk.Prop1.DeviceRecordset, ref dataExc, out table);

            error = PrepareResultForProxy(tk.Prop1, dataExc, error);

            // clearRows tells the proxy to drop cached rows but keep the header, because the
            // table's layout is unchanged.
            tk.Prop1.ReturnedCleanProxyCache = ClearTableCache.clearRows;

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LegacySelect = "";
            tk.Prop2.ConnectedRecordsetTable = table;
        }

        /// <summary>
        /// Appends the first row of a table to the device's table
        /// </summary>
        /// <param name="recordset">A device's recordset</param>
        /// <param name="table">A table whose first row is appended</param>
        /// <param name="dataExc">Error while executing</param>
        /// <returns>A general error</returns>
        private int DeviceAppend(DataRecordsetConnected recordset, DataTableCache table, ref DataException dataExc)
        {
            int error = 0;

            // Connection is not opened!
            if (_connection == null)
            {
                error = (int)DataErrorCode.eDataErrorConnectionNotExists;
                return error;
            }

            if (table == null)
            {
                error = 1;
                return error;
            }

            // The append needs the definition from DeviceOpen, and returns 18 without it.
            if (DeviceTableDefinition == null)
            {
                error = (int)DataErrorCode.eDataErrorDataInconsistent;
                return error;
            }

            // Complete the header from the device's definition
            error = table.GetFullHeaderInformation(DeviceTableDefinition);
            if (error != 0)
            {
                return error;
            }

            // Only row key 0 is inserted, and its cell count must equal the header's column count.
            // This keeps the column list and value list the same length. Example: 3 columns and 3
            // cells give "(a,b,c) VALUES (1,'x',2)".
            if (!table.Rows.ContainsKey(0L) || (table.Rows[0L].Cells.Count != table.Header.Columns.Count))
            {
                error = 1;
                return error;
            }

            string columns = "";
            string values = "";
            DataTableCache.Row row = table.Rows[0L];

            for (int i = 0; i < table.Header.Columns.Count; i++)
            {
                DataTableCache.TableHeader.Column column = table.Header.Columns[i];
                DataTableCache.Row.Cell cell = row.Cells[i];

                columns += column.ColumnName;
                // A null or DBNull cell gives SQL NULL. Other values are written in the invariant
                // culture, and a date in the sortable form (2000-01-02T03:04:05).
                object value = cell.Value is DateTime ? ((DateTime)cell.Value).ToString("s", CultureInfo.InvariantCulture) : cell.Value;
                values += (value == null || value is DBNull) ? "NULL" : ToSqlLiteral(Convert.ToString(value, CultureInfo.InvariantCulture), (column.NETType == typeof(string)) || (column.NETType == typeof(DateTime)));

                if (i < table.Header.Columns.Count - 1)
                {
                    columns += ",";
                    values += ",";
                }
            }

            _currentStatement = "INSERT INTO " + recordset.DeviceTableName + " (" + columns + ") VALUES (" + values + ")";

            _currentCommand = _connection.CreateCommand();
            _currentCommand.CommandText = _currentStatement;
            _currentCommand.CommandType = CommandType.Text;
            _currentCommand.Connection = _connection;
            // set ambient transaction
            if (_transaction != null)
                _currentCommand.Transaction = _transaction;

            // Set time-out
            bool isTimeoutDefined = false;
            int timeOut = GetQueryTimeOut(out error, ref isTimeoutDefined);

            if (error != 0)
            {
                SetAndLogError("DeviceAppend", "", this.Handle, "Reading QueryTimeout", error);
            }

            _currentCommand.CommandTimeout = timeOut;

            int affectedRows = 0;
            error = this.ExecuteFunction(_currentCommand.ExecuteNonQuery, out affectedRows, "ExecuteNonQuery", ref dataExc);

            // Global parameter that controls on rolling back on appending
            if (_transaction != null)
            {
                int iniError = 0;
                bool doRollbackOnError = IniParameters.GetAsBool("SQL", "BodgyInsert", out iniError);
                if (iniError != 0)
                {
                    SetAndLogError("DeviceAppend", "", this.Handle, "Reading BodgyInsert", iniError);
                }

                if (doRollbackOnError && (error != 0))
                {
                    // The commit or rollback result replaces the insert's error, so an insert
                    // failure followed by a successful rollback returns 0. dataExc still holds the
                    // insert failure, and PrepareResultForProxy reports that instead.
                    error = ExecuteProcedure(_transaction.Rollback, "DeviceAppend", ref dataExc);
                }
                else
                {
                    error = ExecuteProcedure(_transaction.Commit, "DeviceAppend", ref dataExc);
                }

                // The transaction is always disposed here, so a caller that began a transaction
                // before an append no longer has one afterwards.
                _transaction.Dispose();
                _transaction = null;
            }

            NumberOfAffectedRows = affectedRows;
            IncrementNumberOfExecutedQueries();

            return error;
        }

        private void DeviceAppend(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            if (IsCanceling())
            {
                tk.Prop1.ReturnError = 10; // E_CANCELED

                return;
            }

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            int error = 0;
            DataException dataExc = null;
            error = DeviceAppend(tk.Prop1.DeviceRecordset, tk.Prop1.DeviceAppendTable, ref dataExc);

            error = PrepareResultForProxy(tk.Prop1, dataExc, error);

            tk.Prop1.ReturnedCleanProxyCache = ClearTableCache.clearRows;

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LegacySelect = "";
        }

        /// <summary>
        /// Deletes all records of the device's table
        /// </summary>
        /// <param name="recordset">A device's recordset</param>
        /// <param name="dataExc">Error while executing</param>
        /// <returns>A general error</returns>
        private int DeviceZap(DataRecordsetConnected recordset, ref DataException dataExc)
        {
            int error = 0;

            // Connection is not opened!
            if (_connection == null)
            {
                error = (int)DataErrorCode.eDataErrorConnectionNotExists;
                return error;
            }

            // This deletes every row of the device table with no WHERE clause.
            _currentStatement = "DELETE FROM " + recordset.DeviceTableName;

            _currentCommand = _connection.CreateCommand();
            _currentCommand.CommandText = _currentStatement;
            _currentCommand.CommandType = CommandType.Text;
            _currentCommand.Connection = _connection;
            // set ambient transaction
            if (_transaction != null)
                _currentCommand.Transaction = _transaction;

            // Set time-out
            bool isTimeoutDefined = false;
            int timeOut = GetQueryTimeOut(out error, ref isTimeoutDefined);

            if (error != 0)
            {
                SetAndLogError("DeviceZap", "", this.Handle, "Reading QueryTimeout", error);
            }

            _currentCommand.CommandTimeout = timeOut;

            int affectedRows = 0;
            error = this.ExecuteFunction(_currentCommand.ExecuteNonQuery, out affectedRows, "ExecuteNonQuery", ref dataExc);

            // As in DeviceAppend, any open transaction is committed and ended after the delete,
            // even when the delete itself failed.
            if (_transaction != null)
            {
                error = ExecuteProcedure(_transaction.Commit, "DeviceZap", ref dataExc);

                _transaction.Dispose();
                _transaction = null;
            }

            NumberOfAffectedRows = affectedRows;
            IncrementNumberOfExecutedQueries();

            return error;
        }

        private void DeviceZap(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            if (IsCanceling())
            {
                tk.Prop1.ReturnError = 10; // E_CANCELED

                return;
            }

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            int error = 0;
            DataException dataExc = null;
            error = DeviceZap(tk.Prop1.DeviceRecordset, ref dataExc);

            error = PrepareResultForProxy(tk.Prop1, dataExc, error);

            tk.Prop1.ReturnedCleanProxyCache = ClearTableCache.clearRows;

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LegacySelect = "";
        }

        /// <summary>
        /// Executes a query over the device's connection
        /// </summary>
        /// <param name="recordset">A device's recordset</param>
        /// <param name="strQuery">A sql-query</param>
        /// <param name="dataExc">Error while executing</param>
        /// <returns>A general error</returns>
        private int DeviceQuery(DataRecordsetConnected recordset, string strQuery, ref DataException dataExc)
        {
            int error = 0;

            // Connection is not opened!
            if (_connection == null)
            {
                error = (int)DataErrorCode.eDataErrorConnectionNotExists;
                return error;
            }

            _currentStatement = strQuery;

            _currentCommand = _connection.CreateCommand();
            _currentCommand.CommandText = _currentStatement;
            _currentCommand.CommandType = CommandType.Text;
            _currentCommand.Connection = _connection;
            // set ambient transaction
            if (_transaction != null)
                _currentCommand.Transaction = _transaction;

            // Set time-out
            bool isTimeoutDefined = false;
            int timeOut = GetQueryTimeOut(out error, ref isTimeoutDefined);

            if (error != 0)
            {
                SetAndLogError("DeviceQuery", "", this.Handle, "Reading QueryTimeout", error);
            }

            _currentCommand.CommandTimeout = timeOut;

            int affectedRows = 0;
            // The query runs as a non-query, so no rows are read back into the recordset. Only the
            // affected row count is kept.
            error = this.ExecuteFunction(_currentCommand.ExecuteNonQuery, out affectedRows, "ExecuteNonQuery", ref dataExc);

            NumberOfAffectedRows = affectedRows;
            IncrementNumberOfExecutedQueries();

            return error;
        }

        private void DeviceQuery(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            if (IsCanceling())
            {
                tk.Prop1.ReturnError = 10; // E_CANCELED

                return;
            }

            // close and dispose default result, load new default
            CloseDefaultRecordset(tk.Prop1);

            int error = 0;
            DataException dataExc = null;
            error = DeviceQuery(tk.Prop1.DeviceRecordset, tk.Prop1.DeviceQuery, ref dataExc);

            error = PrepareResultForProxy(tk.Prop1, dataExc, error);

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LegacySelect = "";
        }

        #endregion

        #region Parameters for sql-query

        /// <summary>
        /// Adds a parameter to the set of parameters for a sql-query
        /// </summary>
        /// <param name="dataParam">A parameter</param>
        /// <returns>0 in all cases</returns>
        private int AddParameterToDataParameters(DataParameter dataParam)
        {
            // Parameters collect on this instance until ClearDataParameters runs. The query tasks
            // use the list carried in the task buffer, not this one.
            DataParameters.Add(dataParam);
            return 0;
        }

        private void AddParameterToDataParameters(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            if (IsCanceling())
            {
                tk.Prop1.ReturnError = 10; // E_CANCELED

                return;
            }

            int error = 0;
            DataException dataExc = null;
            error = AddParameterToDataParameters(tk.Prop1.TaskDataParameter);

            error = PrepareResultForProxy(tk.Prop1, dataExc, error);

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LegacySelect = "";
        }

        private void ClearDataParameters(ITask task)
        {
            Task<DataTaskBuffer, DataTaskBufferCallback> tk = (Task<DataTaskBuffer, DataTaskBufferCallback>)task;

            if (IsCanceling())
            {
                tk.Prop1.ReturnError = 10; // E_CANCELED

                return;
            }

            int error = 0;
            DataException dataExc = null;
            // The list is cleared in place, so any reference to it held elsewhere sees it empty.
            DataParameters.Clear();

            error = PrepareResultForProxy(tk.Prop1, dataExc, error);

            tk.Prop2 = new DataTaskBufferCallback();
            tk.Prop2.LegacySelect = "";
        }

        #endregion

        #region Parameterizing connection, initial connection analyzing

        /// <summary>
        /// A task method for ChangeIniParameter
        /// </summary>
        /// <param name="task">A task object</param>
        private void ChangeIniParameter(ITask task)
        {
            // There is no canceling check, so settings can still be changed while a cancel is
            // active.
            Task<DataIniParameters.DataIniParam> tk = (Task<DataIniParameters.DataIniParam>)task;

            int error = this.OnChangeIniParameter(tk.Prop1);

            if (error != 0)
            {
                SetAndLogError("ChangeIniParameter", "", this.Handle, "Param changing", error);
            }
        }

        /// <summary>
        /// Allows to get a query timeout: a global parameter is forbidden.
        /// </summary>
        /// <param name="error">A special error code: a useful parameter may be not assigned</param>
        /// <param name="isDefined">Is this variable true, a queryTimeout is assigned successfully</param>
        /// <returns>A value of a query timeout</returns>
        protected int GetQueryTimeOut(out int error, ref bool isDefined)
        {
            // The INI QueryTimeout is read first and the string's SCADA Query Timeout then
            // overrides it. A failed INI read falls back to 30 seconds. A value below -1 also
            // gives 30, with error 2. -1 means "not set" and gives 30 with isDefined false.
            error = 0;

            //Global parameters
            int queryTimeOut = IniParameters.GetAsInt("SQL", "QueryTimeout", out error);

            if (error != 0)
            {
                isDefined = false;
                queryTimeOut = 30;
            }
            else if (queryTimeOut > -1) // overrides .ini file
            {
                isDefined = true;
            }
            else
            {
                // Local parameters, string wins
                if (queryTimeOut < -1)
                {
                    isDefined = true;
                    error = (int)DataErrorCode.eDataErrorWrongArgument;
                    queryTimeOut = 30;
                }
                else if (queryTimeOut == -1)
                {
                    isDefined = false;
                    queryTimeOut = 30;
                }
            }

            // Get from string - a local parameter. A best place for that command.
            if (SCADAQueryTimeOut != "")
            {
                int qTimeOut = 0;

                if (int.TryParse(SCADAQueryTimeOut, out qTimeOut))
                {
                    isDefined = true;
                    queryTimeOut = qTimeOut;
                }
                else
                {
                    error = (int)DataErrorCode.eDataErrorWrongArgument;
                }
            }

            return queryTimeOut;
        }

        /// <summary>
        /// Allows to get a connection timeout from a connection string. Local parameter only!
        /// </summary>
        /// <param name="error">A special error code: aviod to use a value of thr variable while a error</param>
        /// <param name="isDefined">Is this variable true, a query timeout is assigned successfully</param>
        /// <returns>A value of a connection timeout</returns>
        protected int GetConnectionTimeOut(out int error, ref bool isDefined)
        {
            error = 0;
            // The connection timeout comes from the connection string only; the INI file is not
            // consulted. Empty means "not defined", with 30 and no error. An unparsable value
            // gives 30 with error 2.
            int connectionTimeOut = 30;

            if (SCADAConnectionTimeOut != "")
            {
                int cTimeOut = 0;

                if (int.TryParse(SCADAConnectionTimeOut, out cTimeOut))
                {
                    isDefined = true;
                    connectionTimeOut = cTimeOut;
                    error = 0;
                }
                else
                {
                    isDefined = false;
                    connectionTimeOut = 30;
                    error = (int)DataErrorCode.eDataErrorWrongArgument;
                }
            }
            else
            {
                isDefined = false;
                connectionTimeOut = 30;
                error = 0;
            }

            return connectionTimeOut;
        }

        /// <summary>
        /// This method determines a default keyword for a timeout in connection string
        /// </summary>
        /// <returns>A default keyword for a connection timeout</returns>
        protected virtual string GetDefaultConnectionTimeoutKeywork()
        {
            return "Connect Timeout";
        }

        /// <summary>
        /// This method changes a connection timeout in connection string
        /// </summary>
        /// <param name="timeOut">New value to replace current value in connection string</param>
        /// <returns>A general error</returns>
        protected virtual int SetConnectionTimeOut(int timeOut)
        {
            // Both the builder and the live connection are needed, because the new timeout is
            // written into the builder and then the whole string is pushed back onto the
            // connection.
            int error = 0;

            if ((_stringBuilder == null) || (_connection == null))
            {
                return 1;
            }

            // The key that InitialAnalyzeConnectionString found in the original string is reused,
            // so the provider's own spelling gets the new value. The base default is used only
            // when none was found, and subclasses may override it.
            string timeoutKey = ConnectionTimeoutKey;
            if (timeoutKey == "")
            {
                timeoutKey = GetDefaultConnectionTimeoutKeywork();
            }

            if (_stringBuilder.ContainsKey(timeoutKey))
            {
                _stringBuilder[timeoutKey] = timeOut;
            }
            else
            {
                _stringBuilder.Add(timeoutKey, timeOut);
            }

            try
            {
                // Assigning ConnectionString can throw ArgumentException, for example on a key the
                // provider rejects. That exception becomes error 4 here instead of escaping into
                // the task queue.
                _connection.ConnectionString = _stringBuilder.ToString();
            }
            catch (ArgumentException aex)
            {
                error = 4; // Internal (execution) exc

                SetAndLogError("SetConnectionTimeOut", "", this.Handle, aex.Message, 4); // skip an argument exception
            }

            return error;
        }

        /// <summary>
        /// This must run before _connection.Open, because a connection timeout only takes effect on
        /// a connection string that is assigned before opening. When no timeout is given in the
        /// string, the provider's own setting is left alone.
        /// </summary>
        protected int ParameterizeConnectionBeforeOpen()
        {
            int error = 0;

            // Set a connection timeout
            bool isTimeoutDefined = false;
            int timeOut = GetConnectionTimeOut(out error, ref isTimeoutDefined);

            if (error != 0)
            {
                SetAndLogError("Open", "", this.Handle, "Reading ConnectionTimeout", error);
            }

            if (isTimeoutDefined)
            {
                error = SetConnectionTimeOut(timeOut);

                if (error != 0)
                {
                    SetAndLogError("Open", "", this.Handle, "Setting ConnectionTimeout", error);
                }
            }

            // Only the last step's error is returned, and the callers Open and DeviceOpen
            // overwrite it anyway, so a timeout problem is logged but never stops the open.
            return error;
        }

        // Connection string doesn't contain: Connection Timeout/Query Timeout/SCADA Data provider!
        protected string InitialAnalyzeConnectionString(string strOriginalConnectionString)
        {
            // The three SCADA keywords must be removed before the rest goes into
            // DbConnectionStringBuilder and on to the provider, which would not recognise them.
            // Their values are kept trimmed and lower-cased.
            string strNewConnectionString = strOriginalConnectionString;

            // SCADA Data Provider
            string searchKey = "SCADA Data Provider";
            SCADADataProvider = CheckAttributeInConnectionString(ref strNewConnectionString, searchKey, true).Trim().ToLower();

            // SCADA Connection Timeout
            searchKey = "SCADA Connection Timeout";
            SCADAConnectionTimeOut = CheckAttributeInConnectionString(ref strNewConnectionString, searchKey, true).Trim().ToLower();

            // SCADA Query Timeout
            searchKey = "SCADA Query Timeout";
            SCADAQueryTimeOut = CheckAttributeInConnectionString(ref strNewConnectionString, searchKey, true).Trim().ToLower();

            // This builder is local and is not stored in _stringBuilder. SetConnectionTimeOut
            // returns 1 whenever _stringBuilder is still null.
            DbConnectionStringBuilder stringBuilder = new DbConnectionStringBuilder();

            stringBuilder.ConnectionString = strNewConnectionString;

            // These checks run in order, and a later key that is present overwrites an earlier
            // one. If the string holds both "Connect Timeout" and "Timeout", ConnectionTimeoutKey
            // ends up as "Timeout".
            searchKey = "Connection Timeout";
            if (stringBuilder.ContainsKey(searchKey))
                ConnectionTimeoutKey = searchKey;

            searchKey = "Connect Timeout";
            if (stringBuilder.ContainsKey(searchKey))
                ConnectionTimeoutKey = searchKey;

            searchKey = "ConnectTimeout";
            if (stringBuilder.ContainsKey(searchKey))
                ConnectionTimeoutKey = searchKey;

            searchKey = "Timeout";
            if (stringBuilder.ContainsKey(searchKey))
            {
                ConnectionTimeoutKey = searchKey;
            }

            return strNewConnectionString;
        }

        #endregion

        #region Error's methods

        /// <summary>
        /// Allows to catch exceptions
        /// </summary>
        /// <typeparam name="TResult">A type of used function</typeparam>
        /// <param name="func">A function that can cause a exception</param>
        /// <param name="result">Any result after invoking a function</param>
        /// <param name="errorArea">Function's name/description</param>
        /// <param name="dataExc">Exception raised while executing</param>
        /// <returns>General error's code</returns>
        protected int ExecuteFunction<TResult>(Func<TResult> func, out TResult result, string errorArea, ref DataException dataExc)
        {
            int error = 0;
            // result is set before invoking, so the out parameter always has its default value
            // when the call throws.
            result = default(TResult);  // Set default value to result (for exceptions cases)

            // Only DbException, InvalidOperationException and NotSupportedException become error 4
            // here. Any other exception escapes to the caller, while ExecuteProcedure also catches
            // Exception.
            try
            {
                result = func.Invoke();
            }
            catch (DbException dbExc)
            {
                error = 4; // internal

                SetAndLogError(errorArea, "Catch level 3", this.Handle, GetDescriptionFromException(dbExc), error);
                // The DataException is built from _lastErrorInfo, which SetAndLogError has just
                // filled, so the two calls must stay in this order.
                dataExc = new DataException(_lastErrorInfo);
                dataExc.OriginalException = dbExc;
            }
            catch (InvalidOperationException ioExc)
            {
                error = 4; // internal

                SetAndLogError(errorArea, "Catch level 2", this.Handle, ioExc.Message, error);
                dataExc = new DataException(_lastErrorInfo);
                dataExc.OriginalException = ioExc;
            }
            catch (NotSupportedException nsExc)
            {
                error = 4; // internal

                SetAndLogError(errorArea, "Catch level 1", this.Handle, nsExc.Message, error);
                dataExc = new DataException(_lastErrorInfo);
                dataExc.OriginalException = nsExc;
            }

            return error;
        }

        /// <summary>
        /// Allows to catch exceptions
        /// </summary>
        /// <param name="func">A function that can cause a exception</param>
        /// <param name="errorArea">Function's name/description</param>
        /// <param name="dataExc">Exception raised while executing</param>
        /// <returns>General error's code</returns>
        protected int ExecuteProcedure(Action proc, string errorArea, ref DataException dataExc)
        {
            int error = 0;

            try
            {
                proc.Invoke();
            }
            catch (DbException dbExc)
            {
                error = 4; // internal

                SetAndLogError(errorArea, "Catch level 3", this.Handle, GetDescriptionFromException(dbExc), error);
                dataExc = new DataException(_lastErrorInfo);
                dataExc.OriginalException = dbExc;
            }
            catch (InvalidOperationException ioExc)
            {
                error = 4; // internal

                SetAndLogError(errorArea, "Catch level 2", this.Handle, ioExc.Message, error);
                dataExc = new DataException(_lastErrorInfo);
                dataExc.OriginalException = ioExc;
            }
            catch (NotSupportedException nsExc)
            {
                error = 4; // internal

                SetAndLogError(errorArea, "Catch level 1", this.Handle, nsExc.Message, error);
                dataExc = new DataException(_lastErrorInfo);
                dataExc.OriginalException = nsExc;
            }
            catch (Exception Exc)
            {
                error = 4; // internal

                SetAndLogError(errorArea, "Catch level 0", this.Handle, Exc.Message, error);
                dataExc = new DataException(_lastErrorInfo);
                dataExc.OriginalException = Exc;
            }

            return error;
        }

        /// <summary>
        /// Close and dispose a whole recordset that is located in _connectionProxy
        /// </summary>
        protected int CloseDefaultRecordset(DataTaskBuffer taskBuffer)
        {
            // CloseDefaultRecordset does not dispose the recordset. The proxy cache is told to
            // clear everything only when an open recordset was actually closed.
            int error = 0;
            DataException exc = null;

            if (_connectionProxy != null)
            {
                DataRecordsetConnectedProxy recordsetProxy = _connectionProxy.DefaultRecordsetProxy;

                if (recordsetProxy != null)
                {
                    DataRecordsetConnected recordset = recordsetProxy.Recordset;
                    if (recordset != null)
                    {
                        // Any error from closing the recordset is collected in exc and then
                        // dropped, so the method always returns 0.
                        recordset.Close(ref exc);
                        if (taskBuffer != null)
                        {
                            taskBuffer.ReturnedCleanProxyCache = ClearTableCache.clearAll;
                        }
                    }
                }
            }

            return error;
        }

        /// <summary>
        /// Check a general error and set it to the task context as a error
        /// </summary>
        /// <param name="contex">An object that maintain all input and output variables of a method</param>
        /// <param name="dataExc">A custom exception</param>
        /// <param name="error">A general error</param>
        /// <returns>Currently returns a 0 error always</returns>
        protected int PrepareResultForProxy(DataTaskBuffer taskContext, DataException exc, int error)
        {
            // When an exception is present, its own error code wins over the numeric error that
            // was passed in.
            if (exc != null)
            {
                taskContext.Exception = exc;
                taskContext.ReturnError = exc.Error;
            }
            else
            {
                taskContext.ReturnError = error;
            }

            // Cancellation overrides any result, success included, so a task that finished while a
            // cancel began still reports 10.
            if (IsCanceling())
            {
                taskContext.ReturnError = 10; // E_CANCELED
            }

            // The return value is always 0. The real status is written into
            // taskContext.ReturnError, and callers read it from there.
            return 0;
        }

        /// <summary>
        /// Allows to return an additinal description on query or data provider error
        /// </summary>
        /// <param name="exc">Source exception for extracting the error description</param>
        /// <returns>A custom desctiption of exception</returns>
        protected virtual string GetDescriptionFromException(DbException exc)
        {
            // Providers can override this to add details from their own exception types. The base
            // only appends a period.
            return exc.Message + ".";
        }

        #endregion

        #region counting of activities

        /// <summary>
        /// Taks a method for counting the total number of executed queries
        /// </summary>
        /// <returns>A total number of queries from open session</returns>
        protected int IncrementNumberOfExecutedQueries()
        {
            // The count covers the whole lifetime of the instance. Close does not reset it.
            int tmp = _numberOfExecutedQueries;

            int newValue = tmp;
            try
            {
                newValue++;
            }
            catch (OverflowException)
            {
                newValue = 0;
            }

            _numberOfExecutedQueries = newValue;

            return newValue;
        }

        /// <summary>
        /// Taks a method for counting the total number of disconnected recordsets
        /// </summary>
        /// <returns>A total number of queries from open session</returns>
        protected int IncrementNumberOfDisconnectedRecordsets()
        {
            int tmp = NumberOfDisconnectedRecordsets;
            try
            {
                tmp++;
            }
            catch (OverflowException)
            {
                tmp = 0;
            }

            _numberOfDisconnectedRecordsets = tmp;

            return tmp;
        }

        #endregion

        protected override int OnChangeIniParameter(DataIniParameters.DataIniParam iNIParameter)
        {
            int error = 0;

            // Only a parameter that already exists can change; an unknown group and name return 1.
            // The new value is copied into the stored object, so later readers of IniParameters
            // see it.
            DataIniParameters.DataIniParam param = IniParameters.GetParam(iNIParameter.Group, iNIParameter.Name);

            if (param != null)
            {
                error = param.Copy(iNIParameter);
            }
            else
            {
                error = 1;
            }

            return error;
        }
    }
}
