/*
 * Keeps diagnostics for the OPC DA server as a tree: servers keyed by handle, each holding its
 * groups, and each group holding its items, plus per-server read, write and update counters. Every
 * change is wrapped in a task and enqueued on the shared task queue rather than applied to the
 * dictionaries directly, so callers return at once. The two query methods build tasks on the same
 * queue but leave enqueuing to the caller, who reads the result from the task's properties once it
 * has run. Lookups that miss a server or group are skipped without error, and a duplicate handle
 * keeps the existing entry.
 */
using System.Collections.Generic;
using System.Linq;
using Torleren.Platform.Logging;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
using MELSALIO.SCADA.OPC.DaServer.Interfaces;
using Torleren.Platform.Tasks;

namespace MELSALIO.SCADA.OPC.DaServer.Diagnostics
{
    internal class ServerDiagnostics : IServerDiagnostics, IServerDiagnosticsInternal
    {
        /// <summary>
        /// Root of the tree, keyed by server handle. Apart from the constructor, it is only read or
        /// written inside task bodies built on _taskQueue.
        /// </summary>
        Dictionary<uint, ServerEntry> _servers;
        ITaskQueue _taskQueue;
        /// <summary>
        /// Mutable record for one server. The constructor does not set LastUpdateTime, so it stays
        /// 0 until the first read or update is counted.
        /// </summary>
        internal class ServerEntry
        {
            public uint Handle;
            public ulong Index;
            public long StartupTime;
            public long LastUpdateTime;
            public ulong ReadCount;
            public ulong WriteCount;
            public ulong UpdateCount;
            /// <summary>
            /// Keyed by group handle. Removing the server discards these groups together with their
            /// items.
            /// </summary>
            public Dictionary<uint, GroupEntry> Groups;

            public ServerEntry(uint handle, ulong index, long startupTime)
            {
                this.Handle = handle;
                this.Index = index;
                this.StartupTime = startupTime;
                this.ReadCount = 0;
                this.WriteCount = 0;
                this.UpdateCount = 0;
                this.Groups = new Dictionary<uint, GroupEntry>();
            }
        }

        /// <summary>
        /// Active is set at creation, can later be changed by SetGroupActiveStatus, and feeds
        /// ActiveGroupCount in GetServerEntries.
        /// </summary>
        internal class GroupEntry
        {
            public uint Handle;
            public string Name;
            public ulong CreationTime;
            public bool Active;
            public Dictionary<uint, ItemEntry> Items;

            public GroupEntry(uint handle, string name, ulong creationTime, bool active)
            {
                this.Handle = handle;
                this.Name = name;
                this.CreationTime = creationTime;
                this.Items = new Dictionary<uint, ItemEntry>();
                this.Active = active;
            }
        }

        internal class ItemEntry
        {
            public uint Handle;
            public string Name;

            public ItemEntry(uint handle, string name)
            {
                this.Handle = handle;
                this.Name = name;
            }
        }

        public ServerDiagnostics(ITaskQueue taskQueue)
        {
            _taskQueue = taskQueue;
            _servers = new Dictionary<uint, ServerEntry>();
        }

        /// <summary>
        /// Returns this same instance typed as the external interface, so both views share one
        /// _servers tree.
        /// </summary>
        public IServerDiagnostics ServerDiagnosticsExternal
        {
            get
            {
                return this;
            }
        }

        public void AddServer(uint serverHandle, ulong index, long startupTime)
        {
            ITask task = new Task(_taskQueue, addServerTask =>
            {
                try
                {
                    ServerEntry serverEntry = new ServerEntry(serverHandle, index, startupTime);
                    // Dictionary.Add throws ArgumentException when the handle is already present.
                    // The catch below drops the new entry, so the first registration for a handle
                    // wins.
                    _servers.Add(serverEntry.Handle, serverEntry);
                }
                catch (System.ArgumentException)
                {
                }
            });
            task.Enqueue();
        }

