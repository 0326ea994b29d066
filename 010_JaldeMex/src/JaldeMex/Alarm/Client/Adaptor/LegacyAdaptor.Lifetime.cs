/*
 * Part of LegacyAdaptor that sets up the adaptor's state, exposes its completion events, reads
 * server properties, tears the state down on disposal, and runs alarm commands. The constructor
 * creates every collection empty, builds the legacy-to-model field name table and hands it to the
 * alarm model as its default dictionary, and wires the event queue manager to the same model.
 * Command requests take one of two paths. CommandRows picks rows from a view, wraps them in a
 * row-list filter, and queues a command task whose completion is reported through the callback
 * task queue. CommandContext turns a list of category or priority numbers into an OR filter string
 * and passes it to CommandByFilter. Disposal clears m_isValid before it drops the held members.
 */
namespace JaldeMex.Alarm.Client.Adaptor
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text;
    using Torleren.Platform.Logging;
    using Torleren.Platform.Tasks;
    using JaldeMex.Alarm.Client.Model;
    using JaldeMex.Alarm.Client.Model.Interfaces;

    public partial class LegacyAdaptor : IDisposable
    {
        /// <summary>
        /// Private, so instances come only from members of this class. The model and callback queue
        /// are kept exactly as given. The queue is the one on which every completion callback below
        /// is registered, so all of those callbacks run there.
        /// </summary>
        private LegacyAdaptor(IAlarmModel model, ITaskQueue callbackTaskQueue)
        {
            this.m_alarmModel = model;
            this.m_isValid = true;
            this.m_callbackTaskQueue = callbackTaskQueue;

            // Both category filter strings start out unset here and are assigned elsewhere.
            this.m_showAlarmCategoryFilterString = null;
            this.m_showSummaryCategoryFilterString = null;

            // Filters, views and filter sessions are kept in HandleManager instances keyed by
            // short handles. CommandRows resolves its viewHandle through GetView rather than
            // reading these containers directly.
            this.m_alarmFilters = new HandleManager<short, IAlarmFilter>();
            this.m_alarmViews = new HandleManager<short, IAlarmView>();
            this.m_alarmControlBlocks = new Dictionary<IAlarmView, short>();
            this.m_alarmViewPositions = new Dictionary<short, int>();
            this.m_alarmViewData = new Dictionary<short, AlarmData>();
            // There is no user session until one is assigned later. CommandRows refuses to queue a
            // command while this is null, and InitializeServerProperty casts it to
            // IUserConnectionSession, so it must be set before that call.
            this.m_userSession = null;
            this.m_userSessions = new Dictionary<string, IUserConnectionSessionProxy>();
            this.m_filterSessions = new HandleManager<short, IRowFilterSession>();
            this.m_countSessionsByID = new Dictionary<int, LegacyAdaptorAlarmCount>();
            this.m_alarmCountManager = new AlarmCountManager<LegacyAdaptorAlarmCount>();
            // The table must exist before the next line, because SetDefaultDictionary is given
            // m_FieldTranslation itself. InitializeTranslationDictionary only builds the table
            // when the field is still null.
            InitializeTranslationDictionary();
            this.m_alarmModel.SetDefaultDictionary((IDictionary<string, string>)this.m_FieldTranslation);
            // Each TaskEvent created here is handed out by one of the properties below, typed as
            // IRegisterTaskCallback.
            this.m_displayViewReady = new TaskEvent<DisplayViewReadyEventArgs>();
            // Maps each queued command task to the hCommandCode passed to CommandRows, so the
            // completion can be tied back to that handle.
            this.m_commands = new Dictionary<ITask, short>();
            this.m_commandCompleted = new TaskEvent<CommandCompletedArgs>();
            this.m_getTagByRecordNumberTasks = new Dictionary<ITask<IAlarmRow>, object>();
            this.m_getTagByRecordNumberCompleted = new TaskEvent<GetTagByRecordNumberCompletedArgs>();
            // Keyed by a pair of short handles, each entry holding a list of filter names.
            this.m_namedAlarmFiltersDestroyOnCondition = new Dictionary<Tuple<short, short>, List<string>>();
            // For each view, holds a short handle, the queue to call back on, and the handler to
            // invoke when that view is ready.
            this.m_alarmViewReadyCallbacks = new Dictionary<IAlarmView, Tuple<short, ITaskQueue, AlarmViewReadyEventHandler>>();
            this.m_blockedCicodeCompleted = new TaskEvent<UnblockCicodeArgs>();
            this.m_blockedCicodeTasks = new Dictionary<ITask, short>();
            this.m_linkedNamedFilters = new Dictionary<string, short>();
            this.m_clearAlarmFilterName = new TaskEvent<ClearAlarmFilterNameArgs>();
            this.m_editSessionDependantHandles = new Dictionary<short, List<short>>();
            // The event queue manager is given the same model the adaptor uses, so both work
            // against one model instance.
            this.m_eventQueueManager = new EventQueueManager();
            this.m_eventQueueManager.Model = this.m_alarmModel;
        }

        /// <summary>
        /// Event occurs when display view has been loaded. 
        /// </summary>
        public IRegisterTaskCallback<DisplayViewReadyEventArgs> DisplayViewReady
        {
            // Returns the TaskEvent made in the constructor, so every caller registers on one
            // shared object for the adaptor's lifetime.
            get
            {
                return this.m_displayViewReady;
            }
        }

        /// <summary>
        /// Event occurs when an alarm command has been completed. 
        /// </summary>
        public IRegisterTaskCallback<CommandCompletedArgs> CommandCompleted
        {
            get
            {
                // CommandRows raises this directly when the row count is zero, and only if
                // callbacks are registered. In that case it reports the caller's hCommandCode with
                // status Success.
                return this.m_commandCompleted;
            }
        }

        /// <summary>
        /// Event occurs when the AlarmRow for an alarm record number is available. 
        /// </summary>
        public IRegisterTaskCallback<GetTagByRecordNumberCompletedArgs> GetTagByRecordNumberCompleted
        {
            get
            {
                return this.m_getTagByRecordNumberCompleted;
            }
        }

        /// <summary>
        /// Event occurs when a named filter has been cleared.
        /// </summary>
        public IRegisterTaskCallback<ClearAlarmFilterNameArgs> ClearAlarmFilterName
        {
            get
            {
                return this.m_clearAlarmFilterName;
            }
        }

        /// <summary>
        /// Event occurs when a requested cicode tag has been unblocked.
        /// </summary>
        public IRegisterTaskCallback<UnblockCicodeArgs> BlockedCicodeCompleted
        {
            get
            {
                return this.m_blockedCicodeCompleted;
            }
        }

        /// <summary>
        /// The Event Queue Manager controls all Event Queues linked with all Event Tables.  An Event Queue exists for
        /// each Event View.
        /// </summary>
        public EventQueueManager EventManager
        {
            get
            {
                // This field becomes null once ReleaseManagedResources has run, so the getter then
                // returns null.
                return this.m_eventQueueManager;
            }
        }


        /// <summary>
        /// Initialize Server Properties
        /// </summary>
        public void InitializeServerProperty()
        {
            // The same variable is reused for every property request in the loop below.
            ITask<IServerProperty> tempServerPropertyValueTask = null;

            //Clear Server Property data members.
            SetDefaultServerProperty();

            //Initialize Server Property
            foreach (ServerPropertyType prop in m_serverProperties.Keys)
            {
                // The keys of m_serverProperties, refreshed by SetDefaultServerProperty just
                // above, decide which properties are requested. Each key becomes its own task on
                // the callback queue, and a null task skips that property. The callback is
                // registered before Enqueue, so it is in place before the task can complete, and
                // each result reaches CreateServerPropertyCallback on the callback queue.
                tempServerPropertyValueTask = ((IUserConnectionSession)m_userSession).CreateServerProperty(prop, m_callbackTaskQueue);
                if (tempServerPropertyValueTask != null)
                {
                    tempServerPropertyValueTask.Completed.Register(m_callbackTaskQueue, CreateServerPropertyCallback);
                    tempServerPropertyValueTask.Enqueue();
                }
            }
        }

        /// <summary>
        /// Get Server sync status
        /// </summary>
        /// <returns>Server Sync Status as string</returns>
        public string GetServerSyncStatus()
        {
            // Logs the call at verbosity 30 as information, before the property is read.
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), 
                FormattedMethodName("LegacyAdaptor::GetServerSyncStatus"));

            if (m_serverProperties == null || (!m_serverProperties.ContainsKey(ServerPropertyType.SyncStatus)))
            {
                LoggingHelper.WriteLog(
                    LoggingConstraint.Create(0, TraceEventType.Error, "AlarmClient"),
                    FormattedMethodName("LegacyAdaptor::GetServerSyncStatus"),
                    FormatHelper.Create("server property SyncStatus was not initialized."));
            }

            // The returned string is whatever the SyncStatus property object currently reports
            // through GetPropertyValue.
            string result = m_serverProperties[ServerPropertyType.SyncStatus].GetPropertyValue();

            return result;
        }

        /// <summary>
        /// Get Server sync progress
        /// </summary>
        /// <returns>Server Sync Progress as string</returns>
        public string GetServerSyncProgress()
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"),
                FormattedMethodName("LegacyAdaptor::GetServerSyncProgress"));

            if (m_serverProperties == null || (!m_serverProperties.ContainsKey(ServerPropertyType.SyncProgress)))
            {
                LoggingHelper.WriteLog(
                    LoggingConstraint.Create(0, TraceEventType.Error, "AlarmClient"),
                    FormattedMethodName("LegacyAdaptor::GetServerSyncProgress"),
                    FormatHelper.Create("server property SyncProgress was not initialized."));
            }

            // Same lookup as GetServerSyncStatus, but for the SyncProgress entry.
            string result = m_serverProperties[ServerPropertyType.SyncProgress].GetPropertyValue();

            return result;
        }

        /// <summary>
        /// Sets the runtime callback function to get show alarm categories
        /// </summary>
        /// <param name="callback">pointer to the callback function</param>
        public static void SetRuntimeCallbackForGetShowAlarmCategories(RuntimeCallbackForGetBooleanArray callback)
        {
            // The field is static, so one callback is shared by every adaptor instance, and a
            // later call replaces it for all of them.
            m_AlarmClientGetShowAlarmCategories = callback;
        }

        /// <summary>
        /// Sets the runtime callback function to get show summary categories
        /// </summary>
        /// <param name="callback">pointer to the callback function</param>
        public static void SetRuntimeCallbackForGetShowSummaryCategories(RuntimeCallbackForGetBooleanArray callback)
        {
            // Shared across all instances like the alarm-category callback above, and a later call
            // overwrites it.
            m_AlarmClientGetShowSummaryCategories = callback;
        }

        /// <summary>
        /// Releases what the adaptor holds, when it is disposed. m_isValid is cleared first, so
        /// callbacks still in flight return early instead of reaching the released members.
        /// </summary>
        private void ReleaseResources()
        {
            m_isValid = false;
            ReleaseManagedResources();
        }

        /// <summary>
        /// Each member is disposed only if its object implements IDisposable, and then set to null
        /// either way. A second call therefore finds these fields null and skips them.
        /// </summary>
        private void ReleaseManagedResources()
        {
            if (m_alarmFilters != null)
            {
                IDisposable dispAlarmFilters = m_alarmFilters as IDisposable;
                if (null != dispAlarmFilters)
                {
                    dispAlarmFilters.Dispose();
                }
                m_alarmFilters = null;
            }
            if (m_alarmViews != null)
            {
                IDisposable dispAlarmViews = m_alarmViews as IDisposable;
                if (null != dispAlarmViews)
                {
                    dispAlarmViews.Dispose();
                }
                m_alarmViews = null;
            }
            if (m_alarmViewPositions != null)
            {
                IDisposable dispAlarmViewPositions = m_alarmViewPositions as IDisposable;
                if (null != dispAlarmViewPositions)
                {
                    dispAlarmViewPositions.Dispose();
                }
                m_alarmViewPositions = null;
            }
            if (m_alarmViewData != null)
            {
                IDisposable dispAlarmViewData = m_alarmViewData as IDisposable;
                if (null != dispAlarmViewData)
                {
                    dispAlarmViewData.Dispose();
                }
                m_alarmViewData = null;
            }
            // Only the reference to the current session is dropped here. The sessions held in
            // m_userSessions are handled in the next block.
            m_userSession = null;
            if (m_userSessions != null)
            {
                IDisposable dispUserSessions = m_userSessions as IDisposable;
                if (null != dispUserSessions)
                {
                    dispUserSessions.Dispose();
                }
                m_userSessions = null;
            }
            if (m_filterSessions != null)
            {
                IDisposable dispFilterSessions = m_filterSessions as IDisposable;
                if (null != dispFilterSessions)
                {
                    dispFilterSessions.Dispose();
                }
                m_filterSessions = null;
            }
            if (m_countSessionsByID != null)
            {
                IDisposable dispCountSessions = m_countSessionsByID as IDisposable;
                if (null != dispCountSessions)
                {
                    dispCountSessions.Dispose();
                }
                m_countSessionsByID = null;
            }
            if (m_commands != null)
            {
                IDisposable dispCommands = m_commands as IDisposable;
                if (null != dispCommands)
                {
                    dispCommands.Dispose();
                }
                m_commands = null;
            }
            if (m_getTagByRecordNumberTasks != null)
            {
                IDisposable dispGetTagByRecordNumberTasks = m_getTagByRecordNumberTasks as IDisposable;
                if (null != dispGetTagByRecordNumberTasks)
                {
                    dispGetTagByRecordNumberTasks.Dispose();
                }
                m_getTagByRecordNumberTasks = null;
            }

            if (m_alarmViewReadyCallbacks != null)
            {
                IDisposable dispAlarmViewReadyCallbacks = m_alarmViewReadyCallbacks as IDisposable;
                if (null != dispAlarmViewReadyCallbacks)
                {
                    dispAlarmViewReadyCallbacks.Dispose();
                }
                m_alarmViewReadyCallbacks = null;
            }

            // The constructor does not create m_filterParser, so it is released here only if it
            // was assigned later.
            if (m_filterParser != null)
            {
                IDisposable dispFilterParser = m_filterParser as IDisposable;
                if (null != dispFilterParser)
                {
                    dispFilterParser.Dispose();
                }
                m_filterParser = null;
            }
            if (m_blockedCicodeTasks != null)
            {
                IDisposable dispBlockedCicodeTasks = m_blockedCicodeTasks as IDisposable;
                if (null != dispBlockedCicodeTasks)
                {
                    dispBlockedCicodeTasks.Dispose();
                }
                m_blockedCicodeTasks = null;
            }
            if (m_editSessionDependantHandles != null)
            {
                IDisposable dispEditSessionDependantHandles = m_editSessionDependantHandles as IDisposable;
                if (null != dispEditSessionDependantHandles)
                {
                    dispEditSessionDependantHandles.Dispose();
                }
                m_editSessionDependantHandles = null;
            }
            // The event queue manager is released last, after the collections above.
            if (m_eventQueueManager != null)
            {
                IDisposable dispEQManager = m_eventQueueManager as IDisposable;
                if (null != dispEQManager)
                {
                    dispEQManager.Dispose();
                }
                m_eventQueueManager = null;
            }
        }

        /// <summary>
        /// Builds the table only when m_FieldTranslation is still null, so repeat calls keep the
        /// table already built. A lookup ignores case: "ondate" finds the ONDATE entry and yields
        /// ACTIVETIME.
        /// </summary>
        private void InitializeTranslationDictionary()
        {
            if (m_FieldTranslation == null)
            {
                // OrdinalIgnoreCase also means two keys differing only in letter case would count
                // as duplicates, and the second Add would throw.
                m_FieldTranslation = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // Common
                FeldTranslion_Add(m_FieldTranslation, "RECNO", "RECNO");
                // Many entries map a name to itself, so every legacy name the model accepts
                // unchanged still has an entry in the table.
                FeldTranslion_Add(m_FieldTranslation, "NAME", "NAME");
                FeldTranslion_Add(m_FieldTranslation, "HELP", "HELP");
                FeldTranslion_Add(m_FieldTranslation, "DELAY", "DELAY");
                FeldTranslion_Add(m_FieldTranslation, "TAG", "TAG");
                FeldTranslion_Add(m_FieldTranslation, "TAGEX", "TAGEX");
                FeldTranslion_Add(m_FieldTranslation, "ITEM", "ITEM");
                FeldTranslion_Add(m_FieldTranslation, "PAGING", "PAGING");
                FeldTranslion_Add(m_FieldTranslation, "PAGINGGROUP", "PAGINGGROUP");
                FeldTranslion_Add(m_FieldTranslation, "ALMCOMMENT", "ALMCOMMENT");
                FeldTranslion_Add(m_FieldTranslation, "COMMENT", "COMMENT");
                // Several legacy names can share one model field. DESC and SUMDESC both resolve to
                // DESCRIPTION.
                FeldTranslion_Add(m_FieldTranslation, "DESC", "DESCRIPTION");
                FeldTranslion_Add(m_FieldTranslation, "SUMDESC", "DESCRIPTION");
                FeldTranslion_Add(m_FieldTranslation, "CLUSTER", "CLUSTER");
                FeldTranslion_Add(m_FieldTranslation, "EQUIPMENT", "EQUIPMENT");
                FeldTranslion_Add(m_FieldTranslation, "AREA", "AREA");
                FeldTranslion_Add(m_FieldTranslation, "CATEGORY", "CATEGORY");
                FeldTranslion_Add(m_FieldTranslation, "PRIV", "PRIVILEGE");
                FeldTranslion_Add(m_FieldTranslation, "USERNAME", "USERNAME");
                FeldTranslion_Add(m_FieldTranslation, "USERLOCATION", "USERLOCATION");
                FeldTranslion_Add(m_FieldTranslation, "FULLNAME", "FULLNAME");
                FeldTranslion_Add(m_FieldTranslation, "USERDESC", "USERDESC");
                // GROUP and LEVEL map to model names spelled SUPRESSIONGROUP and SUPRESSIONLEVEL.
                // Lookups against the model depend on that exact spelling.
                FeldTranslion_Add(m_FieldTranslation, "GROUP", "SUPRESSIONGROUP");
                FeldTranslion_Add(m_FieldTranslation, "LEVEL", "SUPRESSIONLEVEL");
                // The concatenation yields CUSTOM1, the same text as the key, so CUSTOM1 to
                // CUSTOM8 map to themselves.
                FeldTranslion_Add(m_FieldTranslation, "CUSTOM1", "CUSTOM" + "1");
                FeldTranslion_Add(m_FieldTranslation, "CUSTOM2", "CUSTOM" + "2");
                FeldTranslion_Add(m_FieldTranslation, "CUSTOM3", "CUSTOM" + "3");
                FeldTranslion_Add(m_FieldTranslation, "CUSTOM4", "CUSTOM" + "4");
                FeldTranslion_Add(m_FieldTranslation, "CUSTOM5", "CUSTOM" + "5");
                FeldTranslion_Add(m_FieldTranslation, "CUSTOM6", "CUSTOM" + "6");
                FeldTranslion_Add(m_FieldTranslation, "CUSTOM7", "CUSTOM" + "7");
                FeldTranslion_Add(m_FieldTranslation, "CUSTOM8", "CUSTOM" + "8");
                // Every date and time variant of the record time, such as DATE, TIMEINT or
                // MILLISEC, resolves to the single RECORDTIME field. DELTATIME is the exception
                // and keeps its own name.
                FeldTranslion_Add(m_FieldTranslation, "DATE", "RECORDTIME");
                FeldTranslion_Add(m_FieldTranslation, "DATEEXT", "RECORDTIME");
                FeldTranslion_Add(m_FieldTranslation, "LOCALTIMEDATE", "RECORDTIME");
                FeldTranslion_Add(m_FieldTranslation, "TIME", "RECORDTIME");
                FeldTranslion_Add(m_FieldTranslation, "TIMEINT", "RECORDTIME");
                FeldTranslion_Add(m_FieldTranslation, "TIMETICKS", "RECORDTIME");
                FeldTranslion_Add(m_FieldTranslation, "MILLISEC", "RECORDTIME");
                FeldTranslion_Add(m_FieldTranslation, "DELTATIME", "DELTATIME");
                FeldTranslion_Add(m_FieldTranslation, "TIMEDATE", "RECORDTIME");
                // The RECEIPT variants likewise collapse onto RECEIPTTIME.
                FeldTranslion_Add(m_FieldTranslation, "RECEIPTDATE", "RECEIPTTIME");
                FeldTranslion_Add(m_FieldTranslation, "RECEIPTDATEEXT", "RECEIPTTIME");
                FeldTranslion_Add(m_FieldTranslation, "RECEIPTLOCALTIMEDATE", "RECEIPTTIME");
                FeldTranslion_Add(m_FieldTranslation, "RECEIPTTIME", "RECEIPTTIME");
                FeldTranslion_Add(m_FieldTranslation, "RECEIPTTIMEDATE", "RECEIPTTIME");
                FeldTranslion_Add(m_FieldTranslation, "RECEIPTTIMEINT", "RECEIPTTIME");
                FeldTranslion_Add(m_FieldTranslation, "RECEIPTTIMETICKS", "RECEIPTTIME");
                FeldTranslion_Add(m_FieldTranslation, "RECEIPTMILLISEC", "RECEIPTTIME");
                // The ON, ACK and OFF groups each collapse onto ACTIVETIME, ACKTIME and OFFTIME
                // respectively.
                FeldTranslion_Add(m_FieldTranslation, "ONDATE", "ACTIVETIME");
                FeldTranslion_Add(m_FieldTranslation, "ONDATEEXT", "ACTIVETIME");
                FeldTranslion_Add(m_FieldTranslation, "ONTIMEDATE", "ACTIVETIME");
                FeldTranslion_Add(m_FieldTranslation, "ONTIME", "ACTIVETIME");
                FeldTranslion_Add(m_FieldTranslation, "ONUTC", "ACTIVETIME");
                FeldTranslion_Add(m_FieldTranslation, "ONMILLI", "ACTIVETIME");
                FeldTranslion_Add(m_FieldTranslation, "ACKDATE", "ACKTIME");
                FeldTranslion_Add(m_FieldTranslation, "ACKDATEEXT", "ACKTIME");
                FeldTranslion_Add(m_FieldTranslation, "ACKTIMEDATE", "ACKTIME");
                FeldTranslion_Add(m_FieldTranslation, "ACKTIME", "ACKTIME");
                FeldTranslion_Add(m_FieldTranslation, "ACKUTC", "ACKTIME");
                FeldTranslion_Add(m_FieldTranslation, "ACKMILLI", "ACKTIME");
                FeldTranslion_Add(m_FieldTranslation, "OFFDATE", "OFFTIME");
                FeldTranslion_Add(m_FieldTranslation, "OFFDATEEXT", "OFFTIME");
                FeldTranslion_Add(m_FieldTranslation, "OFFTIMEDATE", "OFFTIME");
                FeldTranslion_Add(m_FieldTranslation, "OFFTIME", "OFFTIME");
                FeldTranslion_Add(m_FieldTranslation, "OFFUTC", "OFFTIME");
                FeldTranslion_Add(m_FieldTranslation, "OFFMILLI", "OFFTIME");
                // The bare legacy name ON maps to ACTIVE, not to a time field.
                FeldTranslion_Add(m_FieldTranslation, "ON", "ACTIVE");
                FeldTranslion_Add(m_FieldTranslation, "STATE", "STATE");
                FeldTranslion_Add(m_FieldTranslation, "SUMSTATE", "SUMSTATE");
                FeldTranslion_Add(m_FieldTranslation, "LOGSTATE", "LOGSTATE");
                FeldTranslion_Add(m_FieldTranslation, "STATENUMERIC", "STATENUMERIC");
                // STATE_DESC and its numbered forms 0 to 7 drop the underscore. For example,
                // STATE_DESC3 becomes STATEDESC3.
                FeldTranslion_Add(m_FieldTranslation, "STATE_DESC", "STATEDESC");
                FeldTranslion_Add(m_FieldTranslation, "STATE_DESC0", "STATEDESC" + "0");
                FeldTranslion_Add(m_FieldTranslation, "STATE_DESC1", "STATEDESC" + "1");
                FeldTranslion_Add(m_FieldTranslation, "STATE_DESC2", "STATEDESC" + "2");
                FeldTranslion_Add(m_FieldTranslation, "STATE_DESC3", "STATEDESC" + "3");
                FeldTranslion_Add(m_FieldTranslation, "STATE_DESC4", "STATEDESC" + "4");
                FeldTranslion_Add(m_FieldTranslation, "STATE_DESC5", "STATEDESC" + "5");
                FeldTranslion_Add(m_FieldTranslation, "STATE_DESC6", "STATEDESC" + "6");
                FeldTranslion_Add(m_FieldTranslation, "STATE_DESC7", "STATEDESC" + "7");
                FeldTranslion_Add(m_FieldTranslation, "ALARMTYPE", "ALARMTYPE");
                FeldTranslion_Add(m_FieldTranslation, "TYPENUM", "TYPENUM");
                FeldTranslion_Add(m_FieldTranslation, "CLASSIFICATION", "CLASSIFICATION");
                // NATIVE_COMMENT keeps its own model field. NATIVE_NAME, NATIVE_SUMDESC and
                // NATIVE_DESC resolve to the same fields as NAME and DESCRIPTION.
                FeldTranslion_Add(m_FieldTranslation, "NATIVE_COMMENT", "NATIVE_COMMENT");
                FeldTranslion_Add(m_FieldTranslation, "NATIVE_NAME", "NAME");
                FeldTranslion_Add(m_FieldTranslation, "NATIVE_SUMDESC", "DESCRIPTION");
                FeldTranslion_Add(m_FieldTranslation, "NATIVE_DESC", "DESCRIPTION");
                FeldTranslion_Add(m_FieldTranslation, "DEADBAND", "DEADBAND");
                FeldTranslion_Add(m_FieldTranslation, "DEVIATION", "DEVIATION");
                FeldTranslion_Add(m_FieldTranslation, "HIGH", "HIGH");
                FeldTranslion_Add(m_FieldTranslation, "HIGHHIGH", "HIGHHIGH");
                FeldTranslion_Add(m_FieldTranslation, "LOW", "LOW");
                FeldTranslion_Add(m_FieldTranslation, "LOWLOW", "LOWLOW");
                FeldTranslion_Add(m_FieldTranslation, "RATE", "RATE");
                // ERRDESC, ERRPAGE and ACQERROR all resolve to ACQERROR.
                FeldTranslion_Add(m_FieldTranslation, "ERRDESC", "ACQERROR");
                FeldTranslion_Add(m_FieldTranslation, "ERRPAGE", "ACQERROR");
                FeldTranslion_Add(m_FieldTranslation, "FORMAT", "FORMAT");
                FeldTranslion_Add(m_FieldTranslation, "ACQERROR", "ACQERROR");
                FeldTranslion_Add(m_FieldTranslation, "OLD_DESC", "OLDSTATEDESC");
                FeldTranslion_Add(m_FieldTranslation, "PRIORITY", "PRIORITY");
                // SUMTYPE and TYPE share the TYPE field.
                FeldTranslion_Add(m_FieldTranslation, "SUMTYPE", "TYPE");
                FeldTranslion_Add(m_FieldTranslation, "TYPE", "TYPE");
                // ALMQUERYVALUE shares STATENUMERIC with the STATENUMERIC entry above.
                FeldTranslion_Add(m_FieldTranslation, "ALMQUERYVALUE", "STATENUMERIC");
                // QUALITY is the one name here that maps to a numeric variant of itself,
                // QUALITYNUMERIC.
                FeldTranslion_Add(m_FieldTranslation, "QUALITY", "QUALITYNUMERIC");
            }
        }

        /// <summary>
        /// Adds one entry to the field translation table: the legacy field name and the model
        /// field it stands for. Each legacy name is added once, and Add throws on a second one;
        /// a model name may be the target of several legacy names.
        /// </summary>
        /// <param name="table">the field translation table</param>
        /// <param name="legacyName">field name of the legacy alarm functions, e.g. SUMDESC</param>
        /// <param name="modelName">field name of the alarm model, e.g. DESCRIPTION</param>
        private static void FeldTranslion_Add(Dictionary<string, string> table, string legacyName, string modelName)
        {
            // Because the constructor calls InitializeTranslationDictionary, a repeated legacy
            // name in that list would make construction throw.
            table.Add(legacyName, modelName);
        }

        /// <summary>
        /// Execute commands on alarm records specified by the rowNo and count
        /// </summary>
        /// <param name="viewHandle">handle to view containing the rows</param>
        /// <param name="rowNo">The starting row of the set to command</param>
        /// <param name="count">The number of rows to command.</param>
        /// <param name="commandType">type of alarm command to execute on the rows</param>
        /// <param name="hCommandCode">handle to command code array to report on command completion</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "This method should not throw an exception on a null pointer.")]
        [return: MarshalAs(UnmanagedType.U1)]
        private bool CommandRows(short viewHandle, int rowNo, int count, AlarmCommandType commandType, short hCommandCode)
        {
            IAlarmFilter filter = null;
            IAlarmView view = null;
            IEnumerable rows = null;
            // Starting from Abort means every path that does not explicitly set Success ends with
            // a false return.
            CommandStatus status = CommandStatus.Abort;
            // Without a session, only a warning is logged. No task is queued and no completion
            // event is raised, so the method returns false.
            if (null == this.m_userSession)
            {
                LoggingHelper.WriteLog(
                    LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClient"),
                    FormattedMethodName("LegacyAdaptor::CommandRows"),
                    FormatHelper.Create(" Executed command of type {0} before session was logged in", commandType));
            }
            else if (count == 0)
            {
                // A zero count succeeds without looking up the view. The completion is enqueued at
                // once, carrying hCommandCode and Success.
                status = CommandStatus.Success;
                if(m_commandCompleted.HasRegisteredCallbacks)
                {
                    m_commandCompleted.EnqueueCallbackTasks(new CommandCompletedArgs(hCommandCode, status));
                }
            }
            else // count != 0
            {
                // If GetView returns null, or the view has no rows, nothing is queued and the
                // method returns false.
                view = GetView(viewHandle);
                if (view != null && view.Rows != null)
                {
                    // PickRows selects count rows starting at rowNo. A null result leaves status
                    // at Abort.
                    rows = view.PickRows(rowNo, count);
                    if (rows != null)
                    {
                        filter = null;
                        // The command is created for the view's own session, so it acts within
                        // that session.
                        IAlarmCommand command = m_alarmModel.CreateCommand(view.Session);
                        if (null != command)
                        {
                            ITask task = null;

                            // Each command type wraps the same rows in its own filter type:
                            // RowList, DisableRowList or EnableRowList.
                            switch (commandType)
                            {
                                case AlarmCommandType.Acknowledge:
                                    filter = m_alarmModel.CreateFilter(FilterType.RowList, rows);
                                    // An hCommandCode of -1 routes the command through the model's
                                    // IDelayedCommand, with the command object passed along. Any
                                    // other value calls the command directly. For example, 7 gives
                                    // command.Acknowledge(filter).
                                    task = (hCommandCode != -1) ?
                                        command.Acknowledge(filter) :
                                        ((IDelayedCommand)this.m_alarmModel).Acknowledge(filter, command);
                                    break;
                                case AlarmCommandType.Disable:
                                    filter = m_alarmModel.CreateFilter(FilterType.DisableRowList, rows);
                                    task = (hCommandCode != -1) ?
                                        command.Disable(filter) :
                                        ((IDelayedCommand)this.m_alarmModel).Disable(filter, command);
                                    break;
                                case AlarmCommandType.Enable:
                                    filter = m_alarmModel.CreateFilter(FilterType.EnableRowList, rows);
                                    task = (hCommandCode != -1) ?
                                        command.Enable(filter) :
                                        ((IDelayedCommand)this.m_alarmModel).Enable(filter, command);
                                    break;
                                // Any other command type leaves task null, so the method returns
                                // false without queuing anything.
                                default:
                                    // Do nothing
                                    break;
                            }

                            if (null != task)
                            {
                                // The task-to-handle pair is recorded, and CommandCallBack is
                                // registered, before Enqueue. Both are therefore in place before
                                // the task can complete. The entry is made even when hCommandCode
                                // is -1.
                                m_commands.Add(task, hCommandCode);
                                task.Completed.Register(m_callbackTaskQueue, CommandCallBack);
                                task.Enqueue();
                                // Success here means the task was queued. The command's outcome
                                // arrives later through CommandCallBack on the callback queue.
                                status = CommandStatus.Success;
                            }
                        }
                    }
                }
            }

            // Returns true only when a task was queued, or when the count was zero and a session
            // existed. The bool is marshalled as a one-byte value.
            return (status == CommandStatus.Success);
        }

        /// <summary>
        /// Execute commands on the alarms of a cluster whose category, or priority, is in the list
        /// </summary>
        /// <param name="context">whether the list holds category or priority numbers</param>
        /// <param name="cluster">cluster of the alarms</param>
        /// <param name="list">the category or priority numbers</param>
        /// <param name="commandType">type of alarm command to execute on the alarms</param>
        /// <param name="hCommandCode">handle to command code array to report on command completion</param>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool CommandContext(AlarmCommandContext context, string cluster, List<int> list, AlarmCommandType commandType, short hCommandCode)
        {
            // Both handled cases assign filterStr before it is used, and the default case returns
            // first.
            string filterStr = null;

            // The list becomes a filter string, e.g. [2, 5] by category gives "CATEGORY = 2 OR
            // CATEGORY = 5", and the command runs through CommandByFilter like the commands by tag
            // and record number. A null or empty list gives an empty filter, which takes every
            // alarm of the cluster; the runtime sends one for category 0, meaning all.
            switch (context)
            {
                case AlarmCommandContext.ByCategory:
                    filterStr = CreateCategoryFilter(cluster, list);
                    break;
                case AlarmCommandContext.ByPriority:
                    filterStr = CreatePriorityFilter(cluster, list);
                    break;
                // Any other context commands nothing, rather than every alarm.
                default:
                    return false;
            }

            // The cluster reaches the filter builders only for their log lines. Here it is passed
            // on with the filter string, so the command applies to that cluster.
            return CommandByFilter(commandType, cluster, filterStr, hCommandCode);
        }

        /// <summary>
        /// Joins the priorities into one OR expression. For example, [1, 3, 4] gives "PRIORITY = 1
        /// OR PRIORITY = 3 OR PRIORITY = 4". A null or empty list returns string.Empty.
        /// </summary>
        string CreatePriorityFilter(string cluster, List<int> priorityList)
        {
            StringBuilder sb = null;
            string sFilter = null;

            // The list is logged through its ToString, alongside the cluster or a placeholder when
            // the cluster is null.
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"),
                FormattedMethodName("LegacyAdaptor::CreatePriorityFilter"),
                FormatHelper.Create(
                    " cluster={0} priorityList={1}",
                    (cluster != null) ? cluster : "<nullptr>",
                    (priorityList != null) ? priorityList.ToString() : "nullptr"));

            // Starts as string.Empty, so a null or empty list returns an empty filter, never null.
            sFilter = string.Empty;
            if ((priorityList != null) && (0 != priorityList.Count))
            {
                // Create filter string
                sb = new StringBuilder();
                // The first term is written without OR, so the separators fall only between terms.
                sb.AppendFormat("{0} = {1}", "PRIORITY", priorityList[0]);
                for (int i = 1; i < priorityList.Count; i++)
                {
                    // The spaces around OR keep each term apart from the next. Index 1 onward each
                    // adds " OR " and then one more term.
                    sb.AppendFormat(" {0} ", "OR");
                    sb.AppendFormat("{0} = {1}", "PRIORITY", priorityList[i]);
                }

                sFilter = sb.ToString();
            }

            return sFilter;
        }

        /// <summary>
        /// Same shape as CreatePriorityFilter, but over CATEGORY. A single-item list such as [4]
        /// gives "CATEGORY = 4" with no OR.
        /// </summary>
        string CreateCategoryFilter(string cluster, List<int> categoryList)
        {
            StringBuilder sb = null;
            string sFilter = null;

            LoggingHelper.WriteLog(
                LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"),
                FormattedMethodName("LegacyAdaptor::CreateCategoryFilter"),
                FormatHelper.Create(
                    " cluster={0} categoryList={1}",
                    (cluster != null) ? cluster : "<nullptr>",
                    (categoryList != null) ? categoryList.ToString() : "nullptr"));

            // Returns string.Empty, never null, for a null or empty list. CommandContext passes
            // that empty string on unchanged.
            sFilter = string.Empty;
            if ((categoryList != null) && (0 != categoryList.Count))
            {
                // Create filter string
                sb = new StringBuilder();
                // The first category is written alone, and the loop below prefixes each later one
                // with " OR ".
                sb.AppendFormat("{0} = {1}", "CATEGORY", categoryList[0]);
                for (int i = 1; i < categoryList.Count; i++)
                {
                    sb.AppendFormat(" {0} ", "OR");
                    sb.AppendFormat("{0} = {1}", "CATEGORY", categoryList[i]);
                }

                sFilter = sb.ToString();
            }

            return sFilter;
        }
    }
}
