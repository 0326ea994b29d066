/*
 * Keeps one process-wide registry that hands out integer handles for connection, recordset and
 * statement proxies and routes every handle-based call to the proxy stored under that handle.
 * Callers set the default kernel queue with Initialize, get the singleton through Instance, and
 * create connections and recordsets. The Register methods store proxies in the sorted _dataObjects
 * list under handles chosen by GetFreeHandleVer2. Errors go to a static DataErrorLogAndInfo that
 * is also handed to the proxies created here, while each proxy keeps its own error info that
 * ErrorMessage can read by handle. Ini parameter changes, trace switches, teardown and the paged
 * status lines all walk the same list in ascending handle order.
 */
using System;
using System.Collections.Generic;
using Torleren.Platform.Tasks;
using Torleren.Platform.Logging;

namespace Torleren.Platform.Data
{
    /// <summary>
    /// At most one instance is reachable at a time through the static _dataManager; the constructor
    /// is private, so Instance is the only way to create one.
    /// </summary>
    public sealed class DataManager : IDisposable
    {
        private ITaskQueue _kernelTaskQueue = null;
        private ITaskManager _taskManager = null;
        /// <summary>
        /// Singleton slot: set by the first successful Instance call, cleared by Release or
        /// Dispose.
        /// </summary>
        private static DataManager _dataManager = null;
        /// <summary>
        /// Queue used by the parameterless Instance(); it stays null until Initialize or the
        /// DefaultKernelTaskQueue setter runs, and while it is null Instance() returns null after
        /// logging eDataWrongParameter.
        /// </summary>
        private static ITaskQueue _defaultKernelTaskQueue = null;
        /// <summary>
        /// Static and created when the type loads, so errors can be recorded before a manager
        /// exists and after Release; the same object is passed to the connection and recordset
        /// proxies created here.
        /// </summary>
        private static DataErrorLogAndInfo _lastErrorInfo = new DataErrorLogAndInfo();
        /// <summary>
        /// Every registered proxy, keyed by its handle. SortedList keeps the keys ascending;
        /// GetFreeHandleVer2 relies on that order when it scans for gaps, and it also fixes the row
        /// order of the page-line methods.
        /// </summary>
        private SortedList<int, DataObjectProxy> _dataObjects = new SortedList<int, DataObjectProxy>();
        /// <summary>
        /// Starts at -1, so the first handle handed out is 0. Because the search tries the value
        /// after this one first, new handles keep climbing instead of reusing a freed low number at
        /// once.
        /// </summary>
        private int _snLastGivenHandle = -1; // Minimizing search time with getting handle
        private DataIniParameters _IniParameters = new DataIniParameters();
        private static string _loggingCategory = "Torleren.Platform.Data";

        // Constructor
        private DataManager(ITaskManager taskManager, ITaskQueue kernelTaskQueue)
        {
            _taskManager = taskManager;
            _kernelTaskQueue = kernelTaskQueue;
        }
        /// <summary>
        /// 
        /// Initialize Data Manager.
        /// Should be called before Create manager first time.
        /// 
        /// </summary>
        /// <param name="defaultKernelTaskQueue"> Task Queue role serializer to avoid multithreading problems with DB</param>
        /// <returns>true, if everything is correct</returns>
        public static bool Initialize(ITaskQueue defaultKernelTaskQueue)
        {
            // Only stores the queue and always returns true. It creates no manager, so a manager
            // that already exists keeps the queue it was built with.
            _defaultKernelTaskQueue = defaultKernelTaskQueue;

            return true;
        }
        /// <summary>
        /// Release Data Manager.
        /// Should be called at shuting down modules
        /// </summary>
        /// <returns>true, if all works correct</returns>
        public static bool Release()
        {
            // With no manager present this does nothing and still returns true, so repeated calls
            // return the same result.
            if(_dataManager != null)
            {
                _dataManager.Dispose();
                _dataManager = null;
            }

            return true;
        }

        /// <summary>
        /// Create DataManager singleton
        /// </summary>
        /// <returns>singleton DataManager or null in error case</returns>
        public static DataManager Instance()
        {
            // Pairs the process-wide BlockingTaskManager.Default with the queue set by Initialize;
            // without Initialize the queue is null, and the check below makes the call return
            // null.
            return Instance(BlockingTaskManager.Default, _defaultKernelTaskQueue);
        }

        /// <summary>
        /// Create DataManager singleton
        /// </summary>
        /// <param name="taskManager">Introduce itself</param>
        /// <param name="kernelTaskQueue">Queue that cover sql handling paired with datamanager</param>
        /// <returns></returns>
        public static DataManager Instance(ITaskManager taskManager, ITaskQueue kernelTaskQueue)
        {
            // Both arguments are checked on every call, even when the singleton already exists.
            if(taskManager == null || kernelTaskQueue == null)
            {
                DataManager.SetAndLogError("Instance", "", -1, "No necessary objects",  (int)DataError.eDataWrongParameter);
                return null;
            }

            // Only the first successful call uses the arguments. Later calls return the existing
            // manager and ignore the task manager and queue passed in.
            if(_dataManager == null)
                try
                {
                    _dataManager = new DataManager(taskManager, kernelTaskQueue);
                }
                catch(DataException ex)
                {
                    // A DataException already carries filled error info, which is copied into the
                    // shared LastErrorInfo. Any other exception keeps only its message and is
                    // recorded as eDataInternalError.
                    DataManager.SetAndLogError(ex.ErrorInfo);
                    return null;
                }
                catch(Exception ex)
                {
                    DataManager.SetAndLogError("DataManager.Instance", "", -1, ex.Message, (int)DataError.eDataInternalError);
                    return null;
                }

            return _dataManager;
        }

        /// <summary>
        /// Clears only the static singleton reference. Registered proxies stay in _dataObjects and
        /// are not shut down here; closing them is the job of DisposeAllDataObjects.
        /// </summary>
        public void Dispose()
        {
            _dataManager = null;
        }
        
        /// <summary>
        /// Changing this after the singleton exists does not reach the live manager: later
        /// Instance() calls return the existing object, whose queue is KernelTaskQueue.
        /// </summary>
        public static ITaskQueue DefaultKernelTaskQueue
        {
            get {return _defaultKernelTaskQueue;}
            set {_defaultKernelTaskQueue = value;}
        }

        /// <summary>
        /// Per-instance queue, set from the Instance arguments and replaceable here without
        /// touching DefaultKernelTaskQueue.
        /// </summary>
        public ITaskQueue KernelTaskQueue
        {
            get {return _kernelTaskQueue;}
            set {_kernelTaskQueue = value;}
        }

