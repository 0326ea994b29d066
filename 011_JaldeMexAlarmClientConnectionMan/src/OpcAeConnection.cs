/*
 * Wraps one OPC Alarms and Events server connection and adds a small set of task-queue based
 * subscription helpers. OpcAeConnection owns the server object passed to its constructor. Connect
 * caches the server's event categories and their attributes, and LogOn sets the user name that
 * acknowledgements are sent under. Most of its operations check the connection first and turn
 * known OPC errors into a log entry and a failure value; other exceptions are rethrown.
 * UnfilteredSubscriptionProxy forwards filter and refresh requests to a swappable inner
 * subscription and re-raises its change events. BaseDaSubscription wraps derived-class work in
 * tasks on a shared queue and keeps the list of subscribed item names.
 */
using JaldeMex.Alarm.Client.Model.Interfaces;
using Opc;
using Opc.Ae;
using System;
using System.Globalization;
using System.Linq;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using System.Diagnostics;
using System.Collections.Generic;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
  
    /// <summary>
    /// Owns the server passed to the constructor and disposes it in Dispose. Call Connect before
    /// the other operations; while disconnected, most of them return a failure value or do nothing
    /// rather than throw.
    /// </summary>
    public class OpcAeConnection : IDisposable
    {
        #region Private Fields
        private Opc.Ae.Server _server = null;
        /// <summary>
        /// Filled only by Connect and read by GetCategories and GetAttributes. Each Connect clears
        /// it first, so after a failed connect it is empty.
        /// </summary>
        private Dictionary<Category, Opc.Ae.Attribute[]> _categoryToAttributesMap = null;
        /// <summary>
        /// Set only after a successful Logon. Disconnect clears it after a clean disconnect, and
        /// LogOff clears it whenever it reaches the server call. Acknowledge sends it as the
        /// acknowledging user.
        /// </summary>
        private string _loggedInUser = null;

        private bool _disposed = false;
        #endregion Private Fields

        #region Public Methods
        public OpcAeConnection(Opc.Ae.Server server) 
        {
            _server = server;
            _categoryToAttributesMap = new Dictionary<Category, Opc.Ae.Attribute[]>();
            _loggedInUser = null;     
        }
        /// <summary>
        /// Dispose(false) does no work, because only the disposing branch releases the server.
        /// </summary>
        ~OpcAeConnection()
        {
            this.Dispose(false);
        }
        public virtual bool IsConnected
        {
            get { return _server != null && _server.IsConnected; }
        }
        public virtual ServerState Status 
        { 
            get 
            {
                // CommFault is reported when there is no server or no connection, so the server is
                // not queried in that case.
                ServerState state = ServerState.CommFault;
                if(Server != null && IsConnected)
                {
                    state = Server.GetStatus().ServerState ;
                }
                return state;
            }
        }
        public virtual string LoggedInUser { get { return _loggedInUser; } }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Returns true unless _server.Connect throws ConnectFailedException; other exceptions
        /// propagate. Errors while reading categories are only logged, so true can come with an
        /// empty or partly filled map.
        /// </summary>
        public virtual bool Connect() 
        { 
            bool bSuccess = false;
            // Connect to the server.
            try
            {
                _server.Connect();
                bSuccess = true;
            }
            catch (Opc.ConnectFailedException ex)
            {
                bSuccess = false;
                Logger.Write("Exception", "An error occurred connecting to OPC A & E: {0}", 
                            0, 
                            TraceEventType.Information, 
                            JaldeMex.Alarm.Client.Connection.Manager.Constants.ConnectionManagerLogCategory,
                            new object[] { ex.ToString() });
            }

            // When connected we can enumerate the event categories and attributes.
            try
            {
                _categoryToAttributesMap.Clear();
                // A failed connect gives an empty array, so the map stays cleared. Only Tracking
                // and Condition categories are requested; simple-event categories are not cached.
                Category[] categories = bSuccess ? _server.QueryEventCategories(EventType.Tracking | EventType.Condition) : new Category[0];
                foreach (Category cat in categories)
                {
                    Opc.Ae.Attribute[] attributes = _server.QueryEventAttributes(cat.ID);
                    // The indexer is used, so a repeated category key replaces the earlier entry
                    // instead of throwing.
                    _categoryToAttributesMap[cat] = attributes;
                }
            }
            catch (Opc.ResultIDException ex)
            {
                Logger.Write("Exception", "Could not retrieve categories or event attributes list. Result was {0}.",
                            0,
                            TraceEventType.Warning,
                            JaldeMex.Alarm.Client.Connection.Manager.Constants.ConnectionManagerLogCategory,
                            new object[] { ex.Result.ToString() });
            }

            return bSuccess; 
        }

        /// <summary>
        /// Returns true when there is nothing to disconnect or the disconnect succeeded. On an
        /// exception it returns false and keeps _loggedInUser.
        /// </summary>
        public virtual bool Disconnect()
        {
            if (IsConnected)
            {
                try
                {
                    _server.Disconnect();
                    _loggedInUser = null;
                }
                catch (Exception ex)
                {
                    Logger.Write("Error disconnecting from server: " + ex.Message, 
                                    0, 
                                    TraceEventType.Error, 
                                    Constants.ConnectionManagerLogCategory);
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Does nothing while disconnected. Any current user is logged off first. If userName is
        /// null or empty, or password is null, no new logon is attempted, so the caller ends up
        /// logged out. An empty password is allowed.
        /// </summary>
        public virtual void LogOn(string userName, string password)
        {
            if (!IsConnected)
            {
                return;
            }
            if (_loggedInUser != null) //Need to log off of current user before logging in as new user
            {
                LogOff();
            }
            if (!string.IsNullOrEmpty(userName) && password != null)
            {
                try
                {
                    _server.Logon(userName, password);
                    _loggedInUser = userName;
                    Logger.Write(String.Format("User {0} logged on to OPC AE server {1}",
                               userName,
                               _server.Name
                               ),
                               0,
                               TraceEventType.Verbose,
                               Constants.ConnectionManagerLogCategory);
                }
                catch (Exception ex)
                {
                    // NotConnected and ResultID failures are only logged, and _loggedInUser stays
                    // null because the LogOff above has already cleared it. Any other exception is
                    // rethrown.
                    if (ex is NotConnectedException)
                    {
                        Logger.Write("Logon failed: " + ex.Message, 0, TraceEventType.Warning, Constants.ConnectionManagerLogCategory);
                    }
                    else if (ex is ResultIDException)
                    {
                        Logger.Write("Logon failed: " + ex.Message, 0, TraceEventType.Error, Constants.ConnectionManagerLogCategory);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// When disconnected it returns without clearing _loggedInUser. Otherwise the finally block
        /// clears the user name even when an exception is rethrown.
        /// </summary>
        public virtual void LogOff()
        {
            if (!IsConnected)
            {
                return;
            }

            try
            {
                _server.Logoff();
                Logger.Write(String.Format("User logged off from OPC AE server {0}",
                            _server.Name
                            ),
                            0,
                            TraceEventType.Verbose,
                            Constants.ConnectionManagerLogCategory);
            }
            catch (Exception ex)
            {
                if (ex is NotConnectedException)
                {
                    //do nothing to allow logoff on disconnected server, indicates connection status was updated
                }
                else if (ex is ResultIDException)
                {
                    Logger.Write("Error logging out: " + ex.Message, 0, TraceEventType.Error, Constants.ConnectionManagerLogCategory);
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                _loggedInUser = null;
            }
        }

        /// <summary>
        /// Needs a connection and a logged-in user, otherwise it returns false. The Windows locale
        /// id becomes a culture name, for example 1033 becomes "en-US". GetCultureInfo is called
        /// outside the try, so an unknown id throws to the caller.
        /// </summary>
        public virtual bool SetUserLocale(int localeId)
        {
            bool bSucceeded = false;
            if (IsConnected && LoggedInUser != null)
            {
                CultureInfo clientLocale = CultureInfo.GetCultureInfo(localeId);
                try
                {
                    _server.SetLocale(clientLocale.Name);
                    bSucceeded = true;
                }
                catch (Exception ex)
                {
                    if (ex is AccessDeniedException)
                    {
                        Logger.Write("Access denied when setting locale: " + ex.Message, 0, TraceEventType.Warning, Constants.ConnectionManagerLogCategory);
                    }
                    else if (ex is ResultIDException)
                    {
                        Logger.Write("Exception when setting locale: " + ex.ToString(), 0, TraceEventType.Warning, Constants.ConnectionManagerLogCategory);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            return bSucceeded;
        }

        /// <summary>
        /// Sends the whole batch in one call, with an empty comment and "Guest" as the user when
        /// nobody is logged in. Per-item results are combined by GetCommandResult: [ok, ok] gives
        /// Success, [ok, failed] gives PartialSuccess, and an empty or null result gives Fail.
        /// </summary>
        public virtual CommandStatus Acknowledge(List<EventAcknowledgement> acknowledgements)
        {
            CommandStatus cmdStatus = CommandStatus.Fail;

            bool bOneAckSucceeded = false;
            bool bOneAckFailed = false;

            if (!IsConnected)
            {
                return cmdStatus;
            }

            ResultID[] results = null;
            try
            {
                results = _server.AcknowledgeCondition(_loggedInUser != null? _loggedInUser : "Guest", "", acknowledgements.ToArray());

                if (results != null)
                {
                    foreach (ResultID result in results)
                    {
                        if (result.Succeeded())
                        {
                            bOneAckSucceeded = true;
                        }
                        else
                        {
                            bOneAckFailed = true;
                        }
                    }
                    cmdStatus = GetCommandResult(bOneAckSucceeded, bOneAckFailed);
                }
            }
            catch (Exception ex)
            {
                // The server call throws before the loop runs, so both flags are normally still
                // false here and the status becomes Fail.
                cmdStatus = GetCommandResult(bOneAckSucceeded, bOneAckFailed);
                if (ex is AccessDeniedException)
                {
                    Logger.Write("Access denied when acknowledging events: " + ex.Message, 0, TraceEventType.Warning, Constants.ConnectionManagerLogCategory);
                }
                else if (ex is ResultIDException)
                {
                    Logger.Write("Exception when acknowledging event: " + ex.ToString(), 0, TraceEventType.Warning, Constants.ConnectionManagerLogCategory);
                }
                else
                {
                    throw;
                }
            }
            return cmdStatus;        
        }

        public virtual CommandStatus Disable(List<string> sources)
        {
            return EnableTags(false, sources);
        }

        public virtual CommandStatus Enable(List<string> sources)
        {
            return EnableTags(true, sources);
        }

        public virtual Opc.Ae.ISubscription CreateSubscription()
        {
            Opc.Ae.ISubscription subscription = null;

            // Returns null while disconnected or when the server reports a ResultID error. The
            // subscription is created with a default SubscriptionState.
            if (!_server.IsConnected)
            {
                return null;
            }

            try
            {
                subscription = _server.CreateSubscription(new SubscriptionState());
            }
            catch (ResultIDException ex)
            {
                subscription = null;
                Logger.Write("Error creating subscription: " + ex.Message, 0, TraceEventType.Error, Constants.ConnectionManagerLogCategory);
            }

            return subscription;
        }

        // these are pass-through functions, returning the underlying OPC.Ae classes.
        public virtual List<Category> GetCategories()
        {
            List<Category> categories = null;
            if (_categoryToAttributesMap != null)
            {
                categories = new List<Category>(_categoryToAttributesMap.Keys);
            }

            return categories;
        }

        /// <summary>
        /// Scans the cached entries for the first category whose ID equals nCategory and copies its
        /// attribute array into a new list. Returns null when no category has that ID.
        /// </summary>
        public virtual List<Opc.Ae.Attribute> GetAttributes(int nCategory)
        {
            List<Opc.Ae.Attribute> attributesList = null;
            if (_categoryToAttributesMap != null)
            {
                List<KeyValuePair<Category, Opc.Ae.Attribute[]>> categoryList = new List<KeyValuePair<Category, Opc.Ae.Attribute[]>>(_categoryToAttributesMap);
                var kvpList = categoryList.Where(kvp => (kvp.Key.ID == nCategory)).Select(kvp => kvp.Value);
                if (kvpList.Count() > 0)
                {
                    attributesList = new List<Opc.Ae.Attribute>(kvpList.First());
                }
            }
            return attributesList;
        }

        public virtual BrowseElement[] BrowseSource(BrowseElement area, string filter)
        {
            // A null area passes a null name to Browse. Only source elements are requested, and
            // filter is passed through unchanged.
            return _server.Browse(area != null ? area.QualifiedName : null, Opc.Ae.BrowseType.Source, filter);
        }

        /// <summary>
        /// Returns true if the source is enabled. Otherwise returns false.
        /// </summary>
        /// <param name="element">Source to query</param>
        /// <returns></returns>
        public virtual bool GetEnabledState(BrowseElement element) 
        {
            string[] sources = new string[] { element.QualifiedName };

            var results = _server.GetEnableStateBySource(sources);
            if (results != null && results.Length == 1)
            {
                if (results[0].ResultID.Failed()) 
                {
                    return false;
                }
                
                return results[0].Enabled;
            }

            return false;    
        }

        /// <summary>
        /// Handlers reach the underlying server only while connected; an add while disconnected is
        /// dropped without notice. COM errors raised while removing a handler are logged, not
        /// thrown.
        /// </summary>
        public virtual event ServerShutdownEventHandler ServerShutdown
        {
            add 
            {
                if (Server != null && IsConnected)
                {
                    Server.ServerShutdown += value;
                }
            }
            remove 
            {
                if (Server != null && IsConnected)
                {
                    try
                    {
                        Server.ServerShutdown -= value;
                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                    {
                        Logger.Write("Error removing ServerShutdown event: " + ex.Message, 
                                    0, 
                                    TraceEventType.Error, 
                                    Constants.ConnectionManagerLogCategory);
                    }
                }
            }
        }
        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Shared by Enable and Disable: it sends all sources in one call and combines the
        /// per-source results the same way as Acknowledge. Every exception is logged as a warning,
        /// but only AccessDenied and ResultID exceptions are swallowed, which normally gives Fail.
        /// </summary>
        protected virtual CommandStatus EnableTags(bool enable, List<string> sources)
        {
            CommandStatus cmdStatus = CommandStatus.Fail;

            bool bOneSucceeded = false;
            bool bOneFailed = false;

            if (!IsConnected)
            {
                return cmdStatus;
            }

            ResultID[] results = null;
            try
            {
                if (enable)
                {
                    results = _server.EnableConditionBySource(sources.ToArray());
                }
                else
                {
                    results = _server.DisableConditionBySource(sources.ToArray());
                }

                if (results != null)
                {
                    //mark that one object in results succeeded
                    foreach (ResultID result in results)
                    {
                        if (result.Succeeded())
                        {
                            bOneSucceeded = true;
                        }
                        else
                        {
                            bOneFailed = true;
                        }
                    }
                    cmdStatus = GetCommandResult(bOneSucceeded, bOneFailed);
                }
           }
            catch (Exception ex)
            {
                cmdStatus = GetCommandResult(bOneSucceeded, bOneFailed);

                Logger.Write("Exception thrown when enabling/disabling tags: " + ex.Message, 
                            0, 
                            TraceEventType.Warning, 
                            Constants.ConnectionManagerLogCategory);

                if (!(ex is AccessDeniedException) && !(ex is ResultIDException))
                {
                    throw;
                }
            }

            return cmdStatus;
        }

        /// <summary>
        /// Only the disposing path releases the server and sets _disposed. A finalizer call leaves
        /// the flag unset.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_server != null)
                    {
                        _server.Dispose();
                    }
                    _disposed = true;
                }
            }
        }

        #endregion Protected Methods

        #region Properties
        protected Opc.Ae.Server Server
        {
            get { return _server; }
        }

        #endregion Properties

        #region Private Methods

        /// <summary>
        /// Truth table: succeeded only gives Success; no success, whether or not something failed,
        /// gives Fail; both succeeded and failed gives PartialSuccess.
        /// </summary>
        private CommandStatus GetCommandResult(bool bOneSucceeded, bool bOneFailed)
        {
            //cannot use succeeded because failed means at least one and not all
            if (!bOneFailed && bOneSucceeded)
            {
                return CommandStatus.Success;
            }
            else if (!bOneSucceeded && bOneFailed || !bOneSucceeded && !bOneFailed)
            {
                //could happen if _server is null, or value was null
                return CommandStatus.Fail;
            }
            else
            {
                return CommandStatus.PartialSuccess;
            }
        }
        #endregion Private Methods
    }

    /// <summary>
    /// Stands in for a model subscription that can be swapped later. Filter and refresh requests go
    /// to the current inner subscription, and its change events are re-raised as the proxy's own.
    /// </summary>
    internal class UnfilteredSubscriptionProxy : BaseSubscription
    {
        private JaldeMex.Alarm.Client.Model.Interfaces.ISubscription _subscription;

        public UnfilteredSubscriptionProxy(ITaskQueue taskQueue) : base(taskQueue)
        {
	}

        public ITask SetSubscription(JaldeMex.Alarm.Client.Model.Interfaces.ISubscription subscription)
        { 
            // The swap runs as the body of the returned task on TaskQueue, not inside this method.
            return new IterativeTask(TaskQueue, 
                                    (task) => SetSubscriptionTasks(task, subscription));
        }

        private IEnumerator<ITask> SetSubscriptionTasks(ITask task, JaldeMex.Alarm.Client.Model.Interfaces.ISubscription subscription)
        {
            // Unhooking first stops the old subscription's changes from reaching this proxy.
            // Passing null simply detaches the proxy.
            UnhookSubscription();

            _subscription = subscription;

            HookSubscription();

            yield break;
        }

        protected override IEnumerator<ITask> SetFilterTasks(ITask<AlarmError> task, IAlarmFilter filter)
        {
            // The wrapped subscription answers for the proxy.
            if (_subscription != null)
            {
                // Waits for the inner filter task and then copies its Prop1 result to the outer
                // task. With no inner subscription or a null task, Prop1 is left unchanged.
                ITask<AlarmError> setFilterTask = _subscription.SetFilter(filter);
                if (setFilterTask != null)
                {
                    yield return setFilterTask;
                    task.Prop1 = setFilterTask.Prop1;
                }
            }
        }

        protected override IEnumerator<ITask> ReleaseTasks(ITask task)
        {
            // Detaches and drops the inner subscription but does not release it; the inner
            // subscription stays with whoever supplied it.
            UnhookSubscription();

            yield break;
        }

        protected override IEnumerator<ITask> RefreshTasks(ITask task)
        {
            if (_subscription != null)
            {
                ITask refreshTask = _subscription.Refresh();
                if (refreshTask != null)
                {
                    yield return refreshTask;
                }
            }
        }

        private void SubscriptionChangedHandler(SubscriptionEventArgs args)
        {
           OnSubscriptionChanged(args);
        }

        private void HookSubscription()
        {
            if (_subscription != null)
            {
                // The handler is registered with the proxy's own TaskQueue, and it passes each
                // inner change on through OnSubscriptionChanged.
                _subscription.SubscriptionChanged.Register(TaskQueue, SubscriptionChangedHandler);
            }
        }

        private void UnhookSubscription()
        {
            if (_subscription != null)
            {
                // Unregistering before clearing the field means a later HookSubscription cannot
                // leave a duplicate registration on the old subscription.
                _subscription.SubscriptionChanged.Unregister(SubscriptionChangedHandler);

                _subscription = null;
            }
        }
    }

    /// <summary>
    /// Derived classes supply the three abstract task bodies. The public methods only wrap those
    /// bodies in Task objects on TaskQueue, so the work is queued rather than done in the caller.
    /// </summary>
    internal abstract class BaseDaSubscription : BaseReleasable, IDaSubscription
    {
        #region Protected Methods
        protected abstract void ReleaseTask(ITask releaseTask);
        protected abstract void SubscribeTask(ITask subscribeTask, string[] itemNames);
        protected abstract void RefreshTask(ITask refreshTask);
        #endregion Protected Methods

        #region Protected Properties
        protected ITaskQueue TaskQueue { get; private set; }
        protected List<string> SubscribedItems { get; private set; }
        #endregion Protected Properties

        #region Private Variables
        TaskEvent<IDataChangedEventArgs> _dataChanged = new TaskEvent<IDataChangedEventArgs>();
        #endregion

        #region Constructor
        protected BaseDaSubscription(ITaskQueue taskQueue)
            : base(true)
        {
            if (taskQueue == null)
            {
                // A null queue is rejected, because every public method builds its tasks on
                // TaskQueue.
                throw new ArgumentNullException();
            }
            TaskQueue = taskQueue;
            SubscribedItems = new List<string>();
        }
        #endregion Constructor

        #region Destructor
        public override ITask Release()
        {
            return new Task(TaskQueue, ReleaseTask);
        }
        #endregion Destructor

        #region IDaSubscription interface

        public IRegisterTaskCallback<IDataChangedEventArgs> DataChanged { get { return _dataChanged; } }

        public ITask Subscribe(string itemName)
        {
            return Subscribe(new string[] { itemName });
        }

        public ITask Subscribe(string[] itemNames)
        {
            return new Task(TaskQueue, subscribeTask => SubscribeTask(subscribeTask, itemNames));
        }

        public ITask Refresh()
        {
            return new Task(TaskQueue, RefreshTask);
        }

        #endregion IDaSubscription interface

        #region Event handlers
        /// <summary>
        /// Drops the notification when _isValid is false or nobody is registered. Each event
        /// carries one item name and value pair.
        /// </summary>
        protected virtual void OnDataChanged(string itemName, object value)
        {
            if (_isValid)
            {
                if (_dataChanged.HasRegisteredCallbacks)
                {
                    _dataChanged.EnqueueCallbackTasks(new DataChangedEventArgs(new KeyValuePair<string, object>(itemName, value)));
                }
            }
        }
        #endregion Event handlers
        #region Private Methods
        /// <summary>
        /// Returns only the names not already in SubscribedItems and appends them. For example,
        /// with ["A"] subscribed, the input ["A","B"] returns ["B"] and leaves ["A","B"].
        /// Duplicates within the input are checked only against the old list, so ["C","C"] adds
        /// both.
        /// </summary>
        protected List<string> RegisterItems(ICollection<string> itemNames)
        {
            List<string> newItemNames = new List<string>();
            foreach (var itemName in itemNames)
            {
                if (!SubscribedItems.Contains(itemName))
                {
                    newItemNames.Add(itemName);
                }
            }
            SubscribedItems.AddRange(newItemNames);
            return newItemNames;
        }
        #endregion Private Methods
    }

    /// <summary>
    /// Carries a single item name and value pair, set once in the constructor.
    /// </summary>
    class DataChangedEventArgs : IDataChangedEventArgs
    {
        public DataChangedEventArgs(KeyValuePair<string, object> itemValue)
        {
            ItemValue = itemValue;
        }

        public KeyValuePair<string, object> ItemValue { get; private set; }
    }
}
