/*
 * Describes a ServerGetProperty call that reads one property of a server for the given cluster and
 * service type.
 */
using System;
using JaldeMex.CTAPIWrapper;

namespace JaldeMex.CTAPIWrapper
{
    public class ServersCicodeFunctionDefinition : CicodeFunctionDefinition
    {
        public ServersCicodeFunctionDefinition(string cluster, string serviceType, string property)
            : base("ServerGetProperty")
        {
            Parameters = new IConvertible[] {"", property, cluster, serviceType};
        }
    }
}