        public void AddGroup(uint serverHandle, uint groupHandle, string groupName, ulong creationTime, bool active)
        {
            ITask task = new Task(_taskQueue, addGroupTask =>
            {
                try
                {
                    ServerEntry serverEntry;
                    // A group whose server is not registered is ignored. A duplicate group handle
                    // falls into the ArgumentException catch, and the existing group is kept.
                    if (_servers.TryGetValue(serverHandle, out serverEntry))
                    {
                        GroupEntry groupEntry = new GroupEntry(groupHandle, groupName, creationTime, active);
                        serverEntry.Groups.Add(groupEntry.Handle, groupEntry);
                    }
                }
                catch (System.ArgumentException)
                {
                }
            });
            task.Enqueue();
        }

        public void SetGroupActiveStatus(uint serverHandle, uint groupHandle, bool active)
        {
            ITask task = new Task(_taskQueue, setGroupActiveStatusTask =>
            {
                try
                {
                    // Both the server and the group must exist. Otherwise the status change is
                    // silently dropped.
                    ServerEntry serverEntry;
                    GroupEntry groupEntry;
                    if (_servers.TryGetValue(serverHandle, out serverEntry) &&
                        serverEntry.Groups.TryGetValue(groupHandle, out groupEntry))
                    {
                        groupEntry.Active = active;
                    }
                }
                catch (System.ArgumentException)
                {
                }
            });
            task.Enqueue();
        }

        public void AddItem(uint serverHandle, uint groupHandle, uint itemHandle, string itemName)
        {
            ITask task = new Task(_taskQueue, addItemTask =>
            {
                try
                {
                    ServerEntry serverEntry;
                    GroupEntry groupEntry;
                    // An item is recorded only when both its server and its group are present. A
                    // duplicate item handle keeps the item already stored.
                    if (_servers.TryGetValue(serverHandle, out serverEntry) &&
                        serverEntry.Groups.TryGetValue(groupHandle, out groupEntry))
                    {
                        ItemEntry itemEntry = new ItemEntry(itemHandle, itemName);
                        groupEntry.Items.Add(itemEntry.Handle, itemEntry);
                    }
                }
                catch (System.ArgumentException)
                {
                }
            });
            task.Enqueue();
        }

        public void RemoveServer(uint serverHandle)
        {
            ITask task = new Task(_taskQueue, removeServerTask =>
            {
                // Dictionary.Remove returns false for a missing key instead of throwing, so no
                // catch is needed. All of the server's groups and items go with it.
                _servers.Remove(serverHandle);
            });
            task.Enqueue();
        }

        public void RemoveGroup(uint serverHandle, uint groupHandle)
        {
            ITask task = new Task(_taskQueue, removeGroupTask =>
            {
                try
                {
                    ServerEntry serverEntry;
                    if (_servers.TryGetValue(serverHandle, out serverEntry))
                    {
                        // Removing a group also discards its items. An unknown server or group
                        // handle has no effect.
                        serverEntry.Groups.Remove(groupHandle);
                    }
                }
                catch (System.ArgumentException)
                {
                }
            });
            task.Enqueue();
        }

        public void RemoveItem(uint serverHandle, uint groupHandle, uint itemHandle)
        {
            ITask task = new Task(_taskQueue, removeItemTask =>
            {
                try
                {
                    ServerEntry serverEntry;
                    GroupEntry groupEntry;
                    if (_servers.TryGetValue(serverHandle, out serverEntry) &&
                        serverEntry.Groups.TryGetValue(groupHandle, out groupEntry))
                    {
                        // A missing server, group or item leaves the tree unchanged.
                        groupEntry.Items.Remove(itemHandle);
                    }
                }
                catch (System.ArgumentException)
                {
                }
            });
            task.Enqueue();
        }

        public void IncrementReadCount(long readTime, uint serverHandle, uint groupHandle, uint itemHandle)
        {
            ITask task = new Task(_taskQueue, incrementReadCountTask =>
            {
                try
                {
                    ServerEntry serverEntry;
                    // Counting is per server only. readTime overwrites LastUpdateTime, so
                    // whichever read or update task runs last sets it, whatever time it carries.
                    if (_servers.TryGetValue(serverHandle, out serverEntry))
                    {
                        ++serverEntry.ReadCount;
                        serverEntry.LastUpdateTime = readTime;
                    }
                }
                catch (System.ArgumentException)
                {
                }
            });
            task.Enqueue();
        }

