using System;
using System.Collections.Generic;
using Torleren.Platform.Tasks;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;

namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    /// <summary>
    /// This is the per-client server object. It owns the groups created through AddGroup.
    /// </summary>
    internal interface IServerInternal : IDisposable
    {
        /// <summary>
        /// Gets the unique name (on this system) of the server
        /// </summary>
        string Name { get; }

        /// <summary>
        /// The revised update rate is returned through the out parameter. A null time bias or
        /// deadband means that no value was supplied.
        /// </summary>
        IGroupInternal AddGroup(String groupName, bool isActive, uint requestedUpdateRate, uint clientGroupHandle,
            int? timeBias, float? percentDeadband, int locale, uint serverGroupHandle, out uint resvisedUpdateRate);

        IGroupInternal GetGroupByName(string groupName);

        /// <summary>
        /// The force flag decides whether the group is removed even when it may still be in use.
        /// </summary>
        void RemoveGroup(uint serverGroupHandle, bool force);

        OpcServerStatus GetStatus();

        void SetClientName(string name);

        string GetClientName();

        void SetLocaleId(int locale);

        int GetLocaleId();

        IEnumerable<int> QueryAvailableLocaleIDs();

        /// <summary>
        /// This overload looks up the message text for the locale given. The other overload takes
        /// no locale.
        /// </summary>
        string GetErrorString(uint error, int locale);

        string GetErrorString(uint error);

        /// <summary>
        /// Reads the current value, quality and timestamp  for an array of items. 
        /// This is a task that returns an array of result tuples of type <see cref="OpcItemState" /> and/or <see cref="OpcError" />.
        /// </summary>
        /// <param name="itemIdentifiers">Strings representing item identifiers that uniquely represent a variable or 
        /// server specific object.</param>
        /// <returns>A task that produces an array tuples of type with form 
        /// (<see cref="OpcItemState" />,<see cref="OpcError" />)</returns>
        ForkJoinTask Read(String[] itemIdentifiers);

        /// <summary>
        /// Writes the values, quality and timestamp part of <see cref="OpcItemVQT" /> for an array of items.
        /// </summary>
        /// <param name="itemIdentifiers">Strings representing item identifiers that uniquely represent a variable or 
        /// server specific object.</param>
        /// <param name="values">An array of <see cref="OpcItemVQT" /> that contains the values to be written.</param>
        /// <returns>A task that produces an array flags of type <see cref="OpcError" /> that represents the success 
        /// of writing each item respectively.</returns>
        ForkJoinTask Write(String[] itemIdentifiers, OpcItemVQT[] values);

        /// <summary>
        /// Maps the name of each existing group to a uint value.
        /// </summary>
        IDictionary<string, uint> QueryExistingGroups();

        bool IsDisposed();
    }
}