        /// <summary>
        /// Returns the new proxy's handle, or -1 on failure. nOutError is written only on failure,
        /// so after a success it still holds whatever value the caller passed in.
        /// </summary>
        public int CreateConnection(string connectionString, ref int nOutError, bool newStyleOpening)
        {
            if(String.IsNullOrWhiteSpace(connectionString))
            {
                nOutError = (int)DataError.eDataWrongParameter;
                DataManager.SetAndLogError("CreateConnection", connectionString, -1, "Connection string is Empty or Null", nOutError);
                return -1;
            }

            // Check can all proxies (one for device and other for DBMS)
            int Error = 0;
            // A [SQL]MaxConnections value of zero or below turns the limit off. If the value
            // cannot be read, the read error is logged and a limit of 10 is used. Example: with a
            // limit of 10 and 10 connection proxies registered, the next call fails with
            // eDataIniTooManyConnections.
            int MaxConnections = IniParameters.GetAsInt("SQL", "MaxConnections", out Error);
            if(Error != 0)
            {
                DataManager.SetAndLogError("CreateConnection", MaskConnectionString(connectionString), -1, "Reading [SQL]MaxConnections", Error);
                MaxConnections = 10;
            }
            if(MaxConnections > 0)
            {
                int NumberOfExistingConnections = CountConnections();
                if(NumberOfExistingConnections >= MaxConnections)
                {
                    nOutError = (int)DataError.eDataIniTooManyConnections;
                    DataManager.SetAndLogError("CreateConnection", MaskConnectionString(connectionString), -1, "Too many existing connections", nOutError);
                    return -1;
                }            
            }

            // Create appropriate connection proxy
            DataConnectionProxy connectionProxy = null;
            try
            {
                // The first constructor argument is null; the proxy gets the manager's shared ini
                // parameters and the shared LastErrorInfo, and its handle is read from
                // connectionProxy.Handle afterwards.
                connectionProxy = new DataConnectionProxy(null, connectionString, IniParameters, newStyleOpening, LastErrorInfo);
            }
            catch(DataException ex)
            {
                nOutError = ex.Error;
                DataManager.SetAndLogError(ex.ErrorInfo);
                return -1;
            }            
            catch(Exception ex)
            {
                nOutError = (int)DataError.eDataInternalError;
                DataManager.SetAndLogError("CreateConnection", MaskConnectionString(connectionString), -1, ex.Message, nOutError);
                return -1;
            }

            // Whatever Handle the proxy holds after construction is returned as the result.
            return connectionProxy.Handle;
        }

        // Hide passwords before a connection string goes to the log
        private static string MaskConnectionString(string connectionString)
        {
            // Null or blank input comes back unchanged, so a caller may pass it straight into a
            // log call.
            if(String.IsNullOrWhiteSpace(connectionString))
            {
                return connectionString;
            }

            try
            {
                // DbConnectionStringBuilder parses key=value pairs and rebuilds the string. Only
                // the values of the password and pwd keys are replaced, and the rebuilt text may
                // differ from the input in spacing and quoting.
                var builder = new System.Data.Common.DbConnectionStringBuilder();
                builder.ConnectionString = connectionString;
                foreach(string key in new[] { "password", "pwd" })
                {
                    if(builder.ContainsKey(key))
                    {
                        builder[key] = "*****";
                    }
                }
                return builder.ConnectionString;
            }
            catch(ArgumentException)
            {
                // The builder throws ArgumentException for text it cannot parse. Returning an
                // empty string keeps that unparsed text out of the log and the page lines.
                return "";
            }
        }

        /// <summary>
        /// Returns 0 on success, otherwise an error code. The order is fixed: the proxy must exist
        /// and be disconnected, then Shutdown runs, and a Shutdown failure is only logged.
        /// Unregistering the connection and its statements runs next, and its result is what the
        /// method returns, so a Shutdown error alone does not stop removal.
        /// </summary>
        public int DisposeConnection(int connectionHandle)
        {
            int ErrorCode = 0;

            // Get connection proxy
            DataConnectionProxy connectionProxy = GetConnectionProxy(connectionHandle);
            if(connectionProxy == null)
            {
                ErrorCode = (int)DataError.eDataWrongHandle;
                DataManager.SetAndLogError("DisposeConnection", "", connectionHandle, "The connection proxy doesn't exist", ErrorCode);
                return ErrorCode;
            }

            // !!! Dispose this connection is correct only when this connection is not connected
            if(connectionProxy.IsConnected())
            {
                ErrorCode = (int)DataError.eDataConnectionStillOpen;
                DataManager.SetAndLogError("DisposeConnection", "", connectionHandle, "This connection is still connected", ErrorCode);
                return ErrorCode;
            }                

            // Shutdown proxy
            ErrorCode = connectionProxy.Shutdown();
            if(ErrorCode != 0)
            {
                DataManager.SetAndLogError("DisposeConnection", "", connectionHandle, "The connections cannot be shutdown", ErrorCode);
            }

            // UnRegister this connection
            ErrorCode = connectionProxy.UnRegisterConnectionAndItsStatements();
            if(ErrorCode != 0)
            {
                // Only the unregistering error is returned; an earlier Shutdown error has already
                // been logged and its code is overwritten.
                DataManager.SetAndLogError("DisposeConnection", "", connectionHandle, "The connections cannot be disposed", ErrorCode);
                return ErrorCode;
            }

            return ErrorCode;
        }

        /// <summary>
        /// Builds a disconnected recordset on the connection's own queue and registers it under a
        /// new handle. The limit check counts every registered recordset proxy, not only those of
        /// this connection.
        /// </summary>
        public int CreateRecordset(DataConnectionProxy connectionProxy, ref int nOutError)
        {
            if(connectionProxy == null)
            {
                nOutError = (int)DataError.eDataInternalError;
                DataManager.SetAndLogError("CreateRecordset", "", -1, "ConnectionProxy not set", nOutError);
                return -1;
            }

            // Check can
            int Error = 0;
            // [SQL]MaxRecordsets falls back to 30 if it cannot be read, and zero or below turns
            // the limit off. Example: with the fallback of 30 and 30 recordset proxies already
            // registered, the call returns -1 and sets eDataIniTooManyRecordsets.
            int MaxRecordsets = IniParameters.GetAsInt("SQL", "MaxRecordsets", out Error);
            if(Error != 0)
            {
                DataManager.SetAndLogError("CreateRecordset", "", -1, "Reading [SQL]MaxRecordsets", Error);
                MaxRecordsets = 30;
            }
            if(MaxRecordsets > 0)
            {
                int NumberOfExistingRecordsets = CountDisconnectedRecordsets();
                if(NumberOfExistingRecordsets >= MaxRecordsets)
                {
                    nOutError = (int)DataError.eDataIniTooManyRecordsets;
                    DataManager.SetAndLogError("CreateRecordset", "", -1, "Too many existing recordsets", nOutError);
                    return -1;
                }            
            }

            // Create appropriate recordset
            DataRecordsetProxy recordset = null;
            try
            {
                recordset = new DataRecordsetDisconnectedProxy(connectionProxy.ConnectionQueue, connectionProxy, IniParameters, LastErrorInfo);

                // !!! Register this recordsetInfo with recordsetHandleManager
                int HandleOfNewRecordset = -1;
                // When no free handle exists, HandleOfNewRecordset stays -1 and is written into
                // the proxy. The method then returns -1 with nOutError set to
                // eDataRegistrationProblem, after logging it.
                nOutError = RegisterRecordsetProxy(recordset, ref HandleOfNewRecordset);
                recordset.Handle = HandleOfNewRecordset;
                if(nOutError != 0)
                {
                    DataManager.SetAndLogError("CreateRecordset", "", HandleOfNewRecordset, "Recordset registeration problem", nOutError);
                }
            }
            catch(DataException ex)
            {
                nOutError = ex.Error;
                DataManager.SetAndLogError(ex.ErrorInfo);
                return -1;
            }            
            catch(Exception ex)
            {
                nOutError = (int)DataError.eDataInternalError;
                DataManager.SetAndLogError("CreateRecordset", "", connectionProxy.Handle, ex.Message, nOutError);
                return -1;
            }

            return recordset.Handle;
        }

