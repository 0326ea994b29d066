/*
 * Public contract for an OPC group, a named set of items that a client adds, reads, writes and
 * subscribes to. Each method returns an OpcError for the whole call and, where it acts on several
 * items, an out array of per-item OpcError values. Items are addressed by the server handles that
 * AddItems hands back. Asynchronous reads, writes and refreshes take a transaction ID and return a
 * cancel ID that Cancel accepts, and updates and write completions are delivered through the two
 * events.
 */
using System;
using System.Runtime.InteropServices;

namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    public interface IGroup
    {
        /// <summary>
        /// Returns the pubic name of the group
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Returns the group handle assigned to the group by the server
        /// </summary>
        uint ServerGroupHandle { get; }

        OpcError GetState(out uint updateRate, out bool isActive, out string groupName, out int timeBias, out float percentDeadband, out int locale, out uint clientGroupHandle, out uint serverGroupHandle);
        /// <summary>
        /// Every setting is nullable, so a call passes only the values it wants to set; the revised
        /// update rate and whether a refresh is required come back as out values.
        /// </summary>
        OpcError SetState(uint? requestedUpdateRate, out uint revisedUpdateRate, bool? isActive, int? timeBias, int? locale, float? percentDeadband, uint? clientGroupHandle, out bool refreshRequired);
        OpcError SetName(string newName);
        /// <summary>
        /// The clone takes a new name and a server group handle, and the copy is returned as a
        /// separate IGroup.
        /// </summary>
        OpcError CloneGroup(string newName, uint serverGroupHandle, out IGroup clonedGroup);
        OpcError SetKeepAliveTime(uint keepAliveTime, out uint revisedKeepAliveTime);
        OpcError GetKeepAliveTime(out uint keepAliveTime);
        /// <summary>
        /// Results come back per definition, and the ServerHandle in each OpcAddItemResult is the
        /// handle the other item methods of this group take.
        /// </summary>
        OpcError AddItems(OpcItemDef[] itemDefinitions, out OpcAddItemResult[] addResults, out OpcError[] errors);
        OpcError RemoveItems(uint[] serverHandles, out OpcError[] errors);
        OpcError SetActiveState(uint[] serverHandles, bool active, out OpcError[] errors);
        OpcError SetEnable(bool isEnabled);
        OpcError GetEnable(out bool isEnabled);
        OpcError SetClientHandles(uint[] serverHandles, uint[] clientHandles, out OpcError[] errors);
        /// <summary>
        /// Each handle gets both a VarEnum and a TypeCode, matching the two requested types carried
        /// in OpcItemDef.
        /// </summary>
        OpcError SetDataTypes(uint[] serverHandles, VarEnum[] variantTypes, TypeCode[] dataTypes, out OpcError[] errors);
        OpcError SetItemDeadband(uint[] serverHandles, float[] deadbands, out OpcError[] errors);
        OpcError GetItemDeadband(uint[] serverHandles, out float[] deadbands, out OpcError[] errors);
        OpcError ClearItemDeadband(uint[] serverHandles, out OpcError[] errors);
        /// <summary>
        /// MaxAge is either ReadFromCache (0xFFFFFFFF) or ReadFromDevice (0); SyncReadMaxAge
        /// instead takes one raw age for each handle.
        /// </summary>
        OpcError SyncRead(MaxAge maxAgeValue, uint[] serverHandles, out OpcItemState[] itemStates, out OpcError[] errors);
        OpcError SyncReadMaxAge(uint[] maxAgeValues, uint[] serverHandles, out OpcItemState[] itemStates, out OpcError[] errors);        
        /// <summary>
        /// Returns a cancel ID at once; the values later arrive through ItemUpdateCallback together
        /// with the transaction ID.
        /// </summary>
        OpcError AsyncRead(MaxAge maxAgeValue, uint[] serverHandles, uint transactionID, out uint cancelID, out OpcError[] errors);
        OpcError AsyncReadMaxAge(uint[] maxAgeValues, uint[] serverHandles, uint transactionID, out uint cancelID, out OpcError[] errors);
        OpcError SyncWrite(uint[] serverHandles, OpcItemVQT[] values, out OpcError[] errors);
        OpcError AsyncWrite(uint[] serverHandles, OpcItemVQT[] values, uint transactionID, out uint cancelID, out OpcError[] errors);
        /// <summary>
        /// Takes a raw max age rather than the MaxAge enum; its updates are tagged through
        /// OnDataChangeCallbackType, which has a Refresh value.
        /// </summary>
        OpcError Refresh(uint maxAgeValue, uint transactionID, bool overrideEnabled, out uint cancelID);
        OpcError Cancel(uint cancelID);
        /// <summary>
        /// Covers every item in the group, so it takes no handle list.
        /// </summary>
        OpcError GetItemAttributes(out OpcItemAttributes[] attributes);

        /// <summary>
        /// Called when an update is received for any of the items in the group as a result of a read, write
        /// or a subscription update.
        /// </summary>
        event Action<uint, OpcItemState[], uint, OnDataChangeCallbackType> ItemUpdateCallback;

        /// <summary>
        /// Called when all writes for a particular transaction has completed
        /// </summary>
        event Action<uint, OpcWriteItemResult[], uint> ItemWriteCompletedCallback;

         
    }
}
