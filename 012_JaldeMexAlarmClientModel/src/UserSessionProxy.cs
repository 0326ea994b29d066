/*
 * Wraps a user connection session obtained from the alarm model, logging the user in when asked
 * and forwarding connection, query, command and locale calls to that session. Most public
 * operations build a task on a sequential-completion queue layered over the supplied task queue,
 * while the steps yielded inside those tasks are built on the plain task queue. LogIn asks the
 * model for a session and sets up a connection-status proxy, but the actual connect is deferred to
 * FinalizeLogin, which each forwarded operation runs first and which moves the state from
 * NotLoggedIn to LoggedIn. LogOut marks the state Releasing and schedules the model logout four
 * seconds later, so a LogIn inside that window keeps the session. Configuration, connection-status
 * and server-locale events from the session are re-raised to this proxy's own subscribers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Model
{
    internal class UserSessionProxy : IUserConnectionSessionProxy
    {
        #region Private Members

        /// <summary>
        /// Produces "UserSessionProxy:" followed by the credential's user name (or &lt;null&gt;
        /// when none is held) and the current log-in state in parentheses.
        /// </summary>
        public override string ToString()
        {
            return "UserSessionProxy:" + (_credential == null ? "<null>" : _credential.UserName) +
                "(" + _userState.ToString() + ")";
        }

        /// <summary>
        /// Gap between LogOut and the model logout; during it a LogIn finds the state Releasing and
        /// cancels the pending logout by switching to NotLoggedIn instead of logging in again.
        /// </summary>
        private const int _delayLogOut = 4000; // 4 seconds

        private IAlarmModel _alarmModel;
        private IDBCredential _credential;
        private ITaskQueue _taskQueue;
        /// <summary>
        /// Orders this proxy's public operations; its name includes this instance's hash code, so
        /// each proxy gets its own queue. Tasks yielded from inside a running operation are built
        /// on _taskQueue instead.
        /// </summary>
        private ITaskQueue _sequentialCompletionTaskQueue;
        /// <summary>
        /// Log-in state read by all task iterators: raised to at least NotLoggedIn by a login, set
        /// to LoggedIn by FinalizeLogin, Releasing by LogOut and Release, and NotLoggedIn or NoUser
        /// once the model logout finishes.
        /// </summary>
        private UserLogInState _userState;
        /// <summary>
        /// Assign only through the Session property, so the session event handlers move with it.
        /// </summary>
        private IUserConnectionSession _session;

        #endregion

        /// <summary>
        /// Only the credential is checked for null; the model and task queue are stored as given.
        /// </summary>
        public UserSessionProxy(IAlarmModel model, IDBCredential credential, ITaskQueue taskQueue)
        {
            if (credential == null)
            {
                throw new ArgumentNullException("Credentials can not be null");
            }

            LocaleId = 0;
            _alarmModel = model;
            // SetCredential returns without storing anything while the current credential is null,
            // so the first credential has to be set directly.
            _credential = credential; // can not use SetCredential here.
            _taskQueue = taskQueue;

            _sequentialCompletionTaskQueue =
                new SequentialCompletionTaskQueue(_taskQueue, "UserSessionProxy." + GetHashCode());

            _connectionStatusChanged = new TaskEvent<ConnectionStatusChangedEventArgs>();
            _serverLocaleChanged = new TaskEvent<ServerLocaleChangedEventArgs>();
        }

        #region IUserConnectionSessionProxy members

        public virtual IDBCredential UserCredential
        {
            get { return _credential; }
            private set { _credential = value; }
        }

        public bool IsGuestUserSession
        {
            // True only when the credential's runtime type is GuestDBCredential or derives from
            // it; SetCredential refuses to replace such a credential.
            get { return UserCredential is GuestDBCredential; }
        }

        /// <summary>
        /// Subscribers are notified after SessionConfigurationChangedHandler has rebuilt the
        /// connection-status proxy, not straight from the session's event.
        /// </summary>
        public virtual IRegisterTaskCallback<ConfigurationChangedEventArgs> ConfigurationChanged
        {
            get { return _configurationChangedProxy; }
        }

        /// <summary>
        /// Starts at 0 and changes only after a login that yields a session or after the session's
        /// locale update task has been awaited, so it lags behind a requested locale.
        /// </summary>
        public virtual int LocaleId { get; private set; }

        #endregion

        #region IUserServices members

        /// <summary>
        /// The task is built on the sequential queue, so a login waits behind operations already
        /// queued on this proxy; PrepareLoginTask holds the steps.
        /// </summary>
        public ITask<int> LogIn(int localeId = 0)
        {
            var task =
               new IterativeTask<int>(_sequentialCompletionTaskQueue,
                                      t => PrepareLoginTask(t, localeId));
            return task;

        }

        /// <summary>
        /// Only marks the state and schedules the real logout; the returned task finishes right
        /// away with value 1 while the model logout runs about four seconds later. With the state
        /// already NoUser it only sets the value.
        /// </summary>
        public ITask<int> LogOut()
        {
            var task =
                new Task<int>(_sequentialCompletionTaskQueue,
                              (Task<int> t) =>
                                  {
                                      if (UserState != UserLogInState.NoUser)
                                      {
                                          UserState = UserLogInState.Releasing;

                                          var logoutTask
                                              = new IterativeTask(_sequentialCompletionTaskQueue, LogoutTask);

                                          if (logoutTask != null)
                                          {
                                              // The delayed LogoutTask re-checks for Releasing
                                              // when it runs, so a LogIn or Release in between
                                              // turns it into a no-op.
                                              DelayedEnqueueManager.Default.EnqueueDelayed(logoutTask, _delayLogOut);
                                          }
                                      }

                                      t.Prop1 = 1; // Currently not used.
                                  });


            return task;
        }

        #endregion

        #region IConnectionServices members

        /// <summary>
        /// alarmFilter is dereferenced for the trace entry before any task is built, so a null
        /// filter throws here rather than inside the task.
        /// </summary>
        public virtual ITask<IDataAccess> CreateDataAccess(IAlarmFilter alarmFilter)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, System.Diagnostics.TraceEventType.Information,
                "ConnectionManager"),
                LoggingHelper.FormattedMethodName("UserSessionProxy.CreateDataAccess"),
                FormatHelper.Create(" alarmFilter={0}:{1}", alarmFilter.Type, alarmFilter.RowFiltersAsString));

            var task =
                new IterativeTask<IDataAccess>(_sequentialCompletionTaskQueue, t => CreateDataAccessTasks(alarmFilter, t));
            return task;
        }

        public virtual ITask<IDataCount> CreateDataCount(IAlarmFilter alarmFilter)
        {
            var task =
                new IterativeTask<IDataCount>(_sequentialCompletionTaskQueue, t => CreateDataCountTasks(alarmFilter, t));
            return task;
        }

        public virtual ITask<ISubscription> CreateSubscription(IAlarmFilter alarmFilter)
        {
            var task =
                new IterativeTask<ISubscription>(_sequentialCompletionTaskQueue,
                                                 t => CreateSubscriptionTasks(alarmFilter, t));
            return task;
        }

        public virtual ITask<IServerProperty> CreateServerProperty(ServerPropertyType type,
                                                                   ITaskQueue callbackTaskQueue)
        {
#pragma warning disable 612,618
            var task =
                new IterativeTask<IServerProperty>(_sequentialCompletionTaskQueue,
                                                   t => CreateServerPropertyTask(t, type, callbackTaskQueue));
#pragma warning restore 612,618
            return task;
        }

        /// <summary>
        /// Always throws; callers use ConnectionStatus and ConnectionStatusChanged, which the proxy
        /// keeps from its own status proxy.
        /// </summary>
        public virtual IConnectionStatusProxy CreateConnectionStatusProxy(ITaskQueue taskQueue)
        {
            throw new NotSupportedException();
        }

        public virtual ITask<IList<IRedundancyConnectorStatusProxy>> CreateRedundancyConnectorStatusProxies(
            ITaskQueue taskQueue)
        {
            throw new NotSupportedException();
        }

        public virtual ITask<CommandStatus> ExecuteCommand(IAlarmCommand command)
        {
            var task =
                new IterativeTask<CommandStatus>(_sequentialCompletionTaskQueue,
                                                 t => ExecuteCommandTasks(command, t));
            return task;
        }

        public virtual ITask<CommandStatus> ExecuteCommand(IArchiveCommand command)
        {
            var task =
                new IterativeTask<CommandStatus>(_sequentialCompletionTaskQueue,
                                                 t => ExecuteCommandTasks(command, t));
            return task;
        }

        /// <summary>
        /// What the task does depends on the log-in state when it runs; see ConnectTasks.
        /// </summary>
        public virtual ITask Connect(string clusterName)
        {
            var task = new IterativeTask(_sequentialCompletionTaskQueue, t => ConnectTasks(clusterName, t));
            return task;
        }

        /// <summary>
        /// Passes a null cluster name, the same argument FinalizeLogin connects with.
        /// </summary>
        public virtual ITask Connect()
        {
            return Connect(null);
        }

        public virtual ITask Disconnect(string clusterName)
        {
            var task = new IterativeTask(_sequentialCompletionTaskQueue, t => DisconnectTasks(clusterName, t));
            return task;
        }

        public virtual ITask Disconnect()
        {
            return Disconnect(null);
        }

        /// <summary>
        /// Always throws, as does Initialize; configuration goes through the session's own
        /// ConfigurationChanged path.
        /// </summary>
        public virtual ITask UpdateConfiguration(IAlarmModelConfiguration configuration)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Runs FinalizeLogin first, so updating the locale also connects a NotLoggedIn session.
        /// </summary>
        public virtual ITask UpdateUserLocale(int localeId)
        {
            var task = new IterativeTask(_sequentialCompletionTaskQueue, t => UpdateUserLocaleTasks(t, localeId));
            return task;
        }

        public virtual ITask Initialize(IAlarmModelConfiguration configuration)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Unlike LogOut, logs out without delay and also drops the session and the
        /// connection-status proxy; see the Release iterator.
        /// </summary>
        public virtual ITask Release()
        {
            var task =
                new IterativeTask(_sequentialCompletionTaskQueue, Release);
            return task;
        }

        #endregion

        #region IRecordQuery members

        public ITask<IAlarmRow> GetTagByRecordNumber(int rec, string cluster)
        {
            var task =
                new IterativeTask<IAlarmRow>(_sequentialCompletionTaskQueue, t => GetTagByRecordNumberTasks(rec, cluster, t));
            return task;
        }

        /// <summary>
        /// Shape shared by the forwarding iterators: first run FinalizeLogin so a NotLoggedIn
        /// session is connected, then, if a session exists and returns a task, await it and copy
        /// its Prop1 into this task. Without a session or inner task Prop1 keeps its starting
        /// value.
        /// </summary>
        private IEnumerator<ITask> GetTagByRecordNumberTasks(int rec, string cluster, IterativeTask<IAlarmRow> task)
        {
            var finalizeLoginTask = new IterativeTask(_taskQueue, FinalizeLogin);
            yield return finalizeLoginTask;

            if (Session != null)
            {
                var realSessionTask = Session.GetTagByRecordNumber(rec, cluster);
                if (realSessionTask != null)
                {
                    yield return realSessionTask;

                    task.Prop1 = realSessionTask.Prop1;
                }
            }

        }

        #endregion

        #region ISecurityServices members

        /// <summary>
        /// Accepts only a new credential for the same user: returns null when no credential is
        /// held, when the current one is a guest credential, or when user names differ ignoring
        /// case in the invariant culture. For example, replacing a credential for OPER with one for
        /// oper passes the name check, and a task is returned only if the two credentials are not
        /// Equal.
        /// </summary>
        public virtual ITask SetCredential(IDBCredential input)
        {
            if (input == null)
            {
                throw new ArgumentNullException("Credentials can not be null");
            }

            if (UserCredential == null
                || UserCredential is GuestDBCredential
                || UserCredential.UserName.Equals(input.UserName, StringComparison.InvariantCultureIgnoreCase) == false)
            {
                return null;
            }

            if (UserCredential.Equals(input) == false)
            {
                // Stored at once, before the returned task pushes it to the session, so a later
                // login already uses it.
                UserCredential = input;

                var task = new IterativeTask(_sequentialCompletionTaskQueue, t => SetCredentialTasks(input));

                return task;
            }

            return null;
        }

        #endregion

        #region IEventQuery members

        public ITask<GetNextRecordNumberArgs> GetNextRecordNumber(int currentRecord, string filterStr, string cluster,
                                                                  int queryID)
        {
            // -1 is the record number reported when there is no session or the session returns no
            // task; queryID is already filled in.
            var temp = new GetNextRecordNumberArgs(-1, queryID);

            var task =
               new IterativeTask<GetNextRecordNumberArgs>(temp,
                                                          _sequentialCompletionTaskQueue,
                                                          t => GetNextRecordNumberTasks(t, currentRecord, filterStr, cluster, queryID));
            return task;
        }

        public ITask<int> GetRecordNumberByTag(string tag, string cluster)
        {
            // -1 is the starting result, returned unchanged if no session or inner task is
            // available.
            var task =
                new IterativeTask<int>(-1, 
                                       _sequentialCompletionTaskQueue,
                                                          t => GetRecordNumberByTagTasks(t, tag, cluster));
            return task;
        }

        public ITask<IEnumerable<DataRow>> GetEvents(string cluster, string tag, DateTime start, DateTime end)
        {
            var task =
               new IterativeTask<IEnumerable<DataRow>>(_sequentialCompletionTaskQueue, t => GetEvents(t, cluster, tag, start, end));
            return task;
        }

        #endregion

        #region IConnectionStatus members

        public TaskEvent<ConnectionStatusChangedEventArgs> ConnectionStatusChanged
        {
            get { return _connectionStatusChanged; }
        }

        public virtual IConnectionStatus ConnectionStatus { get; private set; }

        #endregion

        #region ILocalizable members

        /// <summary>
        /// Sets this proxy, not the inner session, as the view's session, on the sequential queue;
        /// a null view gives null and no task.
        /// </summary>
        public ITask UpdateSessionOfView(IAlarmView view)
        {
            if (view != null)
            {
                var task = new Task(_sequentialCompletionTaskQueue, t =>
                                                                    view.Session = this);
                return task;
            }

            return null;
        }

        public IRegisterTaskCallback<ServerLocaleChangedEventArgs> ServerLocaleChanged
        {
            get { return _serverLocaleChanged; }
        }

        #endregion

        private UserLogInState UserState
        {
            get { return _userState; }
            set { _userState = value; }
        }

        /// <summary>
        /// Moves the configuration and server-locale handlers from the old session to the new one,
        /// registering them on the plain task queue. Assigning the current session again changes
        /// nothing, and assigning null only unregisters.
        /// </summary>
        private IUserConnectionSession Session
        {
            get { return _session; }
            set
            {
                if (value != _session)
                {
                    if (_session != null)
                    {
                        _session.ConfigurationChanged.Unregister(SessionConfigurationChangedHandler);
                        _session.ServerLocaleChanged.Unregister(PassOnServerLocaleChangedEvent);
                    }

                    _session = value;

                    if (_session != null)
                    {
                        _session.ConfigurationChanged.Register(_taskQueue, SessionConfigurationChangedHandler);
                        _session.ServerLocaleChanged.Register(_taskQueue, PassOnServerLocaleChangedEvent);
                    }
                }
            }
        }

        #region LogIn tasks

        private IEnumerator<ITask> PrepareLoginTask(IterativeTask<int> task, int localeId)
        {
            ITask<IUserConnectionSession> loginTask;
            IConnectionStatusProxy connectionStatus;

            var tmpLocaleId = localeId;

            // Example: LogOut sets Releasing and schedules LogoutTask for four seconds later; a
            // LogIn two seconds in takes this branch, puts the state back to NotLoggedIn and only
            // updates the locale, whose FinalizeLogin reconnects the still-held session, and the
            // delayed LogoutTask then finds NotLoggedIn and does nothing.
            if (UserState == UserLogInState.Releasing)
            {
                // do not cancel the existing log-out task (it will not log out, since now UserLogInState.NotLoggedIn).
                UserState = UserLogInState.NotLoggedIn;

                var updateLocaleTask = new IterativeTask(_taskQueue, t => UpdateUserLocaleTasks(t, tmpLocaleId));
                yield return updateLocaleTask;

                yield break;
            }

            // The model is asked with the stored credential; if it returns no task the iterator
            // ends with Session and state unchanged.
            loginTask = _alarmModel.LoginUser(_credential, tmpLocaleId);
            if (loginTask != null)
            {
                yield return loginTask;

                // Assigned even when null, which unregisters from any previous session.
                Session = loginTask.Prop1;

                if (Session != null)
                {
                    LocaleId = tmpLocaleId;

                    // Takes the larger of NotLoggedIn and the current state by their numeric enum
                    // values, so a state numbered above NotLoggedIn is kept.
                    UserState = (UserLogInState)Math.Max((int)UserLogInState.NotLoggedIn, (int)UserState);

                    ITask updateTask;

                    // Created once and reused across logins; it is dropped by LogoutTask when the
                    // model leaves no session, by Release, or replaced after a configuration
                    // change.
                    if (ConnectionStatus == null)
                    {
                        connectionStatus = Session.CreateConnectionStatusProxy(_taskQueue);
                        connectionStatus.ConnectionStatusChanged += connectionStatusProxy_ConnectionStatusChanged;

                        updateTask = connectionStatus.Initialize();
                        if (updateTask != null)
                        {
                            yield return updateTask;

                            // Published only after its Initialize task has been awaited; if
                            // Initialize returns null the proxy stays unpublished but keeps its
                            // handler attached.
                            ConnectionStatus = connectionStatus;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Performs the deferred connect: only when the state is NotLoggedIn and a session exists,
        /// connects with a null cluster name and marks LoggedIn after awaiting it. In any other
        /// state it does nothing, so running it before each forwarded call costs little once logged
        /// in. If Connect returns null the state stays NotLoggedIn and the next call tries again.
        /// </summary>
        private IEnumerator<ITask> FinalizeLogin(IterativeTask task)
        {
            if (UserLogInState.NotLoggedIn == UserState && Session != null)
            {
                ITask connectTask;

                connectTask = Session.Connect(null);

                if (connectTask != null)
                {
                    yield return connectTask;

                    UserState = UserLogInState.LoggedIn;
                }
            }
        }

        #endregion

        #region LogOut tasks

        /// <summary>
        /// Does the model logout only if the state is still Releasing when it runs.
        /// </summary>
        private IEnumerator<ITask> LogoutTask(IterativeTask task)
        {
            if (UserState == UserLogInState.Releasing)
            {
                var logoutTask = _alarmModel.LogoutUser(_credential);
                if (logoutTask != null)
                {
                    yield return logoutTask;

                    // A non-null session from the model is kept and leaves the state at
                    // NotLoggedIn; null means NoUser.
                    Session = logoutTask.Prop1;

                    UserState = (Session == null) ? UserLogInState.NoUser : UserLogInState.NotLoggedIn;
                }

                // Also reached when the model returned no task; Session is then unchanged and the
                // proxy is released only if Session was already null.
                if (ConnectionStatus != null && Session == null)
                {
                    // only detach when there no other user is connected.
                    var proxy = ConnectionStatus as IConnectionStatusProxy;
                    proxy.ConnectionStatusChanged -= connectionStatusProxy_ConnectionStatusChanged;

                    yield return proxy.Release();
                    ConnectionStatus = null;
                }
            }
        }
        #endregion

        #region IConnectionServices tasks

        /// <summary>
        /// Same forwarding pattern as GetTagByRecordNumberTasks.
        /// </summary>
        private IEnumerator<ITask> CreateDataAccessTasks(IAlarmFilter alarmFilter, IterativeTask<IDataAccess> task)
        {
            var finalizeLoginTask = new IterativeTask(_taskQueue, FinalizeLogin);
            yield return finalizeLoginTask;

            if (Session != null)
            {
                var realSessionTask = Session.CreateDataAccess(alarmFilter);
                if (realSessionTask != null)
                {
                    yield return realSessionTask;

                    task.Prop1 = realSessionTask.Prop1;
                }
            }
        }

        private IEnumerator<ITask> CreateDataCountTasks(IAlarmFilter alarmFilter, IterativeTask<IDataCount> task)
        {
            var finalizeLoginTask = new IterativeTask(_taskQueue, FinalizeLogin);
            yield return finalizeLoginTask;

            if (Session != null)
            {
                var realSessionTask = Session.CreateDataCount(alarmFilter);
                if (realSessionTask != null)
                {
                    yield return realSessionTask;

                    task.Prop1 = realSessionTask.Prop1;
                }
            }
        }

        private IEnumerator<ITask> CreateSubscriptionTasks(IAlarmFilter alarmFilter, IterativeTask<ISubscription> task)
        {
            var finalizeLoginTask = new IterativeTask(_taskQueue, FinalizeLogin);
            yield return finalizeLoginTask;

            if (Session != null)
            {
                var realSessionTask = Session.CreateSubscription(alarmFilter);
                if (realSessionTask != null)
                {
                    yield return realSessionTask;

                    task.Prop1 = realSessionTask.Prop1;
                }
            }
        }

        private IEnumerator<ITask> CreateServerPropertyTask(IterativeTask<IServerProperty> task,
                                                            ServerPropertyType type,
                                                            ITaskQueue callbackTaskQueue)
        {
            var finalizeLoginTask = new IterativeTask(_taskQueue, FinalizeLogin);
            yield return finalizeLoginTask;

            if (Session != null)
            {
#pragma warning disable 612,618
                var innerTask = Session.CreateServerProperty(type, callbackTaskQueue);
#pragma warning restore 612,618
                if (innerTask != null)
                {
                    yield return innerTask;

                    task.Prop1 = innerTask.Prop1;
                }
            }
        }


        /// <summary>
        /// LocaleId is updated only after the session's task has been awaited; with no session the
        /// requested locale is dropped and LocaleId keeps its old value.
        /// </summary>
        private IEnumerator<ITask> UpdateUserLocaleTasks(IterativeTask task, int localeId)
        {
            var finalizeLoginTask = new IterativeTask(_taskQueue, FinalizeLogin);
            yield return finalizeLoginTask;

            if (Session != null)
            {
                var realSessionTask = Session.UpdateUserLocale(localeId);
                if (realSessionTask != null)
                {
                    yield return realSessionTask;
                    LocaleId = localeId;
                }
            }
        }

        /// <summary>
        /// Prop1 is set to Failed before anything is awaited, so a missing session or inner task
        /// reports Failed rather than a default status.
        /// </summary>
        private IEnumerator<ITask> ExecuteCommandTasks(IAlarmCommand command, IterativeTask<CommandStatus> task)
        {
            task.Prop1 = CommandStatus.Failed; // initial status
            var finalizeLoginTask = new IterativeTask(_taskQueue, FinalizeLogin);
            yield return finalizeLoginTask;

            if (Session != null)
            {
                var realSessionTask = Session.ExecuteCommand(command);
                if (realSessionTask != null)
                {
                    yield return realSessionTask;

                    task.Prop1 = realSessionTask.Prop1;
                }
            }
        }

        /// <summary>
        /// Same steps as the IAlarmCommand overload; the overload is chosen by the command's static
        /// type.
        /// </summary>
        private IEnumerator<ITask> ExecuteCommandTasks(IArchiveCommand command, IterativeTask<CommandStatus> task)
        {
            task.Prop1 = CommandStatus.Failed; // initial status
            var finalizeLoginTask = new IterativeTask(_taskQueue, FinalizeLogin);
            yield return finalizeLoginTask;

            if (Session != null)
            {
                var realSessionTask = Session.ExecuteCommand(command);
                if (realSessionTask != null)
                {
                    yield return realSessionTask;

                    task.Prop1 = realSessionTask.Prop1;
                }
            }
        }

        /// <summary>
        /// In NotLoggedIn the cluster name is ignored and FinalizeLogin connects with null; in
        /// LoggedIn the session connects the named cluster; in any other state the task completes
        /// without doing anything.
        /// </summary>
        private IEnumerator<ITask> ConnectTasks(string clusterName, IterativeTask parentTask)
        {
            ITask task = null;

            switch (_userState)
            {
                case UserLogInState.NotLoggedIn:
                    task = new IterativeTask(_taskQueue, FinalizeLogin);
                    break;
                case UserLogInState.LoggedIn:
                    task = Session.Connect(clusterName);
                    break;
                default:
                    break;
            }

            if (task != null)
            {
                yield return task;
            }
        }

        /// <summary>
        /// Only LoggedIn and Releasing reach the session; in any other state the task completes
        /// without touching it.
        /// </summary>
        private IEnumerator<ITask> DisconnectTasks(string clusterName, IterativeTask parentTask)
        {
            ITask task = null;

            switch (_userState)
            {
                case UserLogInState.LoggedIn:
                case UserLogInState.Releasing:
                    task = Session.Disconnect(clusterName);
                    break;
                default:
                    break;
            }

            if (task != null)
            {
                yield return task;
            }
        }

        #endregion

        #region IEventQuery tasks

        /// <summary>
        /// Prop1 starts as the args built in GetNextRecordNumber, with record -1, and is replaced
        /// by the session's args when available.
        /// </summary>
        private IEnumerator<ITask> GetNextRecordNumberTasks(IterativeTask<GetNextRecordNumberArgs> task, int currentRecord, string filterStr, string cluster, int queryID)
        {
            var finalizeLoginTask = new IterativeTask(_taskQueue, FinalizeLogin);
            yield return finalizeLoginTask;

            if (Session != null)
            {
                var RealSessionTask = Session.GetNextRecordNumber(currentRecord, filterStr, cluster, queryID);
                if (RealSessionTask != null)
                {
                    yield return RealSessionTask;

                    task.Prop1 = RealSessionTask.Prop1;
                }
            }
        }
        private IEnumerator<ITask> GetRecordNumberByTagTasks(ITask<int> task, string tag, string cluster)
        {
            var finalizeLoginTask = new IterativeTask(_taskQueue, FinalizeLogin);
            yield return finalizeLoginTask;

            if (Session != null)
            {
                var RealSessionTask = Session.GetRecordNumberByTag(tag, cluster);
                if (RealSessionTask != null)
                {
                    yield return RealSessionTask;

                    task.Prop1 = RealSessionTask.Prop1;
                }
            }

        }
        /// <summary>
        /// Prop1 is left unassigned here when no session or inner task is available.
        /// </summary>
        private IEnumerator<ITask> GetEvents(ITask<IEnumerable<DataRow>> parentTask, string cluster, string tag, DateTime start, DateTime end)
        {
            var finalizeLoginTask = new IterativeTask(_taskQueue, FinalizeLogin);
            yield return finalizeLoginTask;

            if (Session != null)
            {
                var RealSessionTask = Session.GetEvents(cluster, tag, start, end);
                if (RealSessionTask != null)
                {
                    yield return RealSessionTask;

                    parentTask.Prop1 = RealSessionTask.Prop1;
                }
            }
        }
        #endregion

        #region other private methods

        /// <summary>
        /// Runs on the plain task queue where the session's event is registered, and re-posts the
        /// work onto the sequential queue so it is ordered with this proxy's other operations.
        /// </summary>
        private void SessionConfigurationChangedHandler(ConfigurationChangedEventArgs args)
        {
            var enqueueTask = new IterativeTask(_sequentialCompletionTaskQueue, t => { return SessionConfigurationChangedHandler(t, args); });
            enqueueTask.Enqueue();
        }

        /// <summary>
        /// Releases the current status proxy, makes sure the user is connected, builds and
        /// initializes a new status proxy, and only then notifies ConfigurationChanged subscribers,
        /// so they see the new ConnectionStatus.
        /// </summary>
        private IEnumerator<ITask> SessionConfigurationChangedHandler(IterativeTask task, ConfigurationChangedEventArgs args)
        {
            if (ConnectionStatus != null)
            {
                // cleanup connection monitor
                var proxy = ConnectionStatus as IConnectionStatusProxy;
                yield return proxy.Release();
            }

            var finalizeLoginTask = new IterativeTask(_taskQueue, FinalizeLogin);
            yield return finalizeLoginTask;

            if (Session != null)
            {
                // recreate.
                var connectionStatus = Session.CreateConnectionStatusProxy(_taskQueue);
                connectionStatus.ConnectionStatusChanged += connectionStatusProxy_ConnectionStatusChanged;

                var initializeTask = connectionStatus.Initialize();
                if (initializeTask != null)
                {
                    yield return initializeTask;

                    ConnectionStatus = connectionStatus;
                }
            }

            // Forwarded even when no session exists and no new proxy was made.
            _configurationChangedProxy.EnqueueCallbackTasks(args);
        }

        /// <summary>
        /// Does nothing when there is no session; the stored credential is then used at the next
        /// login.
        /// </summary>
        private IEnumerator<ITask> SetCredentialTasks(IDBCredential input)
        {
            if (Session != null)
            {
                var task = Session.SetCredential(input);
                if (task != null)
                {
                    yield return task;
                }
            }
        }

        private IEnumerator<ITask> Release(IterativeTask task)
        {
            #region task

            // Release moves to Releasing before running LogoutTask, so the model logs the user out,
            // and then sets NoUser; the session and connection status are cleared below regardless.
            if (UserState != UserLogInState.NoUser && Session != null)
            {
                UserState = UserLogInState.Releasing;

                var logoutTask = new IterativeTask(_taskQueue, LogoutTask);
                if (logoutTask != null)
                {
                    yield return logoutTask;
                }

                UserState = UserLogInState.NoUser;
            }

            #endregion

            // Clearing Session unregisters the session event handlers, also when the logout branch
            // was skipped.
            Session = null;

            // LogoutTask may already have released and cleared the proxy when the model returned
            // no session; otherwise it is detached and released here.
            if (ConnectionStatus != null)
            {
                var proxy = ConnectionStatus as IConnectionStatusProxy;
                proxy.ConnectionStatusChanged -= connectionStatusProxy_ConnectionStatusChanged;
                yield return proxy.Release();
            }

            ConnectionStatus = null;
        }

        #endregion

        #region private proxy interaction

        /// <summary>
        /// Forwards only ConnectionStatusChangedEventArgs; other event arguments, and events with
        /// no subscribers, are dropped.
        /// </summary>
        void connectionStatusProxy_ConnectionStatusChanged(object sender, EventArgs e)
        {
            // pass on the event 
            if (_connectionStatusChanged.HasRegisteredCallbacks)
            {
                var rcea = e as ConnectionStatusChangedEventArgs;
                if (rcea != null)
                {
                    _connectionStatusChanged.EnqueueCallbackTasks(rcea);
                }
            }
        }

        /// <summary>
        /// Null args and events with no subscribers are dropped; the user name and locale are
        /// copied unchanged into the new args.
        /// </summary>
        private void PassOnServerLocaleChangedEvent(ServerLocaleChangedEventArgs args)
        {
            if (args != null && _serverLocaleChanged.HasRegisteredCallbacks)
            {
                //Use this instance as the value of the session
                _serverLocaleChanged.EnqueueCallbackTasks(new ServerLocaleChangedEventArgs(this, args.Username, args.LocaleId));
            }
        }

        private readonly TaskEvent<ConfigurationChangedEventArgs> _configurationChangedProxy = new TaskEvent<ConfigurationChangedEventArgs>();
        /// <summary>
        /// Fed by connectionStatusProxy_ConnectionStatusChanged from whichever status proxy
        /// currently has the handler attached.
        /// </summary>
        private readonly TaskEvent<ConnectionStatusChangedEventArgs> _connectionStatusChanged;
        private readonly TaskEvent<ServerLocaleChangedEventArgs> _serverLocaleChanged;

        #endregion
    }
}
