/*
 * Creates items as iterative tasks on a task queue, and defines the small records that pair a read
 * or write outcome with its OpcError.
 */
using Torleren.Platform.Tasks;
using System;
using System.Runtime.InteropServices;

namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    internal interface IItemFactory
    {
        /// <summary>
        /// Every setting is passed in at creation, including the server handle of the group that
        /// owns the item.
        /// </summary>
        IterativeTask<IItem> CreateItem(ITaskQueue taskqueue, String itemId, uint clientHandle, uint serverGroupHandle,
            VarEnum variantType, TypeCode itemType, int locale, uint updateRate,float percentDeadband,bool active);
    }

    internal struct ReadItemResult
    {
        public ExternalInterfaces.OpcItemState Result;
        public OpcError Error;
        public int Index;
    }

    internal struct WriteItemResult
    {
        public IItem Item;
        public OpcError Error;
        public uint ServerHandle;
    }

    internal struct ServerWriteItemResult
    {
        public OpcError Error;
        public int Index;
    }
}
