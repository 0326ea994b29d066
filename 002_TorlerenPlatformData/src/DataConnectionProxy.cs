/*
 * Fronts one database connection for callers: each request checks its inputs, fills a
 * DataTaskBuffer and enqueues a task built by a provider-specific DataConnection (ODBC, OLE DB or
 * SQL Server client, picked from the connection string) on the connection's task queue. The proxy
 * registers with the DataManager singleton to get its handle. Statements and recordsets created
 * through it are registered there too and are tied back to it by that handle. The two callback
 * overrides process a completed task's buffer: they merge fetched tables into recordset caches,
 * keep or drop recordset handles, record the last statement and row count, and dispose the proxy
 * on close or failed open. Checks that fail before anything is enqueued mark the buffer as a
 * non-blocking call and set ProxyError, because no task will run to report a result.
 */
using System;
using System.Data.Common;
using System.Data;
using System.Collections.Generic;

using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;

namespace Torleren.Platform.Data
{
    /// <summary>
    /// Builds on DataObjectProxy, which supplies _handle, _connectionQueue, EnqueueTask,
    /// SetAndLogError and the callback hooks overridden at the end of this class. Most public
    /// request methods return what EnqueueTask returns, while the database outcome arrives later in
    /// the callback overrides.
    /// </summary>
    public class DataConnectionProxy : DataObjectProxy
    {
        /// <summary>
        /// Provider-specific connection that produces every queued task. It is assigned once in the
        /// constructor and is not reassigned anywhere in this class.
        /// </summary>
        private DataConnection _connection = null;
        /// <summary>
        /// Written only by HandleStateChangeEvent. Until the first state event arrives it holds the
        /// enum default, ConnectionState.Closed.
        /// </summary>
        private ConnectionState _currentConnectionState;
        /// <summary>
        /// Connected recordset used by the device functions and by LoadDefaultRecordset. Completed
        /// tasks merge their fetched rows into its cache.
        /// </summary>
        private DataRecordsetConnectedProxy _defaultRecordsetProxy;
        /// <summary>
        /// Statement proxy that is chosen when a caller passes this connection's own handle instead
        /// of a separately registered statement handle.
        /// </summary>
        private DataStatementProxy _defaultStatementProxy;
        private string _connectionString = "";
        /// <summary>
        /// Last statement reported by any completed task, whether or not it succeeded. It is set in
        /// the post-actions callback.
        /// </summary>
        private string _statementExecutionFinished = "";
        /// <summary>
        /// Last statement reported by a completed task that finished with kNoError.
        /// </summary>
        private string _statementSuccessfullExecutionFinished = "";
        /// <summary>
        /// Statement text resolved by GetValidStatement and stored just before a query task is
        /// enqueued.
        /// </summary>
        private string _statementLastSent = "";
        /// <summary>
        /// Returned by Info for SQLINFO.SELECT. It is set only by successful completions and is
        /// cleared by Cancel and Shutdown.
        /// </summary>
        private string _legacySelect = "";
        /// <summary>
        /// Returned by Info for SQLINFO.FILE and updated whenever a completion reports a device
        /// table name.
        /// </summary>
        private string _devTableName = "";
        /// <summary>
        /// Decides which close result is turned into kProxyNeedsInvalidation. When true this
        /// applies to SQLDisconnect and SQLDeviceClose; when false it applies to SQLClose.
        /// </summary>
        private bool _newStyleOpening = true;

        /// <summary>
        /// Registers first so that a handle exists to name a new queue. Every failure after
        /// registration unregisters that handle before throwing a DataException, so a constructor
        /// that throws leaves no entry in the manager.
        /// </summary>
        public DataConnectionProxy(ITaskQueue connectionQueue, string connectionString, DataIniParameters iNIParameters, bool newStyleOpening, DataErrorLogAndInfo lastErrorInfo)
            :
            base(connectionQueue,iNIParameters,lastErrorInfo)
        {
            // Holds the code carried by whichever DataException is thrown below.
            int error = (int)kDataErrors.kNoError;
            // Starts at zero. It only changes when a completed task reports a row count.
            NumberOfAffectedRows = 0;
            _connectionString = connectionString;
            _newStyleOpening = newStyleOpening;
            
            // Without the manager there is no handle and no queue source, so construction cannot
            // continue.
            DataManager manager = DataManager.Instance();
            if (manager == null)
            {
                error = (int)kDataErrors.kNoManager;
                throw new DataException("DataConnectionProxy.DataConnectionProxy", connectionString, _handle,"No manager", error);
            }
            // The manager writes the new handle into _handle through the ref argument.
            error = manager.RegisterConnectionProxy(this, ref _handle);
            if (error != (int)kDataErrors.kNoError)
            {
                throw new DataException("DataConnectionProxy.DataConnectionProxy", connectionString, _handle, "Connection registeration problem", error);
            }

            // A queue passed in by the caller is used as is. Otherwise a dedicated queue is
            // created and named from the handle; for example, handle 7 gives "Data.Conn.7".
            if (_connectionQueue == null)
            {
                _connectionQueue = manager.TaskManager.CreateQueue("Data.Conn." + _handle);
                if (_connectionQueue == null)
                {
                    // Undoes the registration above before throwing, so the handle does not stay
                    // registered for a proxy that was never built.
                    manager.UnRegisterConnectionProxy(_handle);
                    error = (int)kDataErrors.kNoResources;
                    throw new DataException("DataConnectionProxy.DataConnectionProxy", connectionString, _handle, "Create platform queue problem", error);
                }
            }
            
            // Covers connection and default-proxy construction. Any exception here unregisters the
            // handle and is rethrown unchanged.
            try
            {
                string WantedProvider = "SCADA Data Provider";
                // Looks up the provider attribute in the local copy passed by ref, then trims and
                // lowercases it. The connection objects below are built from the field
                // _connectionString, not from that local.
                string Provider = DataConnection.CheckAttributeInConnectionString(ref connectionString, WantedProvider, false).Trim().ToLower();
                if (Provider != "")
                {
                    // The comparisons ignore case. "odbc" selects ODBC, "oledb" selects OLE DB and
                    // "sqlclient" selects the SQL Server client.
                    if (String.Compare(Provider, "ODBC", true) == 0)
                    {
                        _connection = new DataConnectionOdbc(_connectionString, this, HandleStateChangeEvent, iNIParameters, LastErrorInfo,ConnectionQueue);
                    }
                    else if (String.Compare(Provider, "OLEDB", true) == 0)
                    {
                        _connection = new DataConnectionOleDb(_connectionString, this, HandleStateChangeEvent, iNIParameters, LastErrorInfo, ConnectionQueue);
                    }

                    else if (String.Compare(Provider, "SQLClient", true)== 0)
                    {
                        _connection = new DataConnectionMsSql(_connectionString, this, HandleStateChangeEvent, iNIParameters, LastErrorInfo, ConnectionQueue);
                    }

                    else
                    {
                        // Any other provider value falls back to the ODBC connection.
                        _connection = new DataConnectionOdbc(_connectionString, this, HandleStateChangeEvent, iNIParameters, LastErrorInfo, ConnectionQueue);
                    }
                }
                else
                {
                    // When the attribute is absent or blank, the ODBC connection is also used.
                    _connection = new DataConnectionOdbc(_connectionString, this, HandleStateChangeEvent, iNIParameters, LastErrorInfo, ConnectionQueue);
                }
                // Both default proxies share this connection's queue and error info, so their work
                // is ordered with the connection's own tasks.
                _defaultRecordsetProxy = new DataRecordsetConnectedProxy(ConnectionQueue,this,iNIParameters,LastErrorInfo);
                _defaultStatementProxy = new DataStatementProxy(ConnectionQueue,this,iNIParameters,LastErrorInfo);
            }
            catch
            {
                manager.UnRegisterConnectionProxy(_handle);
                throw;
            }
            // Runs only when construction succeeded, and gives the connection object the same
            // handle the manager assigned to this proxy.
            _connection.Handle = Handle;
        }