        public void IncrementWriteCount(uint serverHandle, uint groupHandle, uint itemHandle)
        {
            ITask task = new Task(_taskQueue, incrementWriteCountTask =>
            {
                try
                {
                    ServerEntry serverEntry;
                    // Writes bump WriteCount but, unlike reads and updates, leave LastUpdateTime
                    // alone.
                    if (_servers.TryGetValue(serverHandle, out serverEntry))
                    {
                        ++serverEntry.WriteCount;
                    }
                }
                catch (System.ArgumentException)
                {
                }
            });
            task.Enqueue();
        }

        public void IncrementUpdateCount(long updateTime, uint serverHandle, uint groupHandle, uint itemHandle)
        {
            ITask task = new Task(_taskQueue, incrementUpdateCountTask =>
            {
                try
                {
                    ServerEntry serverEntry;
                    if (_servers.TryGetValue(serverHandle, out serverEntry))
                    {
                        // Shares LastUpdateTime with reads. For example, a read at time 100
                        // followed by an update at time 90 leaves 90.
                        ++serverEntry.UpdateCount;
                        serverEntry.LastUpdateTime = updateTime;
                    }
                }
                catch (System.ArgumentException)
                {
                }
            });
            task.Enqueue();
        }

        public Task<OpcServerDiagnostics[]> GetServerEntries()
        {
            // The task is built here but not enqueued. The caller must enqueue it and take the
            // array from Prop1 after it has run.
            Task<OpcServerDiagnostics[]> task = new Task<OpcServerDiagnostics[]>(_taskQueue, getServerEntriesTask =>
            {
                // The array is sized to the server count when the task runs. Its entries follow
                // the dictionary's enumeration order, not handle order.
                OpcServerDiagnostics[] serverDiagnostics = new OpcServerDiagnostics[_servers.Count];
                for (uint i = 0; i < _servers.Count; ++i)
                {
                    ServerEntry serverEntry = _servers.ToArray()[i].Value;
                    serverDiagnostics[i].ServerHandle = serverEntry.Handle;
                    serverDiagnostics[i].Index = serverEntry.Index;
                    serverDiagnostics[i].GroupCount = serverEntry.Groups.Count;
                    serverDiagnostics[i].ActiveGroupCount = 0;
                    // Counts only groups whose Active flag is true. For example, three groups with
                    // one inactive give GroupCount 3 and ActiveGroupCount 2.
                    foreach (KeyValuePair<uint, GroupEntry> group in serverEntry.Groups)
                    {
                        if (group.Value.Active)
                        {
                            ++serverDiagnostics[i].ActiveGroupCount;
                        }
                    }
                    serverDiagnostics[i].StartupTime = serverEntry.StartupTime;
                    serverDiagnostics[i].LastUpdateTime = serverEntry.LastUpdateTime;
                    serverDiagnostics[i].ItemCount = 0;
                    serverDiagnostics[i].ReadCount = serverEntry.ReadCount;
                    serverDiagnostics[i].WriteCount = serverEntry.WriteCount;
                    serverDiagnostics[i].UpdateCount = serverEntry.UpdateCount;
                    // ItemCount totals items across all of the server's groups. For example,
                    // groups holding 3 and 4 items give 7.
                    foreach (KeyValuePair<uint, GroupEntry> group in serverEntry.Groups)
                    {
                        serverDiagnostics[i].ItemCount += (uint)group.Value.Items.Count;
                    }
                }
                // The snapshot is handed back through the task's Prop1 rather than a return value.
                getServerEntriesTask.Prop1 = serverDiagnostics;
            });
            return task;
        }

        public Task<uint, long> GetServerLastUpdateTime(uint serverHandle)
        {
            // The server handle travels in Prop1 and the result is written to Prop2. For an
            // unknown handle, Prop2 is left as it was when the task was created. As with
            // GetServerEntries, the caller enqueues the task.
            Task<uint, long> task = new Task<uint, long>(serverHandle, _taskQueue, getServerLastUpdateTimeTask =>
            {
                ServerEntry serverEntry;
                if (_servers.TryGetValue(getServerLastUpdateTimeTask.Prop1, out serverEntry))
                {
                    getServerLastUpdateTimeTask.Prop2 = serverEntry.LastUpdateTime;
                }
            });
            return task;
        }
    }
}
