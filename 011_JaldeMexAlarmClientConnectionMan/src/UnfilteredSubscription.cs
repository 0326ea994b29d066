/*
 * Bridges one OPC Alarms & Events server subscription into an alarm tag cache and raises
 * subscription-changed events for clients. A connection arrives through the Connection setter,
 * which queues UpdateConnection; CreateSubscription builds the server subscription, limits it to
 * tracking and condition events and records, per category, which attributes the server returns.
 * Incoming notifications are moved onto the task queue, translated into named fields by
 * TranslateEventNotification, fed to the cache, and the cache's changed and removed rows are
 * raised through OnSubscriptionChanged. Enable and Disable query the cache through a filter and
 * send the matching tags to the connection. Nearly all work runs as tasks on TaskQueue and checks
 * _isValid, which ReleaseTasks clears.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    #region Using Directives

    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using Torleren.Platform.Logging;
    using Opc.Ae;

    #endregion

    /// <summary>
    /// Client-connection-manager <see cref="Opc.Ae.ISubscription"/> implementation.
    /// </summary>
    internal class UnfilteredSubscription : BaseSubscription
    {
        #region Field Variables

        /// <summary>
        /// Written only by UpdateConnection on the task queue and set back to null by ReleaseTasks;
        /// Enable, Disable and refresh do nothing while it is null.
        /// </summary>
        OpcAeConnection _connection;

        /// <summary>
        /// Stays null until CreateSubscription succeeds, and is set back to null when creation
        /// throws or the subscription is released.
        /// </summary>
        Opc.Ae.ISubscription _subscription;

        /// <summary>
        /// Receives the caller's filter in BeginFilterAlarmTagCache and is then handed to the cache
        /// query; it is set to null on release.
        /// </summary>
        IDataAccessFilterEngine _filterEngine;

        /// <summary>
        /// Stays null until AttachCache runs; while it is null, server notifications are dropped
        /// and Enable and Disable return nothing.
        /// </summary>
        IAlarmTagCache _alarmTagCache;

        /// <summary>
        /// Becomes the prefix of the TAGEX field, joined to the event source with a dot.
        /// </summary>
        private readonly string _clusterName;

        // A dictionary for quick lookup of the attribute definitions for a category
        private Dictionary<int, List<Opc.Ae.Attribute>> _categoryToAttributeDef;

        /// <summary>
        /// Keys are the field names put on translated events; values are the server attribute
        /// names. The case-insensitive comparer affects key lookups only, while Values.Contains and
        /// the value comparison in TranslateEventNotification compare the server names exactly.
        /// </summary>
        private static readonly Dictionary<string, string> _translationDictionary = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
                                                                                        {
                                                                                            {"RECNO", "Id"},
                                                                                            {"RECEIPTTIME", "ReceiptTime"},
                                                                                            {"ALARMLASTUPDATETIME", "AlarmLastUpdateTime"},
                                                                                            { "STATENUMERIC", "StateNumeric"}, 
                                                                                            {"STATEDESC", "CurrentStateDesc"}, 
                                                                                            {"OLDSTATEDESC", "OldStateDesc"},  
                                                                                            {"ACKTIME", "AckTime"}, 
                                                                                            {"OFFTIME", "OffTime"}, 
                                                                                            {"DELTATIME", "DeltaTime"}, 
                                                                                            {"VALUE", "Value"}, 
                                                                                            {"SETPOINT", "Setpoint"}, 
                                                                                            {"RECORDTIME","DisplayTime"}, 
                                                                                            {"TYPENUM", "TypeNum"}, 
                                                                                            {"DESCRIPTION", "Description"},
                                                                                            {"USERLOCATION","UserLocation"},
                                                                                            {"QUALITYNUMERIC","Quality"}
                                                                                        };

        #endregion

        #region Properties

        internal OpcAeConnection Connection
        {
            get { return _connection; }
            // The setter does not change the field at once: it queues UpdateConnection with the
            // new value, so a read right after setting can still return the previous connection
            // until the queue has run that task.
            set { new Task<OpcAeConnection>(value, TaskQueue, UpdateConnection).Enqueue(); }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// A cache is not given here; AttachCache must run before events are processed or Enable
        /// and Disable can return a result.
        /// </summary>
        public UnfilteredSubscription(IDataAccessFilterEngine filterEngine, ITaskQueue taskQueue, string clusterName)
            : base(taskQueue)
        {
            _filterEngine = filterEngine;
            _clusterName = clusterName;

            _connection = null;
            _subscription = null;

            _categoryToAttributeDef = new Dictionary<int, List<Opc.Ae.Attribute>>();

            // Marks the subscription live; every queued task and callback tests this flag and
            // returns early once ReleaseTasks has cleared it.
            _isValid = true;
        }

        #endregion

        #region IAlarmSubscription Members

        public virtual void AttachCache(IAlarmTagCache cache)
        {
            // Defers the attach to the task queue so it is ordered with the other tasks that read
            // the cache field; it is skipped if the subscription has been released before the task
            // runs.
            TaskQueue.Enqueue(new Task(task => { if (_isValid) AttachCache(task, cache); }));
        }

        protected virtual void AttachCache(ITask task, IAlarmTagCache cache)
        {
            // The previous cache is detached first so its ConfigUpdated handler does not keep
            // firing into this object; passing null therefore only detaches.
            DetachCache(task);

            _alarmTagCache = cache;

            if (_alarmTagCache != null)
            {
                // Cache configuration changes are delivered on this object's task queue, matching
                // where the rest of the state is touched.
                _alarmTagCache.ConfigUpdated.Register(TaskQueue, _alarmTagCache_ConfigUpdated);
            }
        }

        protected virtual void DetachCache(ITask detachTask)
        {
            // After release nothing is unregistered, which is why ReleaseTasks calls this before
            // clearing _isValid.
            if (!_isValid) return;

            if (_alarmTagCache != null)
            {
                _alarmTagCache.ConfigUpdated.Unregister(_alarmTagCache_ConfigUpdated);

                _alarmTagCache = null;
            }
        }

        private void _alarmTagCache_ConfigUpdated(ConfigUpdatedEventArgs args)
        {
            if (!_isValid) return;

            // Build argument.
            SubscriptionEventArgs eventArgs = new SubscriptionEventArgs
            {
                UpdatedEvents = args.NewRows,
                RemovedEvents = args.RemovedRows
            };

            // A configuration refresh from the cache is reported as a complete refresh; any other
            // change is reported as an ordinary update.
            if (args.IsRefresh)
            {
                eventArgs.NotifyType = SubscriptionEventNotifyType.EndOfRefresh;
            }
            else
            {
                eventArgs.NotifyType = SubscriptionEventNotifyType.Update;
            }

            OnSubscriptionChanged(eventArgs);
        }

        public virtual ITask<CommandStatus> Disable(IAlarmFilter filter)
        {
            // Returns null, not a task, when released or before a connection has been set; callers
            // must handle that.
            if (_isValid && _connection != null)
            {
                return new IterativeTask<CommandStatus>(TaskQueue,
                    task => DisableTasks(filter, task));
            }

            return null;
        }

        public virtual ITask<CommandStatus> Enable(IAlarmFilter filter)
        {
            // Same rule as Disable: null when released or with no connection, otherwise an
            // iterative task running EnableTasks.
            if(_isValid && _connection != null)
            {
                return new IterativeTask<CommandStatus>(TaskQueue, 
                    task => EnableTasks(filter, task));
            }
            return null;
        }

        #endregion

        #region Package Internals

        internal ITask CreateSubscription()
        {
            // Returns a task bound to the queue that runs the private overload; it builds a
            // subscription only when a connection exists and none is present yet.
            return new Task(TaskQueue, CreateSubscription);
        }

        internal ITask RecreateSubscription()
        {
            return new Task(TaskQueue,
                                     task =>
                                         {
                                             // Does nothing when no subscription exists, so this
                                             // rebuilds an existing subscription but never creates
                                             // the first one.
                                             if (!_isValid || _subscription == null) return;

                                             ReleaseSubscription();
                                             CreateSubscription(task);
                                         });
        }

        #endregion
        #region Methods

        protected override IEnumerator<ITask> ReleaseTasks(ITask task)
        {
            if (_isValid)
            {
                // The cache is detached while the subscription is still valid, as DetachCache
                // does nothing after release.
                DetachCache(task);

                // The subscription is then marked invalid, so queued tasks and callbacks that run
                // later return early.
                _isValid = false;
                _connection = null;

                // The handler is removed before Dispose so the released server subscription no
                // longer calls into this object.
                if (_subscription != null)
                {
                    _subscription.EventChanged -= EventChangedEventHandler;
                    _subscription.Dispose();
                    _subscription = null;
                }

                if (_categoryToAttributeDef != null)
                {
                    _categoryToAttributeDef.Clear();
                    _categoryToAttributeDef = null;
                }

                _filterEngine = null;
            }

            yield break;
        }

        protected override IEnumerator<ITask> SetFilterTasks(ITask<AlarmError> task,IAlarmFilter filter)
        {
            // Filters cannot be set through this subscription: the result is always reported as
            // server busy, and filtering is done instead through the cache query in Enable and
            // Disable.
            task.Prop1 = AlarmError.ServerBusy;
            yield break;
        }

        protected virtual IEnumerator<ITask> DisableTasks(IAlarmFilter filter, ITask<CommandStatus> task)
        {
            if (!_isValid)
            { 
                task.Prop1 = CommandStatus.Unknown; 
                yield break;
            }

            // A null query task means the subscription is released, no cache is attached or the
            // filter engine rejected the filter; in that case Prop1 is left as it was.
            ITask<QueryEventTaskCompletedArgs> beginFilterAlarmTagCacheTask = BeginFilterAlarmTagCache(filter);
            if (beginFilterAlarmTagCacheTask != null)
            {
                yield return beginFilterAlarmTagCacheTask;

                // The query runs asynchronously, so validity is checked again after it completes,
                // because ReleaseTasks may have run meanwhile.
                if (!_isValid || beginFilterAlarmTagCacheTask.Prop1 == null)
                {
                    task.Prop1 = CommandStatus.Unknown;
                    yield break;
                }

                // Success; disable.
                task.Prop1 = Disable(beginFilterAlarmTagCacheTask.Prop1.QueryResult);
            }
        }

        /// <summary>
        /// Sends only tags that are not disabled yet. For three matching rows of which two already
        /// have DISABLED true, one tag is sent; if all were disabled the result is RedundantCommand
        /// and the connection is not called.
        /// </summary>
        private CommandStatus Disable(DataTable table)
        {
            CommandStatus status = CommandStatus.Unknown;
            if (_connection != null && table != null)
            {
                DataTable temp = table;

                List<string> alarmTag = new List<string>();

                // Each row must carry a bool DISABLED column and a string TAG column, as the
                // direct casts require.
                foreach (DataRow dr in temp.Rows)
                {
                    if (!((bool)dr["DISABLED"]))
                    {
                        string newTableValue = (string)dr["TAG"];
                        alarmTag.Add(newTableValue);
                    }
                }
                
                if(alarmTag.Count>0)
                    status = _connection.Disable(alarmTag);
                else
                {
                    status = CommandStatus.RedundantCommand;
                }
                
                // The query result is disposed here, so the caller must not use the table after
                // this call.
                temp.Dispose();
            }
            return status;
        }

        /// <summary>
        /// Mirror of Disable: collects only rows whose DISABLED is true, sends them to the
        /// connection, returns RedundantCommand when none match and disposes the table.
        /// </summary>
        private CommandStatus Enable(DataTable table)
        {
            CommandStatus status = CommandStatus.Unknown;
            if (_connection != null && table != null )
            {
                List<string> alarmtag = new List<string>();
                
                DataTable temp = table;

                foreach (DataRow dr in temp.Rows)
                {
                    if ((bool)dr["DISABLED"])
                    {
                        string newtablevalue = (string)dr["TAG"];
                        alarmtag.Add(newtablevalue);
                    }
                }

                if(alarmtag.Count>0)
                    status = _connection.Enable(alarmtag);
                else
                {
                    status = CommandStatus.RedundantCommand;
                }

                //use dispose instead of clear to avoid any memory problems 

                temp.Dispose();

            }
            return status;
        }

        protected virtual IEnumerator<ITask> EnableTasks(IAlarmFilter filter, ITask<CommandStatus> task)
        {
            if (!_isValid)
            {
                task.Prop1 = CommandStatus.Unknown;
                yield break;
            }

            ITask<QueryEventTaskCompletedArgs> beginFilterAlarmTagCacheTask = BeginFilterAlarmTagCache(filter);
            if (beginFilterAlarmTagCacheTask != null)
            {
                yield return beginFilterAlarmTagCacheTask;

                // Validity is checked again after the asynchronous cache query, for the same
                // reason as in DisableTasks.
                if (!_isValid || beginFilterAlarmTagCacheTask.Prop1 == null)
                {
                    task.Prop1 = CommandStatus.Unknown;
                    yield break;
                }

                // Success; enable.
                task.Prop1 = Enable(beginFilterAlarmTagCacheTask.Prop1.QueryResult);
            }
        }

        private void CreateSubscription(ITask t)
        {
            if (!_isValid) return;
            // Creation happens only with a connection and no existing subscription, so a second
            // call is a no-op.
            if (_connection != null && _subscription == null)
            {
                _subscription =_connection.CreateSubscription();

                if(_subscription!=null)
                {
                                    
               try
               {
                // Event types are combined as flags, so only tracking and condition events are
                // requested.
                SubscriptionFilters filters = new SubscriptionFilters
                                                    {
                                                        EventTypes = (int)(EventType.Tracking | EventType.Condition)
                                                    };
                // Let the servers filter too to boost performance.
                _subscription.SetFilters(filters);
                                        
                                    List<Category> categorys =_connection.GetCategories();
                               
                              
                                if (categorys !=null)
                                {
                                    foreach (Category ec in categorys)
                                
                                    {
                                        // Keeps only the category's attributes whose name is one
                                        // of the translation values, and stores them per category
                                        // ID for later translation.
                                        List<Opc.Ae.Attribute> attributes = _connection.GetAttributes(ec.ID).Where(a => _translationDictionary.Values.Contains(a.Name)).ToList();
                                        _categoryToAttributeDef[ec.ID] = attributes;
                                    
                                        IEnumerable<int> attValues = attributes.Select(a => a.ID);
                 
                                        // Asks the server to return exactly these attribute IDs,
                                        // in this list order; TranslateEventNotification pairs
                                        // returned values with this stored list by index.
                                        _subscription.SelectReturnedAttributes(ec.ID, attValues.ToArray());
                                    }
                                }
                                // The handler is attached last, after filters and attribute
                                // selections are in place, so no notification is handled with an
                                // incomplete category map.
                                _subscription.EventChanged += EventChangedEventHandler;
                            }
                            catch (Exception e)
                            {
                                // On failure the partly built category map is discarded and the
                                // subscription reference dropped, so a later CreateSubscription
                                // can try again.
                                _categoryToAttributeDef.Clear();
                                _subscription = null;
                                Logger.Write("Exception", "Error creating subscription", 0, TraceEventType.Warning, "ConnectionManager", new object[] { e.ToString() });

                                // We weren't expecting that.
                                if (!(e is Opc.NotConnectedException
                                    || e is Opc.ResultIDException
                                    || e is COMException))
                                {
                                    // Not-connected, result-ID and COM errors are logged and
                                    // absorbed; any other exception propagates to the caller of
                                    // the task.
                                    throw;
                                }
                            }
                }
            }
        }

        /// <summary>
        /// Returns true only when a subscription existed and was disposed; UpdateConnection uses
        /// this to rebuild only a subscription that was already there. The category map is cleared
        /// either way while valid.
        /// </summary>
        private bool ReleaseSubscription()
        {
            bool released = false;

            if (_isValid)
            {
                if (_subscription != null)
                {
                    _subscription.EventChanged -= EventChangedEventHandler;
                    _subscription.Dispose();
                    _subscription = null;

                    released = true;
                }

                _categoryToAttributeDef.Clear();
            }

            return released;
        }

        private void EventChangedEventHandler(EventNotification[] notifications, bool refresh, bool lastRefresh)
        {
            if (!_isValid) return;

            // The server callback only queues the real handling, so the cache and fields are
            // touched on the task queue rather than inside the callback.
            TaskQueue.Enqueue(new Task(t => EventChangedEventHandler(t, notifications, refresh, lastRefresh)));
        }

        private void EventChangedEventHandler(ITask task, EventNotification[] notifications, bool refresh, bool lastRefresh)
        {
            // Each guard repeats a check because the subscription may have been released,
            // recreated without success or left without a cache between the callback and this
            // task.
            if (!_isValid) return;
            if (_subscription == null) return;
            if (_alarmTagCache == null) return;
            if (Logger.ShouldLog(0, TraceEventType.Verbose, "ConnectionManager"))
            {
                foreach (EventNotification n in notifications)
                {
                    Logger.Write("OPCAE EventChanged", string.Format("EventType: {0}, SourceID: {1}, NewState: {2}, Message: {3}.", n.EventType, n.SourceID, n.NewState, n.Message), 0, TraceEventType.Verbose, "ConnectionManager");
                }
            }

            // Transform OPC event into subscription event.
            List<SubscriptionEventInfo> newEvents = new List<SubscriptionEventInfo>();
			// Each notification is translated separately; a notification that cannot be translated
			// becomes null.
			newEvents.AddRange(Array.ConvertAll(notifications, TranslateEventNotification));

            // Remove null events, most unknown event types.
            newEvents.RemoveAll(eventInfo => eventInfo == null);

            if (_alarmTagCache != null)
            {
                // The cache merges the events and reports which of its rows changed or were
                // removed.
                ITask<ProcessOpcEventTaskCompletedArgs> processOpcEventTask = _alarmTagCache.ProcessOpcEvent(newEvents.ToArray());
                if (processOpcEventTask != null)
                {
                    // The completion handler is registered before the task is enqueued, so it is
                    // in place before the task can run.
                    processOpcEventTask.Completed.Register(TaskQueue, t =>
                        {
                            if (_isValid && 
                                processOpcEventTask.Prop1 != null)
                            {
                                // Do not send subscription event if cache is not relevant.
                                if (processOpcEventTask.Prop1.ChangedRows.Rows.Count == 0
                                && processOpcEventTask.Prop1.RemovedRows.Rows.Count == 0)
                                {
                                    // Events that change nothing in the cache raise no
                                    // subscription event.
                                    return;
                                }

                                // Build argument.
                                SubscriptionEventArgs eventArgs = new SubscriptionEventArgs
                                {
                                    UpdatedEvents = processOpcEventTask.Prop1.ChangedRows.AsEnumerable(),
                                    RemovedEvents = processOpcEventTask.Prop1.RemovedRows.AsEnumerable()
                                };

                                // A refresh batch is reported as incremental until the server
                                // marks the last batch, which is reported as end of refresh;
                                // normal notifications are updates.
                                if (refresh)
                                {
                                    eventArgs.NotifyType = lastRefresh
                                                               ? SubscriptionEventNotifyType.EndOfRefresh
                                                               : SubscriptionEventNotifyType.IncrementalRefresh;
                                }
                                else
                                {

                                    eventArgs.NotifyType = SubscriptionEventNotifyType.Update;
                                }

                                OnSubscriptionChanged(eventArgs);
                            }
                        });
                    processOpcEventTask.Enqueue();
                }
            }
        }

        /// <summary>
        /// Translate incoming events to TorlerenAlarm-centric fields and values.
        /// </summary>
        /// <param name="notification">OPC A&amp;E event notification.</param>
        /// <returns>Returns generic subscription event info. Returns null for unknown event types.</returns>
        private SubscriptionEventInfo TranslateEventNotification(EventNotification notification)
        {
            // Builds a name-to-value map keyed by the dictionary's keys, then adds derived fields.
            // Events without RECNO, and non-tracking events without TYPENUM, yield null and are
            // removed by the caller.
            var translatedAttributes = new Dictionary<string, object>();

            List<Opc.Ae.Attribute> attributeDefinitions;
            // Translate the incoming attributes into something we can understand
            if (_categoryToAttributeDef.TryGetValue(notification.EventCategory, out attributeDefinitions))
            {
                // The returned values are matched by position with the attribute list stored for
                // the event's category.
                for (int i = 0; i < notification.Attributes.Count; i++)
                {
                    // Reverse lookup from server attribute name to field name, e.g. an attribute
                    // named StateNumeric yields the field STATENUMERIC.
                    IEnumerable<string> translatedNames = _translationDictionary.AsEnumerable().Where(kvp => kvp.Value == attributeDefinitions[i].Name).Select(kvp => kvp.Key);
                    foreach (string translatedName in translatedNames)
                    {
                        translatedAttributes.Add(translatedName, notification.Attributes[i]);

                        // Compatibility with Pelnovik.
                        if (translatedName == "STATENUMERIC")
                        {
						// A null or DBNull state is treated as 0; otherwise the boxed value must
						// be a short for the cast to succeed.
						short stateNum = notification.Attributes[i] != null && notification.Attributes[i] != DBNull.Value ? (short) notification.Attributes[i]: (short) 0;

                            // Keeps only the low four bits, e.g. a state of 0x23 gives STATEBITS
                            // 0x03.
                            stateNum = (short) (stateNum & 0x0f);
                            translatedAttributes.Add("STATEBITS", stateNum);
                        }
                    }
                }
            }

            // RECNO becomes the event id and is required; its boxed value must be an int.
            int id;
            // Fail if !(have A&E unique id).
            if (translatedAttributes.TryGetValue("RECNO", out object temp) && temp != DBNull.Value)
            {
                id = (int)temp;
            }
            else
            {
                return null;
            }

            short typenum = -1; //Adding workaround to solve the issue where the TYPENUM may not be always the part of event notification
                                //Also for tracking event type TYPENUM is not reqd as it has only one type

            if (notification.EventType == EventType.Tracking)
            {
                // Tracking events take RECORDTIME from the notification time in UTC and keep a
                // typenum of -1; other events need a non-null TYPENUM or are dropped.
                translatedAttributes.Add("RECORDTIME", notification.Time.ToUniversalTime());
            }
			else if (translatedAttributes.TryGetValue("TYPENUM", out object temp1) && temp1 != null && temp1 != DBNull.Value)
            {
                typenum = (short)temp1;
            }
            else
            {
                return null;
            }

            translatedAttributes.Add("MESSAGE", notification.Message);
            translatedAttributes.Add("SOURCE", notification.SourceID);
            // For a cluster named North and a source Pump1 this gives North.Pump1.
            translatedAttributes.Add("TAGEX", _clusterName+"."+notification.SourceID);
            translatedAttributes.Add("USERNAME", notification.ActorID);

            switch (notification.EventType)
            {
                case EventType.Condition:
                    // Condition state is decoded from NewState bits: with NewState 6, ACKNOWLEDGED
                    // and ACTIVE are true and, since bit 1 is clear, DISABLED is true.
                    translatedAttributes.Add("ACTIVETIME", notification.ActiveTime.ToUniversalTime());
                    translatedAttributes.Add("EVENTCOOKIE", notification.Cookie);
                    translatedAttributes.Add("ACKNOWLEDGED", ((notification.NewState & 4) != 0));
                    translatedAttributes.Add("ACTIVE", ((notification.NewState & 2) != 0));
                    translatedAttributes.Add("DISABLED", ((notification.NewState & 1) == 0));
                    break;
                case EventType.Tracking:
                    break;
                default:
                    // Other event types are only logged; the event is still returned with its
                    // common fields.
                    Logger.Write("Error", string.Format("The event type {0} is not handled properly", notification.EventType), 0, TraceEventType.Error, "ConnectionManager");
                    break;
            }

            // The attributes are passed as an array of key-value pairs.
            return new SubscriptionEventInfo(id, typenum, notification.EventType, notification.Message, translatedAttributes.ToArray());
        }

        /// <summary>
        /// OPC event argument.
        /// </summary>
        private class OPCEventArg : EventArgs
        {
            /// <summary>
            /// In a refresh set.
            /// </summary>
            public bool Refresh { get; private set; }

            /// <summary>
            /// In last set of events for a refresh.
            /// </summary>
            public bool Last { get; private set; }

            /// <summary>
            /// Refresh list.
            /// </summary>
            public List<EventNotification> Notification { get; private set; }


            /// <summary>
            /// Copies the notifications with all non-condition events first and condition events
            /// after, each group keeping its incoming order.
            /// </summary>
            public OPCEventArg(EventNotification[] notifications, bool refresh, bool last)
            {
                Last = last;
                Refresh = refresh;
                Notification = new List<EventNotification>();
                foreach(EventNotification n in notifications)
                {
                    if(n.EventType!= EventType.Condition)
                    {
                        Notification.Add(n);
                    }
                }
                foreach (EventNotification n in notifications)
                {
                    if (n.EventType == EventType.Condition)
                    {
                        Notification.Add(n);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the task queue from the Connection setter. A subscription is rebuilt on the new
        /// connection only if one existed; otherwise the connection is stored and
        /// CreateSubscription must be run to create one.
        /// </summary>
        private void UpdateConnection(Task<OpcAeConnection> task)
        {
            if (!_isValid) return;
            
            _connection = task.Prop1;

            if (ReleaseSubscription())
            {
                CreateSubscription(task);
            }
        }

        protected override IEnumerator<ITask> RefreshTasks(ITask task)
        {
            // Refresh needs a live subscription and connection; the refreshed events arrive later
            // through EventChanged with the refresh flags set.
            if (_isValid && _connection != null)
            {
                try
                {
                    if (_subscription != null)
                        _subscription.Refresh();
                }
                catch (Exception e)
                {
                    // Only not-connected and result-ID errors are absorbed here; anything else is
                    // rethrown after logging.
                    Logger.Write("Exception", "Tried to refresh a disconnected subscription", 0, TraceEventType.Warning, "ConnectionManager", new object[] { e.ToString() });

                    // We weren't expecting that.
                    if (!(e is Opc.NotConnectedException
                        || e is Opc.ResultIDException))
                    {
                        throw;
                    }
                }
            }

            // Make method an iterator.
            yield break;
        }

        /// <summary>
        /// Returns null when released, with no cache attached, or when the filter engine rejects
        /// the filter; otherwise returns the cache query task that Enable and Disable wait on.
        /// </summary>
        private ITask<QueryEventTaskCompletedArgs> BeginFilterAlarmTagCache(IAlarmFilter filter)
        {
            if (_isValid &&
                _alarmTagCache != null &&
                _filterEngine.TrySetFilter(filter) == AlarmError.Ok)
            {
                return _alarmTagCache.Query(_filterEngine, false, 0UL);
            }

            // Bad search.
            return null;
        }

        #endregion
    }
}