        public DataObjectProxy GetObjectProxy(int objectHandle)
        {
            DataObjectProxy result = null;
            // -1 is the common 'no handle' value and is answered without a lookup; an unknown
            // handle also gives null.
            if(objectHandle == -1)
            {
                return result;
            }

            if(_dataObjects.TryGetValue(objectHandle, out result))
            {
                return result;
            }
            else
            {
                return null;
            }            
        }

        /// <summary>
        /// Returns null both for an unknown handle and for a handle that belongs to a recordset or
        /// statement, so the result alone cannot tell the two cases apart.
        /// </summary>
        public DataConnectionProxy GetConnectionProxy(int connectionHandle)
        {
            DataConnectionProxy result = null;
            if(connectionHandle == -1)
            {
                return result;
            }
            
            DataObjectProxy dataObject = null;
            if(_dataObjects.TryGetValue(connectionHandle, out dataObject))
            {
                if(dataObject != null && dataObject is DataConnectionProxy)
                {
                    return result = (DataConnectionProxy)dataObject;
                }
            }
            
            // There is no information or object at appropriate location has different type
            return null;
        }

        /// <summary>
        /// Matches only DataRecordsetDisconnectedProxy entries. A connection handle gives null
        /// here, even though the page-line methods treat a connection as owning a default
        /// recordset.
        /// </summary>
        public DataRecordsetDisconnectedProxy GetRecordsetProxy(int recordsetHandle)
        {
            DataRecordsetDisconnectedProxy result = null;
            if(recordsetHandle == -1)
            {
                return result;
            }
            
            DataObjectProxy dataObject = null;
            if(_dataObjects.TryGetValue(recordsetHandle, out dataObject))
            {
                if(dataObject != null && dataObject is DataRecordsetDisconnectedProxy)
                {
                    return result = (DataRecordsetDisconnectedProxy)dataObject;
                }
            }
            
            // There is no information or object at appropriate location has different type
            return null;
        }

        /// <summary>
        /// Same lookup as the other getters, matching only DataStatementProxy entries.
        /// </summary>
        public DataStatementProxy GetStatementProxy(int statementHandle)
        {
            DataStatementProxy result = null;
            if(statementHandle == -1)
            {
                return result;
            }
            
            DataObjectProxy dataObject = null;
            if(_dataObjects.TryGetValue(statementHandle, out dataObject))
            {
                if(dataObject != null && dataObject is DataStatementProxy)
                {
                    return result = (DataStatementProxy)dataObject;
                }
            }
            
            // There is no information or object at appropriate location has different type
            return null;
        }

        /// <summary>
        /// Static, so it works with no manager. With handle -1, no manager, an unknown handle or a
        /// null entry, it reports the shared LastErrorInfo. Only a registered non-null proxy gives
        /// its own error code and message. error is written on every path.
        /// </summary>
        public static string ErrorMessage(ref int error, int handle = -1)
        {
            if(handle == -1 || _dataManager == null)
            {
                error = LastErrorInfo.Error;
                return LastErrorInfo.FormErrorMessage();
            }
            else
            {
                DataObjectProxy dataObject = null;
                if(_dataManager._dataObjects.TryGetValue(handle, out dataObject))
                {
                    if(dataObject != null)
                    {
                        error = dataObject.LastErrorInfo.Error;
                        return dataObject.LastErrorInfo.FormErrorMessage();
                    }
                    else
                    {
                        error = LastErrorInfo.Error;
                        return LastErrorInfo.FormErrorMessage();
                    }
                }
                else
                {
                    error = LastErrorInfo.Error;
                    return LastErrorInfo.FormErrorMessage();
                }
            }
        }

        /// <summary>
        /// proxyHandle -1 means global: tracing is switched on in LastErrorInfo and then on every
        /// registered proxy. The first non-zero error is kept while the remaining proxies are still
        /// visited. A single handle affects only that proxy and leaves the global flag as it was.
        /// </summary>
        public int TraceOn(string Path, int proxyHandle, int traceLevel)
        {
            int error = (int)DataError.eDataNoError;

            // Parameters
            if(traceLevel < 0 || traceLevel >= Enum.GetValues(typeof(DataTraceLevel)).Length)
            {
                // Valid levels run from 0 to the number of DataTraceLevel members minus one.
                // Example: with three members, 3 is rejected here before any setting changes.
                error = (int)DataError.eDataWrongParameter;
                DataManager.SetAndLogError("TraceOn", "", -1, "Wrong level of tracing", error);
                return error;
            }
            DataTraceLevel newLevel = (DataTraceLevel)traceLevel;

            // Setup general
            if(proxyHandle != -1)
            {
                // Current page
                DataObjectProxy objectProxy = GetObjectProxy(proxyHandle);
                if(objectProxy != null)
                {
                    error = objectProxy.TraceOn(newLevel);
                }
                else
                {
                    // An unknown handle becomes eDataWrongParameter, which is logged once by the
                    // check at the end of the method.
                    error = (int)DataError.eDataWrongParameter;
                }
            }
            else
            {
                // All ojects
                // Turn on
                LastErrorInfo.TraceOn = true;
                LastErrorInfo.TraceLevel = newLevel;
                foreach(KeyValuePair<int,DataObjectProxy> currentObject in _dataObjects)
                {
                    DataObjectProxy objectProxy = currentObject.Value;
                    if(objectProxy != null)
                    {
                        // A proxy failure does not stop the loop; only the first failure reaches
                        // the return value.
                        int stepError = objectProxy.TraceOn(newLevel);
                        if(error == 0 && stepError != 0)
                        {
                            error = stepError;
                        }
                    }
                }
            }

            if(error != (int)DataError.eDataNoError)
            {
                DataManager.SetAndLogError("TraceOn", "", -1, "General", error);
            }

            return error;
        }

