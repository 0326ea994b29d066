using Torleren.Platform.Tasks;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

// ReSharper disable once CheckNamespace
namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    /// <summary>
    /// This is the group contract used inside the server, and disposing a group releases it.
    /// </summary>
    interface IGroupInternal : IDisposable
    {
        #region properties

        string Name { get; }

        uint ClientGroupHandle { get; }

        uint ServerGroupHandle { get; }

        bool Active { get; }

        bool Enabled { get; }

        bool OnDataChangeEnabled { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// All eight parts of the group state are returned together in one call.
        /// </summary>
        void GetState(out uint updateRate, out bool isActive, out String groupName, out int timeBias, out float percentDeadband, out int locale, out uint clientGroupHandle, out uint serverGroupHandle);

        /// <summary>
        /// Each nullable argument that is null leaves that part of the group state unchanged. The
        /// revised update rate and the refresh flag are always returned to the caller.
        /// </summary>
        void SetState(uint? requestedUpdateRate, out uint revisedUpdateRate, bool? isActive, int? timeBias, int? locale, float? percentDeadband, uint? clientGroupHandle, out bool refreshRequired);

        void SetName(string newName);

        /// <summary>
        /// CloneGroup and Clone both take the new name together with the server handle that the
        /// copy will use.
        /// </summary>
        IGroupInternal CloneGroup(string newName, uint serverGroupHandle);

        IGroupInternal Clone(string newName, uint serverGroupHandle);

        uint SetKeepAliveInterval(uint keepAliveInterval);

        uint GetKeepAliveInterval();

        /// <summary>
        /// The returned task completes the item additions asynchronously on the platform task
        /// framework.
        /// </summary>
        ForkJoinTask AddItems(OpcItemDef[] itemDefinitions);

        /// <summary>
        /// The error arrays passed to the bulk item methods are filled in per index, matching the
        /// server handles array. The bool return sums up the outcome of the whole batch.
        /// </summary>
        bool RemoveItems(uint[] serverHandles, OpcError[] errors);

        bool SetActiveState(uint[] serverHandles, bool active, OpcError[] errors);

        bool SetClientHandles(uint[] serverHandles, uint[] clientHandles, OpcError[] errors);

        bool SetDataTypes(uint[] serverHandles, VarEnum[] variantTypes, TypeCode[] dataTypes, OpcError[] errors);

        bool SetItemDeadband(uint[] serverHandles, float[] deadbands, OpcError[] errors);

        bool GetItemDeadband(uint[] serverHandles, float[] deadbands, OpcError[] errors);

        bool ClearItemDeadband(uint[] serverHandles, OpcError[] errors);

        /// <summary>
        /// ReadAllItems and ReadValidItems return per-item errors through an out array. The values
        /// themselves arrive when the task completes.
        /// </summary>
        ForkJoinTask ReadAllItems(uint[] maxAgeValues, uint[] serverHandles, out OpcError[] errors);

        ForkJoinTask ReadValidItems(uint[] maxAgeValues, uint[] serverHandles, out OpcError[] errors);

        ForkJoinTask Write(uint[] serverHandles, OpcItemVQT[] values, out OpcError[] errors);

        /// <summary>
        /// The maxAge argument is passed on to the refresh.
        /// </summary>
        ForkJoinTask Refresh(uint maxAge);

        #endregion

        bool IsDisposed();

        OpcItemAttributes[] GetItemAttributes();

        /// <summary>
        ///     This is triggered when group values are updated. If a particular <see cref="IItem" /> is known to have been
        ///     updated, only this subscriber is raised. If the group needs to be refreshed
        ///     a non-null set of updated items is specified. The subscriber is responsible
        ///     for updating the data cache.
        /// </summary>
        event Action<uint, IList<IItem>> GroupUpdate;
    }
}