        /// <summary>
        /// Passed to every connection constructor as its state-change handler. It stores only the
        /// new state, which CurrentConnectionState, IsConnected, Shutdown and Info then read.
        /// </summary>
        public void HandleStateChangeEvent(object sender, StateChangeEventArgs e)
        {
            _currentConnectionState = e.CurrentState;
        }
        

        // ----------------------------------------------------------------------------
        // SQLConnect()
        public int Open(DataTaskBuffer contextBuff)
        {
            // The returned code reports only the enqueue. A failed SQLConnect result is handled
            // later in the pre-actions callback by unregistering and disposing this proxy.
            return EnqueueTask(contextBuff, _connection.Open());
        }

        // ----------------------------------------------------------------------------
        // SQLConnect()
        public int OpenAndDisposeIfError(DataTaskBuffer contextBuff)
        {
            // Works like Open, but enqueues the task from OpenAndDisposeIfError instead.
            return EnqueueTask(contextBuff, _connection.OpenAndDisposeIfError());
        }

        // ----------------------------------------------------------------------------
        // SQLClose()
        public override int Close(DataTaskBuffer contextBuff)
        {
            // When _newStyleOpening is false, the pre-actions callback turns a successful SQLClose
            // result into kProxyNeedsInvalidation.
            return EnqueueTask(contextBuff, _connection.Close());
        }

        // ----------------------------------------------------------------------------
        // SQLDisconnect()
        public int CloseAndDispose(DataTaskBuffer contextBuff)
        {
            // first clean this object
            int error = UnRegisterConnectionAndItsStatements();
            // Unregistering happens right away on the calling thread, before the close task is
            // queued. The manager therefore stops resolving this handle and its statements even
            // though the close itself runs later.
            if (error != (int)kDataErrors.kNoError)
            {
                SetAndLogError("CloseAndDispose", "", Handle, "The connections cannot be unregistered", error);
                // no more task enqueued => it will not be possible to do more task with this connection proxy
                // the code above will not be executed
                contextBuff.ReturnNotBlockingCall = true;
                // The unregister error is copied into the buffer so that a caller that does not
                // wait still sees it.
                contextBuff.ProxyError = error;
                return error;
            }
            //queue job to close
            return EnqueueTask(contextBuff, _connection.CloseAndDispose());
        }

        /// <summary>
        /// This function shuts down the connection thread and plunger threads and closes the
        /// connection to the database.
        /// </summary>
        /// <returns>error code no error(0) others see error code</returns>
        public override int Shutdown()
        {
            // Runs synchronously and takes no buffer. It does not wait for the shutdown task
            // before disposing. The result is Cancel's code when a cancel was issued, and kNoError
            // otherwise.
            int error = (int)kDataErrors.kNoError;


            // Canceling is flagged before the state check, so work already running on the
            // connection's threads can see it.
            _connection.StartCanceling();
            // Matches only the exact Open value. A state such as Executing or Fetching skips the
            // direct Cancel call.
            if (CurrentConnectionState == ConnectionState.Open)
            {
                error = _connection.Cancel();
            }

            // Clears the value so that Info SELECT returns an empty string after shutdown.
            _legacySelect = "";


            // The shutdown task is enqueued with no buffer in Prop1.
            Task<DataTaskBuffer, DataTaskBufferCallback> task = _connection.Shutdown();
            task.Enqueue();

            // Disposes the default proxies and drops the queue reference immediately, while the
            // shutdown task may still be waiting in the queue.
            Dispose();

            return error;
        }

        // ----------------------------------------------------------------------------
        // SQLDeviceClose()
        public int DeviceClose(DataTaskBuffer contextBuff)
        {
            // first clean this object
            int error = UnRegisterConnectionAndItsStatements();
            // Follows the same pattern as CloseAndDispose: unregister now and enqueue the close
            // only if that succeeds. The post-actions callback disposes the proxy when the
            // SQLDeviceClose result arrives.
            if (error != (int)kDataErrors.kNoError)
            {
                SetAndLogError("DeviceClose", "", Handle, "The connections cannot be unregistered", error);
                // no more task enqueued => it will not be possible to do more task with this connection proxy
                // the code above will not be executed
                contextBuff.ReturnNotBlockingCall = true;
                contextBuff.ProxyError = error;
                return error;
            }
            //queue job to close
            return EnqueueTask(contextBuff, _connection.DeviceClose());
        }

        // ----------------------------------------------------------------------------
        // SQLDeviceOpen( hSql, ( *pfp )->sFile, ( *pfp )->hFmt, FetchData )
        public int DeviceOpen(DataTaskBuffer contextBuff, string table, int hFmt, bool bFetchData)
        {
            // prepare SQL Exec structures
            contextBuff.DeviceTable = table;
            // The table, format and fetch flag travel to the connection thread in the buffer,
            // since the task itself takes no arguments.
            contextBuff.DeviceFmt = hFmt;
            contextBuff.DeviceFetchData = bFetchData;

            // Get default connected recordset proxy and connected recordset object
            DataRecordsetConnectedProxy recordsetProxy = DefaultRecordsetProxy;
            // Unlike the query methods, this early return leaves ReturnNotBlockingCall and
            // ProxyError unset on the buffer.
            if (recordsetProxy == null)
            {
                return (int)kDataErrors.kNoProxy;
            }
            // The pre-actions callback reads this recordset back from the buffer to merge the
            // fetched table into its proxy's cache.
            contextBuff.DeviceRecordset = recordsetProxy.Recordset;
            if (contextBuff.DeviceRecordset == null)
            {
                // Also covers a default proxy that exists but has no recordset object.
                return (int)kDataErrors.kNoProxy;
            }

            // the queue
            return EnqueueTask(contextBuff, _connection.DeviceOpen());
        }

        // ----------------------------------------------------------------------------
        // SQLDeviceFind
        public int DeviceFind(DataTaskBuffer contextBuff, string strField, int nFieldNumber, string strValue)
        {
            // The field name and value travel in the buffer. When the search returns no rows, the
            // pre-actions callback changes ReturnError to kNotFound.
            contextBuff.DeviceFieldName = strField;
            contextBuff.DeviceFieldValue = strValue;

            // Performs the same default-recordset lookup as DeviceOpen, for the same reason: the
            // callback merges into that cache.
            DataRecordsetConnectedProxy recordsetProxy = DefaultRecordsetProxy;
            if (recordsetProxy == null)
            {
                return (int)kDataErrors.kNoProxy;
            }
            contextBuff.DeviceRecordset = recordsetProxy.Recordset;
            if (contextBuff.DeviceRecordset == null)
            {
                return (int)kDataErrors.kNoProxy;
            }

            // When rows are found, the callback moves the default recordset's cache cursor to its
            // first row.
            return EnqueueTask(contextBuff, _connection.DeviceFind());
        }

        // ----------------------------------------------------------------------------
        // SQLDeviceFirst
        public int DeviceFirst(DataTaskBuffer contextBuff)
        {
            // When the fetched table has no rows, the pre-actions callback reports kEndOfFile.
            // Otherwise it sets the cache cursor to the first row.
            DataRecordsetConnectedProxy recordsetProxy = DefaultRecordsetProxy;
            if (recordsetProxy == null)
            {
                return (int)kDataErrors.kNoProxy;
            }
            contextBuff.DeviceRecordset = recordsetProxy.Recordset;
            if (contextBuff.DeviceRecordset == null)
            {
                return (int)kDataErrors.kNoProxy;
            }

            // Completion goes through the device branch of the pre-actions callback, which also
            // refreshes ReturnedFormatData after a clean merge.
            return EnqueueTask(contextBuff, _connection.DeviceFirst());
        }