        /// <summary>
        /// Mirrors TraceOn. -1 clears the global flag and asks every proxy to stop, keeping the
        /// first failure. The global TraceLevel is left unchanged, and GetTraceLevel reports -1
        /// because TraceOn is now false.
        /// </summary>
        public int TraceOff(int proxyHandle)
        {
            int error = (int)DataError.eDataNoError;

            // Setup general
            if(proxyHandle != -1)
            {
                // Current page
                DataObjectProxy objectProxy = GetObjectProxy(proxyHandle);
                if(objectProxy != null)
                {
                    error = objectProxy.TraceOff();
                }
                else
                {
                    error = (int)DataError.eDataWrongParameter;
                }
            }
            else
            {
                // All ojects
                LastErrorInfo.TraceOn = false;
                foreach(KeyValuePair<int,DataObjectProxy> currentObject in _dataObjects)
                {
                    DataObjectProxy objectProxy = currentObject.Value;
                    if(objectProxy != null)
                    {
                        int stepError = objectProxy.TraceOff();
                        if(error == 0 && stepError != 0)
                        {
                            error = stepError;
                        }
                    }
                }
            }

            if(error != (int)DataError.eDataNoError)
            {
                DataManager.SetAndLogError("TraceOff", "", -1, "General", error);
            }

            return error;
        }

        /// <summary>
        /// For -1 it returns the global level as an int, or -1 while global tracing is off. For a
        /// handle it returns that proxy's level. A result of -1 comes back both for 'tracing off'
        /// with error 0 and for an unknown handle with error set, so callers need to check error.
        /// </summary>
        public int GetTraceLevel(int proxyHandle, ref int error)
        {
            error = (int)DataError.eDataNoError;

            // Setup general
            if(proxyHandle == -1)
            {
                return LastErrorInfo.TraceOn ? (int)LastErrorInfo.TraceLevel : -1;
            }

            // For particular proxy
            DataObjectProxy dataObject = GetObjectProxy(proxyHandle);
            if(dataObject == null)
            {
                error = (int)DataError.eDataWrongParameter;
                DataManager.SetAndLogError("GetTraceLevel", "", proxyHandle, "General", error);
                return -1;
            }

            return (int)(dataObject.GetTraceLevel());
        }

        /// <summary>
        /// GetFreeHandle returns only a handle that is not yet a key, so Add below cannot hit a
        /// duplicate. When the handle range is used up, handle is set to -1 and nothing is stored.
        /// </summary>
        public int RegisterConnectionProxy(DataConnectionProxy connection, ref int handle)
        {
            // Get free handle
            handle = GetFreeHandle();

            // Check
            if(handle == -1)
            {
                return (int)DataError.eDataRegistrationProblem;
            }

            // Store in list
            _dataObjects.Add(handle, connection);

            // Return result
            return (int)DataError.eDataNoError;
        }

        /// <summary>
        /// Removes the entry only when it is a connection proxy. A wrong handle or a proxy of
        /// another kind leaves the list untouched and returns eDataWrongParameter.
        /// </summary>
        public int UnRegisterConnectionProxy(int handle)
        {
            // Get connection
            if(_dataObjects.ContainsKey(handle))
            {
                DataObjectProxy dataObject = _dataObjects[handle];
                if(dataObject is DataConnectionProxy)
                {
                    _dataObjects.Remove(handle);
                    dataObject = null;
                    return (int)DataError.eDataNoError;
                }
            }
            return (int)DataError.eDataWrongParameter;
        }

        /// <summary>
        /// Accepts any DataRecordsetProxy and uses the same handle rules as
        /// RegisterConnectionProxy.
        /// </summary>
        public int RegisterRecordsetProxy(DataRecordsetProxy recordset, ref int handle)
        {
            // Get free handle
            handle = GetFreeHandle();

            // Check
            if(handle == -1)
            {
                return (int)DataError.eDataRegistrationProblem;
            }

            // Store in list
            _dataObjects.Add(handle, recordset);

            // Return result
            return (int)DataError.eDataNoError;
        }

        /// <summary>
        /// The type check is against the recordset base class, so connected and disconnected
        /// recordsets can both be removed here.
        /// </summary>
        public int UnRegisterRecordsetProxy(int handle)
        {
            // Get recordset
            if(_dataObjects.ContainsKey(handle))
            {
                DataObjectProxy dataObject = _dataObjects[handle];
                if(dataObject is DataRecordsetProxy)
                {
                    _dataObjects.Remove(handle);
                    dataObject = null;
                    return (int)DataError.eDataNoError;
                }
            }
            return (int)DataError.eDataWrongParameter;
        }

        /// <summary>
        /// Statements share one handle space with connections and recordsets, so each handle names
        /// exactly one proxy of any kind.
        /// </summary>
        public int RegisterStatementProxy(DataStatementProxy statement, ref int handle)
        {
            // Get free handle
            handle = GetFreeHandle();

            // Check
            if(handle == -1)
            {
                return (int)DataError.eDataRegistrationProblem;
            }

            // Store in list
            _dataObjects.Add(handle, statement);

            // Return result
            return (int)DataError.eDataNoError;
        }

        /// <summary>
        /// Type-checked removal as for connections; QueryDispose calls this before it closes the
        /// statement.
        /// </summary>
        public int UnRegisterStatementProxy(int handle)
        {
            // Get statement
            if(_dataObjects.ContainsKey(handle))
            {
                DataObjectProxy dataObject = _dataObjects[handle];
                if(dataObject is DataStatementProxy)
                {
                    _dataObjects.Remove(handle);
                    dataObject = null;
                    return (int)DataError.eDataNoError;
                }
            }
            return (int)DataError.eDataWrongParameter;
        }

        /// <summary>
        /// These static helpers forward to the shared LastErrorInfo and return its result. Several
        /// callers in this class ignore that result.
        /// </summary>
        public static int SetError(DataErrorLogAndInfo errorInfo)
        {
            return LastErrorInfo.SetError(errorInfo);
        }

        public static int SetAndLogError(DataErrorLogAndInfo errorInfo)
        {            
            return LastErrorInfo.SetAndLogError(errorInfo);
        }

        public static int SetAndLogError(string errorArea, string errorContext, int errorContextHandle, 
                             string errorDescription, int errorError)
        {
            return LastErrorInfo.SetAndLogError(errorArea, errorContext, errorContextHandle, errorDescription, errorError);
        }

        public static int SetError(string errorArea, string errorContext, int errorContextHandle, 
                      string errorDescription, int errorError)
        {
            return LastErrorInfo.SetError(errorArea, errorContext, errorContextHandle, errorDescription, errorError);
        }

        public static DataErrorLogAndInfo LastErrorInfo
        {
            // Always the same static object, whether or not a manager exists.
            get {return _lastErrorInfo;}
        }

        public ITaskManager TaskManager
        {
            get {return _taskManager;}
        }

