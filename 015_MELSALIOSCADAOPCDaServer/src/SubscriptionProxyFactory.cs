using System.Collections.Generic;
using Torleren.Platform.PSI;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.Tasks;
using MELSALIO.SCADA.OPC.DaServer.Interfaces;

namespace MELSALIO.SCADA.OPC.DaServer
{
    /// <summary>
    /// Creates instances of torleren subscription proxies that provide value-timestamp-quality access to the socket connected/disconnected 
    /// torleren service.  When the service is disconnected the values return are all initial values for the tag datatype, the 
    /// timestamp is zero, and the quality is "BAD.CommsFailure"
    /// </summary>
    internal class SubscriptionProxyFactory : ISubscriptionProxyFactory
    {
        private readonly ITaskQueue _taskQueue;
        /// <summary>
        /// Gets the reference to be used when subscribing to a PSI tag.
        /// </summary>
        private readonly TagReference _tagReference;
        
        /// <summary>
        /// Constructs a component to create subscription proxy instances suitable for use with PSI data sources
        /// </summary>
        /// <param name="taskQueue"></param>
        /// <param name="tagReference"></param>
        public SubscriptionProxyFactory(ITaskQueue taskQueue, TagReference tagReference)
        {
            _taskQueue = taskQueue;
            _tagReference = tagReference;
        }

        /// <summary>
        /// Creates a new instance of ISubscription for the given tag proxy
        /// </summary>
        /// <param name="tagProxy"></param>
        /// <param name="updateRate"></param>
        /// <param name="deadBand"></param>
        /// <returns></returns>
        public ISubscription CreateSubscriptionProxy(ITagProxy tagProxy, uint updateRate, double deadBand)
        {
            // Each attribute is passed with true as its third argument.
            var attributes = new List<PSIAttribute>();
            attributes.Add(new PSIAttribute(AttributeId.UpdateRate, new PSIValue<uint>(updateRate), true));
            attributes.Add(new PSIAttribute(AttributeId.DeadBand, new PSIValue<double>(deadBand), true));
            // Exception-or-cyclic sampling is used, with the update rate and deadband given above.
            attributes.Add(new PSIAttribute(AttributeId.SamplerType, new PSIValue<byte>((byte)SamplerType.ExceptionOrCyclic), true));
            attributes.Add(new PSIAttribute(AttributeId.Priority, new PSIValue<byte>((byte)PSIPriority.BelowNormal), true));
            // The deadband is absolute, in the tag's units, not a fraction of range.
            attributes.Add(new PSIAttribute(AttributeId.DeadBandRelative, new PSIValue<bool>(false), true));
            attributes.Add(new PSIAttribute(AttributeId.QualityMondition, new PSIValue<bool>(true), true));

            // The proxy must be a RemoteTagProxy; any other ITagProxy throws InvalidCastException.
            return new RemoteSubscriptionProxy(_taskQueue, (RemoteTagProxy) tagProxy, _tagReference, "", attributes);
        }
    }
}