        // ----------------------------------------------------------------------------
        // SQLDeviceAppend
        public int DeviceAppend(DataTaskBuffer contextBuff, DataTableCache table)
        {
            // The cache table whose contents the connection thread appends. The completion merges
            // the fetched result into the default recordset.
            contextBuff.DeviceAppendTable = table;

            DataRecordsetConnectedProxy recordsetProxy = DefaultRecordsetProxy;
            if (recordsetProxy == null)
            {
                return (int)kDataErrors.kNoProxy;
            }
            contextBuff.DeviceRecordset = recordsetProxy.Recordset;
            if (contextBuff.DeviceRecordset == null)
            {
                return (int)kDataErrors.kNoProxy;
            }

            return EnqueueTask(contextBuff, _connection.DeviceAppend());
        }

        // ----------------------------------------------------------------------------
        // SQLDeviceZap
        public int DeviceZap(DataTaskBuffer contextBuff)
        {
            // Requires the default recordset in the same way as the other device functions, so
            // that the completion can merge into its cache.
            DataRecordsetConnectedProxy recordsetProxy = DefaultRecordsetProxy;
            if (recordsetProxy == null)
            {
                return (int)kDataErrors.kNoProxy;
            }
            contextBuff.DeviceRecordset = recordsetProxy.Recordset;
            if (contextBuff.DeviceRecordset == null)
            {
                return (int)kDataErrors.kNoProxy;
            }

            return EnqueueTask(contextBuff, _connection.DeviceZap());
        }

        // ----------------------------------------------------------------------------
        // SQLDeviceQuery
        public int DeviceQuery(DataTaskBuffer contextBuff, string strQuery)
        {
            // The query text travels to the connection thread in DeviceQuery.
            contextBuff.DeviceQuery = strQuery;

            DataRecordsetConnectedProxy recordsetProxy = DefaultRecordsetProxy;
            if (recordsetProxy == null)
            {
                return (int)kDataErrors.kNoProxy;
            }
            contextBuff.DeviceRecordset = recordsetProxy.Recordset;
            if (contextBuff.DeviceRecordset == null)
            {
                return (int)kDataErrors.kNoProxy;
            }

            return EnqueueTask(contextBuff, _connection.DeviceQuery());
        }


        // ----------------------------------------------------------------------------
        // SQLGetRecordset
        public int GetRecordset(DataTaskBuffer contextBuff, string strStmt, ref int nHandle)
        {
            // Creates the disconnected recordset handle before any database work and gives it to
            // the caller at once. The completion either fills that handle's cache or unregisters
            // it. For example, if handle 12 is created and the query returns three columns but no
            // rows, the callback unregisters 12 and sets ReturnGeneralHandle to -1, although the
            // caller already received 12 through nHandle.
            int error = (int)kDataErrors.kNoError;

            // -1 marks "no recordset" in both the out parameter and the buffer until the manager
            // creates one.
            nHandle = -1;
            contextBuff.ReturnGeneralHandle = nHandle;

            DataManager manager = DataManager.Instance();
            // No task is enqueued on any early exit below, so the buffer is marked non-blocking
            // and carries the error itself.
            if (manager == null)
            {
                // no task enqueued => the code above will not be executed
                contextBuff.ReturnNotBlockingCall = true;
                contextBuff.ProxyError = (int)kDataErrors.kNoManager;
                return contextBuff.ProxyError;
            }

            string validStatement = "";
            List<DataParameter> parameters = null;
            // Uses the explicit text, or the statement of the handle found in the buffer's
            // context. Only a registered statement handle also contributes parameters.
            error = GetValidStatement(contextBuff, manager, strStmt, ref validStatement, ref parameters);
            if (error != (int)kDataErrors.kNoError)
            {
                // no task enqueued => the code above will not be executed
                contextBuff.ReturnNotBlockingCall = true;
                contextBuff.ProxyError = error;
                return contextBuff.ProxyError;
            }

            int handle = -1;
            // Registers a recordset owned by this connection. On failure the manager returns -1
            // and writes the reason into error by ref.
            handle = manager.CreateRecordset(this, ref error);
            if (handle == -1)
            {
                // no task enqueued => the code above will not be executed
                contextBuff.ReturnNotBlockingCall = true;
                contextBuff.ProxyError = error;
                return contextBuff.ProxyError;
            }

            // The resolved text is stored before the enqueue, whether or not the task later
            // succeeds.
            _statementLastSent = validStatement;
            // The pre-actions callback later copies InStrArg1 into the recordset proxy's
            // SourceStatement.
            contextBuff.InStrArg1 = validStatement;
            contextBuff.DataParameters = parameters;

            nHandle = handle;
            contextBuff.ReturnGeneralHandle = handle;
                

            return EnqueueTask(contextBuff, _connection.GetRecordset());
        }

        // ----------------------------------------------------------------------------
        // SQLExec
        public int LoadDefaultRecordset(DataTaskBuffer contextBuff, string strStmt)
        {
            // Loads rows into the default connected recordset, not into a new handle. The buffer's
            // ReturnGeneralHandle stays -1.
            int error = (int)kDataErrors.kNoError;
            contextBuff.ReturnGeneralHandle = -1;

            DataManager manager = DataManager.Instance();
            // No task is enqueued on any early exit below, so the buffer is marked non-blocking
            // and carries the error itself.
            if (manager == null)
            {
                contextBuff.ReturnNotBlockingCall = true;
                contextBuff.ProxyError = (int)kDataErrors.kNoManager;
                return contextBuff.ProxyError;
            }

            string validStatement = "";
            List<DataParameter> parameters = null;

            // The statement is resolved before the default recordset is checked, so a bad handle
            // is reported as kInvalidHandle rather than kNoProxy.
            error = GetValidStatement(contextBuff, manager, strStmt, ref validStatement, ref parameters);
            if (error != (int)kDataErrors.kNoError)
            {
                // no task enqueued => the code above will not be executed
                contextBuff.ReturnNotBlockingCall = true;
                contextBuff.ProxyError = error;
                return contextBuff.ProxyError;
            }

            // Get default connected recordset proxy and connected recordset object
            DataRecordsetConnectedProxy recordsetProxy = null;
            DataRecordsetConnected recordset = null;

            recordsetProxy = DefaultRecordsetProxy;
            if (recordsetProxy == null)
            {
                contextBuff.ReturnNotBlockingCall = true;
                contextBuff.ProxyError = (int)kDataErrors.kNoProxy;
                return contextBuff.ProxyError;
            }
            // A default proxy without a recordset object is also reported as kNoProxy.
            recordset = recordsetProxy.Recordset;
            if (recordset == null)
            {
                contextBuff.ReturnNotBlockingCall = true;
                contextBuff.ProxyError = (int)kDataErrors.kNoProxy;
                return contextBuff.ProxyError;
            }

            _statementLastSent = validStatement;
            contextBuff.InStrArg1 = validStatement;
            // The SQLExec branch of the pre-actions callback casts InObjArg1 back to a
            // DataRecordsetConnected and merges the fetched table into that recordset's proxy
            // cache.
            contextBuff.InObjArg1 = recordset;
            contextBuff.DataParameters = parameters;

            return EnqueueTask(contextBuff, _connection.LoadDefaultRecordset());
        }

