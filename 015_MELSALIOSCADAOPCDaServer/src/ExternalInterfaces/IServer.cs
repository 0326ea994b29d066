/*
 * Public contract for one OPC DA server connection. It manages groups by name and by server
 * handle, reports status, holds the client name and locale, turns error codes into strings, and
 * reads and writes items directly by identifier without a group. ReleaseServer ends the use of the
 * object.
 */
using System.Collections.Generic;

namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    public interface IServer
    {
        string Name { get; }
        OpcError AddGroup(string groupName, bool isActive, uint requestedUpdateRate,
                                        uint clientGroupHandle, int? timeBias, float? percentDeadband, int locale,
                                        uint serverGroupHandle, out uint resvisedUpdateRate, out IGroup group);
        /// <summary>
        /// Looks a group up by its public name, while RemoveGroup takes the server group handle.
        /// </summary>
        OpcError GetGroupByName(string groupName, out IGroup group);
        OpcError RemoveGroup(uint serverGroupHandle, bool force);
        OpcError GetStatus(out OpcServerStatus serverStatus);
        OpcError SetClientName(string name);
        OpcError GetClientName(out string name);

        OpcError SetLocaleId(int locale);
        OpcError GetLocaleId(out int locale);
        OpcError QueryAvailableLocaleIDs(out IEnumerable<int> locales);

        OpcError GetErrorString(uint error, int locale, out string errorString);
        /// <summary>
        /// Overload without a locale argument.
        /// </summary>
        OpcError GetErrorString(uint error, out string errorString);

        /// <summary>
        /// Results come back as parallel arrays of values, qualities, file-time timestamps and
        /// per-item errors.
        /// </summary>
        OpcError Read(string[] itemIdentifiers, out object[] values, out ushort[] qualities, out long[] timeStamps, out OpcError[] errors);
        OpcError Write(string[] itemIdentifiers, OpcItemVQT[] itemVQTs, out OpcError[] errors);

        /// <summary>
        /// Maps each existing group name to its server group handle.
        /// </summary>
        OpcError QueryExistingGroups(out IDictionary<string, uint> groups);

        void ReleaseServer();
    }
}
