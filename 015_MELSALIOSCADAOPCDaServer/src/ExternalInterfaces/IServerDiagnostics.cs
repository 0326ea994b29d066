using Torleren.Platform.Tasks;
namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    /// <summary>
    /// Interface to get the server diagnostics
    /// </summary>
    public interface IServerDiagnostics
    {
        /// <summary>
        /// Returns the diagnostics for all active servers
        /// </summary>
        Task<OpcServerDiagnostics[]> GetServerEntries();

        /// <summary>
        /// Gets the last update time for a particular server
        /// </summary>
        /// <param name="serverHandle">The server handle to get the last update time for</param>
        /// <returns>A timestamp in file-time-UTC representing the 
        /// last update time of the specified server. If an error was recorded
        /// this function returns -1 in the timestamp</returns>
        Task<uint, long> GetServerLastUpdateTime(uint serverHandle);
    }
}