        // ----------------------------------------------------------------------------
        // SQLExec
        public int ExecuteNonQuery(DataTaskBuffer contextBuff, string strStmt, ref int nOutNumberOfAffectedRows)
        {
            // The database work finishes later, so the out count is zero when this returns. The
            // post-actions callback stores the real count in NumberOfAffectedRows, which
            // NumberOfChangedRows reads.
            int error = (int)kDataErrors.kNoError;
            nOutNumberOfAffectedRows = 0;

            DataManager manager = DataManager.Instance();
            // No task is enqueued on any early exit below, so the buffer is marked non-blocking
            // and carries the error itself.
            if (manager == null)
            {
                contextBuff.ReturnNotBlockingCall = true;
                contextBuff.ProxyError = (int)kDataErrors.kNoManager;
                return contextBuff.ProxyError;
            }

            string validStatement = "";
            List<DataParameter> parameters = null;
            // Parameters come back only when the statement was taken from a registered statement
            // handle. Explicit text leaves them null.
            error = GetValidStatement(contextBuff, manager, strStmt, ref validStatement, ref parameters);
            if (error != (int)kDataErrors.kNoError)
            {
                // no task enqueued => the code above will not be executed
                contextBuff.ReturnNotBlockingCall = true;
                contextBuff.ProxyError = error;
                return contextBuff.ProxyError;
            }
            // Stored before the enqueue, whether or not the task later succeeds.
            _statementLastSent = validStatement;
            contextBuff.InStrArg1 = validStatement;
            contextBuff.DataParameters = parameters;

            nOutNumberOfAffectedRows = 0;
            // The buffer's row count starts at zero until the completed task writes the real
            // value.
            contextBuff.ReturnRowCount = nOutNumberOfAffectedRows;
            return EnqueueTask(contextBuff, _connection.ExecuteNonQuery());
        }

        /// <summary>
        /// The out string is empty when this returns. The scalar result travels back in the
        /// buffer's ReturnGeneralString.
        /// </summary>
        public int GetScalar(DataTaskBuffer contextBuff, string strStmt, ref string strOutScalar)
        {
            // Both early failures also set ReturnIsNull, so a caller reading the buffer sees a
            // null, empty result along with ProxyError.
            int error = (int)kDataErrors.kNoError;
            strOutScalar = "";

            DataManager manager = DataManager.Instance();
            if (manager == null)
            {
                contextBuff.ReturnIsNull = true;
                contextBuff.ReturnGeneralString = "";
                contextBuff.ReturnNotBlockingCall = true;
                contextBuff.ProxyError = (int)kDataErrors.kNoManager;
                return contextBuff.ProxyError;
            }
            string validStatement = "";
            List<DataParameter> parameters = null;
            // Resolution rules are the same as for the other query methods; see GetValidStatement.
            error = GetValidStatement(contextBuff, manager, strStmt, ref validStatement, ref parameters);
            if (error != (int)kDataErrors.kNoError)
            {
                // no task enqueued => the code above will not be executed
                contextBuff.ReturnIsNull = true;
                contextBuff.ReturnGeneralString = "";
                contextBuff.ReturnNotBlockingCall = true;
                contextBuff.ProxyError = error;
                return contextBuff.ProxyError;
            }
            // Stored before the enqueue, whether or not the task later succeeds.
            _statementLastSent = validStatement;
            contextBuff.InStrArg1 = validStatement;
            contextBuff.DataParameters = parameters;

            strOutScalar = "";
            contextBuff.ReturnGeneralString = "";
            return EnqueueTask(contextBuff, _connection.GetScalar());
        }


        // ----------------------------------------------------- -----------------------
        // SQLQueryCreate
        public int QueryCreate(ref int error)
        {
            // Returns the new statement handle, or -1, and reports the outcome through the ref
            // error. Exceptions are caught here and turned into codes and log entries, so none
            // escape to the caller.
            DataStatementProxy statementProxy = null;
            error = (int)kDataErrors.kNoError;
            int invalidHandle = -1;
            int hGeneral = invalidHandle;
            
            try
            {
                // The new statement shares this connection's queue and error info.
                statementProxy = new DataStatementProxy(ConnectionQueue, this, IniParameters, LastErrorInfo);

                // Register the statement 
                DataManager manager = DataManager.Instance();
                if (manager == null)
                {
                    error = (int)kDataErrors.kNoManager;
                    SetAndLogError("QueryCreate", "", _handle, "No manager", error);
                }
                // The manager fills hGeneral by ref. The proxy records the same value as its own
                // handle.
                error = manager.RegisterStatementProxy(statementProxy, ref hGeneral);
                statementProxy.Handle = hGeneral;
                if (error != (int)kDataErrors.kNoError)
                {
                    SetAndLogError("QueryCreate", "", _handle, "Statement registeration problem", error);
                }
            }
            catch (DataException e)
            {
                // A DataException keeps its own code and error info.
                error = e.Error;
                SetAndLogError(e.ErrorInfo);
            }
            catch (Exception e)
            {
                // Any other exception is logged with its message under kUnkonwn.
                error = (int)kDataErrors.kUnkonwn;
                SetAndLogError("QueryCreate", "", Handle, e.Message, error);
            }

            // This value is what the manager wrote during registration. It stays -1 when an
            // exception was thrown first.
            return hGeneral;
        }

        // ----------------------------------------------------- -----------------------
        // SQLSetSQL(hGeneral, sSelect)
        public int SetStatement(int hGeneral, string sSelect)
        {
            // Returns a code straight away and enqueues nothing. The statement text is only
            // consumed later, when a query method is called with an empty statement and this
            // handle in the buffer's context.
            DataManager manager = DataManager.Instance();
            if (manager == null)
            {
                return (int)kDataErrors.kNoManager;
            }
            DataStatementProxy statementProxy = null;

            // Passing the connection's own handle selects the default statement proxy instead of a
            // manager lookup.
            if (hGeneral == Handle)
            {
                statementProxy = DefaultStatementProxy;
            }
            else
            {
                statementProxy = manager.GetStatementProxy(hGeneral);
            }

            if (statementProxy == null)
            {
                return (int)kDataErrors.kInvalidHandle;
            }

            // Rejects a statement that belongs to another connection. For example, with this
            // connection at handle 5, a statement registered under connection 6 returns
            // kInvalidHandle.
            if (statementProxy.ConnectionProxyHandle != Handle)
            {
                // the handle doesn't match the connection
                return (int)kDataErrors.kInvalidHandle;
            }
            
            // The code from the statement proxy is returned unchanged.
            int error = statementProxy.SetStatement(sSelect);

            return error;
        }

        // ----------------------------------------------------- -----------------------
        // SQLAppendSQL(hGeneral, sSelect)
        public int AppendStatement(int hGeneral, string sSelect)
        {
            // Resolves the handle exactly as SetStatement does, then adds text through
            // AppendStatement instead of replacing it.
            DataManager manager = DataManager.Instance();
            if (manager == null)
            {
                return (int)kDataErrors.kNoManager;
            }

            DataStatementProxy statementProxy = null;

            // The connection's own handle again selects the default statement proxy.
            if (hGeneral == Handle)
            {
                statementProxy = DefaultStatementProxy;
            }
            else
            {
                statementProxy = manager.GetStatementProxy(hGeneral);
            }

            if (statementProxy == null)
            {
                return (int)kDataErrors.kInvalidHandle;
            }

            // A statement registered under a different connection is rejected with kInvalidHandle.
            if (statementProxy.ConnectionProxyHandle != Handle)
            {
                // the handle doesn't match the connection
                return (int)kDataErrors.kInvalidHandle;
            }
            
            // The code from the statement proxy is returned unchanged.
            int error = statementProxy.AppendStatement(sSelect);

            return error;
        }

