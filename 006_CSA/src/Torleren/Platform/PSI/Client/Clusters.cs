namespace Torleren.Platform.PSI.Client
{
    using System.Collections.Generic;
    using Torleren.Platform.Transport;

    /// <summary>
    /// A cluster the instance knows: the transport sessions to its servers, one per service.
    /// </summary>
    internal class ClusterProxy
    {
        private readonly Dictionary<ClusterServiceType, ISession> _sessions = new Dictionary<ClusterServiceType, ISession>();

        /// <summary>
        /// Makes the session the cluster's session for the service; a later session for the same
        /// service takes its place.
        /// </summary>
        public void AddSession(ISession session, ClusterServiceType type)
        {
            _sessions[type] = session;
        }
    }
}
