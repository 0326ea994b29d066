/*
 * Records diagnostics for a tree of servers, their groups and their items, keyed by handles, and
 * exposes an external view through ServerDiagnosticsExternal. Entries are added and removed one
 * level at a time, and per-item counters track reads, writes and updates; the read and update
 * calls also take a time value.
 */
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;

namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    internal interface IServerDiagnosticsInternal
    {
        IServerDiagnostics ServerDiagnosticsExternal { get; }

        void AddServer(uint serverHandle, ulong serverHandleReuseCount, long startupTime);

        void AddGroup(uint serverHandle, uint groupHandle, string groupName, ulong creationTime, bool active);

        void SetGroupActiveStatus(uint serverHandle, uint groupHandle, bool active);

        void AddItem(uint serverHandle, uint groupHandle, uint itemHandle, string itemName);

        void RemoveServer(uint serverHandle);

        void RemoveGroup(uint serverHandle, uint groupHandle);

        void RemoveItem(uint serverHandle, uint groupHandle, uint itemHandle);

        void IncrementReadCount(long readTime, uint serverHandle, uint groupHandle, uint itemHandle);

        void IncrementWriteCount(uint serverHandle, uint groupHandle, uint itemHandle);

        void IncrementUpdateCount(long updateTime, uint serverHandle, uint groupHandle, uint itemHandle);
    }
}