        /// <summary>
        /// Works in two passes. The first pass disposes the matching statements and collects their
        /// handles; the second removes them, because changing a SortedList while enumerating it
        /// throws InvalidOperationException. Returns eDataInternalError if any collected handle was
        /// already gone, otherwise 0, and rejects -1 up front.
        /// </summary>
        public int RemoveAllStatementsForConnection(int connectionHandle)
        {
            if(connectionHandle == -1)
            {
                return (int)DataError.eDataWrongParameter;
            }

            // collect statements with this connection
            List<Int32> statementHandles = new List<Int32>();
            DataStatementProxy statementProxy = null;
            foreach(KeyValuePair<int,DataObjectProxy> currentObject in _dataObjects)
            {
                if(currentObject.Value != null)
                {
                    statementProxy = currentObject.Value as DataStatementProxy;
                    if(statementProxy != null)
                    {
                        if(statementProxy.ConnectionProxyHandle == connectionHandle)
                        {
                            statementProxy.Dispose();
                            statementHandles.Add(currentObject.Key);
                        }
                    }
                }
            }

            // unregister and destroy them one by one
            int result = 0;
            foreach(Int32 currentHandle in statementHandles)
            {
                bool ItemRemoved = _dataObjects.Remove(currentHandle);
                if(!ItemRemoved)
                {
                    result = (int)DataError.eDataInternalError;
                }
            }

            return result;
        }

        /// <summary>
        /// For -1 or an unknown handle, strOutValue still gets the DefaultInfo placeholder for
        /// Type, but the method returns eDataWrongParameter. The caller gets a usable string and an
        /// error code together.
        /// </summary>
        public int Info(int handle, int Type, ref String strOutValue)
        {
            int dateError = (int)DataError.eDataNoError;

            // Particular object
            if(handle == -1)
            {
                dateError = (int)DataError.eDataWrongParameter;
                DefaultInfo(Type, ref strOutValue);
                return dateError;
            }

            // Read info from proxy
            DataObjectProxy dataProxy = null;
            if(!_dataObjects.TryGetValue(handle, out dataProxy) || dataProxy == null)
            {
                dateError = (int)DataError.eDataWrongParameter;
                DefaultInfo(Type, ref strOutValue);
                return dateError;
            }

            // Read actual values
            dateError = dataProxy.Info(Type, ref strOutValue);
            return dateError;
        }

        // Return default value (for use when dataProxy not exist)
        public static int DefaultInfo(int Type, ref String strOutValue)  
        {
            int dateError = (int)DataError.eDataNoError;
            switch(Type)
            {
                case (int)DataInfo.eConnectString:
                    strOutValue = "";
                    break;
                case (int)DataInfo.eProvider:
                    strOutValue = "";
                    break;
                case (int)DataInfo.eLastCommand:
                    strOutValue = "";
                    break;
                case (int)DataInfo.eHasRows:
                    strOutValue = (-1).ToString();
                    break;
                case (int)DataInfo.eRecordsAffected:
                    strOutValue = (-1).ToString();
                    break;
                case (int)DataInfo.eConnectionState:
                    strOutValue = System.Data.ConnectionState.Closed.ToString();
                    break;
                case (int)DataInfo.estoredRecordset:
                    strOutValue = (-1).ToString();
                    break;
                case (int)DataInfo.eIsDevice:
                    strOutValue = "0";
                    break;
                default:
                    dateError = (int)DataError.eDataWrongParameter;
                    strOutValue = "";
                    break;
            }

            return dateError;
        }



        /// <summary>
        /// Tears down in three phases: shut down each connection, unregister each connection with
        /// its statements, then dispose and remove whatever is still registered. Handles are copied
        /// into a list before each phase changes the collection, because the list must not change
        /// while it is enumerated. The first non-zero error is returned; later ones are only logged
        /// or dropped.
        /// </summary>
        public int DisposeAllDataObjects()
        {
            int result = 0;

            // Shutdown all
            int stepResult = 0;
            List<int> foundConnectionProxies = new List<int>();
            foreach(KeyValuePair<int,DataObjectProxy> currentObject in _dataObjects)
            {
                if(currentObject.Value != null)
                {
                    var connectionProxy = currentObject.Value as DataConnectionProxy;
                    if(connectionProxy != null)
                    {
                        stepResult = connectionProxy.Shutdown();
                        foundConnectionProxies.Add(currentObject.Key);
                        if(stepResult != 0 && result == 0)
                        {
                            result = stepResult;
                        }
                    }
                }
            }

            // Unregister all connections
            foreach(int handle in foundConnectionProxies)
            {
                // A handle that no longer holds a connection at this point is skipped without an
                // error.
                DataConnectionProxy connectionProxy = GetConnectionProxy(handle);
                if(connectionProxy != null)
                {
                    stepResult = connectionProxy.UnRegisterConnectionAndItsStatements();
                    if(stepResult != 0)
                    {
                        DataManager.SetAndLogError("DisposeAllDataObjects", "", handle, "The connections cannot be unregistered", stepResult);
                    }
                    if(stepResult != 0 && result == 0)
                    {
                        result = stepResult;
                    }
                }
            }

            // Prepare statemens list
            foundConnectionProxies.Clear();
            // The same list is reused to collect every handle that survived the first two phases,
            // recordsets included.
            foreach(KeyValuePair<int,DataObjectProxy> currentObject in _dataObjects)
            {
                foundConnectionProxies.Add(currentObject.Key);
            }

            foreach(int handle in foundConnectionProxies)
            {
                // A null entry is counted as eDataInternalError but is still removed below.
                DataObjectProxy dataProxy = _dataObjects[handle];
                if(dataProxy != null)
                {
                    dataProxy.Dispose();
                }
                else if(result == 0)
                {
                    result = (int)DataError.eDataInternalError;
                }

                // Unregister
                bool ItemRemoved = _dataObjects.Remove(handle);
                if(!ItemRemoved && result == 0)
                {
                    result = (int)DataError.eDataInternalError;
                }
            }
            // Clear runs whatever the errors were, so the registry is empty after the call.
            _dataObjects.Clear();

            return result;
        }

        /// <summary>
        /// Only an existing [group]name entry can be set. When the value really changes, every
        /// registered proxy gets OnChangeIniParameter with the same parameter object that was just
        /// updated. The first proxy error is logged and returned, but all proxies are still
        /// notified.
        /// </summary>
        public int SetIniParameterAsInt(string groupName, string parameterName, int nValue)
        {
            int Error = (int)DataError.eDataNoError;

            DataIniParameters.DataIniParam oldParameter = IniParameters.GetParam(groupName, parameterName);
            if(oldParameter == null)
            {
                Error = (int)DataError.eDataWrongParameter;
                DataManager.SetAndLogError("SetIniParameterAsInt", "", -1, "[" + groupName + "]" + parameterName + "=" + nValue.ToString(), Error);
                return Error;
            }

            // Change parameter
            bool changed = true;
            
            Error = oldParameter.SetIniParameterAsInt(nValue, ref changed);
            if(Error != (int)DataError.eDataNoError)
            {
                DataManager.SetAndLogError("SetIniParameterAsInt", "", -1, "[" + groupName + "]" + parameterName + "=" + nValue.ToString(), Error);
                return Error;
            }

            if(changed == true)
            {
                // Connections and recordsets
                foreach(KeyValuePair<int,DataObjectProxy> currentObject in _dataObjects)
                {
                    if(currentObject.Value != null)
                    {
                        DataObjectProxy dataProxy = currentObject.Value;
                        if(dataProxy != null)
                        {
                            int stepError = dataProxy.OnChangeIniParameter(oldParameter);
                            // Keeps the first failing proxy's code; later failures are dropped.
                            if(Error == (int)DataError.eDataNoError && stepError != (int)DataError.eDataNoError)
                            {
                                Error = stepError;
                            }
                        }
                    }
                }
                if(Error != (int)DataError.eDataNoError) // not recovered from local error
                {
                    DataManager.SetAndLogError("SetIniParameterAsInt", "", -1, "[" + groupName + "]" + parameterName + "=" + nValue.ToString(), Error);
                    return Error;
                }
            }

            return Error;
        }

