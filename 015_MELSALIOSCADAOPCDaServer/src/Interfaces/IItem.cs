/*
 * Sets out one item in a group: its identity and handles, requested types, update rate, deadband,
 * access rights and state, with task-based read and write and an update event.
 */
using Torleren.Platform.Tasks;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
using System;
using System.Runtime.InteropServices;

namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    internal interface IItem : IDisposable
    {
        bool Active { get; set; }

        string ItemID { get; }

        TypeCode DataType { get; }

        VarEnum RequestedVariantType { get; set; }

        TypeCode RequestedDataType { get; set; }

        uint UpdateRate { get; set; }

        float Deadband { get; set; }

        OpcItemState State { get; }

        uint ClientHandle { get; set; }

        uint ServerHandle { get; set; }

        int Locale { get; set; }

        AccessRights AccessRights { get; set; }

        IItem Clone(uint serverGroupHandle);

        /// <summary>
        /// Read and write both run on the task queue passed in, and yield the resulting state or
        /// error.
        /// </summary>
        IterativeTask<OpcItemState> DirectRead(ITaskQueue taskQueue);

        IterativeTask<OpcError> Write(ITaskQueue taskQueue, OpcItemVQT value);

        event Action<IItem> ValueUpdated;
    }
}
