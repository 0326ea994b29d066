/*
 * Creates a PSI subscription for one tag proxy with a given update rate and deadband.
 */
using Torleren.Platform.PSI;
using Torleren.Platform.PSI.Client;

namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    internal interface ISubscriptionProxyFactory
    {
        ISubscription CreateSubscriptionProxy(ITagProxy tagProxy, uint updateRate, double deadBand);
    }
}
