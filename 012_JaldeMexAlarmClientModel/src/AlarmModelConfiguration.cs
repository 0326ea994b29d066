namespace JaldeMex.Alarm.Client.Model
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    using JaldeMex.Alarm.Client.Model.Interfaces;

    #endregion

    /// <summary>
    /// Provides the configuration for the <see cref="AlarmModel"/> object.
    /// </summary>
    public class AlarmModelConfiguration : IAlarmModelConfiguration
    {
        /// <summary>
        /// Cluster order is insertion order; AddCluster never adds a second entry whose name
        /// differs only in case.
        /// </summary>
        private List<IAlarmClusterConfiguration> _clusters = new List<IAlarmClusterConfiguration>();

        /// <summary>
        /// Gets or sets the default SortingMode.
        /// </summary>
        public SortingDirection DefaultTimeSortingMode
        {
            get
            {
                // These properties hold no state of their own and forward to static members of
                // AlarmFilter, so every configuration instance in the process shares one value and
                // the last setter wins.
                return AlarmFilter.DefaultSortingMode;
            }

            set
            {
                AlarmFilter.DefaultSortingMode = value;
            }
        }

        /// <summary>
        /// Gets or sets the default SortingField.
        /// </summary>
        public string DefaultTimeSortingField
        {
            get
            {
                return AlarmFilter.DefaultSortingField;
            }

            set
            {
                AlarmFilter.DefaultSortingField = value;
            }
        }

        /// <summary>
        /// Gets or sets the default SortingMode.
        /// </summary>
        public SortingDirection DefaultTimeSortingModeCAE
        {
            get
            {
                // The CAE pair forwards to separate static defaults from the plain time-sorting
                // pair above, so setting one pair leaves the other unchanged.
                return AlarmFilter.DefaultCAESortingMode;
            }

            set
            {
                AlarmFilter.DefaultCAESortingMode = value;
            }
        }

        /// <summary>
        /// Gets or sets the default SortingField.
        /// </summary>
        public string DefaultTimeSortingFieldCAE
        {
            get
            {
                return AlarmFilter.DefaultCAESortingField;
            }

            set
            {
                AlarmFilter.DefaultCAESortingField = value;
            }
        }

        /// <summary>
        /// Gets the clusters.
        /// </summary>
        /// <value>The list of clusters.</value>
        public ReadOnlyCollection<IAlarmClusterConfiguration> Clusters
        {
            get
            {
                // Each call wraps the live list in a new read-only view, so callers cannot add
                // clusters past AddCluster, yet the view shows clusters added later.
                return new ReadOnlyCollection<IAlarmClusterConfiguration>(_clusters);
            }
        }

        /// <summary>
        /// Gets or sets the full path of the system ini file.
        /// </summary>
        public string SystemXmlPath { get; set; }

        /// <summary>
        /// Gets or sets the name of the cluster which the current process belongs to.
        /// This property will be used to determine if the current process is an OPC client or an OPC server so that it knows how to create its <see cref="AlarmDataProvider"/>.
        /// </summary>
        public string CurrentProcessCluster { get; set; }

        /// <summary>
        /// Gets or sets the Query row limit.
        /// </summary>
        public int QueryRowLimit { get; set; }

        /// <summary>
        /// Gets or sets the default locale id of the alarm model used in csv/text file translation which can be any of the possible language ids from COM locale (e.g. 0x0409 is English, 0x0807 is Swiss German).
        /// </summary>
        public int DefaultLocaleId { get; set; }

        /// <summary>
        /// Gets or sets the default SOE time range in days. This is used in history alarm query.
        /// </summary>
        public int DefaultSoeTimeRangeDays { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use the pre 2015.3 way to connect to
        /// remote HA servers (by using the configured ip address).
        /// </summary>
        public bool RemoteNetworkingEnabled { get; set; }

        /// <summary>
        /// Adds a cluster.
        /// </summary>
        /// <param name="clusterName">Name of the cluster.</param>
        /// <returns>The cluster object.</returns>
        public IAlarmClusterConfiguration AddCluster(string clusterName)
        {
            // Returns null for a null, empty or whitespace name. A repeated name returns the
            // existing cluster and leaves the list unchanged.
            IAlarmClusterConfiguration newCluster = null;
            if (!string.IsNullOrWhiteSpace(clusterName))
            {
                // The lookup ignores case, so "Cluster1" and "CLUSTER1" resolve to the same
                // cluster and no duplicate is created.
                newCluster = FindCluster(clusterName);
                if (newCluster == null)
                {
                    newCluster = new ClusterConfiguration(clusterName);
                    _clusters.Add(newCluster);
                }
            }

            return newCluster;
        }

        /// <summary>
        /// Finds a cluster with a given cluster name.
        /// </summary>
        /// <param name="clusterName">Name of the cluster.</param>
        /// <returns>The cluster object.</returns>
        public IAlarmClusterConfiguration FindCluster(string clusterName)
        {
            // A null or empty name is compared as the empty string, so it matches only a cluster
            // whose name is also empty. AddCluster never creates such a cluster.
            string upperClusterName = string.IsNullOrEmpty(clusterName) ? string.Empty : clusterName.ToUpperInvariant();

            // Both sides are upper-cased with the invariant culture, so the match does not depend
            // on the current thread culture.
            return _clusters.Find(cl => cl.ClusterName.ToUpperInvariant() == upperClusterName);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "This is instantiated by the cluster"), System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible", Justification = "This is instantiated by the cluster, and users should be able to use this in their loop")]
        private class ServerConfiguration : IAlarmServerConfiguration
        {
            /// <summary>
            /// All settings are fixed at construction. The setters are private, so a server entry
            /// cannot change after ClusterConfiguration.AddServer creates it.
            /// </summary>
            internal ServerConfiguration(string serverName, int priority, int listenerInterval, int backoffTime, long maxBackoffTime, bool subscribeOnOpcConnect)
            {
                ServerName = serverName;
                Priority = priority;
                ListenerInterval = listenerInterval;
                BackoffTime = backoffTime;
                MaxBackoffTime = maxBackoffTime;
                SubscribeOnOpcConnect = subscribeOnOpcConnect;
            }

            public string ServerName { get; private set; }

            public int Priority { get; private set; }

            public int ListenerInterval { get; private set; }

            public int BackoffTime { get; private set; }

            public long MaxBackoffTime { get; private set; }

            public bool SubscribeOnOpcConnect { get; private set; }
        }

        /// <summary>
        /// Owns its server list. Server names are unique within one cluster, ignoring case.
        /// </summary>
        private class ClusterConfiguration : IAlarmClusterConfiguration
        {
            private List<IAlarmServerConfiguration> _servers = new List<IAlarmServerConfiguration>();

            internal ClusterConfiguration(string name)
            {
                ClusterName = name;
            }

            /// <summary>
            /// Gets the cluster name.
            /// </summary>
            public string ClusterName { get; private set; }

            /// <summary>
            /// Gets the servers.
            /// </summary>
            public ReadOnlyCollection<IAlarmServerConfiguration> Servers
            {
                get
                {
                    // The same live read-only wrapper pattern is used for Clusters above.
                    return new ReadOnlyCollection<IAlarmServerConfiguration>(_servers);
                }
            }

            /// <summary>
            /// Gets or sets a value indicating whether this instance is active.
            /// </summary>
            /// <value> True if this instance is active, false if not.</value>
            public bool IsActive { get; set; }

            /// <summary>
            /// Adds an OPC alarm (UAPA) server.
            /// </summary>
            /// <param name="serverName">Name of the server.</param>
            /// <param name="priority">Priority of the server.</param>
            /// <param name="listenerInterval">The OPC subscription publishing interval (without network latency).</param>
            /// <param name="backoffTime">If the OPC connection fails to establish, the retry interval used by the backoff algorithm.</param>
            /// <param name="maxBackoffTime">If the OPC connection fails multiple times, the max retry interval after repeated backoff retries.</param>
            /// <param name="subscribeOnOpcConnect">Automatically subscribe for an event if a connection is made.</param>
            /// <returns>
            /// True if the server is successfully added, false if the server already exists.
            /// </returns>
            public bool AddServer(string serverName, int priority, int listenerInterval, int backoffTime, long maxBackoffTime, bool subscribeOnOpcConnect)
            {
                bool serverAdded = false;
                // Whitespace names and case-insensitive duplicates are both rejected with false. A
                // duplicate name does not replace the existing server's settings.
                if (!string.IsNullOrWhiteSpace(serverName) && _servers.Find(server => server.ServerName.ToUpperInvariant() == serverName.ToUpperInvariant()) == null)
                {
                    ServerConfiguration newServer = new ServerConfiguration(serverName, priority, listenerInterval, backoffTime, maxBackoffTime, subscribeOnOpcConnect);
                    _servers.Add(newServer);
                    serverAdded = true;
                }

                return serverAdded;
            }

            /// <summary>
            /// Finds an OPC alarm (UAPA) server.
            /// </summary>
            /// <param name="serverName">Name of the server.</param>
            /// <returns>The server object.</returns>
            public IAlarmServerConfiguration FindServer(string serverName)
            {
                // Throws NullReferenceException when serverName is null. AddServer never stores a
                // null name, so the failure comes from the argument.
                return _servers.Find(server => server.ServerName.ToUpperInvariant() == serverName.ToUpperInvariant());
            }
        }
    }
}
