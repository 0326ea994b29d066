/*
 * Creates OPC DA groups. Each internal Group receives the server handle, item factory and
 * diagnostics held by this factory plus the caller's per-group settings. A public group is an
 * adapter that wraps an already created internal group together with a task queue.
 */
using Torleren.Platform.Tasks;
using MELSALIO.SCADA.OPC.DaServer.Interfaces;
using ExternalInterfaces = MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;

namespace MELSALIO.SCADA.OPC.DaServer
{
    internal class GroupFactory : IGroupFactory
    {
        private readonly uint _opcServerHandle;
        private readonly IItemFactory _itemFactory;
        private readonly IServerDiagnosticsInternal _serverDiagnostics;

        /// <summary>
        /// The three values are stored once and shared by every group this instance creates.
        /// </summary>
        public GroupFactory(uint opcServerHandle, IItemFactory itemFactory, IServerDiagnosticsInternal serverDiagnostics)
        {
            _opcServerHandle = opcServerHandle;
            _itemFactory = itemFactory;
            _serverDiagnostics = serverDiagnostics;
        }

        public IGroupInternal CreateInternalGroup(ITaskQueue taskQueue,
            IGroupStateManager groupStateManager, ICultures cultures, string groupName, bool isActive,
            uint requestedUpdateRate, uint clientGroup, int? timeBias, float? percentDeadband, int locale,
            uint serverGroupHandle)
        {
            // A new timer factory is made on each call, so no two groups share one.
            var periodicTimerFactory = new PeriodicTimerFactory();
            return new Group(_opcServerHandle, taskQueue, groupStateManager, cultures, _itemFactory, 
                periodicTimerFactory, groupName, isActive, requestedUpdateRate, clientGroup, timeBias, 
                percentDeadband, locale, serverGroupHandle, _serverDiagnostics);
        }

        public ExternalInterfaces.IGroup CreatePublicGroup(ITaskQueue taskQueue, IGroupInternal group)
        {
            // The adapter also receives this factory.
            return new GroupTaskAdapter(group, taskQueue, this);
        }
    }
}
