namespace JaldeMex.CTAPIWrapper
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Collections.Generic;

    using Torleren.Platform.Tasks;
    using System.Collections;

    /// <summary>
    /// Owns one client handle for its whole life. Every queued task runs against that handle, and
    /// Dispose frees it only after all tracked tasks have completed.
    /// </summary>
    public class CTAPIBackgroundWorker : IDisposable
    {
        /// <summary>
        /// Ctapi handle
        /// </summary>
        IntPtr _ctapiInstance;

        /// <summary>
        /// Execute Queue
        /// </summary>
        public ITaskQueue Queue { get; private set; }

        /// <summary>
        /// Disposed flag
        /// </summary>
        int _disposed;

        /// <summary>
        /// Task started flag
        /// </summary>
        int _started;

        /// <summary>
        /// A lock of _unfinishedTask list
        /// </summary>
        object _unfinishedTasksLock = new object();

        /// <summary>
        /// Unfinished task
        /// </summary>
        List<CTAPITask> _unfinishedTasks = new List<CTAPITask>();

        /// <summary>
        /// Constructed function
        /// </summary>
        /// <param name="queue">Execute Queue</param>
        public CTAPIBackgroundWorker(ITaskQueue queue)
        {
            _started = 0;

            // Create Ctapi instance
            _ctapiInstance = CTAPI.ctClientCreate();

            // Set execute Queue
            Queue = queue;
        }

        /// <summary>
        /// Start call
        /// </summary>
        /// <param name="host">Connect to what host</param>
        /// <param name="userName">Host user</param>
        /// <param name="password">Host password</param>
        public virtual CTAPITask Start(string host, string userName, string password, TorlerenDisplayMode displayMode)
        {
            var task = new CTAPITask(this, Queue, (t) =>
            {
                var ctapiTask = t as CTAPITask;

                //Only call the Open if _started is zero
                //This is a bit weird but the api requires the display mode to be set
                //at the start and not via the service call. This is specific mainly for
                //the .net assemblies the Chart.cs in particular
                if (Interlocked.CompareExchange(ref _started, 1, 0) == 0)
                {
                    Int64 openMode = 0x80000002L;
                    if (displayMode == TorlerenDisplayMode.TorlerenMode_PelnoVik_WebClient)
                    {
                        openMode = openMode | 0x40000000L;
                    }

                    // The cast wraps the 64-bit value into 32 bits. For example, 0x80000002
                    // becomes -2147483646 and 0xC0000002 becomes -1073741822, with the low bits
                    // unchanged.
                    ctapiTask.Result = ((CTAPI.ctOpenEx(host, userName, password, (CTAPI.OpenMode)(int)openMode, _ctapiInstance)) != 0);

                    if (!ctapiTask.Result)
                    {
                        ctapiTask.Error = Marshal.GetLastWin32Error();
                        // No session was opened, so the next Start opens one.
                        Interlocked.Exchange(ref _started, 0);
                        return; // Failure
                    }
                }
                else
                {
                    ctapiTask.Result = true;
                }
            });

            //return the task to the caller may be of some use but we handle
            //errors in this class by throwing exceptions there other classe
            //could use the task as a call back
            return task;
        }

        /// <summary>
        /// Stop all unfinished call
        /// </summary>
        public virtual CTAPITask Stop()
        {
            // A zero result throws straight away, so no close task is created in that case.
            var result = CTAPI.ctCancelIO(_ctapiInstance, IntPtr.Zero);
            if (result != 0)
            {
                return new CTAPITask(this, Queue, (t) =>
                {
                    var ctapiTask = t as CTAPITask;
                    ctapiTask.Result = Close();
                    if (!ctapiTask.Result)
                    {
                        ctapiTask.Error = Marshal.GetLastWin32Error();
                        // Close has already cleared _started. Setting it back to 1 lets a later
                        // Close or Dispose try the close again.
                        Interlocked.Exchange(ref _started, 1);
                    }
                });
            }

            //Error
            throw new Exception(string.Format("ctCancelIO returns error: {0}", Marshal.GetLastWin32Error()));
        }

        /// <summary>
        /// Call Cicode function asynchronously
        /// </summary>
        /// <param name="cicodeFunction">Cicode function definition</param>
        /// <param name="hWin">Window number on which the function executes</param>
        /// <param name="result">Succeeds when this parameter is a pointer to a string buffer</param>
        /// <param name="maxCount">Maximum characters to be returned in resultStr if result points to a string</param>		
        /// <returns>Returns the task that calls the function.</returns>
        public virtual CTAPICicodeTask ExecuteCicode(CicodeFunctionDefinition cicodeFunction, int hWin, StringBuilder result, int maxCount)
        {
            var task = new CTAPICicodeTask(this, Queue, cicodeFunction, (t) =>
            {
                var ctapiTask = t as CTAPICicodeTask;
                // The caller's buffer is kept on the task so the returned text can be read after
                // completion. At most maxCount characters are written to it.
                ctapiTask.ResultString = result;
                ctapiTask.Result = ((CTAPI.ctCicode(_ctapiInstance, ctapiTask.CicodeFunction.BuildCommand(),
                                                                 hWin, 0, ctapiTask.ResultString, maxCount, null)) != 0);
                if (!ctapiTask.Result)
                {
                    ctapiTask.Error = Marshal.GetLastWin32Error();
                }
            });

            return task;
        }


        public virtual CTAPIGetTableTask GetTable(string tableName, string Filter, String Cluster, params string[] Fields)
        {
            var task = new CTAPIGetTableTask(this, Queue, tableName, Filter, Cluster, Fields, (t) =>
            {
                var ctapiTask = t as CTAPIGetTableTask;
                ctapiTask.FillUpTable(_ctapiInstance);
            });

            return task;
        }

        #region Dispose
        ~CTAPIBackgroundWorker()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            // Only the first call gets past this check, whether it comes from Dispose or the
            // finalizer.
            if (Interlocked.CompareExchange(ref _disposed, 1, 0) == 1)
            {
                return;
            }

            if (disposing)
            {
                // Close connection
                Close();

                // Wait for remaining task
                int count = 0;
                // The loop sleeps at least once, even when nothing is pending. It then polls every
                // 10 ms until every tracked task has completed.
                do
                {
                    Thread.Sleep(10);

                    lock (_unfinishedTasksLock)
                    {
                        count = _unfinishedTasks.Count;
                    }

                } while (count > 0);

                // Free ctapi instance
                CTAPI.ctClientDestroy(_ctapiInstance);
                // The handle is destroyed only after the wait, so no running task can still be
                // using it.
                _ctapiInstance = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion Dispose

        /// <summary>
        /// The native close is called only when the state moves from 1 to 0. If not started, this
        /// returns true without any call.
        /// </summary>
        private bool Close()
        {
            // Close connection
            return (Interlocked.CompareExchange(ref _started, 0, 1) == 1) ? ((CTAPI.ctCloseEx(_ctapiInstance, 0)) != 0) : true;
        }

        /// <summary>
        /// Add new task to unfinished task list as queued task
        /// </summary>
        /// <param name="task">Task</param>
        internal void AddNewTask(CTAPITask task)
        {
            // Use lock to protect unfinished list
            lock (_unfinishedTasksLock)
            {
                // Enqueueing the same task twice adds it twice. Each completion then removes only
                // one entry.
                _unfinishedTasks.Add(task);
            }
        }

        /// <summary>
        /// Remove task from unfinished task list when task has finished
        /// </summary>
        /// <param name="task">Task</param>
        internal void RemoveCompletedTask(CTAPITask task)
        {
            // Use lock to protect unfinished list
            lock (_unfinishedTasksLock)
            {
                // Removing a task that is not in the list does nothing.
                _unfinishedTasks.Remove(task);
            }
        }

    }
}
