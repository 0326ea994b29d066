/*
 * Wraps an IScheduler and routes each request through the scheduler's task objects in one of three
 * ways. Lifecycle, synchronisation, resource-name and disk-time calls cast the queue to
 * KernelTaskQueue, pass the task to KerBackDoorEnqueueAndWait, then read its result. The three
 * browse queries register a caller-supplied callback on task.Completed and enqueue the task. Add,
 * delete and modify calls just enqueue and return. Scheduler Error values become short codes
 * through ConvertSchedulerErroToTorlerenError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Torleren.Platform.PSI;
using Torleren.Platform.Scheduling;
using Torleren.Platform.Scheduling.Definitions;
using Torleren.Platform.Scheduling.Interfaces;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;
using Torleren.PelnoVik.Kernel;

namespace Torleren.PelnoVik.PlatformScheduling
{   
    public unsafe partial class PlatformSchedulerProxy : IDisposable
    {
        /// <summary>
        /// scheduler must be non-null, because the constructor subscribes to its LogMessageReceived
        /// right away. taskQueue must be a KernelTaskQueue, or the synchronous methods throw
        /// InvalidCastException on their cast.
        /// </summary>
        public unsafe PlatformSchedulerProxy(ITaskQueue taskQueue, IScheduler scheduler)
        {
            m_taskQueue = taskQueue;
            m_scheduler = scheduler;
            _errLogFunction = null;
            m_PendingOperations = new Dictionary<int, int>();
            m_scheduler.LogMessageReceived += OnLogMessage;
        }
                
        /// <summary>
        /// Disposes the scheduler only if it implements IDisposable, and clears the field either
        /// way, so a second call does nothing. Any later method that uses m_scheduler then throws
        /// NullReferenceException.
        /// </summary>
        private void ReleaseScheduler()
        {
            if (m_scheduler != null)
            {
                IDisposable disposable = m_scheduler as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
                m_scheduler = null;
            }
        }
        
        /// <summary>
        /// Passes the Initialise task to KerBackDoorEnqueueAndWait rather than plain Enqueue.
        /// Shutdown and the two synchronisation methods below follow the same pattern with their
        /// own tasks and the same false flag.
        /// </summary>
        public virtual void Startup()
        {
            KernelTaskQueue taskQueue = null;
            taskQueue = (KernelTaskQueue)(this.m_taskQueue);
            taskQueue.KerBackDoorEnqueueAndWait(this.m_scheduler.Initialise(), false);
        }

        public virtual void Shutdown()
        {
            KernelTaskQueue taskQueue = null;
            taskQueue = (KernelTaskQueue)(this.m_taskQueue);
            taskQueue.KerBackDoorEnqueueAndWait(this.m_scheduler.Deinitialise(), false);
        }

        public virtual void StartSynchronisation(IServer server, ISession redundantSession, [MarshalAs(UnmanagedType.U1)] bool isPrimary)
        {
            KernelTaskQueue taskQueue = null;
            taskQueue = (KernelTaskQueue)(this.m_taskQueue);
            taskQueue.KerBackDoorEnqueueAndWait(this.m_scheduler.StartSynchronisation(server, redundantSession, isPrimary), false);
        }

        public virtual void StopSynchronisation()
        {
            KernelTaskQueue taskQueue = null;
            taskQueue = (KernelTaskQueue)(this.m_taskQueue);
            taskQueue.KerBackDoorEnqueueAndWait(this.m_scheduler.StopSynchronisation(), false);
        }

        /// <summary>
        /// Returns 0 and fills the caller's buffer of size nBufSize only when the scheduler reports
        /// Error.Success, since that is the only Error that converts to 0. Any other result leaves
        /// the buffer untouched.
        /// </summary>
        public virtual unsafe short GetResourceName(int scheduleId, sbyte* pStrBuf, int nBufSize)
        {
            short torlerenError = 0;
            Task<GetResourceNameData> task = null;
            KernelTaskQueue taskQueue = null;
            taskQueue = (KernelTaskQueue)(this.m_taskQueue);
            task = this.m_scheduler.GetResourceName(scheduleId);
            // The result is read right after this call, so this path depends on the call returning
            // only once the task has completed.
            taskQueue.KerBackDoorEnqueueAndWait(task, false);
            torlerenError = this.ConvertSchedulerErroToTorlerenError(task.Prop1.Result);
            // If marshalling returns 0, the method returns 0x100, the same code Error.Failed maps
            // to.
            if ((torlerenError == 0) && (Module1.PlatformSchedulingMarshalStringToUnMan(task.Prop1.ResourceName, pStrBuf, nBufSize) == 0))
            {
                torlerenError = 0x100;
            }
            return torlerenError;
        }
        
        /// <summary>
        /// Field-name lookups, here and for categories and special days, go straight to the
        /// scheduler with no task or queue involved.
        /// </summary>
        public virtual string[] GetConfigScheduleFieldNames()
        {
            return this.m_scheduler.GetConfigScheduleFieldNames();
        }
        
        public virtual string[] GetRuntimeScheduleFieldNames()
        {
            return this.m_scheduler.GetRuntimeScheduleFieldNames();
        }

        /// <summary>
        /// Returns at once; the callback later receives the finished task, which it can cast to
        /// Task&lt;GetScheduleData&gt;. Register comes before Enqueue, so the callback is attached,
        /// against m_taskQueue, before the task is queued.
        /// </summary>
        public virtual void GetSchedules(ScheduleEntryType type, [MarshalAs(UnmanagedType.U1)] bool ignoreDeleted, string resourceName, Timestamp start, Timestamp end, TaskCallbackMethod<ITask> callback)
        {
            Task<GetScheduleData> task = null;
            task = this.m_scheduler.GetSchedules(type, ignoreDeleted, resourceName, start, end);
            task.Completed.Register(this.m_taskQueue, callback);
            task.Enqueue();
        }
        
        public virtual string[] GetCategoryFieldNames()
        {
            return this.m_scheduler.GetCategoryFieldNames();
        }

        /// <summary>
        /// Same pattern as GetSchedules, with a Task&lt;GetCategoryData&gt;. GetSpecialDays does
        /// the same with a Task&lt;GetSpecialDayData&gt;.
        /// </summary>
        public virtual void GetCategories([MarshalAs(UnmanagedType.U1)] bool ignoreDeleted, TaskCallbackMethod<ITask> callback)
        {
            Task<GetCategoryData> task = null;
            task = this.m_scheduler.GetCategories(ignoreDeleted);
            task.Completed.Register(this.m_taskQueue, callback);
            task.Enqueue();
        }

        public virtual string[] GetSpecialDayFieldNames()
        {
            return this.m_scheduler.GetSpecialDayFieldNames();
        }

        public virtual void GetSpecialDays([MarshalAs(UnmanagedType.U1)] bool ignoreDeleted, TaskCallbackMethod<ITask> callback)
        {
            Task<GetSpecialDayData> task = null;
            task = this.m_scheduler.GetSpecialDays(ignoreDeleted);
            task.Completed.Register(this.m_taskQueue, callback);
            task.Enqueue();
        }

        /// <summary>
        /// The task is enqueued and not awaited, so its Error result is neither converted nor
        /// returned here. The same holds for each add, delete and modify method below.
        /// </summary>
        public virtual void AddResource(string name, string description, string defaultState)
        {
            this.m_scheduler.AddResource(name, description, defaultState).Enqueue();
        }

        public virtual void DeleteResource(string name)
        {
            this.m_scheduler.DeleteResource(name).Enqueue();
        }

        public virtual void ModifyResource(string name, string description, string defaultState)
        {
            this.m_scheduler.ModifyResource(name, description, defaultState).Enqueue();
        }

        public virtual void AddState(string resource, string stateName, string preState, string description, int delay, IScheduleCommand entryCommand, IScheduleCommand continuousCommand, int frequency, int priority, int drmode)
        {
            this.m_scheduler.AddState(resource, stateName, preState, description, delay, entryCommand, continuousCommand, frequency, priority, drmode).Enqueue();
        }
        
        /// <summary>
        /// Unlike the methods around it, this calls the scheduler directly and enqueues nothing.
        /// </summary>
        public virtual void SetCicodeCancelFunction(IScheduleCommand cancelCommand)
        {
            this.m_scheduler.SetCicodeCancelFunction(cancelCommand);
        }

        public virtual void DeleteState(string resource, string state, int drMode)
        {
            this.m_scheduler.DeleteState(resource, state, drMode).Enqueue();
        }

        public virtual void ModifyState(string resource, string stateName, string preState, string description, int delay, IScheduleCommand entryCommand, IScheduleCommand continuousCommand, int frequency, int priority, int drmode)
        {
            this.m_scheduler.ModifyState(resource, stateName, preState, description, delay, entryCommand, continuousCommand, frequency, priority, drmode).Enqueue();
        }

        /// <summary>
        /// Runs synchronously like GetResourceName, but returns DiskFileTime without looking at the
        /// task's Result.
        /// </summary>
        public virtual long GetSchedulingFileDiskTime()
        {
            Task<GetSchedulingFileDiskTimeData> task = null;
            KernelTaskQueue taskQueue = null;
            taskQueue = (KernelTaskQueue)(this.m_taskQueue);
            task = this.m_scheduler.GetSchedulingFileDiskTime();
            taskQueue.KerBackDoorEnqueueAndWait(task, false);
            return task.Prop1.DiskFileTime;
        }

        /// <summary>
        /// Collapses each scheduler Error into one of five short codes. 0 is for Success only.
        /// 0x112 covers the nine duplicate, not-found, reference and Async cases. 0x121 covers the
        /// four command and illegal-state cases. 0x119 is for ResourceDefaultStateNotFound. 0x100
        /// covers Failed, FileWrite and any value without a case.
        /// </summary>
        private short ConvertSchedulerErroToTorlerenError(Error schedulerError)
        {
            short torlerenError = 0;
            switch (schedulerError)
            {
                case Error.Success:
                    torlerenError = 0;
                    break;

                case Error.Failed:
                    torlerenError = 0x100;
                    break;

                // Example: Error.DuplicateResource and Error.StateNotFound both become 0x112, so a
                // caller cannot tell them apart from the code alone.
                case Error.DuplicateResource:
                    torlerenError = 0x112;
                    break;

                case Error.FileWrite:
                    torlerenError = 0x100;
                    break;

                case Error.StateEntryCommand:
                    torlerenError = 0x121;
                    break;

                case Error.ResourceNotFound:
                    torlerenError = 0x112;
                    break;

                case Error.ReferencedResource:
                    torlerenError = 0x112;
                    break;

                case Error.StateContCommand:
                    torlerenError = 0x121;
                    break;

                case Error.DuplicateState:
                    torlerenError = 0x112;
                    break;

                case Error.PreStateNotFound:
                    torlerenError = 0x112;
                    break;

                case Error.PreStateRef:
                    torlerenError = 0x112;
                    break;

                case Error.StateNotFound:
                    torlerenError = 0x112;
                    break;

                case Error.ReferencedState:
                    torlerenError = 0x112;
                    break;

                case Error.IllegalState:
                    torlerenError = 0x121;
                    break;

                case Error.IllegalPreState:
                    torlerenError = 0x121;
                    break;

                case Error.Async:
                    torlerenError = 0x112;
                    break;

                case Error.ResourceDefaultStateNotFound:
                    torlerenError = 0x119;
                    break;

                // An unlisted value trips Debug.Assert in debug builds and otherwise falls back to
                // 0x100, so a new Error member should get its own case.
                default:
                    Debug.Assert(false, "Potentially need to give error code " + schedulerError.ToString() + " a little more thought as it is being converted in a default case of a switch");
                    torlerenError = 0x100;
                    break;
            }
            return torlerenError;
        }

        private IScheduler m_scheduler;
        /// <summary>
        /// Only the disposing path releases the scheduler; Dispose(false) leaves it in place.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.ReleaseScheduler();
            }
        }
        
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Fields
        private ITaskQueue m_taskQueue;
        private Dictionary<int, int> m_PendingOperations;
    }
}
