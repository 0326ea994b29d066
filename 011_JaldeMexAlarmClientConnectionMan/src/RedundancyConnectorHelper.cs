/*
 * Chooses which server connector to use. It returns null when the connector is inactive, when no
 * list is given, or when no connector is open.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    internal static class RedundancyConnectorHelper
    {
        public static IServerConnectorControlProxy FindFirstAvailableServerConnector(IEnumerable<IServerConnectorControlProxy> serverConnectors, bool isActive)
        {
            IServerConnectorControlProxy firstAvailable = null;

            if (serverConnectors != null && isActive)
            {
                // Connected servers only,
                // ordered by Priority, then Main before Standby,
                // then Cost
                var queryShortlist = serverConnectors
                    .Where(proxy => proxy.State == ConnectionState.Open)
                    .OrderBy(proxy => proxy.Priority)
                    .ThenByDescending(proxy => proxy.IsMain)
                    .ThenBy(proxy => proxy.Cost)
                    .ToList();

                // Among open connectors, the lowest Priority wins, then Main before Standby, then
                // the lowest Cost. Remaining ties keep their input order, because OrderBy is
                // stable. For example, two open mains at priority 1 with costs 5 and 2 select the
                // cost-2 one.
                if (queryShortlist != null && queryShortlist.Any())
                {
                    firstAvailable = queryShortlist.First();
                }
            }
            
            return firstAvailable;
        }
    }
}
