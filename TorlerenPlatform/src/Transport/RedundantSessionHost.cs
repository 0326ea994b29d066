namespace Torleren.Platform.Transport
{
    /// <summary>
    /// The session over the sessions to each server of a redundant set (its sub-sessions), which
    /// the host derives and makes (not here). 007's session proxy client, given one as its session,
    /// follows each sub-session's connection and disconnection through these two events.
    /// </summary>
    public abstract class RedundantSessionHost
    {
        /// <summary>
        /// Raised with the sub-session that has connected.
        /// </summary>
        public event SessionEventHandler SubSessionConnected;

        /// <summary>
        /// Raised with the sub-session that has disconnected.
        /// </summary>
        public event SessionEventHandler SubSessionDisconnected;
    }
}
