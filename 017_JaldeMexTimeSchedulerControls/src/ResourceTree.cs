using Torleren.Platform.Tasks;
using JaldeMex.CTAPIWrapper;
using JaldeMex.TimeSchedulerControls.DataModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace JaldeMex.TimeSchedulerControls
{
    /// <summary>
    /// Access resources and schedules from PelnoVik.
    /// </summary>
    public class ResourceTree : IDisposable, ILoader<SpecialDayCategory>, ILoader<SpecialDay>
    {
        public delegate void ResourceTreeChangedEventHandler(List<SchedulerResource> root);
        public delegate void ResourceStateChangedEventHandler(string resourceName, List<string> states);
        public delegate void NoConnectionEventHandler();
        public delegate void LoadSchedulesCompletedEventHandler(SchedulerResourceAppointments scheduleEntries);
        public delegate void LoadSchedulesFailedEventHandler();
        public delegate void ScheduleOperationsCompletedEventHandler();
        public delegate void GetResourceModeCompletedEventHandler(int mode);
        public delegate void GetResourceStateCompletedEventHandler(string resourceName, string state);
        public delegate void GetSchedulingFileDiskTimeCompletedEventHandler(DateTime time);
        public delegate void GetClusterCompletedEventHandler(List<string> clusters);

        /// <summary>
        /// Shared by the RDB memory and disk time checks and by cluster polling.
        /// </summary>
        private const int _refreshRateMilliseconds = 1000;
        private const int _refreshUserInfoRateMilliseconds = 2000;

        #region Private Fields
        private CTAPIBackgroundWorker _ctapiBackgroundWorker;
        private TimerTask _CheckRDBMemoryTimeAndSchedulingDiskTimeTask;
        private TimerTask _getClustersTask;
        private TimerTask _getUserInfoTask;

        private string currentUser;

        /// <summary>
        /// Volatile because callbacks running on queue threads read it after Dispose sets it on
        /// another thread.
        /// </summary>
        private volatile bool _disposed;
        #endregion

        #region IDisposable

        // The destructor for a class is only called on shut down of the application
        // and is used to clean up resources. If we do not call Dispose(), we expect
        // this destructor to be executed which will call Dispose(false)
        //
        // http://msdn.microsoft.com/library/en-us/vclang/html/vclrefDestructorandFinalizerMember.asp
        //
        // So if this destructor is executed we are opting out of the guaranteed 
        // ordered execution of this method for all finalizer methods
        ~ResourceTree()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases the resources used by this instance.
        /// 
        /// Normally a call to this method is encased in a using statement so
        /// that resources are disposed of as soon as the instance goes out of scope.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // We are intentionally suppressing finalization for this instance
            // because we have just cleaned up the resources it holds.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This guy does the real disposal work.  Normally called by Dispose() which will be called in most cases
        /// by a using statement.
        /// 
        /// We need to stay flexible here because we could be disposing in a normal call (disposing true) or 
        /// have the resource disposed of for us in finalization (disposing false) since we don't care 
        /// when an idle object is disposed of (we shouldn't have anything significant loaded up but it 
        /// could hang around for a little while).
        /// </summary>
        /// <param name="disposing">True if called from Dispose() because a using statement ended and we should clean up now, FALSE if called from the finalizer in garbage collection</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the first call does any work. A finalizer run does not touch the timers, since
            // other managed objects may already be finalized by then; it only sets the flag and
            // clears the fields.
            if (!_disposed)
            {
                if (disposing)
                {
                    // The disposing parameter is true so this instance
                    // is being called from the public Dispose() method
                    //
                    // In this case we can managing any of the managed resources
                    // this instance has open and clean them up IF THEY ARE 
                    // NOT BEING USED ANYWHERE ELSE
                    //
                    // NEVER close or dispose anything that is passed into 
                    // this instance in the constructor since we are guest in
                    // that case.  Whoever owns it will close or dispose of it

                    if (_CheckRDBMemoryTimeAndSchedulingDiskTimeTask != null)
                    {
                        // Each timer is stopped before it is disposed so no further tick is
                        // queued.
                        _CheckRDBMemoryTimeAndSchedulingDiskTimeTask.Stop();
                        _CheckRDBMemoryTimeAndSchedulingDiskTimeTask.Dispose();
                    }
                    if (_getClustersTask != null)
                    {
                        _getClustersTask.Stop();
                        _getClustersTask.Dispose();
                    }
                    if (_getUserInfoTask != null)
                    {
                        _getUserInfoTask.Stop();
                        _getUserInfoTask.Dispose();
                    }
                }

                // Flag the instance as disposed so this work is only done once.
                _disposed = true;

                // INDICATE that the instace has been disposed.
                _CheckRDBMemoryTimeAndSchedulingDiskTimeTask = null;
                _getClustersTask = null;
                _getUserInfoTask = null;
            }
        }
        #endregion

        /// <summary>
        /// Get or set the queue for which asynchronous work is performed on in a worker thread.
        /// </summary>
        public virtual ITaskQueue Queue { get; private set; }

        /// <summary>
        /// Get or set the current cluster where resources can be found.
        /// </summary>
        public virtual string Cluster { get; private set; }

        /// <summary>
        /// Get or set the current RDB Memory time. This value will be set to a new DateTime object. Value Type - System.DateTime
        /// </summary>
        public virtual DateTime RDBMemTime { get; private set; }

        /// <summary>
        /// Get or set the current Scheduling Disk time. This value will be set to a new DateTime object. Value Type - System.DateTime
        /// </summary>
        public virtual DateTime SchedulingDiskTime { get; private set; }

        /// <summary>
        /// Invoked when the resources available is changed.
        /// </summary>
        public virtual event ResourceTreeChangedEventHandler ResourceTreeChanged;

        /// <summary>
        /// Invoked when the resources state is changed.
        /// </summary>
        public virtual event ResourceStateChangedEventHandler ResourceStateChanged;

        /// <summary>
        /// Invoked when communication to SCADA is lost.
        /// </summary>
        public event NoConnectionEventHandler ConnectionLost;

        /// <summary>
        /// Populate ResourceTree for a given cluster.
        /// </summary>
        /// <param name="backgroundWorker">
        /// CTAPI global instance.
        /// </param> 
        /// <param name="queue">
        /// Queue for which work is performed on in a new thread.
        /// </param>
        public ResourceTree(CTAPIBackgroundWorker backgroundWorker, ITaskQueue queue)
        {
            if (backgroundWorker == null)
            {
                throw new ArgumentNullException("backgroundWorker");
            }
            else if (queue == null)
            {
                throw new ArgumentNullException("queue");
            }

            // Queue where asynchronous work will be perform on in a worker thread.
            //
            _ctapiBackgroundWorker = backgroundWorker;
            Queue = queue;
        }

        /// <summary>
        /// Unix time to DateTime
        /// </summary>
        /// <param name="time_t">System.UInt32</param>
        /// <returns>System.DateTime new instance</returns>
        public static DateTime Time_ToDateTime(uint time_t)
        {
            // The value is in 100-nanosecond file-time units: seconds times 10,000,000, plus the
            // Unix epoch expressed as a file time. For example, time_t 60 adds 600,000,000 to the
            // offset, giving one minute past the epoch as UTC.
            Int64 totalMilliSeconds = 10000000L * time_t + 116444736000000000L;
            return DateTime.FromFileTimeUtc(totalMilliSeconds);
        }

        #region RetrieveInformationFromSCADA
        /// <summary>
        /// Queue work to start performing RDB Memory time and Scheduling Disk time checking at a regular interval.
        /// </summary>
        public virtual void StartRDBMemoryTimeAndSchedulingDiskTimeChecking()
        {
            // Start the repeating task that checks for RDB Memory time and Scheduling Disk time.
            //
            _CheckRDBMemoryTimeAndSchedulingDiskTimeTask = new TimerTask(0, _refreshRateMilliseconds, Queue, (t) =>
            {
                // Each check only enqueues its own request; the results arrive later on Queue.
                CheckRDBMemoryTime();
                CheckSchedulingDiskTime();
            });
        }


        private UnfinishedTasksList _unfinishedTasks = new UnfinishedTasksList();

        /// <summary>
        /// Clean up in-progress task and setup a new task to fetch resources periodically.
        /// </summary>
        /// <param name="cluster">
        /// Current cluster of scheduler resource.
        /// </param> 
        public void SetCluster(string cluster)
        {
            if (!_disposed)
            {
                Cluster = cluster;

                // Clearing the stored time guarantees the next RDB memory time check differs from
                // it, so the tree is rebuilt for the new cluster.
                RDBMemTime = new DateTime();

                // This cancels only tasks tracked in _unfinishedTasks. Polling, user info, cluster
                // lists, mode and state writes and schedule edits are never added there, so they
                // still complete.
                _unfinishedTasks.CancelAll();
                // StartRDBMemoryTimeAndSchedulingDiskTimeChecking must have run first, since this
                // field is only assigned there. Enqueue runs the check now instead of waiting for
                // the next tick.
                _CheckRDBMemoryTimeAndSchedulingDiskTimeTask.Enqueue();
            }
        }

        /// <summary>
        /// Get the resources tree from SCADA.
        /// </summary>
        /// <param name="changedEventCallback">
        /// ResourceTreeChanged event handler.
        /// </param>
        public virtual void BuildResourceTree(ResourceTreeChangedEventHandler changedEventCallback)
        {
            string cluster = this.Cluster;
            if (cluster != null)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("SCHEDULED=1");

                CTAPIGetTableTask getResourceTask = _ctapiBackgroundWorker.GetTable("EQUIP", sb.ToString(), cluster, "NAME");

                // The variable is declared null first so the lambda can refer to itself and
                // unregister. Each request gets its own callback, which removes itself after one
                // completion.
                TaskCallbackMethod<ITask> getResourcesCompletedCallback = null;
                getResourcesCompletedCallback = BaseTask.SuppressOnCancel((completedTask) =>
                {
                    CTAPIGetTableTask task = completedTask as CTAPIGetTableTask;

                    // After Dispose, a late completion is ignored entirely: the callback is not
                    // unregistered and no handler runs.
                    if (!_disposed)
                    {
                        task.Completed.Unregister(getResourcesCompletedCallback);

                        _unfinishedTasks.RemoveTask(getResourceTask);
                        // CT_ERROR_CANNOT_CONVERT_NAME is handled like success, so the callback
                        // still receives a tree built from whatever the table holds, which may be
                        // empty.
                        if (task.Result || CTAPIErrors.Win32ToCtError(task.Error) == CTAPIErrors.CT_ERROR.CT_ERROR_CANNOT_CONVERT_NAME)
                        {
                            List<SchedulerResource> root = BuildResourcesTree(task.Table);
                            if (changedEventCallback != null)
                                changedEventCallback.Invoke(root);
                        }
                        else
                        {
                            // Resetting to the default DateTime makes the next RDB memory time
                            // check (every _refreshRateMilliseconds) see a change and rebuild the
                            // tree. That retry happens only if the server then reports a parseable
                            // time.
                            RDBMemTime = new DateTime();
                        }
                    }
                });

                getResourceTask.Completed.Register(Queue, getResourcesCompletedCallback);

                // Tracking the task lets SetCluster cancel it when the cluster changes; the
                // completion callback removes it again.
                _unfinishedTasks.AddTask(getResourceTask, getResourcesCompletedCallback);
                getResourceTask.Enqueue();
            }
        }

        /// <summary>
        /// Get the states for the resource.
        /// </summary>
        /// <param name="resourceName">
        /// Resource.
        /// </param> 
        public virtual void GetStates(string resourceName)
        {
            // The event's current subscribers are captured now; handlers added before the reply
            // arrives are not called for it.
            GetStates(resourceName, ResourceStateChanged);
        }

        public virtual void GetStates(string resourceName, ResourceStateChangedEventHandler changedEventCallback)
        {
            if (resourceName != null)
            {
                // Find any virtual resources.
                string filter = "Equipment=\"";
                filter += resourceName;
                filter += "\"";
                CTAPIGetTableTask getStateTask = _ctapiBackgroundWorker.GetTable("EQUIPSTATE", filter, Cluster, "NAME");

                TaskCallbackMethod<ITask> getStateCompletedCallback = null;
                getStateCompletedCallback = BaseTask.SuppressOnCancel((completedTask) =>
                {
                    CTAPIGetTableTask task = completedTask as CTAPIGetTableTask;

                    if (!_disposed)
                    {
                        task.Completed.Unregister(getStateCompletedCallback);

                        _unfinishedTasks.RemoveTask(task);
                        // CT_ERROR_CANNOT_CONVERT_NAME counts as success here too, so the handler
                        // can receive an empty state list.
                        if (task.Result || CTAPIErrors.Win32ToCtError(task.Error) == CTAPIErrors.CT_ERROR.CT_ERROR_CANNOT_CONVERT_NAME)
                        {
                            List<string> states = new List<string>();
                            foreach (Record record in task.Table)
                            {
                                if (record.Columns != null)
                                {
                                    states.Add(record.Columns[0]);
                                }
                            }

                            if (changedEventCallback != null)
                                changedEventCallback.Invoke(resourceName, states);
                        }
                        else
                        {
                            // Same reset as in BuildResourceTree, so a failed state query also
                            // leads to a tree rebuild on the next RDB memory time check.
                            RDBMemTime = new DateTime();
                        }
                    }
                });

                getStateTask.Completed.Register(Queue, getStateCompletedCallback);

                _unfinishedTasks.AddTask(getStateTask, getStateCompletedCallback);
                getStateTask.Enqueue();
            }
        }

        /// <summary>
        /// Start repeating work to get user information from scada.
        /// </summary>
        public virtual void StartGetUserInfo()
        {
            // Refresh the select cluster at a regular interval
            //
            _getUserInfoTask = new TimerTask(0, _refreshUserInfoRateMilliseconds, Queue, (t) =>
            {
                GetUserInfo();
            });
        }

        public virtual void GetUserInfo()
        {
            StringBuilder result = new StringBuilder(255);

            CTAPICicodeTask requestTask = _ctapiBackgroundWorker.ExecuteCicode(new CicodeFunctionDefinition("UserInfo", "1"), 0, result, 255);

            TaskCallbackMethod<ITask> getUserInfoCompletedCallback = null;
            getUserInfoCompletedCallback = (completedTask) =>
            {
                CTAPICicodeTask task = completedTask as CTAPICicodeTask;
                task.Completed.Unregister(getUserInfoCompletedCallback);
                // currentUser starts null, so the first successful reply always rebuilds the tree.
                // After that, the tree is rebuilt only when the returned user string changes.
                if (task.Result && task.ResultString.ToString() != currentUser)
                {
                    currentUser = task.ResultString.ToString();
                    // ResourceTreeChanged is passed as it is at this moment, so handlers
                    // subscribed later do not receive this result.
                    this.BuildResourceTree(ResourceTreeChanged);
                }
            };

            requestTask.Completed.Register(Queue, getUserInfoCompletedCallback);
            requestTask.Enqueue();
        }

        /// <summary>
        /// Start repeating work to get all clusters from scada.
        /// </summary>
        public virtual void StartGetClusters(GetClusterCompletedEventHandler completedEventHandler)
        {
            // Get all clusters at a regular interval
            //
            _getClustersTask = new TimerTask(0, _refreshRateMilliseconds, Queue, (t) =>
            {
                GetClusters(completedEventHandler);
            });
        }

        public virtual void GetClusters(GetClusterCompletedEventHandler completedEventHandler)
        {
            // Get the clusters.
            //
            CTAPIGetTableTask getClustersTask = _ctapiBackgroundWorker.GetTable("CLUSTER", null, null, "NAME");

            TaskCallbackMethod<ITask> getClustersCompletedCallback = null;
            getClustersCompletedCallback = (completedTask) =>
            {
                CTAPIGetTableTask task = completedTask as CTAPIGetTableTask;
                task.Completed.Unregister(getClustersCompletedCallback);
                if (task.Result)
                {
                    List<string> clusters = new List<string>();
                    foreach (Record record in task.Table)
                    {
                        if (record.Columns != null)
                        {
                            clusters.Add(record.Columns[0]);
                        }
                    }

                    // The handler runs on every successful poll, even when the list is unchanged.
                    // A failed poll calls nothing.
                    if (completedEventHandler != null)
                    {
                        completedEventHandler.Invoke(clusters);
                    }
                }
            };

            getClustersTask.Completed.Register(Queue, getClustersCompletedCallback);
            getClustersTask.Enqueue();
        }

        /// <summary>
        /// Get the schedules for the resource.
        /// </summary>
        /// <param name="resourceName">
        /// Resource.
        /// </param> 
        /// <param name="startRange">
        /// From datetime.
        /// </param> 
        /// <param name="endRange">
        /// To datetime.
        /// </param> 
        /// <param name="completedEventHandler">
        /// Load schedules completed handler.
        /// </param> 
        /// <param name="failedEventHandler">
        /// Load schedules failed handler.
        /// </param> 
        public virtual void LoadSchedules(string resourceName,
                                          DateTime startRange,
                                          DateTime endRange,                                          
                                          LoadSchedulesCompletedEventHandler completedEventHandler,
                                          LoadSchedulesFailedEventHandler failedEventHandler)
        {
            string cluster = this.Cluster;
            if (cluster != null)
            {
                string[] fields = new string[] { "id",
                                                 "equipment",
                                                 "state",
                                                 "start",
                                                 "occurrencestart",
                                                 "end",
                                                 "occurrenceend",
                                                 "desc",
                                                 "freq",
                                                 "interval",
                                                 "weekday",
                                                 "weekdaymask",
                                                 "maxrec",
                                                 "recUntil",
                                                 "dayord",
                                                 "day",
                                                 "month",
                                                 "specialinc",
                                                 "groupids"
                                               };

                // The resource name is placed inside double quotes in the filter.
                string filter = "equipment=\"";
                filter += resourceName;
                filter += "\"";

                TimeSpan range = endRange.Subtract(startRange);
                // The requested range travels in the table name as a UTC file time for the start
                // and a length in seconds. A seven-day range gives 604800, and an end before the
                // start gives a negative length.
                string FullName = string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\"", "SCHEDULE", "Config", startRange.ToFileTimeUtc(), range.TotalSeconds);

                CTAPIGetTableTask getSchedulesTask = _ctapiBackgroundWorker.GetTable(FullName, filter, cluster, fields);

                TaskCallbackMethod<ITask> getSchedulesCompletedCallback = null;
                getSchedulesCompletedCallback = BaseTask.SuppressOnCancel((completedTask) =>
                {
                    CTAPIGetTableTask task = completedTask as CTAPIGetTableTask;

                    if (!_disposed)
                    {
                        task.Completed.Unregister(getSchedulesCompletedCallback);

                        _unfinishedTasks.RemoveTask(task);
                        if (task.Result || CTAPIErrors.Win32ToCtError(task.Error) == CTAPIErrors.CT_ERROR.CT_ERROR_CANNOT_CONVERT_NAME)
                        {
                            SchedulerResourceAppointments scheduleEntries = LoadSchedules(task.Table);
                            if (completedEventHandler != null)
                                completedEventHandler.Invoke(scheduleEntries);
                        }
                        else
                        {
                            if (failedEventHandler != null)
                                failedEventHandler.Invoke();
                        }
                    }
                });

                getSchedulesTask.Completed.Register(Queue, getSchedulesCompletedCallback);

                _unfinishedTasks.AddTask(getSchedulesTask, getSchedulesCompletedCallback);
                getSchedulesTask.Enqueue();
            }
        }

        /// <summary>
        /// Get the runtime schedules for the resource.
        /// </summary>
        /// <param name="resourceName">
        /// Resource.
        /// </param> 
        /// <param name="startRange">
        /// From datetime.
        /// </param> 
        /// <param name="endRange">
        /// To datetime.
        /// </param> 
        /// <param name="completedEventHandler">
        /// Load schedules completed handler.
        /// </param> 
        /// <param name="failedEventHandler">
        /// Load schedules failed handler.
        /// </param> 
        public virtual void LoadRuntimeSchedules(string resourceName,
                                                   DateTime startRange,
                                                   DateTime endRange,                                                   
                                                   LoadSchedulesCompletedEventHandler completedEventHandler,
                                                   LoadSchedulesFailedEventHandler failedEventHandler)
        {
            string cluster = this.Cluster;
            if (cluster != null)
            {
                string[] fields = new string[] { "EQUIPMENT",
                                                 "STATE",
                                                 "START",
                                                 "END",
                                                 "INHERITED",
                                                 "DESC"
                                               };

                TimeSpan range = endRange.Subtract(startRange);
                // The runtime table name carries the resource itself, so no filter is passed.
                string FullName = string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\"", "SCHEDULE", "Runtime", resourceName, startRange.ToFileTimeUtc(), range.TotalSeconds);

                CTAPIGetTableTask getSchedulesTask = _ctapiBackgroundWorker.GetTable(FullName, "", cluster, fields);

                TaskCallbackMethod<ITask> getSchedulesCompletedCallback = null;
                getSchedulesCompletedCallback = BaseTask.SuppressOnCancel((completedTask) =>
                {
                    CTAPIGetTableTask task = completedTask as CTAPIGetTableTask;

                    if (!_disposed)
                    {
                        task.Completed.Unregister(getSchedulesCompletedCallback);

                        _unfinishedTasks.RemoveTask(task);
                        if (task.Result || CTAPIErrors.Win32ToCtError(task.Error) == CTAPIErrors.CT_ERROR.CT_ERROR_CANNOT_CONVERT_NAME)
                        {
                            SchedulerResourceAppointments scheduleEntries = LoadRuntimeSchedules(task.Table);
                            if (completedEventHandler != null)
                                completedEventHandler.Invoke(scheduleEntries);
                        }
                        else
                        {
                            if (failedEventHandler != null)
                                failedEventHandler.Invoke();
                        }
                    }
                });

                getSchedulesTask.Completed.Register(Queue, getSchedulesCompletedCallback);

                _unfinishedTasks.AddTask(getSchedulesTask, getSchedulesCompletedCallback);
                getSchedulesTask.Enqueue();
            }
        }

        /// <summary>
        /// Get the mode for the resource.
        /// </summary>
        /// <param name="resource">
        /// Resource.
        /// </param>
        /// <param name="changedModeCallback">
        /// ResourceModeChanged event handler.
        /// </param> 
        public virtual void GetResourceMode(string resource, GetResourceModeCompletedEventHandler changedModeCallback)
        {
            string cluster = this.Cluster;
            if (cluster != null)
            {
                StringBuilder result = new StringBuilder(10);
                
                // The length passed matches the StringBuilder capacity; change both together.
                CTAPICicodeTask requestTask = _ctapiBackgroundWorker.ExecuteCicode(new EquipsCicodeFunctionDefinition(cluster, resource, "Mode", 0), 0, result, 10);

                TaskCallbackMethod<ITask> getResourceModeCompletedCallback = null;
                getResourceModeCompletedCallback = BaseTask.SuppressOnCancel((completedTask) =>
                {
                    CTAPICicodeTask task = completedTask as CTAPICicodeTask;

                    if (!_disposed)
                    {
                        task.Completed.Unregister(getResourceModeCompletedCallback);

                        _unfinishedTasks.RemoveTask(task);
                        if (task.Result)
                        {
                            int mode = 0;
                            // A reply that is not a whole number is dropped without calling the
                            // handler.
                            if (int.TryParse(result.ToString(), out mode))
                            {
                                if (changedModeCallback != null)
                                    changedModeCallback.Invoke(mode);
                            }
                        }
                    }
                });

                requestTask.Completed.Register(Queue, getResourceModeCompletedCallback);

                _unfinishedTasks.AddTask(requestTask, getResourceModeCompletedCallback);
                requestTask.Enqueue();
            }
        }

        /// <summary>
        /// Set the mode for the resource.
        /// </summary>
        /// <param name="resource">
        /// Resource.
        /// </param>
        /// <param name="mode">
        /// New mode.
        /// </param> 
        public virtual void SetResourceMode(string resource, int mode)
        {
            string cluster = this.Cluster;
            if (cluster != null)
            {
                StringBuilder result = new StringBuilder(10);
                
                // This is a write only; the caller gets no completion notice.
                CTAPICicodeTask requestTask = _ctapiBackgroundWorker.ExecuteCicode(new EquipsCicodeFunctionDefinition(cluster, resource, "Mode", mode.ToString()), 0, result, 10);

                TaskCallbackMethod<ITask> setResourceModeCompletedCallback = null;
                setResourceModeCompletedCallback = (completedTask) =>
                {
                    if (!_disposed)
                    {
                        CTAPICicodeTask task = completedTask as CTAPICicodeTask;
                        task.Completed.Unregister(setResourceModeCompletedCallback);
                    }
                };

                requestTask.Completed.Register(Queue, setResourceModeCompletedCallback);
                requestTask.Enqueue();
            }
        }

        /// <summary>
        /// Set the state for the resource.
        /// </summary>
        /// <param name="resource">
        /// Resource.
        /// </param>
        /// <param name="state">
        /// New state.
        /// </param>
        public virtual void SetResourceState(string resource, string state)
        {
            string cluster = this.Cluster;
            if (cluster != null)
            {
                StringBuilder result = new StringBuilder(10);
                
                CTAPICicodeTask requestTask = _ctapiBackgroundWorker.ExecuteCicode(new EquipsCicodeFunctionDefinition(cluster, resource, "State", state), 0, result, 10);

                TaskCallbackMethod<ITask> setResourceStateCompletedCallback = null;
                setResourceStateCompletedCallback = (completedTask) =>
                {
                    if (!_disposed)
                    {
                        CTAPICicodeTask task = completedTask as CTAPICicodeTask;
                        task.Completed.Unregister(setResourceStateCompletedCallback);
                    }
                };

                requestTask.Completed.Register(Queue, setResourceStateCompletedCallback);
                requestTask.Enqueue();
            }
        }

        /// <summary>
        /// Get the state for the resource.
        /// </summary>
        /// <param name="resourceName">
        /// Resource.
        /// </param>
        /// <param name="changedStateCallback">
        /// ResourceStateChanged event handler.
        /// </param> 
        public virtual void GetResourceState(string resourceName, GetResourceStateCompletedEventHandler changedStateCallback)
        {
            string cluster = this.Cluster;
            if (cluster != null)
            {
                StringBuilder result = new StringBuilder(256);
                
                CTAPICicodeTask requestTask = _ctapiBackgroundWorker.ExecuteCicode(new EquipsCicodeFunctionDefinition(cluster, resourceName, "State", 0), 0, result, 256);

                TaskCallbackMethod<ITask> getResourceStateCompletedCallback = null;
                getResourceStateCompletedCallback = BaseTask.SuppressOnCancel((completedTask) =>
                {
                    CTAPICicodeTask task = completedTask as CTAPICicodeTask;

                    if (!_disposed)
                    {
                        task.Completed.Unregister(getResourceStateCompletedCallback);

                        _unfinishedTasks.RemoveTask(task);
                        // An empty reply is treated like no answer and the handler is not called.
                        if (task.Result && result.Length > 0)
                        {
                            if (changedStateCallback != null)
                                changedStateCallback.Invoke(resourceName, result.ToString());
                        }
                    }
                });

                requestTask.Completed.Register(Queue, getResourceStateCompletedCallback);

                _unfinishedTasks.AddTask(requestTask, getResourceStateCompletedCallback);
                requestTask.Enqueue();
            }
        }

        /// <summary>
        /// Add a new schedule, also add the recurrence if the new schedule has it.
        /// </summary>
        /// <param name="scheduleEntry">
        /// New schedule.
        /// </param> 
        /// <param name="completedEventHandler">
        /// Schedule operation completed handler.
        /// </param> 
        public virtual void AddSchedule(SchedulerResourceAppointment scheduleEntry, ScheduleOperationsCompletedEventHandler completedEventHandler)
        {
            string cluster = this.Cluster;
            if (cluster != null)
            {
                StringBuilder resultString = new StringBuilder(255);
                
                CTAPICicodeTask addScheduleTask = _ctapiBackgroundWorker.ExecuteCicode(new SchedulesCicodeFunctionDefinition(cluster, scheduleEntry.ResourceFullName, scheduleEntry.State, scheduleEntry.Start, scheduleEntry.End, scheduleEntry.Description), 0, resultString, 255);

                TaskCallbackMethod<ITask> addScheduleCompletedCallback = null;
                addScheduleCompletedCallback = (completedTask) =>
                {
                    if (!_disposed)
                    {
                        CTAPICicodeTask task = completedTask as CTAPICicodeTask;
                        task.Completed.Unregister(addScheduleCompletedCallback);
                        if (task.Result)
                        {
                            if (scheduleEntry.Recurrence != null)
                            {
                                // The add call returns the new schedule id, which is read with the
                                // invariant culture and only when a recurrence must follow. The
                                // completed handler runs only after the second call succeeds; if
                                // either call fails, it is never called.
                                int resultScheduleid = Convert.ToInt32(resultString.ToString(), CultureInfo.InvariantCulture);
                                scheduleEntry.Id = resultScheduleid;

                                AddRecurrenceToSchedule(scheduleEntry, completedEventHandler);
                            }
                            else
                            {
                                if (completedEventHandler != null)
                                    completedEventHandler.Invoke();
                            }
                        }
                    }
                };

                addScheduleTask.Completed.Register(Queue, addScheduleCompletedCallback);
                addScheduleTask.Enqueue();
            }
        }
        
        /// <summary>
        /// Modify schedule, also override recurrence if the schedule has it.
        /// </summary>
        /// <param name="scheduleEntry">
        /// Schedule entry to modify.
        /// </param> 
        /// <param name="completedEventHandler">
        /// Schedule operation completed handler.
        /// </param> 
        public virtual void ModifySchedule(SchedulerResourceAppointment scheduleEntry, ScheduleOperationsCompletedEventHandler completedEventHandler)
        {
            string cluster = this.Cluster;
            if (cluster != null)
            {
                StringBuilder resultString = new StringBuilder(255);
                
                CTAPICicodeTask modifyScheduleTask = _ctapiBackgroundWorker.ExecuteCicode(new SchedulesCicodeFunctionDefinition(cluster, scheduleEntry.Id, scheduleEntry.State, scheduleEntry.Start, scheduleEntry.End, scheduleEntry.Description), 0, resultString, 255);

                TaskCallbackMethod<ITask> modifyScheduleCompletedCallback = null;
                modifyScheduleCompletedCallback = (completedTask) =>
                {
                    if (!_disposed)
                    {
                        CTAPICicodeTask task = completedTask as CTAPICicodeTask;
                        task.Completed.Unregister(modifyScheduleCompletedCallback);
                        if (task.Result)
                        {
                            if (scheduleEntry.Recurrence != null)
                            {
                                // After a modify, the recurrence is sent again for the existing
                                // id. An entry without a recurrence sends nothing further.
                                AddRecurrenceToSchedule(scheduleEntry, completedEventHandler);
                            }
                            else
                            {
                                if (completedEventHandler != null)
                                    completedEventHandler.Invoke();
                            }
                        }
                    }
                };

                modifyScheduleTask.Completed.Register(Queue, modifyScheduleCompletedCallback);
                modifyScheduleTask.Enqueue();
            }
        }

        /// <summary>
        /// Delete schedule. All recurrence data should be removed as well.
        /// </summary>
        /// <param name="scheduleEntry">
        /// Schedule to be removed.
        /// </param> 
        /// <param name="completedEventHandler">
        /// Schedule operation completed handler.
        /// </param> 
        public virtual void DeleteSchedule(SchedulerResourceAppointment scheduleEntry, ScheduleOperationsCompletedEventHandler completedEventHandler)
        {
            string cluster = this.Cluster;
            if (cluster != null)
            {
                StringBuilder resultString = new StringBuilder(255);
                
                // Deletion is by id only.
                CTAPICicodeTask deleteScheduleTask = _ctapiBackgroundWorker.ExecuteCicode(new SchedulesCicodeFunctionDefinition(cluster, scheduleEntry.Id), 0, resultString, 255);

                TaskCallbackMethod<ITask> deleteScheduleCompletedCallback = null;
                deleteScheduleCompletedCallback = (completedTask) =>
                {
                    if (!_disposed)
                    {
                        CTAPICicodeTask task = completedTask as CTAPICicodeTask;
                        task.Completed.Unregister(deleteScheduleCompletedCallback);
                        if (task.Result)
                        {
                            if (completedEventHandler != null)
                                completedEventHandler.Invoke();
                        }
                    }
                };

                deleteScheduleTask.Completed.Register(Queue, deleteScheduleCompletedCallback);
                deleteScheduleTask.Enqueue();
            }
        }

        /// <summary>
        /// Attempts to initialize the CTAPI interface for scheduler use and fails if the it fails to get initialized.
        /// </summary>
        public virtual void StartCTAPI(TorlerenDisplayMode displayMode)
        {
            CTAPITask startTask = _ctapiBackgroundWorker.Start(null, null, null, displayMode);

            // Register to the Completed event which is invoked when startTask completes.
            // When this happens ensure the task completed successful. Otherwise create 
            // and throw an exception.
            //
            startTask.Completed.Register(startTask.TaskQueue, (completedTask) =>
            {
                CTAPITask task = completedTask as CTAPITask;
                if (!task.Result)
                {
                    // The exception is thrown inside the completion callback running on
                    // startTask.TaskQueue, not returned to the caller of StartCTAPI.
                    throw new Exception("CTAPI failed to initialize");
                }
            });

            // Enqueue the task to the CTAPI task queue so it starts in the
            // background when time permits
            startTask.Enqueue();
        }

        public virtual void CheckRDBMemoryTime()
        {
            // Get the RDB time from report of the currently selected cluster.
            //
            string cluster = this.Cluster;
            if (cluster != null)
            {
                StringBuilder result = new StringBuilder(255);
                
                CTAPICicodeTask getRDBMemTimeTask = _ctapiBackgroundWorker.ExecuteCicode(new ServersCicodeFunctionDefinition(cluster, "Report", "RDBMemTime"), 0, result, 255);

                TaskCallbackMethod<ITask> getRDBMemTimeCompletedCallback = null;
                getRDBMemTimeCompletedCallback = (completedTask) =>
                {
                    CTAPICicodeTask task = completedTask as CTAPICicodeTask;
                    task.Completed.Unregister(getRDBMemTimeCompletedCallback);
                    if (task.Result)
                    {
                        DateTime localRDBMemTime = new DateTime();
                        // An empty or unparseable reply leaves the default DateTime, which differs
                        // from any stored real time and so triggers a rebuild. The RDB reply is a
                        // Unix time in seconds.
                        if (result.Length > 0)
                        {
                            UInt32 time_t = 0;
                            if (UInt32.TryParse(result.ToString(), out time_t))
                            {
                                localRDBMemTime = Time_ToDateTime(time_t);
                            }
                        }

                        // A reply equal to the stored time does nothing, so the tree is rebuilt
                        // only when the server time changes.
                        if (RDBMemTime != localRDBMemTime)
                        {
                            RDBMemTime = localRDBMemTime;

                            BuildResourceTree(ResourceTreeChanged);
                        }
                    }
                };

                getRDBMemTimeTask.Completed.Register(Queue, getRDBMemTimeCompletedCallback);
                getRDBMemTimeTask.Enqueue();
            }
        }

        /// <summary>
        /// Get SchedulingDiskTime.
        /// </summary>
        public virtual void CheckSchedulingDiskTime()
        {
            // Get the Scheduling Disk time from report of the currently selected cluster.
            //
            string cluster = this.Cluster;
            if (cluster != null)
            {
                StringBuilder resultString = new StringBuilder(255);
                
                CTAPICicodeTask getSchedulingDiskTimeTask = _ctapiBackgroundWorker.ExecuteCicode(new ServersCicodeFunctionDefinition(cluster, "Report", "SchedulingDiskTime"), 0, resultString, 255);

                TaskCallbackMethod<ITask> taskCompletedCallback = null;
                taskCompletedCallback = (completedTask) =>
                {
                    CTAPICicodeTask task = completedTask as CTAPICicodeTask;
                    task.Completed.Unregister(taskCompletedCallback);

                    DateTime time = new DateTime();
                    if (task.Result && resultString.Length > 0)
                    {
                        long r;
                        // The disk time reply is a file time read as UTC, unlike the RDB reply.
                        if (long.TryParse(resultString.ToString(), out r))
                        {
                            time = DateTime.FromFileTimeUtc(r);
                        }
                        else
                        {
                            // A non-empty reply that is not a number raises ConnectionLost. An
                            // empty or failed reply only resets the time to default without the
                            // event. The event is copied first so a concurrent unsubscribe cannot
                            // empty it between the check and the call.
                            var handle = ConnectionLost;
                            if (handle != null)
                                handle();
                        }
                    }

                    if (SchedulingDiskTime != time)
                    {
                        SchedulingDiskTime = time;
                    }
                };

                getSchedulingDiskTimeTask.Completed.Register(Queue, taskCompletedCallback);
                getSchedulingDiskTimeTask.Enqueue();
            }
        }

        /// <summary>
        /// Get RDB Memory Time which is updated with the latest timestamp when there are changes made in RESOURCE.DBF and SCHEDULE.DBF.
        /// </summary>
        /// <returns>System.DateTime</returns>
        public virtual DateTime GetRDBMemoryTime()
        {
            return RDBMemTime;
        }

        /// <summary>
        /// Get Scheduling Disk Time which is updated with the latest timestamp when there are changes made in SCHTOVR.DAT and RESTOVR.DAT.
        /// </summary>
        /// <returns>System.DateTime</returns>
        public virtual DateTime GetSchedulingDiskTime()
        {
            return SchedulingDiskTime;
        }
        #endregion
        #region Special days
        /// <summary>
        /// Load special day categories from scada.
        /// </summary>
        /// <param name="loaded">Loaded event handler</param>
        public void Load(LoadedEventHandler<SpecialDayCategory> loaded)
        {
            string cluster = this.Cluster;
            if (cluster != null)
            {
                string[] fields = new string[] { "NAME",
                                                 "ID",
                                               };

                string table = string.Format("Schedule_Special_Group");

                CTAPIGetTableTask getCategoriesTask = _ctapiBackgroundWorker.GetTable(table, "", cluster, fields);

                TaskCallbackMethod<ITask> getCategoriesCompletedCallback = null;
                getCategoriesCompletedCallback = BaseTask.SuppressOnCancel((completedTask) =>
                {
                    CTAPIGetTableTask task = completedTask as CTAPIGetTableTask;

                    if (!_disposed)
                    {
                        task.Completed.Unregister(getCategoriesCompletedCallback);

                        _unfinishedTasks.RemoveTask(task);
                        if (task.Result || CTAPIErrors.Win32ToCtError(task.Error) == CTAPIErrors.CT_ERROR.CT_ERROR_CANNOT_CONVERT_NAME)
                        {
                            List<SpecialDayCategory> categories = LoadCategories(task.Table);
                            if (loaded != null)
                            {
                                loaded.Invoke(categories);
                            }
                        }
                    }
                });

                getCategoriesTask.Completed.Register(Queue, getCategoriesCompletedCallback);

                _unfinishedTasks.AddTask(getCategoriesTask, getCategoriesCompletedCallback);
                getCategoriesTask.Enqueue();
            }
        }

        /// <summary>
        /// Load special days from scada.
        /// </summary>
        /// <param name="loaded">Loaded event handler</param>
        public void Load(LoadedEventHandler<SpecialDay> loaded)
        {
            string cluster = this.Cluster;
            if (cluster != null)
            {
                string[] fields = new string[] { "ID",
                                                 "NAME",
                                                 "DAY",
                                                 "GROUPNAME",
                                                 "GROUPID",
                                               };

                string table = string.Format("Schedule_SpecialItem");

                CTAPIGetTableTask getSpecialDaysTask = _ctapiBackgroundWorker.GetTable(table, "", cluster, fields);

                TaskCallbackMethod<ITask> getSpecialDaysCompletedCallback = null;
                getSpecialDaysCompletedCallback = BaseTask.SuppressOnCancel((completedTask) =>
                {
                    CTAPIGetTableTask task = completedTask as CTAPIGetTableTask;

                    if (!_disposed)
                    {
                        task.Completed.Unregister(getSpecialDaysCompletedCallback);

                        _unfinishedTasks.RemoveTask(task);
                        if (task.Result || CTAPIErrors.Win32ToCtError(task.Error) == CTAPIErrors.CT_ERROR.CT_ERROR_CANNOT_CONVERT_NAME)
                        {
                            List<SpecialDay> specialdays = LoadSpecialDays(task.Table);
                            if (loaded != null)
                            {
                                loaded.Invoke(specialdays);
                            }
                        }
                    }
                });

                getSpecialDaysTask.Completed.Register(Queue, getSpecialDaysCompletedCallback);

                _unfinishedTasks.AddTask(getSpecialDaysTask, getSpecialDaysCompletedCallback);
                getSpecialDaysTask.Enqueue();
            }
        }

        #endregion

        #region Private Methods for RetrieveInformationFromSCADA
        /// <summary>
        /// Builds the tree of resources from the list of records retrieved from scada.
        /// 
        /// This function scans through the string passed to each record in the list.
        /// It stops after every "." in the string and then creates or assigns the resource node.
        /// </summary>
        /// <param name="table">
        /// List of Records.
        /// </param> 
        private List<SchedulerResource> BuildResourcesTree(List<Record> table)
        {
            List<SchedulerResource> root = new List<SchedulerResource>();
            
            foreach (Record record in table)
            {
                
                IList<SchedulerResource> current = root;
                SchedulerResource equipment = null;
                if (record.Columns != null)
                {
                    string name = record.Columns[0];

                    // The name becomes null after its last segment, which ends the loop.
                    while (!string.IsNullOrEmpty(name))
                    {
                        string resourceName;

                        int index = name.IndexOf('.');
                        if (index != -1)
                        {
                            resourceName = name.Substring(0, index);
                            name = name.Substring(index + 1);
                        }
                        else
                        {
                            resourceName = name;
                            name = null;
                        }

                        // Segments are trimmed, and empty ones are skipped below, so "A..B" and
                        // "A. B" end in the same node as "A.B".
                        resourceName = resourceName.Trim();

                        if (!string.IsNullOrEmpty(resourceName))
                        {
                            bool found = false;
                            foreach (SchedulerResource existing in current)
                            {
                                // Matching ignores case, and the first spelling seen is the one
                                // kept.
                                if (string.Compare(existing.Name, resourceName, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    found = true;
                                    equipment = existing;
                                    current = existing.Children;
                                    break;
                                }
                            }

                            if (!found)
                            {
                                // A top-level node gets a null parent because equipment is null
                                // until the first segment is placed.
                                SchedulerResource resource = new SchedulerResource(this, equipment, resourceName);
                                current.Add(resource);
                                current = resource.Children;
                                equipment = resource;
                                // A node created on the way down starts as virtual, meaning it
                                // only groups children.
                                resource.IsVirtual = true;
                            }
                        }
                    }

                    if (equipment != null)
                    {
                        // Only the node for the full name is marked real, even if an earlier
                        // record created it as a parent. Records "Plant.Line1" then "Plant" give
                        // one real "Plant" with a virtual-free child "Line1", in either order. A
                        // blank or all-dots name leaves equipment null and changes nothing.
                        equipment.IsVirtual = false;
                    }
                }
            }

            return root;
        }

        /// <summary>
        /// Builds the schedules list from the list of records retrieved from scada.
        /// </summary>
        /// <param name="table">
        /// Data from scada.
        /// </param> 
        private SchedulerResourceAppointments LoadSchedules(List<Record> table)
        {
            SchedulerResourceAppointments schedules = null;

            foreach (Record record in table)
            {
                if (record.Columns != null)
                {
                    // Column indexes follow the order of the fields array in the public
                    // LoadSchedules; reordering either one means changing both.
                    int recId = Convert.ToInt32(record.Columns[0]);
                    string resourceFullName = record.Columns[1];
                    string state = record.Columns[2];
                    DateTime start = DateTime.FromFileTime(Convert.ToInt64(record.Columns[3]));
                    // The occurrence start is pushed forward to the end of a skipped hour, and the
                    // occurrence end below is pulled back to its beginning. Start and end
                    // themselves are used as read.
                    DateTime occurrenceStart = DaylightSavingsStartAdjustTime(DateTime.FromFileTime(Convert.ToInt64(record.Columns[4])), DaylightTimeAdjust.AdjustToEnd);
                    DateTime end = DateTime.FromFileTime(Convert.ToInt64(record.Columns[5]));
                    DateTime occurrenceEnd = DaylightSavingsStartAdjustTime(DateTime.FromFileTime(Convert.ToInt64(record.Columns[6])), DaylightTimeAdjust.AdjustToStart);
                    string description = record.Columns[7];

                    // Recurrence fields
                    SchedulerResourceAppointment scheduleEntry;
                    int recurrenceId = Convert.ToInt32(record.Columns[8]);
                    // Frequency 0 and -1 both mean a one-off entry. Any other value is cast
                    // directly to RecurrenceFrequency.
                    if (recurrenceId != -1 && 
                        recurrenceId != 0)
                    {
                        int interval = Convert.ToInt32(record.Columns[9]);
                        int firstDayOfWeek = Convert.ToInt32(record.Columns[10]);
                        int dayOfWeekMask = Convert.ToInt32(record.Columns[11]);    //days of week mask
                        // -1 means no occurrence limit and becomes null.
                        int? maximumOccurrenceCount = Convert.ToInt32(record.Columns[12]); //-1 or null for unlimited
                        if (maximumOccurrenceCount == -1 || !maximumOccurrenceCount.HasValue)
                        {
                            maximumOccurrenceCount = null;
                        }

                        DateTime? recursUntil = null;    //null for unlimited
                        // -1 means the recurrence has no end date.
                        if (Convert.ToInt64(record.Columns[13]) != -1)
                        {
                            recursUntil = DateTime.FromFileTime(Convert.ToInt64(record.Columns[13]));
                        }

                        int dayOrdinal = Convert.ToInt32(record.Columns[14]);
                        // -1 for day of month or month of year becomes null, meaning not
                        // specified.
                        int? dayOfMonth = Convert.ToInt32(record.Columns[15]); //-1 or null for day not specified
                        if (dayOfMonth == -1 || !dayOfMonth.HasValue)
                        {
                            dayOfMonth = null;
                        }
                        int? monthOfYear = Convert.ToInt32(record.Columns[16]);  //-1 or null for month not specified
                        if (monthOfYear == -1 || !monthOfYear.HasValue)
                        {
                            monthOfYear = null;
                        }

                        int specialDaysIncluded = Convert.ToInt32(record.Columns[17]);
                        string specialDaysCategories = record.Columns[18];
                        if (specialDaysCategories == null)
                        {
                            // A null category list becomes an empty string so the recurrence
                            // always gets a string.
                            specialDaysCategories = "";
                        }

                        ScheduleEntryRecurrenceData recurrence = new ScheduleEntryRecurrenceData((ScheduleEntryRecurrenceData.RecurrenceFrequency)recurrenceId, interval, (DayOfWeek)firstDayOfWeek, (ScheduleEntryRecurrenceData.RecurrenceDays)dayOfWeekMask, maximumOccurrenceCount, recursUntil, dayOrdinal, dayOfMonth, monthOfYear, (ScheduleEntryRecurrenceData.RecurrenceSpecialDaysIncluded)specialDaysIncluded, specialDaysCategories);
                        scheduleEntry = new SchedulerResourceAppointment(resourceFullName, state, start, occurrenceStart, end, occurrenceEnd, description, recurrence, recId);
                    }
                    else
                    {
                        scheduleEntry = new SchedulerResourceAppointment(resourceFullName, state, start, occurrenceStart, end, occurrenceEnd, description, recId);
                    }

                    // The collection is named after the first row's resource. When no row has
                    // columns, null is returned and passed to the completed handler as it is.
                    if (schedules == null)
                    {
                        schedules = new SchedulerResourceAppointments(resourceFullName);
                    }

                    schedules.Schedules.Add(scheduleEntry);
                }
            }

            return schedules;
        }

        /// <summary>
        /// Builds the schedules list from the list of records retrieved from scada.
        /// </summary>
        /// <param name="table">
        /// Data from scada.
        /// </param> 
        private SchedulerResourceAppointments LoadRuntimeSchedules(List<Record> table)
        {
            SchedulerResourceAppointments schedules = null;

            int id = 0; //id is just sequential since there are no ids in scada
            foreach (Record record in table)
            {
                if (record.Columns != null)
                {
                    // Indexes follow the fields array in LoadRuntimeSchedules; index 4 (INHERITED)
                    // is not read.
                    string resourceFullName = record.Columns[0];
                    string state = record.Columns[1];
                    // Same daylight-saving rule as for planned schedules: the start moves to the
                    // end of a skipped hour and the end moves to its beginning.
                    DateTime occurrenceStart = DaylightSavingsStartAdjustTime(DateTime.FromFileTime(Convert.ToInt64(record.Columns[2])), DaylightTimeAdjust.AdjustToEnd);
                    DateTime occurrenceEnd = DaylightSavingsStartAdjustTime(DateTime.FromFileTime(Convert.ToInt64(record.Columns[3])), DaylightTimeAdjust.AdjustToStart);
                    string description = record.Columns[5];
                    SchedulerResourceAppointment scheduleEntry = new SchedulerResourceAppointment(resourceFullName, state, occurrenceStart, occurrenceEnd, false, id, description);

                    if (schedules == null)
                    {
                        schedules = new SchedulerResourceAppointments(resourceFullName);
                    }

                    schedules.Schedules.Add(scheduleEntry);
                }

                // The counter advances for every record, including rows skipped for null columns,
                // so an id equals the row's position in the table.
                id++;
            }

            return schedules;
        }

        /// <summary>
        /// Builds the special day categories list from the list of records retrieved from scada.
        /// </summary>
        /// <param name="table">
        /// Data from scada.
        /// </param> 
        private List<SpecialDayCategory> LoadCategories(List<Record> table)
        {
            List<SpecialDayCategory> categories = new List<SpecialDayCategory>();

            foreach (Record record in table)
            {
                // Indexes follow the fields order NAME, ID in the categories Load.
                SpecialDayCategory category = new SpecialDayCategory()
                {
                    Name = record.Columns[0],
                    Id = Convert.ToInt32(record.Columns[1])
                };

                categories.Add(category);
            }

            return categories;
        }

        /// <summary>
        /// Add a new schedule recurrence rule to scada.
        /// </summary>
        /// <param name="scheduleEntry">
        /// New schedule.
        /// </param> 
        /// <param name="completedEventHandler">
        /// Schedule operation completed handler.
        /// </param> 
        private void AddRecurrenceToSchedule(SchedulerResourceAppointment scheduleEntry, ScheduleOperationsCompletedEventHandler completedEventHandler)
        {
            string cluster = this.Cluster;
            if (cluster != null)
            {
                StringBuilder resultString = new StringBuilder(255);
                
                CTAPICicodeTask addRecurrenceTask = _ctapiBackgroundWorker.ExecuteCicode(new SchedulesCicodeFunctionDefinition(cluster, scheduleEntry.Id, (int)(scheduleEntry.Recurrence.Frequency), scheduleEntry.Recurrence.Interval, (int)scheduleEntry.Recurrence.FirstDayOfWeek, (int)scheduleEntry.Recurrence.DaysOfWeekMask, scheduleEntry.Recurrence.MaxOccurrences, scheduleEntry.Recurrence.RecursUntil, scheduleEntry.Recurrence.DayOrdinal, scheduleEntry.Recurrence.DayOfMonth, scheduleEntry.Recurrence.MonthOfYear, (int)(scheduleEntry.Recurrence.SpecialDaysIncluded), scheduleEntry.Recurrence.SpecialDaysCategories), 0, resultString, 255);

                TaskCallbackMethod<ITask> addRecurrenceToScheduleCompletedCallback = null;
                addRecurrenceToScheduleCompletedCallback = (completedTask) =>
                {
                    if (!_disposed)
                    {
                        CTAPICicodeTask task = completedTask as CTAPICicodeTask;
                        task.Completed.Unregister(addRecurrenceToScheduleCompletedCallback);
                        if (task.Result)
                        {
                            if (completedEventHandler != null)
                                completedEventHandler.Invoke();
                        }
                    }
                };

                addRecurrenceTask.Completed.Register(Queue, addRecurrenceToScheduleCompletedCallback);
                addRecurrenceTask.Enqueue();
            }
        }

        public enum DaylightTimeAdjust
        {
            AdjustToStart,
            AdjustToEnd,
        }

        /// <summary>
        /// Returns Start of DST if time is exactly between Start of DST and End of DST.
        /// </summary>
        /// <param name="time">
        /// Event time.
        /// </param>
        /// <param name="adjust">
        /// Adjust to start or end.
        /// </param>
        private static DateTime DaylightSavingsStartAdjustTime(DateTime time, DaylightTimeAdjust adjust)
        {
            // in Daylight Savings
            DateTime localTime = time;
            TimeZone currentTimeZone = TimeZone.CurrentTimeZone;
            // The change dates come from this machine's local time zone for the year of the given
            // time, not from the cluster's zone.
            DaylightTime current = currentTimeZone.GetDaylightChanges(time.Year);
            // dstEnd holds current.Start and dstStart holds current.Start plus the delta; the
            // comparison below relies on exactly these two values.
            DateTime dstEnd = current.Start;
            DateTime dstStart = current.Start.Add(current.Delta);
            // The window runs from the daylight-saving change to that change plus its delta, with
            // both ends included. That is the local hour skipped when clocks go forward, and only
            // a time inside it is moved. With a change at 02:00 and a one-hour delta, 02:30
            // becomes 02:00 for AdjustToStart and 03:00 for AdjustToEnd, while 01:59 and 03:01
            // come back unchanged.
            if (time >= dstEnd && time <= dstStart)
            {
                if (adjust == DaylightTimeAdjust.AdjustToStart)
                {
                    localTime = dstEnd;
                }
                else
                {
                    localTime = dstStart;
                }
            }

            return localTime;
        }

        /// <summary>
        /// Builds the special days list from the list of records retrieved from scada.
        /// </summary>
        /// <param name="table">
        /// Data from scada.
        /// </param> 
        private List<SpecialDay> LoadSpecialDays(List<Record> table)
        {
            List<SpecialDay> specialDays = new List<SpecialDay>();

            foreach (Record record in table)
            {
                // Indexes follow the fields order in the special days Load; GROUPID is not read,
                // and DAY is turned into local time.
                SpecialDay ce = new SpecialDay()
                {
                    Id = Convert.ToInt32(record.Columns[0]),
                    Name = record.Columns[1],
                    Day = DateTime.FromFileTime(Convert.ToInt64(record.Columns[2])),
                    CategoryName = record.Columns[3]
                };

                specialDays.Add(ce);
            }

            return specialDays;
        }
        #endregion
    }

}
