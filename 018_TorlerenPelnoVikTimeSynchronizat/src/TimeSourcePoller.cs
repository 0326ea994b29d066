/*
 * Polls one remote time source on demand. UpdateRemoteTime queues an iterative task on this
 * poller's own task queue; the task connects through a TimeClient, requests the remote time,
 * disconnects, and passes the result (or a localized not-available text) to the callbacks
 * registered on RemoteTimeChanged. An interlocked flag allows only one such task to be pending or
 * running at a time, and requests made meanwhile are dropped rather than queued. Stop only sets a
 * request that later polls check, while Dispose releases the TimeClient.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Torleren.PelnoVik.TimeSynchronization.Networking;
using Torleren.Platform.Tasks;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// Class that polls a time source for friendly name, state, and current local time of remote machine.
    /// </summary>
    internal class TimeSourcePoller : IDisposable
    {
        private TimeClient _timeClient;

        private readonly TaskEvent<RemoteTimeChangedArgs> _remoteTimeChanged = new TaskEvent<RemoteTimeChangedArgs>();
        public IRegisterTaskCallback<RemoteTimeChangedArgs> RemoteTimeChanged { get { return _remoteTimeChanged; } }

        private readonly ITaskQueue _taskQueue;

        /// <summary>
        /// 0 while no update task is queued or running, and 1 otherwise. It is an int because
        /// Interlocked.CompareExchange has no bool overload.
        /// </summary>
        private int _isSynchronizing;

        private bool _disposed;

        public bool Started { get { return _timeClient.Started; } }
		
        public TimeSourcePoller(ITaskManager taskManager, string timeSourceName, int portNumber)
        {
            _taskQueue = taskManager.CreateQueue("TimeSourcePoller");
            _timeClient = new TimeClient(taskManager, _taskQueue, timeSourceName, portNumber);
            _isSynchronizing = 0;
        }
        ~TimeSourcePoller()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// When called from the finalizer, disposing is false, so only the flag is set and the
        /// TimeClient is left alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing && _timeClient != null)
                {
                    _timeClient.Dispose();
                    // Nulling the client makes any later poll fail the null check in the task body
                    // and skip its work.
                    _timeClient = null;
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// This only marks the client. A poll already past its opening check still finishes, and
        /// later polls are skipped.
        /// </summary>
        public void Stop()
        {
            _timeClient.StopRequested = true;
        }

        public void UpdateRemoteTime()
        {
            // Atomically moves the flag from 0 to 1. Only the caller that wins this swap enqueues
            // a task, so two quick calls produce one poll.
            if (Interlocked.CompareExchange(ref _isSynchronizing, 1, 0) == 0)
            {
                ITask programTask = new IterativeTask(_taskQueue, UpdateRemoteTime);
                programTask.Enqueue();
            }
        }

        /// <summary>
        /// Iterative task to update current time of remote host.
        /// </summary>
        private IEnumerator<ITask> UpdateRemoteTime(IterativeTask iterTask)
        {
            // With no registered callbacks, a disposed client or a stop request, the poll is
            // skipped and no event is raised, but the flag is still cleared below.
            if(_remoteTimeChanged.HasRegisteredCallbacks && _timeClient != null && !_timeClient.StopRequested)
            {
                DateTime? currentRemoteTime = new Nullable<DateTime>();

                // Perform the sync operation only when connected to host and timeclient parameters initalized.
                if (_timeClient.Initialized)
                {
                    // Connect.
                    yield return _timeClient.Connect();

                    // If the connect failed, no request is sent, yet the disconnect below still
                    // runs.
                    if (_timeClient.Connected)
                    {
                        // Request time.
                        Task<SystemTime?> requestTimeTask = _timeClient.RequestRemoteTime();
                        yield return requestTimeTask;

                        // A reply without a value leaves the time null; a value is converted from
                        // SystemTime to a DateTime and then to local time.
                        if (requestTimeTask.Prop1.HasValue)
                            currentRemoteTime = CommonTimeMethods.SystemTimeToDateTime(requestTimeTask.Prop1.Value).ToLocalTime();
                    }

                    // Disconnect.
                    yield return _timeClient.Disconnect();
                }

                // A present time is formatted under the current culture by DateTime.ToString.
                RemoteTimeChangedArgs args = new RemoteTimeChangedArgs(
                        _timeClient.TimeSourceHostName,
                        currentRemoteTime == null ? ConfigProgram.GetLocalizedString("NotAvailable") : currentRemoteTime.ToString());

                _remoteTimeChanged.EnqueueCallbackTasks(args);
            }

            // Reached both after a poll and after a skipped one, so the next UpdateRemoteTime call
            // can queue a new task.
            Interlocked.Exchange(ref _isSynchronizing, 0);

        }
    }

    /// <summary>
    /// Event arguments carrying the current time reported by a remote time source.
    /// </summary>
    internal class RemoteTimeChangedArgs : EventArgs
    {
        public string RemoteTimeSourceName;
        public string Time;

        public RemoteTimeChangedArgs(string remoteTimeSourceName, string time)
        {
            RemoteTimeSourceName = remoteTimeSourceName;
            Time = time;
        }
    }
}