        /// <summary>
        /// Same flow as SetIniParameterAsInt, for a string value.
        /// </summary>
        public int SetIniParameterAsString(string groupName, string parameterName, string sValue)
        {
            int Error = (int)DataError.eDataNoError;

            DataIniParameters.DataIniParam oldParameter = IniParameters.GetParam(groupName, parameterName);
            if(oldParameter == null)
            {
                Error = (int)DataError.eDataWrongParameter;
                DataManager.SetAndLogError("SetIniParameterAsString", "", -1, "[" + groupName + "]" + parameterName + "=" + sValue, Error);
                return Error;
            }

            // Change parameter
            bool changed = true;
            
            Error = oldParameter.SetIniParameterAsString(sValue, ref changed);
            if(Error != (int)DataError.eDataNoError)
            {
                DataManager.SetAndLogError("SetIniParameterAsString", "", -1, "[" + groupName + "]" + parameterName + "=" + sValue, Error);
                return Error;
            }

            if(changed == true)
            {
                // Connections and recordsets
                foreach(KeyValuePair<int,DataObjectProxy> currentObject in _dataObjects)
                {
                    if(currentObject.Value != null)
                    {
                        DataObjectProxy dataProxy = currentObject.Value;
                        if(dataProxy != null)
                        {
                            int stepError = dataProxy.OnChangeIniParameter(oldParameter);
                            if(Error == (int)DataError.eDataNoError && stepError != (int)DataError.eDataNoError)
                            {
                                Error = stepError;
                            }
                        }
                    }
                }
                if(Error != (int)DataError.eDataNoError) // not recovered from local error
                {
                    DataManager.SetAndLogError("SetIniParameterAsString", "", -1, "[" + groupName + "]" + parameterName + "=" + sValue, Error);
                    return Error;
                }
            }

            return Error;
        }

        public DataIniParameters IniParameters
        {
            get {return _IniParameters;}
        }

        /// <summary>
        /// The statement is unregistered before Close, so its handle is released even if Close
        /// fails. If unregistering fails, Close is not called. Close's result is returned without
        /// being logged.
        /// </summary>
        public int QueryDispose(int hGeneral)
        {
            int error = (int)DataError.eDataNoError;

            DataStatementProxy statementProxy = GetStatementProxy(hGeneral);
            if(statementProxy == null)
            {
                error = (int)DataError.eDataWrongParameter;
                DataManager.SetAndLogError("QueryDispose", "", hGeneral, "No Manager", error);
                return error;
            }

            // Unregister
            error = UnRegisterStatementProxy(hGeneral);
            if(error != (int)DataError.eDataNoError)
            {
                DataManager.SetAndLogError("QueryDispose", "", hGeneral, "Unregistering problem", error);
                return error;
            }

			error = statementProxy.Close(null);
            return error;
        }
        /// <summary>
        /// Static category name shared by the whole data layer for logging.
        /// </summary>
        public static string LoggingCategory
        {
            get {return _loggingCategory;}
        }

        /// <summary>
        /// Counts connections only, in ascending handle order. A negative index or one past the
        /// last connection returns -1.
        /// </summary>
        public int GetNthConnectionHandle(int index)
        {
            DataConnectionProxy dummy = null;
            return GetNthConnectionHandle(index, out dummy);
        }

        public int GetNthConnectionHandle(int index, out DataConnectionProxy connection)
        {
            int result = -1;
            connection = null;
            // go through all proxies
            int counter = 0;
            foreach(KeyValuePair<int,DataObjectProxy> pair in _dataObjects)
            {
                DataConnectionProxy currentConnection = pair.Value as DataConnectionProxy;
                if(currentConnection != null)
                {
                    if(index == counter)
                    {
                        result = pair.Key;
                        connection = currentConnection;
                        break;
                    }
                    // Statements and recordsets do not advance the counter, so index 0 is the
                    // connection with the lowest handle.
                    counter++; // Only for connections should hit this point
                }
            }
            return result;
        }

        public int GetNthRecordsetHandle(int index)
        {
            DataRecordsetProxy dummy = null;
            return GetNthRecordsetHandle(index, out dummy);
        }

        /// <summary>
        /// Connections and disconnected recordsets are numbered in one sequence by ascending
        /// handle. At a connection's position, the connection handle is returned together with its
        /// DefaultRecordsetProxy. Example: handles 0 (connection), 1 (statement) and 2 (recordset)
        /// give index 0 → 0 and index 1 → 2.
        /// </summary>
        public int GetNthRecordsetHandle(int index, out DataRecordsetProxy recordset)
        {
            int result = -1;
            recordset = null;
            int counter = 0;
            // go through all proxies
            foreach(KeyValuePair<int,DataObjectProxy> pair in _dataObjects)
            {
                DataConnectionProxy currentConnection = pair.Value as DataConnectionProxy;
                DataRecordsetDisconnectedProxy currentRecordset = pair.Value as DataRecordsetDisconnectedProxy;
                if(currentConnection != null || currentRecordset != null)
                {
                    if(index == counter)
                    {
                        if(currentRecordset != null) // in case there is Recordset with this handle
                        {
                            recordset = currentRecordset;
                            result = pair.Key;
                        }
                        else if(currentConnection == null)
                        {
                            break; // Nothing to report = empty line in printout
                        }
                        else
                        {
                            recordset = currentConnection.DefaultRecordsetProxy;
                            result = pair.Key; // Return connection Key not default recordset's
                        }
                        break;
                    }
                    counter++; // Only for connections or recordsets should hit this point
                }
            }
            return result;
        }

