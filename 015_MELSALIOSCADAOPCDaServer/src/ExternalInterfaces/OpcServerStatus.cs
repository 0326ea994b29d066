using System.Linq;

namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    public enum OpcServerState
    {
        /// <summary>
        /// The numbers follow the OPC server state values and start at 1.
        /// </summary>
        OpcStatusRunning = 1,
        OpcStatusFailed = 2,
        OpcStatusNoconfig = 3,
        OpcStatusSuspended = 4,
        OpcStatusTest = 5,
        OpcStatusCommFault = 6

    }

    public struct OpcServerStatus
    {
        /// <summary>
        /// Every time field in this struct is a 64-bit FILETIME in UTC, the format that
        /// DateTime.ToFileTimeUtc produces.
        /// </summary>
        public long StartTime;                   // The FILETIME in UTC( coordinated universal time) that the Server started
        public long CurrentTime;                 // The FILETIME in UTC( coordinated universal time) that this information was gathered
        public long LastUpdateTime;              // The FILETIME in UTC( coordinated universal time) representing the time stamp of the last data item that was updated to the client. This is not the value at the time of the call but the last time a callback was done from the server to the client
        public OpcServerState ServerState;      // Determines whether the server is running correctly
        public uint GroupCount;                 // Contains the number of groups the server has defined
        public uint BandWidth;                  // An estimate of the percentage of total communication bandwidth that the server is currently using. The server has no way of knowing how much bandwidth is actually being consumed for the call. A value of O( zero) indicates that no data is available or is not applicable for the server
        public ushort MajorVersion;             // Major version number of the server. This shall be incremented with each major release of the server software.
        public ushort MinorVersion;             // Minor version number of the server. This shall be incremented with each minor release of the server software.
        public ushort BuildNumber;              // The build number of the server. This shall be incremented for each build of the software.
        public ushort Reserved;                 // Currently not used. Will return 0 ( zero).
        public string VendorInfo;               // A vendor specific information string describing vendor, model etc.

    }
}