        // ----------------------------------------------------------------------------
        // SQLCancel
        public int Cancel(DataTaskBuffer contextBuff)
        {
            // Order matters: canceling is flagged, an EndCanceling task is queued behind any
            // pending work, and only then is a direct Cancel issued if canceling is still active.
            // The buffer is marked non-blocking, so the caller gets the direct cancel's code and
            // does not wait for the queued task.
            int error = (int)kDataErrors.kNoError;

            _connection.StartCanceling();
            Task<DataTaskBuffer, DataTaskBufferCallback> task = _connection.EndCanceling();
            // The caller's buffer rides on the EndCanceling task.
            task.Prop1 = contextBuff;
            task.Enqueue();

            // _connection.StartCanceling now will return TRUE for busy threads
            if (_connection.IsCanceling())
            {
                // simply cancel the thread
                error = _connection.Cancel();
            }


            // Clears the value so that Info SELECT returns an empty string after a cancel.
            _legacySelect = "";
            contextBuff.ReturnNotBlockingCall = true;
            contextBuff.ProxyError = error;
            return error;
        }

        // -----------------------------------------------------
        // Gets information about the transaction.
        public override int Info(int Type, ref string strOutValue)
        {
            // Answers synchronously from values cached on this proxy or read from the connection.
            // Nothing is enqueued.
            int error = (int)kDataErrors.kNoError;

            switch (Type)
            {
                case (int)DataConstants.SQLINFO.CONNECT: // 0
                    error = (int)kDataErrors.kNoError;
                    // The connection string as passed to the constructor.
                    strOutValue = ConnectionString;
                    break;

                case (int)DataConstants.SQLINFO.SELECT: // 1
                    error = (int)kDataErrors.kNoError;
                    strOutValue = LegacySelect;
                    break;

                case (int)DataConstants.SQLINFO.FILE: // 2
                    error = (int)kDataErrors.kNoError;
                    strOutValue = DevTableName;
                    break;

                case (int)DataConstants.SQLINFO.MAXROWS: // 3
                    // Like CURRENTROW and VALUE below, this returns its own error code together
                    // with the text "-1" instead of a value.
                    error = (int)kDataErrors.kUsedSqlRecordsetGetMaxRows;
                    strOutValue = (-1).ToString();
                    break;

                case (int)DataConstants.SQLINFO.CURRENTROW: // 4
                    error = (int)kDataErrors.kUsedSqlRecordsetGetCurrentRow;
                    strOutValue = (-1).ToString();
                    break;

                case (int)DataConstants.SQLINFO.CONNECTSTATE: // 5
                    // Gives the enum name of the last state event received, for example "Open", or
                    // "Closed" before any event.
                    ConnectionState currectState = CurrentConnectionState;
                    error = (int)kDataErrors.kNoError;
                    strOutValue = currectState.ToString();
                    break;

                case (int)DataConstants.SQLINFO.VALUE: // 6
                    error = (int)kDataErrors.kUsedSqlRecordsetGetValue;
                    strOutValue = (-1).ToString();
                    break;

                case (int)DataConstants.SQLINFO.COMMIT: // 7
                    error = (int)kDataErrors.kNoError;
                    // Returns "0" while the connection reports a transaction in progress and "1"
                    // otherwise.
                    if (_connection.IsTransactionInProgress())
                    {
                        strOutValue = "0";
                    }
                    else
                    {
                        strOutValue = "1";
                    }
                    break;

                default:
                    // Any unlisted Type returns kInputOutsideLimits with an empty string.
                    error = (int)kDataErrors.kInputOutsideLimits;
                    strOutValue = "";
                    break;
            }
            return error;
        }

        // ----------------------------------------------------------------------------
        // Forwards a changed ini parameter to the connection thread
        public override int OnChangeIniParameter(DataIniParameters.DataIniParam iNIParameter)
        {
            // Forwards only the listed group and name pairs to the connection thread. Anything
            // else is not enqueued.
            int error = (int)kDataErrors.kNoError;
            Task<DataIniParameters.DataIniParam> task = null;

            // The group and name strings are matched exactly, including case.
            switch (iNIParameter.Group)
            {
                case "SQL":
                    switch (iNIParameter.Name)
                    {
                        case "QueryTimeout":
                        case "ConnectionTimeout":
                        case "AllowForegroundSQL":
                        case "BodgyConnect":
                        case "BodgyInsert":
                            break;
                        default:
                            error = (int)kDataErrors.kInputOutsideLimits;
                            break;
                    }
                    break;

                case "Device":
                    switch (iNIParameter.Name)
                    {
                        case "SQLConnectOnStartup":
                        case "SQLSelect":
                            break;
                        default:
                            error = (int)kDataErrors.kInputOutsideLimits;
                            break;
                    }
                    break;

                default:
                    error = (int)kDataErrors.kInputOutsideLimits;
                    break;
            }

            // The task receives the result of CreateCopy rather than the caller's parameter
            // object.
            if (error == (int)kDataErrors.kNoError)
            {
                task = _connection.ChangeIniParameter();
                task.Prop1 = iNIParameter.CreateCopy();
                task.Enqueue();
            }
            // kNoError is returned whether or not the parameter passed the checks above.
            return (int)kDataErrors.kNoError;
        }

        // ----------------------------------------------------------------------------
        // SQLGetDevResult
        public int NumberOfChangedRows(ref int nOutRowNumber)
        {
            // Reads the count stored by the last completion whose buffer had its row count set. No
            // database call is made.
            int error = (int)kDataErrors.kNoError;

            nOutRowNumber = NumberOfAffectedRows; // the request was asyncronous
            return error;
        }

        public int BeginTransaction(DataTaskBuffer contextBuff)
        {
            // Queued behind earlier work on this connection. Info COMMIT reads whether a
            // transaction is in progress.
            return EnqueueTask(contextBuff, _connection.BeginTransaction());
        }

        public int CommitTransaction(DataTaskBuffer contextBuff)
        {
            // Queued behind earlier work on this connection, in the same way as BeginTransaction.
            return EnqueueTask(contextBuff, _connection.CommitTransaction());
        }

        public int RollBackTransaction(DataTaskBuffer contextBuff)
        {
            // Queued behind earlier work on this connection, in the same way as BeginTransaction.
            return EnqueueTask(contextBuff, _connection.RollBackTransaction());
        }


        public int ParameterSetAsInt(DataTaskBuffer contextBuff, string parameterName, int parameterValue)
        {
            // The parameter is built here and handed to the connection thread through
            // TaskDataParameter. The task adds it to the connection's parameter list.
            DataParameter odbcparameter = new DataParameter(parameterName, parameterValue, DataParameterType.eDataInteger);
            contextBuff.TaskDataParameter = odbcparameter;
            return EnqueueTask(contextBuff, _connection.AddParameterToDataParameters());
        }
        public int ParameterSetAsReal(DataTaskBuffer contextBuff, string parameterName, double parameterValue)
        {
            // Handed to the connection thread the same way as the integer variant, typed as
            // double.
            DataParameter odbcparameter = new DataParameter(parameterName, parameterValue, DataParameterType.eDataDouble);
            contextBuff.TaskDataParameter = odbcparameter;
            return EnqueueTask(contextBuff, _connection.AddParameterToDataParameters());
        }
        public int ParameterSetAsString(DataTaskBuffer contextBuff, string parameterName, string parameterValue, short nStrType)
        {
            // nStrType is cast straight to DataParameterType. C# allows such a cast even for
            // values that match no defined member.
            DataParameter odbcparameter = new DataParameter(parameterName, parameterValue, (DataParameterType)nStrType);
            contextBuff.TaskDataParameter = odbcparameter;
            return EnqueueTask(contextBuff, _connection.AddParameterToDataParameters());
        }

