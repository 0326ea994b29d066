/*
 * Keeps one client's set of OPC groups and answers server-level requests: group create, clone,
 * rename and remove, status, locale and error text, and one-off reads and writes of item
 * identifiers. Each group lives in two dictionaries, one keyed by name and one by server group
 * handle, and every add or remove updates both and reports the change to the diagnostics object
 * under this server's handle. Reads and writes return a fork-join task that yields one iterative
 * task per identifier. Each of those creates a temporary item, runs it, disposes it and stores a
 * result tagged with the identifier's array index.
 */
namespace MELSALIO.SCADA.OPC.DaServer
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;

    using Torleren.Platform.Logging;
    using Torleren.Platform.Tasks;

    using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
    using MELSALIO.SCADA.OPC.DaServer.Interfaces;
    using MELSALIO.SCADA.OPC.DaServer.Properties;

    /// <summary>
    /// Represents what cluster wants to know about the server
    /// </summary>
    internal class Server : IServerInternal, IDisposable, IGroupStateManager
    {
        /// <summary>
        /// Identifies this server in every diagnostics call.
        /// </summary>
        private uint _serverHandle;

        private OpcServerStatus _serverStatus;

        private readonly ITaskQueue _taskqueue;

        private readonly IGroupFactory _groupFactory;

        private readonly IItemFactory _itemFactory;

        private readonly IServerState _serverState;

        private readonly ICultures _cultures;

        /// <summary>
        /// Only ever incremented, so generated group names are not reused within this server's
        /// lifetime.
        /// </summary>
        private long _uniqueGroupNameIndex;

        /// <summary>
        /// Holds an LCID; it starts as the invariant culture's and is changed only through
        /// SetLocaleId, which accepts only supported cultures.
        /// </summary>
        private int _currentLocale;

        private bool _disposed;

        private string _clientName = "";

        private IServerConfiguration _serverConfiguration;

        private IServerDiagnosticsInternal _serverDiagnostics;

        /// <summary>
        /// Both group maps must hold the same groups: AddGroup and RemoveGroup change them
        /// together, while SetName rekeys only this one, because the handle does not change on
        /// rename.
        /// </summary>
        private readonly Dictionary<string, IGroupInternal> _groupsByName = new Dictionary<string, IGroupInternal>();

        private readonly Dictionary<uint, IGroupInternal> _groupsByserverGroupHandle = new Dictionary<uint, IGroupInternal>();

        public Server(
            uint serverHandle,
            string name,
            ITaskQueue taskqueue,
            IGroupFactory groupFactory,
            IItemFactory itemFactory,
            IServerState serverState,
            ICultures cultures,
            long startTime,
            ushort majorVersion,
            ushort minorVersion,
            ushort buildNumber,
            string vendorInfo,
            IServerConfiguration serverConfiguration,
            IServerDiagnosticsInternal serverDiagnostics)
        {
            // One DateTime.Now reading is converted to a UTC file time for the initial
            // CurrentTime; StartTime comes from the caller.
            var currentTime = DateTime.Now;
            _serverHandle = serverHandle;
            Name = name;
            _taskqueue = taskqueue;
            _groupFactory = groupFactory;
            _itemFactory = itemFactory;
            _serverState = serverState;
            _cultures = cultures;
            _serverStatus.StartTime = startTime;
            _serverStatus.LastUpdateTime = 0;
            _serverStatus.CurrentTime = currentTime.ToFileTimeUtc();
            _serverStatus.MajorVersion = majorVersion;
            _serverStatus.MinorVersion = minorVersion;
            _serverStatus.BuildNumber = buildNumber;
            _serverStatus.VendorInfo = vendorInfo;
            // Bandwidth is reported as uint.MaxValue and is not changed anywhere else in this
            // class.
            _serverStatus.BandWidth = uint.MaxValue;
            _serverStatus.GroupCount = 0;
            _currentLocale = CultureInfo.InvariantCulture.LCID;
            _serverConfiguration = serverConfiguration;
            _serverDiagnostics = serverDiagnostics;
        }

        ~Server()
        {
            // Dispose(false) has no work, because group removal runs only on the managed-dispose
            // path.
            Dispose(false);
        }

        public string Name { get; private set; }

        public uint MinimumUpdateInterval { get { return _serverConfiguration.MinimumUpdateInterval; } }

        public IGroupInternal AddGroup(string groupName, bool isActive, uint requestedUpdateRate, uint clientGroupHandle, int? timeBias, float? percentDeadband, int locale, uint serverGroupHandle, out uint revisedUpdateRate)
        {
            // Validate the Name and serverGroupHandle
            var name = ValidateAndSetGroupName(groupName);
            // Both checks run before the factory is called, so a duplicate name or handle throws
            // before any group is created.
            ValidateserverGroupHandle(serverGroupHandle);

            // Apparently, a requestedUpdateRate of 0 means use the minumum update rate in v2.05 of the spec
            revisedUpdateRate = requestedUpdateRate == 0 ? _serverConfiguration.MinimumUpdateInterval : requestedUpdateRate;

            // Create the instance
            var group = _groupFactory.CreateInternalGroup(_taskqueue, this, _cultures, name, isActive, revisedUpdateRate, clientGroupHandle, timeBias, percentDeadband, locale, serverGroupHandle);
            // Registers the new group in both maps and in diagnostics.
            AddGroup(group);

            // Return local group for access by interface
            return group;
        }

        public IGroupInternal GetGroupByName(string groupName)
        {
            // Turns the dictionary's KeyNotFoundException into an OPC E_INVALIDARG error; a null
            // name still throws ArgumentNullException from the dictionary.
            try
            {
                return _groupsByName[groupName];
            }
            catch (KeyNotFoundException)
            {
                throw new OpcDaServerException(OpcError.E_INVALIDARG, "Group name " + groupName + " was not found in server");
            }
        }

        public void RemoveGroup(uint serverGroupHandle, bool force)
        {
            IGroupInternal internalGroup;
            if (!_groupsByserverGroupHandle.TryGetValue(serverGroupHandle, out internalGroup))
            {
                throw new OpcDaServerException(OpcError.E_INVALIDARG, "Group handle: 0x" + serverGroupHandle.ToString("X") + " was not found in server");
            }

            // The group is disposed first, and its Name is read afterwards to remove its name
            // entry.
            internalGroup.Dispose();
            _groupsByserverGroupHandle.Remove(serverGroupHandle);
            _groupsByName.Remove(internalGroup.Name);

            _serverDiagnostics.RemoveGroup(_serverHandle, serverGroupHandle);
        }

        public OpcServerStatus GetStatus()
        {
            IServerDiagnostics serverDiagnostics = _serverDiagnostics.ServerDiagnosticsExternal;
            var getLastUpdateTimeTask = serverDiagnostics.GetServerLastUpdateTime(_serverHandle);
            // The completion handler runs on the task queue and copies the task's Prop2 into
            // LastUpdateTime.
            getLastUpdateTimeTask.Completed.Register(_taskqueue, completedTask => _serverStatus.LastUpdateTime = ((Task<uint, long>)completedTask).Prop2);
            // The task is only enqueued and not awaited, so the status returned below does not
            // wait for this lookup.
            getLastUpdateTimeTask.Enqueue();
            var currentTime = DateTime.Now;
            _serverStatus.ServerState = _serverState.GetState();
            _serverStatus.CurrentTime = currentTime.ToFileTimeUtc();
            // GroupCount is recounted from the name map on each call instead of being kept as a
            // running total.
            _serverStatus.GroupCount = (uint)_groupsByName.Count;
            return _serverStatus;
        }

        public void SetClientName(string name)
        {
            _clientName = name;
        }

        public string GetClientName()
        {
            return _clientName;
        }

        public void SetLocaleId(int locale)
        {
            if (!_cultures.IsCultureSupported(locale))
            {
                throw new OpcDaServerException(OpcError.E_INVALIDARG, "Locale ID: " + locale + " is not supported");
            }

            _currentLocale = locale;
        }

        public int GetLocaleId()
        {
            return _currentLocale;
        }

        public IEnumerable<int> QueryAvailableLocaleIDs()
        {
            return _cultures.GetSupportedCultures();
        }

        /// <summary>
        /// The error value must be an OpcError member and the locale a supported one. The text is
        /// looked up in the resources under the enum member's name in that locale's culture;
        /// ResourceManager.GetString returns null when no such entry exists.
        /// </summary>
        public string GetErrorString(uint error, int locale)
        {
            if (!Enum.IsDefined(typeof(OpcError), error))
            {
                throw new OpcDaServerException(OpcError.E_INVALIDARG, "Error Value:0x" + error.ToString("X") + " is not defined");
            }

            var opcError = (OpcError)error;

            // Validate the requested locale before use
            if (!_cultures.IsCultureSupported(locale))
            {
                throw new OpcDaServerException(OpcError.E_INVALIDARG, "Locale ID: " + locale + " is not supported");
            }

            var message = Resources.ResourceManager.GetString(opcError.ToString(), _cultures.GetCultureInfoFromLCID(locale));
            return message;
        }

        public string GetErrorString(uint error)
        {
            return GetErrorString(error, _currentLocale);
        }

        public IDictionary<string, uint> QueryExistingGroups()
        {
            // Returns a new name-to-handle dictionary, so later group changes do not alter the
            // caller's copy.
            return _groupsByName.ToDictionary(item => item.Key, item => item.Value.ServerGroupHandle);
        }

        public ForkJoinTask Read(string[] itemIdentifiers)
        {
            // Only an empty array is rejected here; null or empty identifiers inside the array
            // become per-item errors in IterativeRead.
            if (itemIdentifiers.LongLength <= 0)
            {
                throw new OpcDaServerException(OpcError.E_INVALIDARG, "No item identifiers provided");
            }

            // The fork body runs only when the task is run; each yielded child reads one
            // identifier.
            var forkTask = new ForkJoinTask(_taskqueue, x => ForkRead(itemIdentifiers));
            return forkTask;
        }

        public ForkJoinTask Write(string[] itemIdentifiers, OpcItemVQT[] values)
        {
            if (itemIdentifiers.LongLength <= 0)
            {
                throw new OpcDaServerException(OpcError.E_INVALIDARG, "No item identifiers provided");
            }

            // values is indexed in step with itemIdentifiers, so it must have at least as many
            // entries, or indexing throws when the fork reaches the missing element.
            var forkTask = new ForkJoinTask(_taskqueue, x => ForkWrite(itemIdentifiers, values));
            return forkTask;
        }

        public bool IsDisposed()
        {
            return _disposed;
        }

        public string SetName(IGroupInternal group, string newName)
        {
            var oldName = group.Name;
            // Renaming to the current name succeeds without any checks, even if that name would
            // otherwise be rejected.
            if (oldName == newName)
            {
                return newName;
            }

            if (string.Empty == newName)
            {
                throw new OpcDaServerException(OpcError.E_INVALIDARG);
            }

            string name;
            if (!_groupsByName.ContainsKey(newName))
            {
                name = newName;
            }
            else
            {
                throw new OpcDaServerException(OpcError.OPC_E_DUPLICATENAME, "Group name " + newName + " already exists in server");
            }

            IGroupInternal internalGroup;
            if (!_groupsByName.TryGetValue(oldName, out internalGroup))
            {
                throw new OpcDaServerException(OpcError.E_FAIL, "Group: " + oldName + " does not exist in server");
            }

            // Only the name key changes; the caller gets the accepted name back.
            _groupsByName.Remove(oldName);
            _groupsByName.Add(name, internalGroup);

            return name;
        }

        public IGroupInternal CloneGroup(IGroupInternal groupCloner, string newName, uint serverGroupHandle)
        {
            var name = ValidateAndSetGroupName(newName);
            ValidateserverGroupHandle(serverGroupHandle);

            // The clone's items are registered as it is made, so its group is known to the diagnostics first.
            _serverDiagnostics.AddGroup(_serverHandle, serverGroupHandle, name, (ulong)DateTime.Now.ToFileTimeUtc(), false);
            var newGroup = groupCloner.Clone(name, serverGroupHandle);
            AddGroup(newGroup);

            return newGroup;
        }

        public void Dispose()
        {
            if (Logger.ShouldLog(30, TraceEventType.Information, "OpcDaServer"))
            {
                Logger.Write(string.Format("Server Dispose 0x{0:X}", _serverHandle), 30, TraceEventType.Information, "OpcDaServer");
            }

            if (!_disposed)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources;
        /// <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose of groups
                var groupHandles = _groupsByserverGroupHandle.Select(group => group.Key).ToList();
                foreach (var groupHandle in groupHandles)
                {
                    RemoveGroup(groupHandle, true);
                }

                // The flag is set only on the managed path, after every group has been removed.
                _disposed = true;
            }
        }

        /// <summary>
        /// Creates a unique group name using the server's internal group counter and checking whether the name is unused.
        /// </summary>
        /// <returns>
        /// The new group name.
        /// </returns>
        private string CreateUniqueGroupName()
        {
            string newGroupName;
            long newIndex;
            Dictionary<string, IGroupInternal> groups;
            do
            {
                // Tries successive indexes until the name is unused. For example, with the counter
                // at 0 and "Group1" taken, it tries 1, then 2, and returns "Group2".
                groups = _groupsByName;
                newGroupName = "Group";
                newIndex = ++_uniqueGroupNameIndex;
            }
            while (groups.ContainsKey(newGroupName + newIndex));

            // The counter already equals the index that ended the loop, so this builds the same
            // name that was checked.
            string result = "Group" + _uniqueGroupNameIndex.ToString(CultureInfo.InvariantCulture);
            return result;
        }

        private string ValidateAndSetGroupName(string name)
        {
            // An empty name gets a generated one. A null name reaches ContainsKey, which throws
            // ArgumentNullException.
            var newName = name == "" ? CreateUniqueGroupName() : name;

            if (_groupsByName.ContainsKey(newName))
            {
                throw new OpcDaServerException(OpcError.OPC_E_DUPLICATENAME, "Group name " + name + " already exists in server");
            }

            return newName;
        }

        private void ValidateserverGroupHandle(uint serverGroupHandle)
        {
            // Rejects a handle that is already registered, with E_FAIL.
            if (_groupsByserverGroupHandle.ContainsKey(serverGroupHandle))
            {
                throw new OpcDaServerException(OpcError.E_FAIL, "Group handle: 0x" + serverGroupHandle.ToString("X") + " was not found in server");
            }
        }

        private void AddGroup(IGroupInternal internalGroup)
        {
            var creationTime = DateTime.Now.ToFileTimeUtc();
            _groupsByName.Add(internalGroup.Name, internalGroup);
            _groupsByserverGroupHandle.Add(internalGroup.ServerGroupHandle, internalGroup);
            // The group's own Active flag is passed through to diagnostics.
            _serverDiagnostics.AddGroup(_serverHandle, internalGroup.ServerGroupHandle, internalGroup.Name, (ulong)creationTime, internalGroup.Active);
        }

        private IEnumerator<ITask> ForkRead(string[] itemIdentifiers)
        {
            for (int localIndex = 0; localIndex < itemIdentifiers.LongLength; localIndex++)
            {
                var itemIdentifier = itemIdentifiers[localIndex];
                // A for loop shares one loop variable across iterations, so the index is copied
                // into a fresh local before the lambda captures it. Without the copy, every child
                // task would see the final index.
                int index = localIndex;
                // Each child task is handed its own parent task object so it can store its
                // ReadItemResult on it.
                yield return new IterativeTask<ReadItemResult>(_taskqueue, parentTask => IterativeRead(parentTask, itemIdentifier, index));
            }
        }

        private IEnumerator<ITask> ForkWrite(string[] itemIdentifiers, OpcItemVQT[] values)
        {
            for (int localIndex = 0; localIndex < itemIdentifiers.LongLength; localIndex++)
            {
                var itemIdentifier = itemIdentifiers[localIndex];
                var value = values[localIndex];
                // The same per-iteration copy keeps each write's index and value tied to its own
                // child task.
                int index = localIndex;
                yield return new IterativeTask<ServerWriteItemResult>(_taskqueue, parentTask => IterativeWrite(parentTask, itemIdentifier, value, index));
            }
        }

        private IEnumerator<ITask> IterativeRead(IterativeTask<ReadItemResult> parentTask, string itemIdentifier, int index)
        {
            // A null identifier gives E_INVALIDARG and an empty one OPC_E_INVALIDITEMID. Either
            // way no item is created, and the result still carries its index.
            if (itemIdentifier == null)
            {
                parentTask.Prop1 = new ReadItemResult { Error = OpcError.E_INVALIDARG, Index = index };
            }
            else if (itemIdentifier == "")
            {
                parentTask.Prop1 = new ReadItemResult { Error = OpcError.OPC_E_INVALIDITEMID, Index = index };
            }
            else
            {
                // Create Item
                var getNewItemTask = _itemFactory.CreateItem(parentTask.TaskQueue, itemIdentifier, 0, 0, System.Runtime.InteropServices.VarEnum.VT_VARIANT, TypeCode.Object, _currentLocale, 0, 0, false);
                // Yielding hands the creation task to the iterative task runner; the method
                // resumes when it finishes, and the item is then read from Prop1.
                yield return getNewItemTask;
                var newItem = getNewItemTask.Prop1;

                // Read Item
                var getNewValueTask = newItem.DirectRead(parentTask.TaskQueue);
                yield return getNewValueTask;

                // Return value read
                newItem.Dispose();
                var value = getNewValueTask.Prop1;
                // The item-level error is copied from the read value, so a failed read still
                // produces a result at its index.
                var result = new ReadItemResult { Result = value, Error = value.Error, Index = index };
                parentTask.Prop1 = result;
            }
        }

        private IEnumerator<ITask> IterativeWrite(IterativeTask<ServerWriteItemResult> parentTask, string itemIdentifier, OpcItemVQT value, int index)
        {
            // Same null-versus-empty split as the read path.
            if (itemIdentifier == null)
            {
                parentTask.Prop1 = new ServerWriteItemResult { Error = OpcError.E_INVALIDARG, Index = index };
            }
            else if (itemIdentifier == "")
            {
                parentTask.Prop1 = new ServerWriteItemResult { Error = OpcError.OPC_E_INVALIDITEMID, Index = index };
            }
            else
            {
                // Create Item
                var getNewItemTask = _itemFactory.CreateItem(parentTask.TaskQueue, itemIdentifier, 0, 0, System.Runtime.InteropServices.VarEnum.VT_VARIANT, TypeCode.Object, _currentLocale, 0, 0, false);
                yield return getNewItemTask;
                var newItem = getNewItemTask.Prop1;

                // Write Item
                var getNewValueTask = newItem.Write(parentTask.TaskQueue, value);
                yield return getNewValueTask;

                // Return Error
                newItem.Dispose();
                var result = getNewValueTask.Prop1;
                var writeResult = new ServerWriteItemResult { Error = result, Index = index };
                parentTask.Prop1 = writeResult;
            }
        }
    }
}
