/*
 * Exposes the OPC DA server operations to callers by running each call against an internal server
 * object as a task on a shared task queue and blocking until that task finishes. Each method
 * follows the same path: it declares local result variables, queues a closure that first checks
 * whether the internal server is disposed and then calls it, waits with EnqueueAndWait, and
 * finally copies the locals into the out parameters. A disposed server yields E_FAIL, and an
 * OpcDaServerException becomes the returned error code; both cases are logged. Read and Write wait
 * on a second, iterative task and gather its per-item results by index.
 */
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using MELSALIO.SCADA.OPC.DaServer.Interfaces;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
using System;

namespace MELSALIO.SCADA.OPC.DaServer
{
    /// <summary>
    /// Every public call is marshalled onto _taskQueue, so no caller touches _server directly; the
    /// closures write captured locals, and those are read only after EnqueueAndWait returns.
    /// </summary>
    internal class ServerTaskAdapter : IServer
    {
        /// <summary>
        /// Key under which this server is registered with the diagnostics component; used only by
        /// ReleaseServer to remove that entry.
        /// </summary>
        private readonly uint _serverHandle;
        /// <summary>
        /// The server that does the real work; every call to it from this class happens inside a
        /// queued task.
        /// </summary>
        private readonly IServerInternal _server;
        /// <summary>
        /// Queue that runs every task built here, including the completion handlers registered in
        /// Read and Write, and that is also passed to the group factory.
        /// </summary>
        private readonly ITaskQueue _taskQueue;
        /// <summary>
        /// Wraps the internal groups returned by AddGroup and GetGroupByName into the IGroup
        /// instances handed back to callers.
        /// </summary>
        private readonly IGroupFactory _groupFactory;
        /// <summary>
        /// Receives the RemoveServer call in ReleaseServer; nothing else here touches it.
        /// </summary>
        private readonly IServerDiagnosticsInternal _serverDiagnostics;

        public ServerTaskAdapter(uint serverHandle,
            IServerInternal server,
            ITaskQueue taskQueue,
            IGroupFactory groupFactory,
            IServerDiagnosticsInternal serverDiagnostics
            )
        {
            _serverHandle = serverHandle;
            _server = server;
            _taskQueue = taskQueue;
            _groupFactory = groupFactory;
            _serverDiagnostics = serverDiagnostics;
        }

        public string Name
        {
            get
            {
                // Stays null until the queued task assigns it, so the value is read only after the
                // wait. Unlike the methods below, this getter has no disposed check and no
                // exception handling.
                string name = null;
                var task = new Task(_taskQueue, x => { name = _server.Name; });
                task.EnqueueAndWait();
                return name;
            }
        }