        /// <summary>
        /// Paged output. The caller starts rowIndex at 0 and calls again with the value this method
        /// has advanced. Once rowIndex passes the last connection, it is set to -1, error becomes
        /// eDataEndOfData and the line is empty.
        /// </summary>
        public string GetConnectionPageLine(ref int rowIndex, string mode, ref int error)
        {
            DataConnectionProxy resultConnection = null; // rowIndex order counting
            int counter = 0;

            // Look for n-th
            foreach(KeyValuePair<int,DataObjectProxy> pair in _dataObjects)
            {
                DataConnectionProxy currentConnection = pair.Value as DataConnectionProxy;
                if(currentConnection != null)
                {
                    if(rowIndex == counter)
                    {
                        resultConnection = currentConnection;
                        break;
                    }
                    counter++; // Only for connections should hit this point
                }
            }

            // Return if not exist
            if(resultConnection == null)
            {
                rowIndex = -1;
                                
                error = (int)DataError.eDataEndOfData;
                return "";
            }

            // Return string with info
            string result;
            // Handle, state, recordset count and query count are left-aligned in six-character
            // columns; the three execution times use the 000.000 pattern, so 1.5 prints as
            // 001.500. The recordset count adds one to the disconnected count, e.g. 2 prints as 3,
            // which matches the one row GetRecordsetPageLine gives each connection for its default
            // recordset.
            result =      String.Format("{0,-6} {1,-6} {2,-6} {3,-6} {4:000.000} {5:000.000} {6:000.000}", 
                                                  resultConnection.Handle.ToString(),
                                                  resultConnection.CurrentConnectionState.ToString(),
                                                  (resultConnection.NumberOfDisconnectedRecordsets + 1).ToString(),
                                                  resultConnection.NumberOfExecutedQueries.ToString(),
                                                  resultConnection.MinExecutionTime,
                                                  resultConnection.AvgExecutionTime,
                                                  resultConnection.MaxExecutionTime);
            // Advancing here is what moves the caller to the next connection on its next call.
            rowIndex++;
            return result;
        }

        /// <summary>
        /// If mode contains 't', the method returns a title and sets line to -1. Otherwise line
        /// picks one of five detail rows, starting at 1, and is advanced after each one. Any other
        /// value, including 0, gives an empty string and -1. An unknown handle, or a handle that is
        /// not a connection, ends paging at once.
        /// </summary>
        public string GetConnectionVerbosePageLine(int hConnection, ref int line, string mode, ref int error)
        {
            DataConnectionProxy hc = null; // Connection object to write
            if(hConnection != -1)
            {
                DataObjectProxy dataObject = null;
                if(_dataObjects.TryGetValue(hConnection, out dataObject))
                {
                    if(dataObject != null)
                    {
                        hc = dataObject as DataConnectionProxy;
                    }
                }
            }

            // With result
            if(hc == null)
            {
                line = -1;
                
                error = (int)DataError.eDataEndOfData;

                // In title mode a missing connection still produces visible text instead of an
                // empty line.
                if(mode.IndexOf('t') >= 0)
                {
                    return "Connection not used";
                }
                else
                {
                    return "";
                }
            }

            // without result -> title
            if(mode.IndexOf('t') >= 0)
            {
                line = -1;
                return "Parameters for connection " + hc.Handle.ToString() + ":";
            }

            // without result -> parameter line
            string result = "";
            switch(line)
            {
                case 1:
                    result = "State: " + hc.CurrentConnectionState.ToString();
                    break;
                case 2:
                    result =   "Number of recordsets: " + (hc.NumberOfDisconnectedRecordsets + 1).ToString() +
                                   "      Executed queries: " + hc.NumberOfExecutedQueries.ToString();
                    break;
                case 3:
                    result =   "Min. exe. time: " + hc.MinExecutionTime.ToString("000.000") +
                                   "      Avg exe. time = " + hc.AvgExecutionTime.ToString("000.000") +
                                   "      Max. exe. time: " + hc.MaxExecutionTime.ToString("000.000");
                    break;
                case 4:
                    // Printed masked, like the log messages.
                    result =   "Conn. string: " + MaskConnectionString(hc.ConnectionString);
                    break;
                case 5:
                    result =   "Last statement: " + hc.StatementExecutionFinished;
                    break;
                default:
                    result = "";
                    line = -1;
                    return result;
            }

            // Returning line+1 lets the caller loop until it gets -1 back.
            line++;
            return result;
        }

        // Push all existing values through identifier values ('r'-recordset, 'c'-connection)
        public string GetRecordsetPageLine(ref int rowIndex, string mode, ref int error)
        {
            DataRecordsetProxy rs = null; // rowIndex order counting
            int counter = 0;

            // Parameters of Recordset
            string conString = "";
            string lastStatement = "";
            bool isDevice = false;
            int handle  = -1;

            // Look for n-th
            foreach(KeyValuePair<int,DataObjectProxy> pair in _dataObjects)
            {
                DataConnectionProxy currentConnection = pair.Value as DataConnectionProxy;
                DataRecordsetDisconnectedProxy currentRecordset = pair.Value as DataRecordsetDisconnectedProxy;
                if(currentConnection != null || currentRecordset != null)
                {
                    if(rowIndex == counter)
                    {
                        if(currentRecordset != null) // First with particular handle
                        {
                            rs = currentRecordset;
                            conString = currentRecordset.SourceConnectionString;
                            lastStatement = currentRecordset.SourceStatement;
                            handle = currentRecordset.Handle;
                        }
                        else if(currentConnection == null)
                        {
                            break; // Clear line
                        }
                        else // Default recordset of connection
                        {
                            rs = currentConnection.DefaultRecordsetProxy;
                            conString = currentConnection.ConnectionString;
                            lastStatement = currentConnection.StatementExecutionFinished;
                            isDevice = currentConnection.IsDevice;
                            handle = currentConnection.Handle;
                        }
                        break;
                    }
                    counter++; // Only for connections or recordsets should hit this point
                }
            }

            // Return if not exist
            if(rs == null)
            {
                rowIndex = -1;
                
                error = (int)DataError.eDataEndOfData;
                return "";
            }

            // Compose result
            int columns = 0;
            int rows = 0;
            // The connected column checks the runtime type, so it prints 1 only for
            // DataRecordsetConnectedProxy instances.
            bool isConnected = rs is DataRecordsetConnectedProxy;
            // The counts stay 0 if the proxy leaves the ref arguments unchanged; the return codes
            // of these calls are not checked.
            rs.GetColumnCount(ref columns);
            rs.GetRowCount(ref rows);
            if(conString == null) conString = "";
            if(lastStatement == null)         lastStatement = "";
            // Six left-aligned columns: handle, owning connection handle, device flag, connected
            // flag, column count and row count.
            string result = String.Format("{0,-6} {1,-6} {2,-6} {3,-6} {4,-6} {5, -6}", 
                                             handle.ToString(),
                                             rs.ConnectionProxyHandle.ToString(),
                                             isDevice == true? "1": "0",
                                             isConnected == true? "1": "0",
                                             columns.ToString(),
                                             rows.ToString());
            rowIndex++;
            return result;
        }


