using System;
using System.Collections.Generic;
using System.Data;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Connection.Manager;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Model
{
    /// <summary>
    /// Contains the details and code to handle the creation and teardown of the
    /// alarm business model components.
    /// </summary>
    public class AlarmModel
        : BaseReleasable,
          IAlarmModel
    {
        /// <summary>
        /// The static inplementation of the AlarmModel singletone.
        /// </summary>
        private static IAlarmModel _instance;

        /// <summary>
        /// Construct the AlarmModel with the manager to its connection to the data model.
        /// </summary>
        /// <param name="manager">Model Connection Manager.</param>
        /// <param name="taskQueue">The task queue used by the model tasks.</param>
        internal AlarmModel(IConnectionManager manager, ITaskQueue taskQueue)
            : base(false)
        {
            // A null manager falls back to the shared ConnectionManager instance.
            this._connectionManager = manager ?? ConnectionManager.Instance; // use the singletone connection manager if non is provided
            this._alarmModelTaskQueue = taskQueue;
            _fieldDictionary = new Dictionary<string, IFieldDescriptor>();
            // Default field descriptors are added at construction so the dictionary is usable
            // before any SetDefaultDictionary call.
            UpdateDictionary();
            _delayCommandManager = new DelayedAlarmRowCommandManager(taskQueue, this);
        }

        /// <summary>
        ///  Factory object method to obtain the instance of the alarm model.
        /// </summary>
        /// <returns>The alarm model singletone, or null if it has not been initialized.</returns>
        /// <remarks>The object return is an Singletone for the AlarmModel class.  Therefore, 
        /// this will always return the singletone, even if a constructor has been used to
        /// build up the object.  Unpredictable results may be rendered if constructor and
        /// factory objects mix the creation of the singletone.</remarks>
        public static IAlarmModel Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Create an ITask structure used to initialize the AlarmModel singletone instance.
        /// </summary>
        /// <param name="configuration">The configuration to apply on start.</param>
        /// <param name="manager">The connection manager, or null to use the default one.</param>
        /// <param name="taskQueue">The task queue used by the model tasks.</param>
        /// <returns>The initialize task, or null if the singletone already exists.</returns>
        public static ITask InitializeAlarmModel(IAlarmModelConfiguration configuration, IConnectionManager manager, ITaskQueue taskQueue)
        {
            ITask task = null;
            // Only the first call creates the singleton; later calls return null and ignore their
            // arguments, including configuration and queue.
            if (_instance == null)
            {
                _instance = new AlarmModel(manager, taskQueue);
                // The singleton is published before its initialize task runs, so Instance returns
                // an object that is not yet valid until that task completes.
                task = _instance.Initialize(configuration);
                // AlarmFilter gets the same instance used by Instance.
                AlarmFilter.AlarmModel = _instance;
            }
            return task;
        }

        /// <summary>
        /// Obtain a read only version of the translation dictionary.
        /// </summary>
        public IDictionary<string, IFieldDescriptor> TranslationDictionary
        {
            get
            {
                // This returns the live mutable dictionary, so callers see SetDefaultDictionary
                // changes and could alter it.
                return this._fieldDictionary;
            }
        }

        public string LoggingCategory
        {
            get { return "AlarmModel"; }
        }

        /// <summary>
        /// Obtain a read only version of the configuration object.
        /// </summary>
        public IAlarmModelConfiguration Configuration
        {
            get
            {
                return this._configuration;
            }
        }

        #region IUserServices Methods

        /// <summary>
        /// Create a user session.
        /// </summary>
        /// <param name="credential">A credential structure which relates to the user who wishes to login.  The session does not become
        /// valid until the LoginUser call has been made to ensure the login credentials are correct.</param>
        /// <returns>An IUserConnection container for the user.</returns>
        /// <exception cref="System.ArgumentNullException">credentials can not be null exception.</exception>
        public IUserConnectionSessionProxy CreateUserSession(IDBCredential credential)
        {
            if (credential == null)
            {
                throw new ArgumentNullException("Credentials can not be null");
            }
            return new UserSessionProxy(this, credential, _alarmModelTaskQueue);
        }

        #endregion

        #region IAlarmCommand Methods
        /// <summary>
        /// Create and IAlarmCommand for the user session.
        /// </summary>
        /// <param name="session">A valid user/client session to create the IAlarmCommand for.</param>
        /// <returns>Retrun and IAlarmCommand object which can be used to perform command operations
        /// for the session with the alarm system.</returns>
        public IAlarmCommand CreateCommand(IUserConnectionSession session)
        {
            return new AlarmCommand(session);
        }

        /// <summary>
        /// Create an archive command object for the supplied session object in the argument list.
        /// </summary>
        /// <param name="session">A valid session on which to perform archive commands</param>
        /// <returns>An IArchive command object for the session and operation.</returns>
        public IArchiveCommand CreateArchiveCommand(IUserConnectionSession session)
        {
            return new ArchiveCommand(session);
        }
        #endregion

        /// <summary>
        /// Sets the default translation dictionary to be that passed in by the external
        /// reference.  This dictionary is used to manage the field translations for the SQL
        /// filtering.
        /// </summary>
        /// <param name="externalDictionary">The dictionary of translated field names to use.</param>
        public void SetDefaultDictionary(IDictionary<string, string> externalDictionary)
        {
            // Clearing first means the external map replaces earlier translations rather than
            // merging with them.
            _fieldDictionary.Clear();
            if (externalDictionary != null)
            {
                foreach (KeyValuePair<string, string> kvp in externalDictionary)
                {
                    // Keys are upper-cased so lookups are case-insensitive on the caller's side;
                    // two keys differing only by case make Add throw.
                    _fieldDictionary.Add(kvp.Key.ToUpperInvariant(), new AlarmFieldDescriptor(kvp.Value));
                }
            }
            // Defaults are refilled afterwards only for fields the external map did not already
            // translate.
            UpdateDictionary();
        }

        /// <summary>
        /// Updates the dictionary with the default defintions of the field types.
        /// </summary>
        private void UpdateDictionary()
        {
            if (_fieldDictionary != null)
            {
                foreach (KeyValuePair<string, AlarmFilterConstants.FieldType> kvp in AlarmFilterConstants.AlarmModelFieldsTypes)
                {
                    var doNotTranslate = kvp.Key.ToUpperInvariant();
                    IFieldDescriptor desc = null;
                    // An existing entry wins, so external translations are never overwritten by
                    // the defaults.
                    if (!_fieldDictionary.TryGetValue(doNotTranslate, out desc))
                    {
                        _fieldDictionary.Add(doNotTranslate, new AlarmFieldDescriptor(kvp.Key,kvp.Value.TypeCode));
                    }
                }
            }
        }

        #region Factory Methods

        /// <summary>
        /// Factory object method to create a new filter for the alarm system.
        /// </summary>
        /// <returns>An IAlarmFilter object for the current alarms.</returns>
        public IAlarmFilter CreateFilter()
        {
            return CreateFilter(FilterType.Current, (string)null);
        }

        /// <summary>
        /// Factory object method to create a new IAlarmFilter for an active alarm system.
        /// </summary>
        /// <param name="type">The type of the view to create.</param>
        /// <param name="rowFilterText">A string containing the filter to perform on the data for this view.</param>
        /// <returns>A object used to filter views of the alarm system.</returns>
        public IAlarmFilter CreateFilter(FilterType type, string rowFilterText)
        {
            return CreateFilter(type,
                                rowFilterText,
                                (string)null,
                                (string)null,
                                (string)null);
        }

        /// <summary>
        /// Factory method to create a AlarmFilter object for the AlarmCommand.
        /// </summary>
        /// <param name="type">The FilterType of the filter.</param>
        /// <param name="keys">An enumeration of rows which are used as the key for actions.</param>
        /// <returns>A new IAlarmFilter/IAlarmCommand object.</returns>
        public IAlarmFilter CreateFilter(FilterType type, System.Collections.IEnumerable keys)
        {
           // Keys that are not an IEnumerable of DataRow are passed as null.
           return new AlarmFilter(_alarmModelTaskQueue,
                                  type,
                                  keys as IEnumerable<DataRow>,
                                  this.TranslationDictionary);
        }
        /// <summary>
        /// Factory object method to create a new IAlarmFilter instance.
        /// </summary>
        /// <param name="type">The view type of the filter.</param>
        /// <param name="rowFilterText">A filter for the alarm view.</param>
        /// <param name="fields">Filter for the fields requested.</param>
        /// <param name="orderKeys">Sorting fields of the underlying alarm database.</param>
        /// <param name="clusters">Cluster filter used for Historical views.</param>
        /// <returns>A new IAlarmFilter object which have it's retrieveViewData
        /// method called before being passed to IAlarmView.</returns>
        public IAlarmFilter CreateFilter(FilterType type,
                                         string rowFilterText,
                                         string fields,
                                         string orderKeys,
                                         string clusters)
        {
            return CreateFilter(type,
                                rowFilterText,
                                fields,
                                orderKeys,
                                clusters,
                                -1);
        }

        /// <summary>
        /// Factory object method to create a new IAlarmFilter instance.
        /// </summary>
        /// <param name="type">The view type of the filter.</param>
        /// <param name="rowFilterText">A filter for the alarm view.</param>
        /// <param name="fields">Filter for the fields requested.</param>
        /// <param name="orderKeys">Sorting fields of the underlying alarm database.</param>
        /// <param name="clusters">Cluster filter used for Historical views.</param>
        /// <param name="maxRows">The maximum number of rows for this view.</param>
        /// <returns>A new IAlarmFilter object which have it's retrieveViewData
        /// method called before being passed to IAlarmView.</returns>
        public IAlarmFilter CreateFilter(FilterType type,
                                         string rowFilterText,
                                         string fields,
                                         string orderKeys,
                                         string clusters,
                                         int maxRows)
        {
            return CreateFilter(type,
                                rowFilterText,
                                fields,
                                orderKeys,
                                clusters,
                                maxRows,
                                null,
                                null);
        }

        /// <summary>
        /// Factory object method to create a new IAlarmFilter instance.
        /// </summary>
        /// <param name="type">The view type of the filter.</param>
        /// <param name="rowFilterText">A filter for the alarm view.</param>
        /// <param name="fields">Filter for the fields requested.</param>
        /// <param name="orderKeys">Sorting fields of the underlying alarm database.</param>
        /// <param name="clusters">Cluster filter used for Historical views.</param>
        /// <param name="maxRows">The maximum number of rows for this view.</param>
        /// <param name="areaFilter">Filter on areas the user wishes to see.</param>
        /// <param name="categoryFilter">Category names for this alarm view.</param>
        /// <returns>A new IAlarmFilter object which have it's retrieveViewData
        /// method called before being passed to IAlarmView.</returns>
        public IAlarmFilter CreateFilter(FilterType type,
                                         string rowFilterText,
                                         string fields,
                                         string orderKeys,
                                         string clusters,
                                         int maxRows,
                                         string areaFilter,
                                         string categoryFilter)
        {
            // Empty strings are turned into null so the filter sees one form for absent values.
            return new AlarmFilter(_alarmModelTaskQueue,
                                   type,
                                   String.IsNullOrEmpty(rowFilterText) ? null : rowFilterText,
                                   String.IsNullOrEmpty(fields) ? null : fields,
                                   String.IsNullOrEmpty(orderKeys) ? null : orderKeys,
                                   String.IsNullOrEmpty(clusters) ? null : clusters,
                                   maxRows,
                                   String.IsNullOrEmpty(areaFilter) ? null : areaFilter,
                                   String.IsNullOrEmpty(categoryFilter) ? null : categoryFilter,
                                   this.TranslationDictionary);
        }

        /// <summary>
        /// Factory object method to create a new IAlarmView instance.
        /// </summary>
        /// <param name="session">User connection to the view on which the view is based.</param>
        /// <returns>A new IAlarmView object for display of data using this connection.</returns>
        public IAlarmView CreateView(IAlarmFilter alarmFilter, AlarmViewType viewType, IUserConnectionSession session)
        {
            // Returns null before initialization completes, after release, or with a missing
            // session or filter.
            if(session == null || !_isValid || alarmFilter == null)
                return null;
            IAlarmViewManager manager;
            // Unlisted view types use the general AlarmViewManager; the matching view class comes
            // from the same switch in NewView.
            switch(viewType)
            {
                case AlarmViewType.Display:
                    manager = new AlarmDisplayViewManager(session, _alarmModelTaskQueue, this);
                    break;
                case AlarmViewType.Query:
                    manager = new AlarmHistoryQueryManager(session, _alarmModelTaskQueue, this);
                    break;
                case AlarmViewType.Browse:
                    manager = new AlarmBrowseManager(session, _alarmModelTaskQueue, this);
                    break;
                default:
                    manager = new AlarmViewManager(session, _alarmModelTaskQueue, this);
                    break;
            }
            return NewView(alarmFilter, viewType, manager, _alarmModelTaskQueue);
        }

        /// <summary>
        /// Factory object method to create a new IEventQueue object.
        /// </summary>
        /// <param name="alarmFilter">The IAlarmFilter object which defines the alarm to be tracked.</param>
        /// <param name="session">User connection to the view on which the QueueEvent is based.</param>
        /// <returns>A new IEventQueue object for the filter and session.</returns>
        public IEventQueue CreateEventQueue(IAlarmFilter alarmFilter, IUserConnectionSession session)
        {
            return new EventQueue(_alarmModelTaskQueue)
            {
                Filter = alarmFilter,
                Session = session
            };
        }
        #endregion

        /// <summary>
        /// Release the object
        /// </summary>
        public override ITask Release()
        {
            // Release runs as a queued task; the model stays usable until that task runs.
            return new IterativeTask(_alarmModelTaskQueue, Release);
        }

        #region IUserServices Members

        /// <summary>
        /// Create a ITask to handle the process of establishing a user session.
        /// </summary>
        /// <param name="credential">The new credentials for this user.</param>
        /// <param name="localeId">The locale id of the PC</param>
        /// <returns>An ITask object which is executed asynchronously by a client method call.  The
        /// Prop1 property will be containing an IUserConnectionSession interface.</returns>
        /// <exception cref="System.ArgumentNullException">credentials can not be null exception.</exception>
        public ITask<IUserConnectionSession> LoginUser(IDBCredential credential, int localeId)
        {
            if (credential == null)
            {
                throw new ArgumentNullException("Credentials can not be null");
            }
            // A null connection manager gives a null task rather than an exception; callers must
            // check.
            if (_connectionManager != null)
            {
                return _connectionManager.LoginUser(credential, localeId);
            }
            return null;
        }


        public ITask<IUserConnectionSession> LogoutUser(IDBCredential credential)
        {
            if (credential == null)
            {
                throw new ArgumentNullException("Credentials can not be null");
            }
            if (_connectionManager != null)
            {
                return _connectionManager.LogoutUser(credential);
            }
            return null;
        }

        /// <summary>
        /// Create a ITask to handle the process of finding a user session.
        /// </summary>
        /// <param name="credentials">The credentials of the user to find.</param>
        /// <returns>An ITask object which is executed asynchronously by a client method call.</returns>
        /// <exception cref="System.ArgumentNullException">credentials can not be null exception.</exception>
        public ITask<IUserConnectionSession> FindUser(IDBCredential credentials)
        {
            if (credentials == null)
            {
                throw new ArgumentNullException("Credentials can not be null");
            }
            if (_connectionManager != null)
            {
                return _connectionManager.FindUser(credentials);
            }
            return null;
        }

        #endregion

        #region IConfigurationServices implementation

        /// <summary>
        /// Create the object which performs the initialize of the
        /// Alarm Model.
        /// </summary>
        /// <param name="configuration">The configuration to apply on start.</param>
        /// <returns>An ITask structure which will execute the initialize.</returns>
        public ITask Initialize(IAlarmModelConfiguration configuration)
        {
            return new IterativeTask(_alarmModelTaskQueue,
                                 t =>
                                 {
                                     return this.InitializeTasks(configuration);
                                 });
        }

        /// <summary>
        /// Create the ITask which will update the value of the configuration.
        /// </summary>
        /// <param name="configuration">The new values for the configuration.</param>
        /// <returns>An ITask structure which will execute the update of the 
        /// configuration.</returns>
        public ITask UpdateConfiguration(IAlarmModelConfiguration configuration)
        {
            return new IterativeTask(_alarmModelTaskQueue,
                                 t =>
                                 {
                                     return this.UpdateConfigurationTasks(configuration);
                                 });
        }

        #endregion

        /// <summary>
        /// The local translation buffer for the fields.
        /// </summary>
        IDictionary<string, IFieldDescriptor> _fieldDictionary;

        /// <summary>
        /// The task queue for the thread used in tasks.
        /// </summary>
        private ITaskQueue _alarmModelTaskQueue;

        /// <summary>
        /// The configuration values which have been applied to this AlarmModel.
        /// </summary>
        IAlarmModelConfiguration _configuration;

        #region Command Feature
        private DelayedAlarmRowCommandManager _delayCommandManager;

        /// <summary>
        /// Handle the command to acknowledge the alarms selected by the filter.
        /// </summary>
        /// <param name="filter">The filter identifying the alarms to be acknowledged.</param>
        /// <param name="command">The command object used to perform the operation.</param>
        public ITask<CommandStatus> Acknowledge(IAlarmFilter filter, IAlarmCommand command)
        {
            // Commands are routed through the delayed manager; after Release that field is null
            // and these calls throw.
            return _delayCommandManager.Acknowledge(filter, command);
        }

        /// <summary>
        /// Handle the command to disable the alarms selected by the filter.
        /// </summary>
        /// <param name="filter">The filter identifying the alarms to be disabled.</param>
        /// <param name="command">The command object used to perform the operation.</param>
        public ITask<CommandStatus> Disable(IAlarmFilter filter, IAlarmCommand command)
        {
            return _delayCommandManager.Disable(filter, command);
        }

        /// <summary>
        /// Handle the command to enable the alarms selected by the filter.
        /// </summary>
        /// <param name="filter">The filter identifying the alarms to be enabled.</param>
        /// <param name="command">The command object used to perform the operation.</param>
        public ITask<CommandStatus> Enable(IAlarmFilter filter, IAlarmCommand command)
        {
            return _delayCommandManager.Enable(filter, command);
        }
        #endregion

        #region Factory View Implementation
        internal static IAlarmView NewView(IAlarmFilter alarmFilter, AlarmViewType viewType, IAlarmViewManager manager, ITaskQueue queue)
        {
            IAlarmView alarmView = null;
            if (alarmFilter != null)
            {
                switch(viewType)
                {
                    case AlarmViewType.Display:
                        alarmView = new DisplayView(alarmFilter, manager, queue);
                        break;
                    case AlarmViewType.Browse:
                        alarmView = new AlarmBrowseView(alarmFilter, manager, queue);
                        break;
                    case AlarmViewType.Query:
                        alarmView = new AlarmQueryView(alarmFilter, manager, queue);
                        break;
                    default:
                        alarmView = new AlarmView(alarmFilter, manager, queue);
                        break;
                }
            }
            return alarmView;
        }
        #endregion /* factories */
        #region Tasks Methods

        /// <summary>
        /// Create a supporting release task.
        /// </summary>
        /// <param name="task">The IterativeTask responsible for executing this code.</param>
        /// <returns>An IEnumerator object to execute as tasks.</returns>
        private IEnumerator<ITask> Release(IterativeTask task)
        {
            // The command manager is released first, even if the model is already invalid, so
            // pending commands end before the connection goes.
            if (_delayCommandManager != null)
            {
                var cmdTask = _delayCommandManager.Release();
                if(cmdTask != null) yield return cmdTask;
                _delayCommandManager = null;
            }
            if (_isValid)
            {
                // Invalid is set before the connection release is awaited, so CreateView and other
                // checks reject new work during teardown.
                _isValid = false;
                if (_connectionManager != null)
                {
                    ITask connectorTask = ((IReleasable)_connectionManager).Release();
                    if (connectorTask != null)
                        yield return connectorTask;
                }
                _configuration = null;
                _connectionManager = null;
                // Clearing the singleton lets a later InitializeAlarmModel create a fresh model.
                _instance = null;
            }
        }

        /// <summary>
        /// Create the initialization tasks (including the connection manager initialize)
        /// for the alarm model.
        /// </summary>
        /// <param name="configuration">The configuration to apply to the model.</param>
        /// <returns>An enumeration of ITasks which contains all necessary tasks to initialize</returns>
        private IEnumerator<ITask> InitializeTasks(IAlarmModelConfiguration configuration)
        {
            // Initialize is a no-op once valid, so a second initialize task does not reapply
            // configuration.
            if (!_isValid)
            {
                // Configuration is stored before the connection manager starts, and the model is
                // marked valid only after that finishes.
                _configuration = configuration;
                IConfigurationServices service = _connectionManager as IConfigurationServices;
                if (service != null)
                {
                    ITask ytask = service.Initialize(configuration);
                    if (ytask != null)
                        yield return ytask;
                }
                _isValid = true;
            }
        }

        /// <summary>
        /// Create the execute tasks which will modify the configuration object.
        /// </summary>
        /// <param name="configuration">The new values to apply to the configuration.</param>
        /// <returns>Enumeration list of ITask values.</returns>
        private IEnumerator<ITask> UpdateConfigurationTasks(IAlarmModelConfiguration configuration)
        {
            // Updates before initialization are ignored, including the stored configuration.
            if (_isValid)
            {
                this._configuration = configuration;
                IConfigurationServices service = _connectionManager as IConfigurationServices;
                if(service != null)
                {
                    ITask ytask = service.UpdateConfiguration(configuration);
                    if (ytask != null)
                        yield return ytask;
                }
            }
        }
        #endregion /* tasks */

        /// <summary>
        /// The connection manager for the alarm system.
        /// </summary>
        private IConnectionManager _connectionManager;

    }
}