        public int ParameterClearAll(DataTaskBuffer contextBuff)
        {
            // Enqueued like the setters, so it runs in order after any parameter additions already
            // queued.
            return EnqueueTask(contextBuff, _connection.ClearDataParameters());
        }
        // ----------------------------------------------------------------------------
        // SQLDecrementNumberOfDisconnectedRecordsets
        public int DecrementNumberOfDisconnectedRecordsets()
        {
            // Queues the decrement with no buffer and returns kNoError without waiting. The
            // current count can be read through NumberOfDisconnectedRecordsets.
            int error = (int)kDataErrors.kNoError;

            // queue
            Task<DataTaskBuffer, DataTaskBufferCallback> task = _connection.DecrementNumberOfDisconnectedRecordsets();
            task.Enqueue();

            return error;
        }

        // ----------------------------------------------------------------------------
        // Disposing management
        // ----------------------------------------------------------------------------    
        /// <summary>
        /// Function that unregister all statements for a connection proxy
        /// </summary>
        /// <returns>The error code, 0 = no error </returns>
        public int UnRegisterConnectionAndItsStatements()
        {

            // Statements are removed before the connection is unregistered. The returned code is
            // that of the connection step; a failure to remove statements is only logged.
            int error = (int)kDataErrors.kNoError;
            DataManager manager = DataManager.Instance();
            if (manager == null)
            {
                error = (int)kDataErrors.kNoManager;
                SetAndLogError("UnRegisterConnectionAndItsStatements", "", Handle, "Manager doesn't exists", error);
            }

            // Removes every statement registered under this connection's handle.
            error = manager.RemoveAllStatementsForConnection(Handle);
            if (error != (int)kDataErrors.kNoError)
            {
                SetAndLogError("UnRegisterConnectionAndItsStatements", "", Handle, "The statements cannot be unregistered", error);
            }
            // Runs even when statement removal failed.
            error = manager.UnRegisterConnectionProxy(Handle);
            if (error != (int)kDataErrors.kNoError)
            {
                SetAndLogError("UnRegisterConnectionAndItsStatements", "", Handle, "The connections cannot be unregistered", error);
            }
            return error;
        }
        /// <summary>
        /// Function that unregisters a recordset
        /// </summary>
        /// <param name="recordsetHandle">The recordset proxy handle to which the functions is called</param>
        /// <returns>The error code, 0 = no error </returns>
        public int UnRegisterRecordset(int recordsetHandle)
        {
            // Used by the SQLGetRecordset completion to drop a handle that will not be returned to
            // the caller.
            int error = (int)kDataErrors.kNoError;
            DataManager manager = DataManager.Instance();
            if (manager == null)
            {
                error = (int)kDataErrors.kNoManager;
                SetAndLogError("UnRegisterRecordset", "", recordsetHandle, "Manager doesn't exists", error);
            }
            // The returned code is the manager's result. A failure is also logged under the
            // recordset handle.
            error = manager.UnRegisterRecordsetProxy(recordsetHandle);
            if (error != (int)kDataErrors.kNoError)
            {
                SetAndLogError("UnRegisterRecordset", "", recordsetHandle, "The recordset cannot be unregistered", error);
            }
            return error;
        }

        /// <summary>
        /// Dispose internally created objects
        /// </summary>
        override public void Dispose()
        {
            // Disposes the two default proxies and drops the queue reference. It does not dispose
            // _connection or unregister anything; the close paths and failed-open paths handle
            // that separately.
            if (DefaultRecordsetProxy != null)
            {
                DefaultRecordsetProxy.Dispose();
            }
            if (DefaultStatementProxy != null)
            {
                DefaultStatementProxy.Dispose();
            }
            if (_connectionQueue != null)
            {
                // Clears only this proxy's reference. The queue object itself is not disposed
                // here.
                _connectionQueue = null;
            }
        }

        // ----------------------------------------------------------------------------
        // Public properties
        // ----------------------------------------------------------------------------
        #region Public propeties
        public int NumberOfAffectedRows { get; set; }

        /// <summary>
        /// The connected recordset that the device functions and LoadDefaultRecordset fill.
        /// </summary>
        public DataRecordsetConnectedProxy DefaultRecordsetProxy
        {
            get { return _defaultRecordsetProxy; }
        }

        #endregion


        // ----------------------------------------------------------------------------
        // SQLGetLastStatement, this property is written by the connection queue thread
        public string StatementExecutionFinished
        {
            // Set in the post-actions callback from the statement a completed task reports.
            get { return _statementExecutionFinished; }
            set { _statementExecutionFinished = value; }
        }
        public string ConnectionString
        {
            // Read-only copy of the string passed to the constructor. Info CONNECT and the
            // GetRecordset completion use it.
            get { return _connectionString; }
        }

