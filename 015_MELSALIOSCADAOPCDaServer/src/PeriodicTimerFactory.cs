/*
 * Creates each timer with a period of -1, inactive until a caller sets Period and calls Start.
 */
using MELSALIO.SCADA.OPC.DaServer.Interfaces;
using Torleren.Platform.Tasks;

namespace MELSALIO.SCADA.OPC.DaServer
{
    internal class PeriodicTimerFactory : IPeriodicTimerFactory
	{
        public IPeriodicTimer CreatePeriodicTimer(ITaskQueue taskQueue)
		{
			return new PeriodicTimer(taskQueue);
		}
	}
}
