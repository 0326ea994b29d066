using System;
using System.Linq;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;
using Task = Torleren.Platform.Tasks.Task;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// This class exposes control member functions
    /// </summary>
    /// <remarks>
    /// THREADING: The class is not thread safe, client must syncrhonize accesses.
    /// </remarks>
    internal class ServerConnectorControlProxy : ServerConnectorProxy, IServerConnectorControlProxy
    {
        #region public functions

        /// <summary>
        /// Implementation of <see cref="IServerConnectorControlProxy.Connection">
        /// 'Connection'</see> as read-only property.
        /// </summary>
        /// <exception cref="JaldeMex.Alarm.Client.Model.Interfaces.ProxyDettachedException"> 
        /// If the proxy is dettached. 
        /// </exception>
        public virtual IConnectionServicesEx Connection
        {
            get
            {
                // Each control accessor throws once detached, because Connector is null from then
                // on.
                if (this.Dettached)
                {
                    throw new ProxyDettachedException(
                        "Connection was used after the proxy has been dettached.");
                }

                // Connection, DaSubscriptionProvider and LocalizationServices all return the same
                // connector object through different interfaces.
                return this.Connector;
            }
        }

        /// <summary>
        /// Implementation of <see cref="IServerConnectorControlProxy.DaSubscriptionProvider">
        /// 'DaSubscriptionProvider'</see> as read-only property.
        /// </summary>
        /// <exception cref="JaldeMex.Alarm.Client.Model.Interfaces.ProxyDettachedException"> 
        /// If the proxy is dettached. 
        /// </exception>
        public virtual IDaSubscriptionProvider DaSubscriptionProvider
        {
            get
            {
                if (this.Dettached)
                {
                    throw new ProxyDettachedException(
                        "DaSubscription was used after the proxy has been dettached.");
                }

                return this.Connector;
            }
        }

        /// <summary>
        /// Implementation of <see cref="IServerConnectorControlProxy.LocalizationServices">
        /// 'LocalizationServices'</see> as read-only property.
        /// </summary>
        /// <exception cref="JaldeMex.Alarm.Client.Model.Interfaces.ProxyDettachedException"> 
        /// If the proxy is dettached. 
        /// </exception>
        public virtual ILocalizable LocalizationServices
        {
            get
            {
                if (this.Dettached)
                {
                    throw new ProxyDettachedException(
                        "LocalizationServices were used after the proxy has been dettached.");
                }

                return this.Connector;
            }
        }

        /// <summary>
        /// Constructor taking a task queue and a server connector.  
        /// </summary>
        /// <param name="proxyTaskQueue">The task queue to perform task actions.</param>
        /// <param name="connector">The server connector to track.</param>
        /// <exception cref="System.ArgumentNullException"> 
        /// One of the parameter is a null reference. 
        /// </exception>
        public ServerConnectorControlProxy(ITaskQueue proxyTaskQueue, ServerConnector connector)
            : base(proxyTaskQueue, connector)
        {
        }

        /// <summary>
        /// Constructor taking a task queue, a connector control proxy, and 
        /// a flag indicating if it requires notification for connection fault.
        /// Server connection proxy are often created in group,
        /// For both direct child and indirect child,
        /// each has only one ServerConnectorControlProxy.
        /// </summary>
        /// <remarks>
        /// Since both link to the same server connector, so connector status
        /// can be copied from the origianl.  
        /// Control functions are disabled in the indirect child proxy.  
        /// </remarks>
        /// <param name="proxyTaskQueue">
        /// The task queue to perform tasks action for this proxy.
        /// </param>
        /// <param name="connectorProxy">The origianl connector control proxy.</param>
        /// <param name="reqireConnectionFaultNotify">
        /// The flag indicating if proxy requires connection fault notification.
        /// </param>
        /// <exception cref="System.ArgumentNullException"> 
        /// One of the parameter is a null reference. 
        /// </exception>
        public ServerConnectorControlProxy(ITaskQueue proxyTaskQueue, 
            ServerConnectorProxy connectorProxy, bool reqireConnectionFaultNotify)
            : base(proxyTaskQueue, connectorProxy.Connector, reqireConnectionFaultNotify)
        {
        }

        /// <summary>
        /// Implementation of <see cref="IServerConnectorControlProxy.Release()">
        /// 'Release'</see> function.
        /// </summary>
        /// <returns>
        /// Task to release the proxy.
        /// </returns>
        public virtual ITask Release()
        {
            // The release runs as a task on this proxy's queue; the caller must enqueue it. It
            // calls the protected Release(ITask) overload, which detaches.
            return new Task(this.ProxyTaskQueue, this.Release);
        }

        /// <summary>
        /// Implementation of <see cref="IServerConnectorControlProxy.Initialize()">
        /// Initialize</see> function.
        /// </summary>
        /// <param name="configuration">Alarm model configuration.</param>
        /// <param name="session">The user session.</param>
        /// <param name="alarmTagCache">The alarm tag cache.</param>
        /// <returns>The call back to signal the initialize completion</returns>
        /// <see cref="IServerConnectorControlProxy.Initialize">IServerConnectorControlProxy</see>
        /// <exception cref="JaldeMex.Alarm.Client.Model.Interfaces.ProxyDettachedException"> 
        /// If the proxy is dettached. 
        /// </exception>
        public virtual ITask Initialize(IAlarmModelConfiguration configuration,
            IUserConnectionSession session, IAlarmTagCache alarmTagCache)
        {
            if (this.Dettached)
            {
                throw new ProxyDettachedException(
                    "Initialize() was called after the proxy has been dettached.");
            }
            
            // The returned task is not enqueued here; the caller enqueues it.
            return this.Connector.Initialize(configuration, session, alarmTagCache);
        }

        /// <summary>
        /// Implementation of <see cref="IServerConnectorControlProxy.UpdateConfiguration()">
        /// 'UpdateConfiguration'</see> function.
        /// </summary>
        /// <param name="configuration">configuration.</param>
        /// <returns>
        /// Task to update configuration and returns its is succeed or failed.
        /// </returns>
        public virtual ITask UpdateConfiguration(IAlarmModelConfiguration configuration)
        {
            if (this.Dettached)
            {
                throw new ProxyDettachedException(
                    "UpdateConfiguration() was called after the proxy has been dettached.");
            }

            return this.Connector.UpdateConfiguration(configuration);
        }

        /// <summary>
        /// Get a proxy to the server connector, which is in a new task context.
        /// </summary>
        /// <param name="newProxyTaskQueue">The new task queue to schedule tasks.</param>
        /// <param name="reqireConnectionFaultNotify">A flag indicating require notification for 
        /// connection fault
        /// exceptions. User must enqueue the task.</param>
        /// <returns>IServerConnectorControlProxy</returns>
        public IServerConnectorControlProxy GetProxy(ITaskQueue newProxyTaskQueue,
            bool reqireConnectionFaultNotify)
        {
            // A detached proxy has no connector to share, so no child proxy can be made from it.
            if (this.Dettached)
            {
                throw new ProxyDettachedException(
                    "GetProxy() was called after the proxy has been dettached.");
            }

            //
            // Create the proxy as if it's directly created.
            // Even though the user feels what he gets is an indirect child,
            // he would never know his connector is the original immediate parent's.
            // The child id are intended to hide from the consumer.
            //
            return new ServerConnectorControlProxy(newProxyTaskQueue,
                this, reqireConnectionFaultNotify);
        }

        /// <summary>
        /// Implementation of <see cref="IServerConnectorControlProxy.SetCredential()">
        /// 'SetCredential'</see> function.
        /// </summary>
        /// <param name="input">login credential.</param>
        /// <returns>
        /// Task to set the specific credential.
        /// </returns>
        public virtual ITask SetCredential(IDBCredential input)
        {
            if (this.Dettached)
            {
                throw new ProxyDettachedException(
                    "GetProxy() was called after the proxy has been dettached.");
            }

            return this.Connector.SetCredential(input);
        }

        #endregion // public functions

        #region protected functions

        /// <summary>
        /// initialize the proxy.
        /// </summary>
        /// <param name="snapshot">Proxy snapshot.</param>
        protected override void InitializeProxyFromSnapshot(ServerConnectorSnapshot snapshot)
        {
            // This override only forwards to the base implementation.
            base.InitializeProxyFromSnapshot(snapshot);
        }

        /// <summary>
        /// Update server configuration from event.
        /// </summary>
        /// <param name="args">
        /// Event arguments from <see cref="IServerConnectorStatus">
        /// IServerConnectorStatus</see> 'ConfigurationChanged'.
        /// </param>
        protected override void UpdateConfigurationFromEvent(ServerConfigurationChangedEventArgs args)
        {
            // This override only forwards to the base implementation.
            base.UpdateConfigurationFromEvent(args);
        }

        #endregion // protected functions

        #region private logic

        /// <summary>
        /// Release proxy if the sender has the privilege.
        /// </summary>
        /// <param name="task">Task to release the proxy.</param>
        protected virtual void Release(ITask task)
        {
            // DoDettach makes the same check, so a second release throws either way.
            if (this.Dettached)
            {
                throw new ProxyDettachedException(
                    "GetProxy() was called after the proxy has been dettached.");
            }

            this.DoDettach();
        }

        #endregion // private logic
    }
}
