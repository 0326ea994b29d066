#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

#endregion

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// ConnectionManager manages user sessions and their server connections.
    /// </summary>
    public class ConnectionManager : BaseReleasable, IConnectionManager
    {
        #region Public Properties


        /// <summary>
        /// Session keys are compared case-sensitively, so every key, including this one, must be
        /// upper case to match the ToUpperInvariant form of user names.
        /// </summary>
        public const string GuestUser = "GUEST"; // Must be all caps!

        /// <summary>
        /// Created lazily on first access with no lock, so two threads reaching this getter at once
        /// could each build an instance; callers should make the first access from one thread.
        /// </summary>
        public static IConnectionManager Instance
        {
            get
            {
                return _instance ?? (_instance = new ConnectionManager(BlockingTaskManager.Default));
            }
        }

        #endregion

        #region Public Methods
        ///
        /// <summary>
        /// Initializes the connection manager with the specified configuration.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <returns>ITask.</returns>
        public ITask Initialize(IAlarmModelConfiguration configuration)
        {
            // Check if this class and the instance variable for taskQueue is still valid.
            if (_isValid == false)
            {
                // A released manager returns null instead of a task, so callers must check the
                // result before enqueueing it.
                return null;
            }

            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingDetail.Method,TraceEventType.Information,"ConnectionManager"),
                                   FormattedMethodName("ConnectionManager.Initialize"),
                                   LoggedInternals());



            // Initialize and UpdateConfiguration build the same task, so Initialize can be called
            // again after sessions exist and will push the configuration to them.
            return new IterativeTask(_taskQueue, t => UpdateConfigurationTasks(configuration));
        }

        /// <summary>
        /// Updates the configuration.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <returns>ITask.</returns>
        public ITask UpdateConfiguration(IAlarmModelConfiguration configuration)
        {
            // Check if this class and the instance variable for taskQueue is still valid.
            if (_isValid == false)
            {
                return null;
            }

            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingDetail.Method, TraceEventType.Information, "ConnectionManager"),
                                   FormattedMethodName("ConnectionManager.UpdateConfiguration"),
                                   LoggedInternals());
            

            return new IterativeTask(_taskQueue, t => UpdateConfigurationTasks(configuration));
        }

        /// <summary>
        /// Logins the user.
        /// </summary>
        /// <param name="credentials">The credentials.</param>
        /// <param name="localeId">The locale identifier.</param>
        /// <returns>ITask.</returns>
        /// <exception cref="System.ArgumentNullException">credentials;Credentials can not be null</exception>
        public ITask<IUserConnectionSession> LoginUser(IDBCredential credentials, int localeId)
        {
            if (credentials == null)
            {
                // The argument is passed as the parameter name, so the exception's ParamName holds
                // this sentence rather than "credentials".
                throw new ArgumentNullException("Credentials can not be null");
            }

            // Check if this class and the instance variable for taskQueue is still valid.
            if (_isValid == false)
            {
                return null;
            }

            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingDetail.Method, TraceEventType.Information, "ConnectionManager"),
                FormattedMethodName("ConnectionManager.LoginUser"),
                LoggedInternals(),
                FormatHelper.Create(" UserName={0}", !String.IsNullOrEmpty(credentials.UserName) ? credentials.UserName :"<null>"));

            // The session lookup and creation run inside the queued task, so concurrent logins for
            // the same user are serialised on this queue and share one session.
            return new IterativeTask<IUserConnectionSession>(
                _taskQueue,
                t => LoginTasks(credentials, localeId, t));
        }

        /// <summary>
        /// Logouts the specified credentials.
        /// </summary>
        /// <param name="credentials">The credentials.</param>
        /// <returns>ITask.</returns>
        public ITask<IUserConnectionSession> LogoutUser(IDBCredential credentials)
        {
            if (credentials == null)
            {
                throw new ArgumentNullException("Credentials can not be null");
            }

            // Check if this class and the instance variable for taskQueue is still valid.
            if (_isValid == false)
            {
                return null;
            }

            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingDetail.Method, TraceEventType.Information, "ConnectionManager"),
                FormattedMethodName("ConnectionManager.LogoutUser"),
                LoggedInternals(),
                FormatHelper.Create(" UserName={0}", !String.IsNullOrEmpty(credentials.UserName) ? credentials.UserName : "<null>"));


            return new IterativeTask<IUserConnectionSession>(_taskQueue, t => LogoutUserTasks(credentials, t));
        }

        /// <summary>
        /// Finds the user.
        /// </summary>
        /// <param name="credentials">The credentials.</param>
        /// <returns>ITask.</returns>
        /// <exception cref="System.ArgumentNullException">credentials;Credentials can not be null</exception>
        public virtual ITask<IUserConnectionSession> FindUser(IDBCredential credentials)
        {
            if (credentials == null)
            {
                throw new ArgumentNullException("Credentials can not be null");
            }

            // Check if this class and the instance variable for taskQueue is still valid.
            if (_isValid == false)
            {
                return null;
            }

            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingDetail.Method, TraceEventType.Information, "ConnectionManager"),
                FormattedMethodName("ConnectionManager.FindUser"),
                LoggedInternals(),
                FormatHelper.Create(" UserName={0}", !String.IsNullOrEmpty(credentials.UserName) ? credentials.UserName : "<null>"));


            // This is a plain Task rather than an IterativeTask; Prop1 stays null if the manager
            // is released before the task runs.
            var task = new Task<IUserConnectionSession>(
                _taskQueue,
                t =>
                {
                    if (_isValid) // Check if this class and the instance variable for taskQueue is still valid.
                        t.Prop1 = FindSession(credentials);
                });

            return task;
        }

        /// <summary>
        /// Releases this instance.
        /// </summary>
        /// <returns>ITask.</returns>
        public override ITask Release()
        {
            // Release runs on the same queue as logins and updates, so it cannot interleave with a
            // half-finished login or logout step.
            return new IterativeTask(_taskQueue, Release);
        }


        /// <summary>
        /// Loggeds the internals.
        /// </summary>
        /// <returns>FormatHelper.</returns>
        protected virtual FormatHelper LoggedInternals()
        {
            return FormatHelper.Create(" TaskQueueName={0,-32}", _taskQueue != null ? _taskQueue.Name : "<null>");
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Prevents a default instance of the <see cref="ConnectionManager"/> class from being created.
        /// </summary>
        /// <param name="taskManager">The task manager.</param>
        private ConnectionManager(ITaskManager taskManager)
            : base(true)
        {
            _taskManager = taskManager;
            // Every piece of work this manager does runs on this single named queue; session tasks
            // use their own queues from the shared task manager.
            _taskQueue = _taskManager.CreateQueue("ConnectionManager");
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Formatted Method Name.
        /// </summary>
        protected FormatHelper FormattedMethodName(String method)
        {
            return FormatHelper.Create("{0,-64}", method);
        }

        #endregion

        #region Private Methods


        /// <summary>
        /// Finds the session.
        /// </summary>
        /// <param name="credentials">The credentials.</param>
        /// <returns>IConnectionSession.</returns>
        private IUserConnectionSession FindSession(IDBCredential credentials)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingDetail.Method, TraceEventType.Information, "ConnectionManager"),
                FormattedMethodName("ConnectionManager.FindSession"),
                LoggedInternals(),
                FormatHelper.Create(" UserName={0}", (!(credentials is GuestDBCredential) ? credentials.UserName : "<null>")));

            IUserConnectionSession session = null;
            if (_isValid) // Check if this class and the instance variable for taskQueue is still valid.
            {
                // Guest credentials always map to the fixed GUEST key whatever their UserName
                // holds; other names are upper-cased so "bob" and "BOB" share one session.
                string userName = (credentials is GuestDBCredential) ? GuestUser : credentials.UserName.ToUpperInvariant();
                _activeSessions.TryGetValue(userName, out session);
            }
            return session;
        }

        
        /// <summary>
        /// Updates the configuration tasks.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <returns>IEnumerator{ITask}.</returns>
        private IEnumerator<ITask> UpdateConfigurationTasks(IAlarmModelConfiguration configuration)
        {
            if (_isValid) // Check if this class and the instance variable for taskQueue is still valid.
            {
                _configuration = configuration;

                // The values are copied because the dictionary can change while the loop is
                // suspended at a yield.
                var sessions = new List<IUserConnectionSession>(_activeSessions.Values);

                foreach (var session in sessions)
                {
                    var updateConfigTask = session.UpdateConfiguration(_configuration);
                    if (updateConfigTask != null)
                    {
                        yield return updateConfigTask;

                        // Release may have run while the yielded task was pending; stopping here
                        // avoids touching sessions that are already released.
                        if (!_isValid)
                        {
                            yield break;
                        }
                    }
                }

                // The static SOE range is set only after every session has taken the new
                // configuration, and is skipped entirely if the manager is released mid-update.
                DataAccess.DefaultSoeTimeRangeDays = _configuration.DefaultSoeTimeRangeDays;
            }
            yield break;
        }

        
        /// <summary>
        /// Logins the tasks.
        /// </summary>
        /// <param name="credentials">The credentials.</param>
        /// <param name="localeId">The locale identifier.</param>
        /// <param name="task">The task.</param>
        /// <returns>IEnumerator{ITask}.</returns>
        private IEnumerator<ITask> LoginTasks(
            IDBCredential credentials,
            int localeId,
            IterativeTask<IUserConnectionSession> task)
        {
            if (_isValid)
            {
                // An existing session is reused, so a second login for the same user only raises
                // its reference count.
                IUserConnectionSession session = FindSession(credentials);

                if (session == null)
                {
                    session = CreateSession(credentials);
                    // The session is added to the dictionary before its initialization finishes,
                    // so a login queued meanwhile finds and shares it.
                    var createSessionTask = session.Initialize(_configuration);
                    if (createSessionTask != null)
                    {
                        yield return createSessionTask;
                    }
                }

                if (session != null)
                {
                    var localeTask = session.UpdateUserLocale(localeId);
                    if (localeTask != null)
                    {
                        yield return localeTask;    
                    }

                    ((UserConnectionSession)session).AtomicLogIn();                    
                }

                // Prop1 stays null when the manager is already released, which the caller must
                // treat as a failed login.
                task.Prop1 = session;                
            }
        }

        /// <summary>
        /// Creates the session.
        /// </summary>
        /// <param name="credential">The credential.</param>
        /// <returns>IConnectionSession.</returns>
        private IUserConnectionSession CreateSession(IDBCredential credential)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingDetail.Method, TraceEventType.Information, "ConnectionManager"),
                FormattedMethodName("ConnectionManager.CreateSession"),
                LoggedInternals(),
                FormatHelper.Create(" UserName={0}", (!(credential is GuestDBCredential) ? credential.UserName : "<null>")));

            IUserConnectionSession session = null;
            if (_isValid) // Check if this class and the instance variable for taskQueue is still valid.
            {
                string userName = (credential is GuestDBCredential) ? GuestUser : credential.UserName.ToUpperInvariant();
                session = new UserConnectionSession(credential, _taskManager);                                
                // Add throws on a duplicate key; this relies on FindSession having just returned
                // null on the same queue.
                _activeSessions.Add(userName, session);
            }
            return session;
        }

        /// <summary>
        /// Logouts the user tasks.
        /// </summary>
        /// <param name="credentials">The credentials.</param>
        /// <param name="maintask">The task.</param>
        /// <returns>IEnumerator{ITask}.</returns>
        private IEnumerator<ITask> LogoutUserTasks(IDBCredential credentials, IterativeTask<IUserConnectionSession> maintask)
        {
            if (_isValid) // Check if this class and the instance variable for taskQueue is still valid.
            {
                IUserConnectionSession session = FindSession(credentials);
                if (session != null)
                {
                    // The session is removed only when the last login is released; a count of two
                    // after two logins needs two logouts.
                    var refs = ((UserConnectionSession)session).AtomicLogOut();
                    if (refs <= 0 && _isValid)
                    {
                        // Removal uses the same key as FindSession, so a guest session is removed
                        // under GuestUser whatever its credential name holds.
                        _activeSessions.Remove((credentials is GuestDBCredential) ? GuestUser : credentials.UserName.ToUpperInvariant());
                        var ltask = session.Disconnect(null);
                        if (ltask != null)
                            yield return ltask;

                        var relTask = session.Release();
                        if (relTask != null)
                            relTask.Enqueue();
                    }
                }
                // Looking the user up again reports null when the session was removed and the
                // still-shared session otherwise.
                maintask.Prop1 = FindSession(credentials);
            }
        }


        /// <summary>
        /// Sets the credential tasks.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns>IEnumerator{ITask}.</returns>
        private IEnumerator<ITask> SetCredentialTasks(IDBCredential input)
        {
            if (_isValid) // Check if this class and the instance variable for taskQueue is still valid.
            {
                var sessions = new List<IUserConnectionSession>(_activeSessions.Values);

                foreach (var session in sessions)
                {
                    // Matching ignores case, consistent with the upper-cased dictionary keys;
                    // sessions with no user name are skipped.
                    if (session.UserCredential != null &&
                        !String.IsNullOrEmpty(session.UserCredential.UserName) &&
                        session.UserCredential.UserName.Equals(input.UserName,
                                                               StringComparison.InvariantCultureIgnoreCase))
                    {
                        var task = session.SetCredential(input);
                        if (task != null)
                        {
                            yield return task;

                            if (!_isValid)
                            {
                                yield break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Releases the specified task.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <returns>IEnumerator{ITask}.</returns>
        private IEnumerator<ITask> Release(IterativeTask task)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingDetail.Method, TraceEventType.Information, "ConnectionManager"),
                FormattedMethodName("ConnectionManager.Release"),
                LoggedInternals());

            if (!_isValid) // Check if this class and the instance variable for taskQueue is still valid.
            {
                yield break;
            }

            // The flag is cleared before any yield, so every method called from now on returns
            // null or does nothing.
            _isValid = false;

            if (_activeSessions != null)
            {
                // Release all active sessions and their associated objects...
                IEnumerable<ITask> shutdownTasks =
                    from session in new List<IUserConnectionSession>(_activeSessions.Values)
                    select session.Release();

                // Clearing the dictionary here is safe because the query above was built over a
                // copy of the values.
                _activeSessions.Clear();

                // The query is lazy: Release on each session is called only as this loop
                // enumerates it, one session after the previous shutdown task finishes.
                shutdownTasks = from shutdownTask in shutdownTasks
                                where shutdownTask != null
                                select shutdownTask;

                foreach (var shutdownTask in shutdownTasks)
                {
                    if (shutdownTask != null)
                    {
                        yield return shutdownTask;
                    }
                }
            }
        }

        #endregion

        #region Private Fields
        private IAlarmModelConfiguration _configuration;
        private readonly ITaskManager _taskManager;
        private readonly ITaskQueue _taskQueue;
        
        /// <summary>
        /// Held for the process lifetime; after Release it stays invalid and is never rebuilt.
        /// </summary>
        private static ConnectionManager _instance;

        #endregion

        #region Internal Members
        /// <summary>
        /// Dictionary of connection sessions keyed by user name.
        /// Always upper case!
        /// </summary>
        private readonly Dictionary<string, IUserConnectionSession> _activeSessions = new Dictionary<string, IUserConnectionSession>();
       
        
        #endregion
   }
}
