/*
 * Builds groups in two layers: CreateInternalGroup makes the internal group from AddGroup-style
 * settings on a task queue, and CreatePublicGroup wraps an existing internal group as the public
 * IGroup on a queue.
 */
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.Tasks;

namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    internal interface IGroupFactory
    {
        IGroupInternal CreateInternalGroup(ITaskQueue taskQueue, IGroupStateManager groupStateManager, ICultures cultures, string groupName, bool isActive, uint requestedUpdateRate,
                                       uint clientGroupHandle, int? timeBias, float? percentDeadband, int locale,
                                       uint serverGroupHandle);
        IGroup CreatePublicGroup(ITaskQueue taskQueue, IGroupInternal group);
    }
}