        /// <summary>
        /// Creates a group on the internal server and wraps it for the caller. Returns S_OK,
        /// OPC_S_UNSUPPORTEDRATE when the server revised the requested rate, E_FAIL when the server
        /// is disposed, or the code carried by an OpcDaServerException.
        /// </summary>
        public OpcError AddGroup(string groupName, bool bActive, uint requestedUpdateRate, uint hClientGroup, int? timeBias
            , float? percentDeadband, int locale, uint serverGroup, out uint revisedUpdateRate
            , out IGroup group)
        {
            // Locals that the task fills in; on the failure paths they keep their defaults, so the
            // caller gets a rate of 0 and a null group.
            OpcError error = OpcError.S_OK;
            uint localRevisedUpdateRate = 0;
            IGroup publicGroup = null;
            var task = new Task(_taskQueue, x =>
            {
                // Checked inside the task rather than before queuing it, so the test sees the
                // server's state at the moment the task actually runs.
                if (_server.IsDisposed())
                {
                    error = OpcError.E_FAIL;
                    // ShouldLog is checked first so that the message string is only built when
                    // error logging is enabled for this category.
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("AddGroup", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + " has already been removed from the OPC DA Server, operation could not proceed", 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                    return;
                }

                try
                {
                    // The internal AddGroup call runs first and fills localRevisedUpdateRate
                    // through its out parameter; only then is its result passed to the factory.
                    publicGroup = _groupFactory.CreatePublicGroup(_taskQueue, _server.AddGroup(groupName, bActive
                        , requestedUpdateRate, hClientGroup, timeBias, percentDeadband, locale, serverGroup, out localRevisedUpdateRate));

                    // A different revised rate is still a success: the group is created and
                    // returned. For example, if 250 is requested and the server revises it to 500,
                    // the call returns OPC_S_UNSUPPORTEDRATE with a non-null group and
                    // revisedUpdateRate 500.
                    if (localRevisedUpdateRate != requestedUpdateRate)
                    {
                        error = OpcError.OPC_S_UNSUPPORTEDRATE;
                    }
                }
                catch (OpcDaServerException exception)
                {
                    // Only OpcDaServerException is caught; its error code becomes the return value
                    // and the out values stay at their defaults. Any other exception type is not
                    // handled here.
                    error = exception.Error;

                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("AddGroup", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + ", Error Processing Request: " + exception.Error + "; " + exception.ErrorMessage, 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                }
            });
            // Blocks until the task has run, which is what makes the captured locals safe to copy
            // into the out parameters below.
            task.EnqueueAndWait();
            revisedUpdateRate = localRevisedUpdateRate;
            group = publicGroup;
            return error;
        }

        /// <summary>
        /// Looks a group up by name on the internal server and wraps it with the factory. On a
        /// disposed server or an OpcDaServerException, the group is null and the matching error is
        /// returned.
        /// </summary>
        public OpcError GetGroupByName(string groupName, out IGroup group)
        {
            OpcError error = OpcError.S_OK;
            IGroup localGroup = null;
            var task = new Task(_taskQueue, x =>
            {
                if (_server.IsDisposed())
                {
                    error = OpcError.E_FAIL;
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("GetGroupByName", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + " has already been removed from the OPC DA Server, operation could not proceed", 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                    return;
                }

                try
                {
                    // The lookup and the wrapping share one try block, so an exception from either
                    // leaves localGroup null.
                    localGroup = _groupFactory.CreatePublicGroup(_taskQueue, _server.GetGroupByName(groupName));

                }
                catch (OpcDaServerException exception)
                {
                    error = exception.Error;

                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("GetGroupByName", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + ", Error Processing Request: " + exception.Error + "; " + exception.ErrorMessage, 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                }
            });
            task.EnqueueAndWait();
            group = localGroup;
            return error;
        }

        /// <summary>
        /// Returns the internal server's status, or E_FAIL together with a freshly constructed,
        /// empty status object when the server has been disposed.
        /// </summary>
        public OpcError GetStatus(out OpcServerStatus serverStatus)
        {
            OpcServerStatus status;
            OpcError error = OpcError.S_OK;
            // Pre-built so that the disposed path still hands back a non-null status object
            // instead of an unset out value.
            status = new OpcServerStatus();
            var task = new Task(_taskQueue, x =>
            {
                if (_server.IsDisposed())
                {
                    error = OpcError.E_FAIL;
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("GetStatus", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + " has already been removed from the OPC DA Server, operation could not proceed", 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                    return;
                }

                status = _server.GetStatus();
            });
            task.EnqueueAndWait();
            serverStatus = status;
            return error;
        }
        
        /// <summary>
        /// Passes the client name to the internal server. There is no try/catch here, so an
        /// exception from SetClientName is not turned into an error code.
        /// </summary>
        public OpcError SetClientName(string name)
        {
            OpcError error = OpcError.S_OK;
            var task = new Task(_taskQueue, x =>
            {
                if (_server.IsDisposed())
                {
                    error = OpcError.E_FAIL;
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("SetClientName", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + " has already been removed from the OPC DA Server, operation could not proceed", 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                    return;
                }

                _server.SetClientName(name);
            });
            task.EnqueueAndWait();
            return error;
        }

        /// <summary>
        /// Reads the client name from the internal server; the out value is an empty string when
        /// the server is disposed.
        /// </summary>
        public OpcError GetClientName(out string name)
        {
            OpcError error = OpcError.S_OK;
            string clientname = "";
            var task = new Task(_taskQueue, x =>
            {
                if (_server.IsDisposed())
                {
                    error = OpcError.E_FAIL;
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("GetClientName", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + " has already been removed from the OPC DA Server, operation could not proceed", 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                    return;
                }

                clientname = _server.GetClientName();
            });
            task.EnqueueAndWait();
            name = clientname;
            return error;
        }

        /// <summary>
        /// Sets the locale on the internal server; an OpcDaServerException, for example for a
        /// locale the server rejects, is returned as its error code.
        /// </summary>
        public OpcError SetLocaleId(int locale)
        {
            OpcError error = OpcError.S_OK;
            var task = new Task(_taskQueue, x =>
            {
                if (_server.IsDisposed())
                {
                    error = OpcError.E_FAIL;
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("SetLocaleId", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + " has already been removed from the OPC DA Server, operation could not proceed", 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                    return;
                }

                try
                {
                    _server.SetLocaleId(locale);
                }
                catch (OpcDaServerException exception)
                {
                    error = exception.Error;

                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("SetLocaleId", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + ", Error Processing Request: " + exception.Error + "; " + exception.ErrorMessage, 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                }
            });
            task.EnqueueAndWait();
            return error;
        }

        /// <summary>
        /// Returns the internal server's locale, or 0 with E_FAIL once the server has been
        /// disposed.
        /// </summary>
        public OpcError GetLocaleId(out int locale)
        {
            OpcError error = OpcError.S_OK;
            int localLocale = 0;
            var task = new Task(_taskQueue, x =>
            {
                if (_server.IsDisposed())
                {
                    error = OpcError.E_FAIL;
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("GetLocaleId", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + " has already been removed from the OPC DA Server, operation could not proceed", 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                    return;
                }

                localLocale = _server.GetLocaleId();
            });
            task.EnqueueAndWait();
            locale = localLocale;
            return error;
        }

        /// <summary>
        /// Returns the locales the internal server offers. On a disposed server the out value is
        /// null rather than an empty sequence, so callers must check the result code first.
        /// </summary>
        public OpcError QueryAvailableLocaleIDs(out IEnumerable<int> locales)
        {
            OpcError error = OpcError.S_OK;
            IEnumerable<int> localLocales = null;
            var task = new Task(_taskQueue, x =>
            {
                if (_server.IsDisposed())
                {
                    error = OpcError.E_FAIL;
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("QueryAvailableLocaleIDs", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + " has already been removed from the OPC DA Server, operation could not proceed", 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }

                    return;
                }

                localLocales = _server.QueryAvailableLocaleIDs();
            });
            task.EnqueueAndWait();
            locales = localLocales;
            return error;
        }

        /// <summary>
        /// Removes a group by its server handle, passing the force flag through unchanged; failures
        /// come back as the exception's error code.
        /// </summary>
        public OpcError RemoveGroup(uint serverGroup, bool force)
        {
            OpcError error = OpcError.S_OK;
            var task = new Task(_taskQueue, x =>
            {
                if (_server.IsDisposed())
                {
                    error = OpcError.E_FAIL;
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("RemoveGroup", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + " has already been removed from the OPC DA Server, operation could not proceed", 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                    return;
                }

                try
                {
                    _server.RemoveGroup(serverGroup, force);
                }
                catch (OpcDaServerException exception)
                {
                    error = exception.Error;

                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("RemoveGroup", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + ", Error Processing Request: " + exception.Error + "; " + exception.ErrorMessage, 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                }
            });
            task.EnqueueAndWait();
            return error;
        }

        /// <summary>
        /// Asks the internal server for the text of an error code in the given locale; the string
        /// is empty on any failure path.
        /// </summary>
        public OpcError GetErrorString(uint error, int locale, out string errorString)
        {
            // The parameter named error is the code being described, so the operation result is
            // kept in operationError to keep the two apart.
            string errorName = "";
            OpcError operationError = OpcError.S_OK;
            var task = new Task(_taskQueue, x =>
            {
                if (_server.IsDisposed())
                {
                    operationError = OpcError.E_FAIL;
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("GetErrorString", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + " has already been removed from the OPC DA Server, operation could not proceed", 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                    return;
                }

                try
                {
                    errorName = _server.GetErrorString(error, locale);
                }
                catch (OpcDaServerException exception)
                {
                    operationError = exception.Error;

                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("GetErrorString", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + ", Error Processing Request: " + exception.Error + "; " + exception.ErrorMessage, 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                }
            });
            task.EnqueueAndWait();
            errorString = errorName;
            return operationError;
        }

        /// <summary>
        /// Same as the overload above, except that the internal server is called without a locale
        /// argument.
        /// </summary>
        public OpcError GetErrorString(uint error, out string errorString)
        {
            string errorName = "";
            OpcError operationError = OpcError.S_OK;
            var task = new Task(_taskQueue, x =>
            {
                if (_server.IsDisposed())
                {
                    operationError = OpcError.E_FAIL;
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("GetErrorString", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + " has already been removed from the OPC DA Server, operation could not proceed", 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                    return;
                }

                try
                {
                    errorName = _server.GetErrorString(error);
                }
                catch (OpcDaServerException exception)
                {
                    operationError = exception.Error;

                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("GetErrorString", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + ", Error Processing Request: " + exception.Error + "; " + exception.ErrorMessage, 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                }
            });
            task.EnqueueAndWait();
            errorString = errorName;
            return operationError;
        }

        /// <summary>
        /// Reads several items in one call and returns per-item values, qualities, timestamps and
        /// error codes in the same order as itemIdentifiers. The result is S_OK when every item
        /// succeeded, S_FALSE when at least one item failed, or E_FAIL or an exception's code when
        /// the whole request failed.
        /// </summary>
        public OpcError Read(string[] itemIdentifiers, out object[] values, out ushort[] qualities, out long[] timeStamps, out OpcError[] errors)
        {
            OpcError error = OpcError.S_OK;
            // Arrays are sized to the request up front, so a null itemIdentifiers throws here,
            // before anything is queued. Any slot that no sub-task result fills keeps its default:
            // a null value, 0 quality, 0 timestamp and the default OpcError.
            object[] localValues = new object[itemIdentifiers.LongLength];
            ushort[] localQualities = new ushort[itemIdentifiers.LongLength];
            long[] localTimestamps = new long[itemIdentifiers.LongLength];
            OpcError[] localErrors = new OpcError[itemIdentifiers.LongLength];

            var task = new Task(_taskQueue, x =>
            {
                if (_server.IsDisposed())
                {
                    error = OpcError.E_FAIL;
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("Read", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + " has already been removed from the OPC DA Server, operation could not proceed", 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                    return;
                }

                try
                {
                    // The internal Read returns an iterative task instead of results; it is not
                    // run until task2.Enqueue below.
                    var task2 = _server.Read(itemIdentifiers);
                    // The outer task is marked for manual completion and is completed from task2's
                    // Completed handler, so EnqueueAndWait does not return while items are still
                    // being read. It is set only after _server.Read returns, so if Read throws,
                    // the outer task still completes normally.
                    x.CompleteManually = true;

                    // The handlers are registered before task2 is queued so that no completion or
                    // sub-task result can be raised before a handler is in place.
                    task2.Completed.Register(
                        _taskQueue
                        , y => x.Complete());
                    // Each sub-task result carries the index of its item, and that index is used
                    // as the slot in all four arrays. For example, if item 2 fails, localErrors[2]
                    // holds its code and the overall result becomes S_FALSE, while the other slots
                    // keep their own results.
                    task2.SubTaskCompleted.Register(
                        _taskQueue
                        , y =>
                        {
                            var result = ((IterativeTask<ReadItemResult>)y).Prop1;
                            // The value, quality and timestamp are copied even when the item
                            // reports an error, so a failed item's slot holds whatever the result
                            // object contains.
                            localValues[result.Index] = result.Result.Value.Value;
                            localQualities[result.Index] = result.Result.Value.Quality;
                            localTimestamps[result.Index] = result.Result.Value.TimeStamp;
                            localErrors[result.Index] = result.Error;
                            // Any single failed item downgrades the whole call to S_FALSE. The
                            // value is never reset to S_OK afterwards, so the outcome does not
                            // depend on the order in which results arrive.
                            if (result.Error != OpcError.S_OK)
                            {
                                error = OpcError.S_FALSE;
                                if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                                {
                                    Logger.Write("Read", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + ", Error reading Item ID: " + itemIdentifiers[result.Index] + ", Error: " + result.Error, 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                                }
                            }
                        });

                    // Starts the read; the outer task now stays incomplete until task2's Completed
                    // handler calls x.Complete().
                    task2.Enqueue();
                }
                catch (OpcDaServerException exception)
                {
                    error = exception.Error;

                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("Read", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + ", Error Processing Request: " + exception.Error + "; " + exception.ErrorMessage, 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                }
            });
            // Returns only after task2 has completed and every registered handler call has filled
            // its slot, or straight away on the disposed or exception paths.
            task.EnqueueAndWait();
            values = localValues;
            qualities = localQualities;

            timeStamps = localTimestamps;
            errors = localErrors;
            return error;
        }

        /// <summary>
        /// Writes values to several items and returns a per-item error array aligned with
        /// itemIdentifiers. It uses the same manual-completion pattern as Read; per-item failures
        /// set S_FALSE but are not logged.
        /// </summary>
        public OpcError Write(string[] itemIdentifiers, OpcItemVQT[] values, out OpcError[] errors)
        {
            OpcError error = OpcError.S_OK;
            // Sized from itemIdentifiers alone; values is handed to the internal server as it is,
            // with no length check here.
            OpcError[] localErrors = new OpcError[itemIdentifiers.LongLength];

            var task = new Task(_taskQueue, x =>
            {
                if (_server.IsDisposed())
                {
                    error = OpcError.E_FAIL;
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("Write", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + " has already been removed from the OPC DA Server, operation could not proceed", 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                    return;
                }

                try
                {
                    var task2 = _server.Write(itemIdentifiers, values);
                    x.CompleteManually = true;

                    task2.Completed.Register(
                        _taskQueue
                        , y => x.Complete());
                    task2.SubTaskCompleted.Register(
                        _taskQueue
                        , y =>
                        {
                            // Only the error code of each item is kept, placed at the result's
                            // index, because a write produces no values to return.
                            var result = ((IterativeTask<ServerWriteItemResult>)y).Prop1;
                            localErrors[result.Index] = result.Error;
                            // As in Read, one failed item makes the overall result S_FALSE.
                            if (result.Error != OpcError.S_OK)
                            {
                                error = OpcError.S_FALSE;
                            }
                        });

                    task2.Enqueue();
                }
                catch (OpcDaServerException exception)
                {
                    error = exception.Error;

                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("Write", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + ", Error Processing Request: " + exception.Error + "; " + exception.ErrorMessage, 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                }
            });
            task.EnqueueAndWait();
            errors = localErrors;
            return error;
        }

        /// <summary>
        /// Returns the internal server's groups as a map from group name to group handle.
        /// </summary>
        public OpcError QueryExistingGroups(out IDictionary<string, uint> groups)
        {
            OpcError operationError = OpcError.S_OK;
            // Starts as an empty dictionary, so the disposed path and the exception path both
            // return an empty map rather than null.
            IDictionary<string, uint> groupCollection = new Dictionary<string, uint>();
            var task = new Task(_taskQueue, x =>
            {
                if (_server.IsDisposed())
                {
                    operationError = OpcError.E_FAIL;
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("QueryExistingGroups", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + " has already been removed from the OPC DA Server, operation could not proceed", 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                    return;
                }

                try
                {
                    // Replaces the empty dictionary with the server's own instance, which is what
                    // the caller receives.
                    groupCollection = _server.QueryExistingGroups();
                }
                catch (OpcDaServerException exception)
                {
                    operationError = exception.Error;

                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "OpcDaServer"))
                    {
                        Logger.Write("QueryExistingGroups", "Server: " + _server.Name + " with Client Name: " + _server.GetClientName() + ", Error Processing Request: " + exception.Error + "; " + exception.ErrorMessage, 0, System.Diagnostics.TraceEventType.Error, "OpcDaServer");
                    }
                }
            });
            task.EnqueueAndWait();
            groups = groupCollection;
            return operationError;
        }

        /// <summary>
        /// Releases the server: removes its diagnostics entry under _serverHandle and then disposes
        /// the internal server. Later calls through this adapter find IsDisposed true and return
        /// E_FAIL.
        /// </summary>
        public void ReleaseServer()
        {
            var task = new Task(_taskQueue, x =>
            {
                // Both steps run inside the same queued task and in this order: the diagnostics
                // entry is dropped first, then the server is disposed. There is no disposed check
                // and no exception handling here.
                _serverDiagnostics.RemoveServer(_serverHandle);
                _server.Dispose();
            });

            task.EnqueueAndWait();
        }
    }
}