        /// <summary>
        /// True for Open, Executing, Fetching and Connecting; false for Closed and Broken.
        /// </summary>
        public static bool NeedToBeClosed(ConnectionState connectionState)
        {
            if (IsConnected(connectionState) || (connectionState == ConnectionState.Connecting))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Compares exact enum values, so a combined flags value such as Open | Executing (1 | 4 =
        /// 5) returns false.
        /// </summary>
        public static bool IsConnected(ConnectionState connectionState)
        {
            switch (connectionState)
            {
                case ConnectionState.Open:
                case ConnectionState.Executing:
                case ConnectionState.Fetching:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsConnected()
        {
            // Uses the last state delivered to HandleStateChangeEvent, not a live query of the
            // connection.
            return IsConnected(_currentConnectionState);
        }

        public ConnectionState CurrentConnectionState
        {
            get { return _currentConnectionState; }
        }

        public string LegacySelect
        {
            get { return _legacySelect; }
            set { _legacySelect = value; }
        }
        public DataConnection Connection
        {
            // Exposes the provider-specific connection that produces the queued tasks.
            get { return _connection; }
        }

        public int NumberOfExecutedQueries
        {
            // Read from the connection each time. Nothing is cached here.
            get { return _connection.NumberOfExecutedQueries; }
        }
        public int NumberOfDisconnectedRecordsets
        {
            // Read from the connection each time. DecrementNumberOfDisconnectedRecordsets changes
            // it only once its queued task runs.
            get { return _connection.NumberOfDisconnectedRecordsets; }
        }

        /// <summary>
        /// Property Device that returns a Boolean value indicating whether or not the data source is a device.  (ie. opened via SQLDeviceOpen).
        /// </summary>
        /// <returns>(Read/Only) Boolean value indicating whether the data soureceis a device</returns>

        public bool IsDevice
        {
            get { return _connection.IsDevice; }
        }

        #region private properties
        //-----------------------------------------------------------
        private DataStatementProxy DefaultStatementProxy
        {
            // Used when a caller's handle equals this connection's own handle.
            get { return _defaultStatementProxy; }
        }
        private string StatementSuccessfullExecutionFinished
        {
            // Set in the post-actions callback only when a completion reports no error.
            get { return _statementSuccessfullExecutionFinished; }
            set { _statementSuccessfullExecutionFinished = value; }
        }

        private string StatementLastSent
        {
            // The last statement resolved and stored before a task was enqueued.
            get { return _statementLastSent; }
        }

        private string DevTableName
        {
            // Set in the post-actions callback and returned by Info FILE.
            get { return _devTableName; }
            set { _devTableName = value; }
        }

        #endregion

        // ----------------------------------------------------------------------------
        // Operations to manage the cache
        // ----------------------------------------------------------------------------
        protected int CleanRecordsetProxyCache(ClearTableCache eClearTableCache)
        {
            // Passes the cache-cleaning mode through to the default recordset proxy. When there is
            // no default proxy it does nothing and returns kNoError.
            if (_defaultRecordsetProxy != null)
            {
                return _defaultRecordsetProxy.CleanRecordsetProxyCache(eClearTableCache);
            }
            return (int)kDataErrors.kNoError;
        }

        /// <summary>
        /// Runs for every completed task and branches on the buffer's FunctionName. Results reach
        /// the caller by changing ReturnError and ReturnGeneralHandle on the buffer, and this
        /// method itself returns kNoError.
        /// </summary>
        protected override int ExecuteCiCodeCallbackPreActions(DataTaskBuffer contextBuffer, DataTaskBufferCallback callbackInfo, int error)
        {
            
            // Every completion first cleans the default recordset cache in the mode the task
            // returned, before any function-specific step.
            CleanRecordsetProxyCache(contextBuffer.ReturnedCleanProxyCache);

            // On success, the fetched table is merged into the default recordset's cache. On
            // failure, the proxy tears itself down in the same way as a failed SQLConnect.
            if (contextBuffer.FunctionName == "SQLDeviceOpen")
            {
                if (contextBuffer.ReturnError == (int)kDataErrors.kNoError)
                {
                    // Get default connected recordset object
                    DataRecordsetConnected recordset = contextBuffer.DeviceRecordset;
                    if (recordset != null)
                    {
                        // Merging happens only when the callback actually carries a connected
                        // table.
                        if ((callbackInfo != null) && callbackInfo.IsSetConnectedRecordsetTable())
                        {
                            DataTableCache fetchedTable = callbackInfo.ConnectedRecordsetTable;
                            DataRecordsetConnectedProxy recordsetProxy = recordset.RecordsetProxy;
                            
                            // Merge cach from connection thread to from connection factory
                            if (contextBuffer.TraceLevel != (int)kDataTraceType.kDataTraceAllOff)
                            {
						        // Tracing runs only when the buffer's trace level is not
						        // kDataTraceAllOff.
						        DataTableCache.TraceRecordset(LastErrorInfo, fetchedTable);
                            }
                            // A merge failure is logged but leaves ReturnError unchanged, so the
                            // caller can still see success.
                            error = recordsetProxy.DataCache.MergeData(fetchedTable);
                            if (error != (int)kDataErrors.kNoError)
                            {
                                SetAndLogError("OnTaskCompletedPreActions", "", Handle, "Merging to cache problem in the callback", error);
                            }
                        }
                    }
                }
                else
                {
                    // Unregisters the connection and its statements, reports -1 as the handle and
                    // disposes the default proxies.
                    UnRegisterConnectionAndItsStatements();
                    contextBuffer.ReturnGeneralHandle = -1;
                    Dispose();
                }
            }
            else if (contextBuffer.FunctionName == "SQLConnect")
            {
                // The same teardown as a failed device open, so a failed connect leaves no
                // registered handle.
                if (contextBuffer.ReturnError != (int)kDataErrors.kNoError)
                {
                    UnRegisterConnectionAndItsStatements();
                    contextBuffer.ReturnGeneralHandle = -1;
                    Dispose();
                }
            }

            else if (contextBuffer.FunctionName == "SQLGetRecordset")
            {
                // Completes the handle created in GetRecordset. Except on the path that finds no
                // handle, which only logs, the handle is either given its data or unregistered and
                // reported as -1.
                if (contextBuffer.ReturnError == (int)kDataErrors.kNoError)
                {

                    // -1 here means no handle was recorded in the buffer. That case is logged as
                    // kNoProxy, with nothing to unregister.
                    if (contextBuffer.ReturnGeneralHandle != -1)
                    {
                        if ((callbackInfo != null) && callbackInfo.IsSetDisconnectedRecordsetTable())
                        {
                            DataManager manager = DataManager.Instance();
                            if (manager != null)
                            {
                                // Here we only check that the proxy still exists.
                                DataRecordsetDisconnectedProxy recordsetProxy = manager.GetRecordsetProxy(contextBuffer.ReturnGeneralHandle);
                                if (recordsetProxy != null)
                                {
                                    if (contextBuffer.TraceLevel != (int)kDataTraceType.kDataTraceAllOff)
                                    {
						                DataTableCache.TraceRecordset(LastErrorInfo, callbackInfo.DisconnectedRecordsetTable);
                                    }
                                    // Replaces the proxy's cache with the received table and
                                    // records which statement and connection produced it.
                                    recordsetProxy.DataCache = callbackInfo.DisconnectedRecordsetTable;
                                    recordsetProxy.SourceStatement = contextBuffer.InStrArg1;
                                    recordsetProxy.SourceConnectionString = ConnectionString;
                                    // if returned cache ( DataCache ) doesn't have any rows or columns, then remove the recordset proxy
                                    if ((recordsetProxy.DataCache.Columns.Count <= 0) || (recordsetProxy.DataCache.Rows.Count <= 0))
                                    {
                                        UnRegisterRecordset(contextBuffer.ReturnGeneralHandle);
                                        contextBuffer.ReturnGeneralHandle = -1;
                                    }
                                }
                                else
                                {
                                    // The proxy is gone, so the handle is unregistered anyway and
                                    // kNoProxy is logged.
                                    UnRegisterRecordset(contextBuffer.ReturnGeneralHandle);
                                    contextBuffer.ReturnGeneralHandle = -1; // the default handle is -1
                                    int typedError = (int)kDataErrors.kNoProxy;
                                    SetAndLogError("OnTaskCompletedPreActions", "", Handle, "The recordset doesn't exist", typedError);
                                }
                            }
                            else
                            {
                                // Without a manager the recordset cannot be filled. The handle is
                                // dropped and kNoManager is logged.
                                UnRegisterRecordset(contextBuffer.ReturnGeneralHandle);
                                contextBuffer.ReturnGeneralHandle = -1; // the default handle is -1
                                int typedError = (int)kDataErrors.kNoManager;
                                SetAndLogError("OnTaskCompletedPreActions", "", Handle, "Data manager doesn't exist", typedError);
                            }
                        }
                        else
                        {
                            // A successful task without a disconnected table cannot fill the
                            // recordset. The handle is dropped and kNoCache is logged.
                            UnRegisterRecordset(contextBuffer.ReturnGeneralHandle);
                            contextBuffer.ReturnGeneralHandle = -1; // the default handle is -1
                            int typedError = (int)kDataErrors.kNoCache;
                            SetAndLogError("OnTaskCompletedPreActions", "", Handle, "No disconnected data cache in the callback", typedError);
                        }
                    }
                    else
                    {
                        int typedError = (int)kDataErrors.kNoProxy;
                        SetAndLogError("OnTaskCompletedPreActions", "", Handle, "No recordset handle", typedError);
                    }
                }
                else
                {
                    // The task failed, so the handle created before the enqueue is released.
                    UnRegisterRecordset(contextBuffer.ReturnGeneralHandle);
                    contextBuffer.ReturnGeneralHandle = -1; // the default handle is -1
                }
            }
            else if (contextBuffer.FunctionName == "SQLExec")
            {
                // Get default connected recordset object
                DataRecordsetConnected recordset = contextBuffer.InObjArg1 as DataRecordsetConnected;
                if (recordset != null)
                {
                    if ((callbackInfo != null) && callbackInfo.IsSetConnectedRecordsetTable())
                    {
                        DataTableCache fetchedTable = callbackInfo.ConnectedRecordsetTable;
                        DataRecordsetConnectedProxy recordsetProxy = recordset.RecordsetProxy;

                        // Merge cach from connection thread to from connection factory
                        if (contextBuffer.TraceLevel != (int)kDataTraceType.kDataTraceAllOff)
                        {
                            // Tracing runs only when the buffer's trace level is not
                            // kDataTraceAllOff.
                            DataTableCache.TraceRecordset(LastErrorInfo, fetchedTable);
                        }
                        // A merge failure is logged only. ReturnError is left as the task set it.
                        error = recordsetProxy.DataCache.MergeData(fetchedTable);
                        if (error != (int)kDataErrors.kNoError)
                        {
                            SetAndLogError("OnTaskCompletedPreActions", "", Handle, "Merging to cache problem in the callback", error);
                        }
                    }
                }
            }

            else if (contextBuffer.FunctionName == "SQLDeviceAppend" ||
                     contextBuffer.FunctionName == "SQLDeviceFirst" ||
                     contextBuffer.FunctionName == "SQLDeviceFind" ||
                     contextBuffer.FunctionName == "SQLDeviceZap")
            {
                // Each of these merges the fetched table into the default recordset's cache. Only
                // First and Find then turn an empty result into a specific error and reset the
                // cursor.
                DataRecordsetConnected recordset = contextBuffer.DeviceRecordset;
                if (recordset != null)
                {
                    if ((callbackInfo != null) && callbackInfo.IsSetConnectedRecordsetTable())
                    {

                        DataTableCache fetchedTable = callbackInfo.ConnectedRecordsetTable;
                        DataRecordsetConnectedProxy recordsetProxy = recordset.RecordsetProxy;

                        // Merge cach from connection thread to from connection factory
                        error = recordsetProxy.DataCache.MergeData(fetchedTable);
                        // ReaderHasRows decides the outcome. With no rows, ReturnError becomes
                        // kEndOfFile even if the task itself succeeded.
                        if (contextBuffer.FunctionName == "SQLDeviceFirst")
                        {
                            if (!fetchedTable.ReaderHasRows)
                            {
                                // Device EOF
                                contextBuffer.ReturnError = (int)kDataErrors.kEndOfFile;
                            }
                            else
                            {
                                recordsetProxy.CacheCursor = DataRecordsetConnectedProxy.FirstRow;
                            }
                        }
                        if (contextBuffer.FunctionName == "SQLDeviceFind")
                        {
                            // With no rows, ReturnError becomes kNotFound. Otherwise the cursor
                            // moves to the first cached row.
                            if (!fetchedTable.ReaderHasRows)
                            {
                                // Device Not found
                                contextBuffer.ReturnError = (int)kDataErrors.kNotFound;
                            }
                            else
                            {
                                recordsetProxy.CacheCursor = DataRecordsetConnectedProxy.FirstRow;
                            }
                        }

                        // Format data is refreshed only after a clean merge. A merge error is
                        // logged instead.
                        if (error == (int)kDataErrors.kNoError)
                        {
                            contextBuffer.ReturnedFormatData = recordsetProxy.GetFormatData();
                            if (error != (int)kDataErrors.kNoError)
                            {
                                SetAndLogError("OnTaskCompletedPreActions", "", Handle, "Problem with formating format header", error);
                            }
                        }
                        else
                        {
                            SetAndLogError("OnTaskCompletedPreActions", "", Handle, "Merging to cache problem in the callback", error);
                        }
                    }
                }
            }
            else if (contextBuffer.FunctionName == "SQLDisconnect" || contextBuffer.FunctionName == "SQLDeviceClose")
            {
                // A successful disconnect or device close asks the caller to invalidate the proxy,
                // but only for new-style openings.
                if ((contextBuffer.ReturnError == (int)kDataErrors.kNoError) && _newStyleOpening)
                {
                    contextBuffer.ReturnError = (int)kDataErrors.kProxyNeedsInvalidation;
                }
            }
            else if (contextBuffer.FunctionName == "SQLClose")
            {
                // With an old-style opening, a successful SQLClose is what requests invalidation.
                if ((contextBuffer.ReturnError == (int)kDataErrors.kNoError) && (_newStyleOpening == false))
                {
                    contextBuffer.ReturnError = (int)kDataErrors.kProxyNeedsInvalidation;
                }
            }
            return (int)kDataErrors.kNoError;
        }

        /// <summary>
        /// Runs after the pre-actions with the final error. It caches statement and device
        /// information on the proxy and disposes it after a disconnect or device close.
        /// </summary>
        protected override int ExecuteCiCodeCallbackPostActions(DataTaskBuffer contextBuffer, DataTaskBufferCallback callbackInfo, int error)
        {
            // The blocking queue will be cleaned now
            if (callbackInfo != null)
            {
                // The last statement is recorded whatever the outcome. Its successful copy is
                // updated only when error is kNoError.
                if (callbackInfo.IsSetLastStatement())
                {
                    StatementExecutionFinished = callbackInfo.LastStatement;

                    if (error == (int)kDataErrors.kNoError)
                    {
                        StatementSuccessfullExecutionFinished = callbackInfo.LastStatement;
                    }
                }

                // LegacySelect changes only on success, so a failed task keeps the previous value
                // that Info SELECT reports.
                if (callbackInfo.IsSetLegacySelect() && (error == (int)kDataErrors.kNoError))
                {
                    LegacySelect = callbackInfo.LegacySelect;
                }

                // The device table name is taken whenever the callback carries one, including on
                // failure.
                if (callbackInfo.IsSetDevTableName())
                {
                    DevTableName = callbackInfo.DevTableName;
                }
            }

            

            // Disposes whatever the result. CloseAndDispose and DeviceClose have already
            // unregistered this handle before the task was queued.
            if (contextBuffer.FunctionName == "SQLDisconnect" || contextBuffer.FunctionName == "SQLDeviceClose")
            {

                Dispose();
            }

            // The count is copied only when the buffer marks it as set. NumberOfChangedRows reads
            // it later.
            if (contextBuffer.ReturnRowCountIsSet())
            {
                NumberOfAffectedRows = contextBuffer.ReturnRowCount;
            }


            return (int)kDataErrors.kNoError;
        }

        /// <summary>
        /// Resolution order: non-blank explicit text wins and leaves parameters null. Next comes
        /// the default statement when the buffer's context handle is this connection. Last comes a
        /// registered statement owned by this connection, which supplies its text and a copy of its
        /// parameters. Anything else returns kInvalidHandle; for example, blank text with
        /// ContextHandle -1.
        /// </summary>
        private int GetValidStatement(DataTaskBuffer contextBuff, DataManager manager, string strStmt, ref string strValidStmt, ref List<DataParameter> parameters)
        {
            DataStatementProxy statementProxy = null;
            // Text made only of whitespace counts as missing, so the context handle is used
            // instead.
            if (!String.IsNullOrWhiteSpace(strStmt))
            {
                strValidStmt = strStmt;
                return (int)kDataErrors.kNoError;
            }
            // The default statement contributes only its text. No parameters are copied from it.
            if ((contextBuff.ContextHandle != -1) && (contextBuff.ContextHandle == Handle))
            {
                statementProxy = DefaultStatementProxy;
                if (statementProxy != null)
                {
                    strValidStmt = statementProxy.Statement;
                    return (int)kDataErrors.kNoError;
                }
            }
            // Also reached when ContextHandle equals this handle but there is no default statement
            // proxy; the manager lookup is then tried with the same handle.
            if (contextBuff.ContextHandle != -1)
            {
                statementProxy = manager.GetStatementProxy(contextBuff.ContextHandle);
                // A statement registered under another connection is not used and falls through to
                // kInvalidHandle.
                if ((statementProxy != null) && (statementProxy.ConnectionProxyHandle == Handle))
                {
                    strValidStmt = statementProxy.Statement;
                    parameters = statementProxy.GetCopyOfParameters();
                    return (int)kDataErrors.kNoError;
                }
            }
            return (int)kDataErrors.kInvalidHandle;
        }

    }
}
