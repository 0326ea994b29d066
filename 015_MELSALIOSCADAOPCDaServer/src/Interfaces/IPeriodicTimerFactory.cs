/*
 * Creates periodic timers bound to a given task queue.
 */
using Torleren.Platform.Tasks;

namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    internal interface IPeriodicTimerFactory
    {
        IPeriodicTimer CreatePeriodicTimer(ITaskQueue taskQueue);
    }
}
