/*
 * Creates the public OPC DA server objects, each with its own task queue and object graph, and
 * keeps one diagnostics object shared by all of them. The static CreateOpcDaServerFactory builds a
 * factory whose server state starts as running, and the constructor stores the start time,
 * version, vendor and configuration that every server receives. CreateOpcDaServer wires a
 * converter, client proxy, item factory, group factory and Server onto a new queue, wraps them in
 * a ServerTaskAdapter, registers the server with diagnostics and returns the adapter.
 */
using System;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.Tasks;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
using MELSALIO.SCADA.OPC.DaServer.Interfaces;
using MELSALIO.SCADA.OPC.DaServer.Diagnostics;

namespace MELSALIO.SCADA.OPC.DaServer
{
    public class ServerFactory : IServerFactory
    {
        private IClient _client;
        private readonly ITaskManager _taskManager;
        private readonly IServerState _serverState;
        private readonly long _startTime;
        private readonly ushort _majorVersion;
        private readonly ushort _minorVersion;
        private readonly ushort _buildNumber;
        private readonly string _vendorInfo;
        private readonly IServerConfiguration _serverConfiguration;

        /// <summary>
        /// Counts the servers this factory has created; together with the handle it keeps queue
        /// names distinct when a handle is used again.
        /// </summary>
        private UInt64 _serverObjectIndex;

        private ServerDiagnostics _serverDiagnostics;

        internal ServerFactory(IServerState serverState, IClient client, ITaskManager taskManager, long startTime, ushort majorVersion, ushort minorVersion, ushort buildNumber, string vendorInfo, IServerConfiguration serverConfiguration)
        {
            _serverState = serverState;
            _client = client;
            _taskManager = taskManager;
            _startTime = startTime;
            _majorVersion = majorVersion;
            _minorVersion = minorVersion;
            _buildNumber = buildNumber;
            _vendorInfo = vendorInfo;
            _serverConfiguration = serverConfiguration;

            // Diagnostics get their own queue, created once per factory and shared by every server
            // it creates.
            ITaskQueue serverDiagnosticsTaskQueue = taskManager.CreateQueue("OpcDaServerDiagnostics");

            _serverDiagnostics = new ServerDiagnostics(serverDiagnosticsTaskQueue);
        }

        #region IServerFactory Members

        public IServerDiagnostics ServerDiagnostics
        {
            get { return _serverDiagnostics; }
        }

        public IServer CreateOpcDaServer(uint serverHandle)
        {
            // Creation time in UTC file-time ticks, recorded with the server in diagnostics.
            long timeCreated = DateTime.Now.ToFileTimeUtc();

            _serverObjectIndex++;

            // Example: handle 26 with index 3 gives "OpcDaServer_0x1A_3"; the same name also
            // labels the server's queue.
            string serverName = string.Format("OpcDaServer_0x{0:X}_{1}", serverHandle, _serverObjectIndex);

            ITaskQueue serverTaskQueue = _taskManager.CreateQueue(serverName);

            PsiOpcConverter converter = new PsiOpcConverter();

            // The proxy is given the server's own queue rather than a shared one.
            ClientProxy clientProxy = new ClientProxy(_client, serverTaskQueue);

            ItemFactory itemFactory = new ItemFactory(serverHandle, clientProxy, converter, Cultures.GetInstance(), _serverDiagnostics);

            GroupFactory groupFactory = new GroupFactory(serverHandle, itemFactory, _serverDiagnostics);

            Server server = new Server(serverHandle, serverName, serverTaskQueue, groupFactory, itemFactory, _serverState, Cultures.GetInstance(), _startTime, _majorVersion, _minorVersion, _buildNumber, _vendorInfo, _serverConfiguration, _serverDiagnostics);

            // Callers get the adapter, not the Server itself; the adapter receives the same queue
            // and group factory.
            IServer serverTaskAdapter = new ServerTaskAdapter(serverHandle, server, serverTaskQueue, groupFactory, _serverDiagnostics);

            // Registered only after the object graph is built, under the index incremented above.
            _serverDiagnostics.AddServer(serverHandle, _serverObjectIndex, timeCreated);

            return serverTaskAdapter;
        }

        #endregion

        public static IServerFactory CreateOpcDaServerFactory(IClient client, ITaskManager taskManager, long startTime, ushort majorVersion, ushort minorVersion, ushort buildNumber, string vendorInfo, IServerConfiguration serverConfiguration)
        {
            // The same state object is passed to every server this factory creates.
            ServerState serverState = new ServerState(OpcServerState.OpcStatusRunning);
            return new ServerFactory(serverState, client, taskManager, startTime, majorVersion, minorVersion, buildNumber, vendorInfo, serverConfiguration);
        }
    }
}
