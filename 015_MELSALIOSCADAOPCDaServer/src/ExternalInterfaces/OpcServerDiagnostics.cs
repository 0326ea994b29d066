/*
 * Snapshot of one server's group, item, read, write and update counts together with its startup
 * and last-update times, as returned by IServerDiagnostics.GetServerEntries.
 */
using System;
using Torleren.Platform.Tasks;

namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    public struct OpcServerDiagnostics
    {
        public uint ServerHandle;
        public UInt64 Index;
        public int GroupCount;
        public int ActiveGroupCount;
        public uint ItemCount;
        public long StartupTime;
        public long LastUpdateTime;
        public UInt64 ReadCount;
        public UInt64 WriteCount;
        public UInt64 UpdateCount;
    }
}