        /// <summary>
        /// A connection handle resolves to its DefaultRecordsetProxy, so both kinds of handle are
        /// accepted. Title mode, row numbering from 1 and the end-of-data rules match
        /// GetConnectionVerbosePageLine.
        /// </summary>
        public string GetRecordsetVerbosePageLine(int hRecordset, ref int line, string mode, ref int error)
        {
            DataRecordsetProxy hr = null; // Recordset to write result
            if(hRecordset != -1)
            {
                DataObjectProxy dataObject = null;
                if(_dataObjects.TryGetValue(hRecordset, out dataObject))
                {
                    if(dataObject != null)
                    {
                        if(dataObject is DataRecordsetDisconnectedProxy)
                        {
                            hr = dataObject as DataRecordsetDisconnectedProxy;
                        }
                        else if(dataObject is DataConnectionProxy)
                        {
                            hr = (dataObject as DataConnectionProxy).DefaultRecordsetProxy;
                        }
                    }
                }
            }

            // not found
            if(hr == null)
            {
                line = -1;
                
                error = (int)DataError.eDataEndOfData;

                if(mode.IndexOf('t') >= 0)
                {
                    return "Recordset not used";
                }
                return "";
            }

            // with result
            if(mode.IndexOf('t') >= 0)
            {
                line = -1;
                return "Parameters for recordset " + hRecordset.ToString() + ":";
            }

            // parameter line
            string result = "";
            switch(line)
            {
                case 1:
                    result = "Connection: " + hr.ConnectionProxyHandle.ToString();
                    break;
                case 2:
                    bool isDevice = false;
                    // Here 'default' means the proxy is a DataRecordsetConnectedProxy; the device
                    // flag then comes from a connection looked up by the recordset's own Handle.
                    bool isDefault = hr is DataRecordsetConnectedProxy;
                    if(isDefault)
                    {
                        var hc = GetConnectionProxy(hr.Handle);
                        if(hc != null)
                        {
                            isDevice = hc.IsDevice;
                        }
                    }
                    result =      "Is device: " + (isDevice? "1":"0") + "      Is default: " + (isDefault? "1":"0");
                    break;
                case 3:
                    int columns = 0;
                    int rows = 0;
                    hr.GetColumnCount(ref columns);
                    hr.GetRowCount(ref rows);
                    result =    "Number of columns: " + columns.ToString() + "      Number of rows = " + rows.ToString();
                    break;
                case 4:
                    if(hr is DataRecordsetConnectedProxy)
                    {
                        // For the connected kind, the connection is looked up by the handle the
                        // caller passed in, which for a default recordset is the connection's
                        // handle.
                        var hc = GetConnectionProxy(hRecordset);
                        if(hc != null)
                        {
                            result = "Conn. string: " + hc.ConnectionString;
                        }
                        else
                            result = "Conn. string: Wrong handle";
                    }
                    else
                    {
                        var cfr = hr as DataRecordsetDisconnectedProxy;
                        if(cfr != null)
                        {
                            result = "Conn. string: " + cfr.SourceConnectionString;
                        }
                        else
                            result = "Conn. string: Wrong handle";
                    }
                    break;
                case 5:
                    if(hr is DataRecordsetConnectedProxy)
                    {
                        var hc = GetConnectionProxy(hRecordset);
                        if(hc != null)
                        {
                            result = "Last statement: " + hc.StatementExecutionFinished;
                        }
                        else
                            result = "Last statement: Wrong handle";
                    }
                    else
                    {
                        var cfr = hr as DataRecordsetDisconnectedProxy;
                        if(cfr != null)
                        {
                            result = "Last statement: " + cfr.SourceStatement;
                        }
                        else
                            result = "Last statement: Wrong handle";
                    }
                    break;
                default:
                    result = "";
                    line = -1;
                    return result;
            }

            line++;
            return result;
        }

        // Free handling functions
        private int GetFreeHandle()
        {
            // Hands the instance list and last-given counter to the static search, which updates
            // the counter.
            return GetFreeHandleVer2(_dataObjects, ref _snLastGivenHandle);
        }

        public static int GetFreeHandleVer2(SortedList<int, DataObjectProxy> dataObjects, ref int snLastGivenHandle)
        {
            // Tries the handle after the last one given, wrapping to 0 once it reaches
            // Int16.MaxValue, and takes it if free. Otherwise it walks the keys in ascending
            // order, noting the first gap below that handle and the first gap above it; a gap
            // above is preferred. Example: keys 0,1,2,5 with last given 1 give next 2, which is
            // taken, so the walk returns 3.
            int nextHandle = snLastGivenHandle + 1; // Check next after last given
            if(nextHandle >= Int16.MaxValue)
            {
                nextHandle = 0;
            }
            if(!dataObjects.ContainsKey(nextHandle))
            {
                snLastGivenHandle = nextHandle;
                return nextHandle;
            }

            // Look other free samples
            int handleLower = -1;
            int handleHigher = -1;
            int count = 0; // Start analyzation
            foreach(KeyValuePair<int,DataObjectProxy> pair in dataObjects)
            {
                // count is the lowest handle not yet seen in use. Because keys arrive in ascending
                // order, a mismatch means count is free.
                if(count != pair.Key)
                {
                    if(handleLower < 0 && count < nextHandle)
                    {
                        handleLower = count;
                    }
                    if(handleHigher < 0 && count > nextHandle)
                    {
                        handleHigher = count;
                        break;
                    }

                    // Skips the run of used handles: count becomes the key, and the increment
                    // below moves it one past that key.
                    count = pair.Key; // Skip already existing part also
                }
                count++;
            }

            // Handles past the largest key are free as well
            if(handleHigher < 0 && count > nextHandle)
            {
                // After the walk, count is the largest key plus one, which is free. It serves as
                // the higher candidate when no gap above was found. Example: keys 1,2,3 with next
                // 3 give lower 0 and higher 4, and 4 is chosen.
                handleHigher = count;
            }

            // Try only above the checked handle
            if(handleHigher >= 0 && handleHigher < Int16.MaxValue)
            {
                // The higher candidate must stay below Int16.MaxValue, the same bound at which the
                // first step wraps to 0.
                snLastGivenHandle = handleHigher;
                return handleHigher;
            }

            // Try only bellow the checked handle
            if(handleLower >= 0 && handleLower < Int16.MaxValue)
            {
                snLastGivenHandle = handleLower;
                return handleLower;
            }

            // Nothing left
            snLastGivenHandle = -1;
            // With the counter reset to -1, the next search starts again at 0.
            return -1;
        }

        /// <summary>
        /// Linear count of connection proxies, used for the MaxConnections check in
        /// CreateConnection.
        /// </summary>
        private int CountConnections()
        {
            int count = 0;
            foreach(KeyValuePair<int,DataObjectProxy> currentObject in _dataObjects)
            {
                if(currentObject.Value != null)
                {
                    var resultFormatter = currentObject.Value as DataConnectionProxy;
                    if(resultFormatter != null)
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Counts every entry that is a DataRecordsetProxy, connected or disconnected, for the
        /// MaxRecordsets check in CreateRecordset.
        /// </summary>
        private int CountDisconnectedRecordsets()
        {
            int count = 0;
            foreach(KeyValuePair<int,DataObjectProxy> currentObject in _dataObjects)
            {
                if(currentObject.Value != null)
                {
                    var resultFormatter = currentObject.Value as DataRecordsetProxy;
                    if(resultFormatter != null)
                    {
                        count++;
                    }
                }
            }

            return count;
        }
    }
}
