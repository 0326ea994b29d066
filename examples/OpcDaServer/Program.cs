// Example host of 015 (the OPC DA server core): does the native COM server host's part and no more.
// It creates the server and browse factories over the stand-in I/O server (stubs/PsiServer) as the
// host does, then makes the OPC client calls of a call file and prints what comes back.
//
//     mono OpcDaServer.exe tags.txt calls.txt
//
// Call file: one call a line, words separated by spaces ('#' starts a comment line):
//   status                          IOPCServer::GetStatus
//   clientname NAME                 IOPCCommon::SetClientName / GetClientName
//   locale                          IOPCCommon::GetLocaleID, QueryAvailableLocaleIDs
//   errorstring CODE                IOPCServer::GetErrorString (CODE in hex, e.g. C0040007)
//   addgroup NAME|- RATE [DEADBAND] IOPCServer::AddGroup (- for an empty name, then called by the name the server gives; active; its data callback is printed)
//   additems GROUP ID...            IOPCItemMgt::AddItems (native type, active)
//   read GROUP device|cache|MS      IOPCSyncIO::Read of all the group's items (MS: IOPCSyncIO2::ReadMaxAge)
//   keepalive GROUP MS              IOPCGroupStateMgt2::SetKeepAlive (the keep-alive callbacks are printed)
//   refresh GROUP                   IOPCAsyncIO3::RefreshMaxAge from the device (the refresh callback is printed)
//   write GROUP ID VALUE            IOPCSyncIO::Write of one item (the value as text: the item's type converts it)
//   asyncwrite GROUP ID VALUE       IOPCAsyncIO2::Write
//   serverread ID...                IOPCItemIO::Read
//   removegroup GROUP               IOPCServer::RemoveGroup
//   groupstate GROUP RATE on|off    IOPCGroupStateMgt::SetState, then GetState
//   rename GROUP NEWNAME | clone GROUP NEWNAME   IOPCGroupStateMgt::SetName / CloneGroup
//   removeitems GROUP ID... | activate GROUP on|off ID... | deadband GROUP PERCENT ID...
//                                   IOPCItemMgt::RemoveItems / SetActiveState, IOPCItemDeadbandMgt
//   browse flat|hierarchy           a new browse object over a configuration of that layout
//   organization                    IOPCBrowseServerAddressSpace::QueryOrganization
//   browse205                       DA 2.05: the whole address space (flat list, or walked branch by branch)
//   browse300 ITEMID|- MAX [NAMEFILTER [VENDORFILTER]]   IOPCBrowse::Browse, following continuation points
//   properties ID                   IOPCItemProperties (QueryAvailableProperties, GetItemProperties) and IOPCBrowse::GetProperties
//   field set ID VALUE              the stand-in: the field changes a tag's value
//   field down|up                   the stand-in: the I/O server goes down / comes back
//   wait MS                         lets callbacks arrive
//   diagnostics                     the servers' diagnostics entries
namespace Torleren.Examples.OpcDaServer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using MELSALIO.SCADA.OPC.DaServer;
    using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
    using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da205;
    using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da300;
    using Torleren.Platform.Tasks;
    using Torleren.Stubs.PsiServer;

    /// <summary>The host's configuration, with plain values; only the browse layout varies (the tests use it too).</summary>
    public class HostConfiguration : IServerConfiguration
    {
        /// <summary>
        /// Only the browse layout comes in from outside; every other property returns a fixed
        /// value, so two configurations differ in nothing but BrowseHierarchy, and the server and
        /// each browse object see the same flags.
        /// </summary>
        public HostConfiguration(ScadaBrowseHierarchy hierarchy) { BrowseHierarchy = hierarchy; }
        public ScadaBrowseHierarchy BrowseHierarchy { get; private set; }
        public bool FieldValue { get { return true; } }
        public bool ValidValue { get { return true; } }
        public bool OverrideMode { get { return false; } }
        public bool ControlMode { get { return false; } }
        public bool Status { get { return false; } }
        public bool Override { get { return false; } }
        /// <summary>
        /// A fixed minimum update interval; its effect shows in the revised rates that the addgroup
        /// and groupstate calls print.
        /// </summary>
        public uint MinimumUpdateInterval { get { return 100; } }
    }

    /// <summary>
    /// The program's own record of one group. ItemIds and ItemHandles are parallel lists: the
    /// handle at index i belongs to the item id at index i. AddItems and removeitems always change
    /// both lists at the same index, and read, write and the item-state calls rely on that pairing.
    /// </summary>
    internal class GroupEntry
    {
        public IGroup Group;
        /// <summary>
        /// The handle that RemoveGroup passes to the server. For a group made by addgroup it is the
        /// group's ServerGroupHandle; for a clone it is the handle that was given to CloneGroup.
        /// </summary>
        public uint ServerHandle;
        public readonly List<string> ItemIds = new List<string>();
        public readonly List<uint> ItemHandles = new List<uint>();
    }

    internal static class Program
    {
        /// <summary>
        /// The connection handle. The server and every browse object made by NewBrowse are created
        /// with it.
        /// </summary>
        private const uint ServerHandle = 0x1;
        private static PsiServer _io;
        private static IServerFactory _serverFactory;
        private static IServer _server;
        private static IBrowse _browse;
        private static ITaskManager _taskManager;
        /// <summary>
        /// Groups keyed by name, ignoring case, so the call file may spell a group in any case. An
        /// unknown name makes the dictionary throw, and Main catches and prints that. A rename adds
        /// the new name as a second key and keeps the old one.
        /// </summary>
        private static readonly Dictionary<string, GroupEntry> _groups = new Dictionary<string, GroupEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _print = new object();
        /// <summary>
        /// Each addgroup and clone takes the next number, starting at 1, even when the call fails,
        /// so the numbers can skip.
        /// </summary>
        private static uint _nextGroupHandle = 1;
        /// <summary>
        /// Transaction ids for asyncwrite start at 100 and go up by one per call, so a
        /// write-complete callback can be matched to the write that printed the same number.
        /// </summary>
        private static uint _nextTransaction = 100;

        private static int Main(string[] args)
        {
            // Exactly two arguments are required: the tag file and the call file.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: OpcDaServer.exe TAGFILE CALLFILE");
                return 2;
            }
            // The tags are loaded first, because the server factory and every browse factory are
            // built over this object.
            _io = PsiServer.Load(args[0]);
            Print("I/O server stand-in: {0} tags from {1}", _io.Tags.Count, args[0]);
            // Registered before any call runs, so the state changes caused by "field down" and
            // "field up" are printed as they happen.
            _io.IOStateChanged += (name, change) => Print("  [I/O state] {0}: {1}", name, change);

            // The host's part: the factories over the client, then one server per connection. Its
            // queues have threads of their own, as the host's do: a pooled queue asks the thread pool
            // for a worker up to the last call, and Mono's exit waits out a worker started then.
            _taskManager = new BlockingTaskManager();
            // The factory is given the I/O object, the task manager and the current UTC time as a
            // file time. Its configuration uses the flat layout; "browse hierarchy" only changes
            // the browse objects made later.
            _serverFactory = ServerFactory.CreateOpcDaServerFactory(_io, _taskManager, DateTime.UtcNow.ToFileTimeUtc(), 1, 0, 7, "Torleren OPC DA example", new HostConfiguration(ScadaBrowseHierarchy.Flat));
            // One server is created for the whole run; every group and server-level call goes
            // through it.
            _server = _serverFactory.CreateOpcDaServer(ServerHandle);
            Print("server {0}", _server.Name);

            // Each line is trimmed. Blank lines and lines starting with '#' are skipped. Every
            // other line is echoed after an empty line, so each call's output sits under its own
            // header.
            foreach (var raw in File.ReadAllLines(args[1]))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                Print("");
                Print("> {0}", line);
                // A call that throws is printed and the run goes on. This covers a missing word, a
                // bad number, an unknown group or an unknown item id, so one bad line does not
                // stop the rest of the file.
                try
                {
                    Run(line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception e)
                {
                    Print("  failed: {0}", e);
                }
            }

            // The browse object is released only if a "browse" call made one. The server is
            // released next. The task manager is disposed last, so its threads end only after both
            // objects are released.
            if (_browse != null)
                _browse.ReleaseBrowse();
            _server.ReleaseServer();
            _taskManager.Dispose();
            return 0;
        }

        /// <summary>
        /// With no arguments the text is printed as it is, so Print("") and texts that contain
        /// braces need no escaping. The lock is the same one the group callbacks take, so lines
        /// written from callback threads never interleave with a line written here.
        /// </summary>
        private static void Print(string format, params object[] args)
        {
            lock (_print)
                Console.WriteLine(args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// A code that is a member of OpcError prints by its name. Any other code prints as eight
        /// hex digits: an unnamed 0x80001234 prints as "0x80001234".
        /// </summary>
        private static string Err(OpcError e)
        {
            return Enum.IsDefined(typeof(OpcError), e) ? e.ToString() : string.Format("0x{0:X8}", (uint)e);
        }

        /// <summary>
        /// The browse calls return plain uint results; this casts them to OpcError so they print
        /// the same way as the server's results.
        /// </summary>
        private static string Err(uint hr)
        {
            return Err((OpcError)hr);
        }

        /// <summary>
        /// Formats a value for output: null prints as &lt;null&gt;, arrays print element by element
        /// inside braces (recursively), strings are quoted and everything else uses the invariant
        /// culture. For example, int[] {1, 2} prints as {1,2} and string[] {"a"} prints as {"a"}.
        /// </summary>
        private static string Show(object value)
        {
            if (value == null)
                return "<null>";
            var array = value as Array;
            if (array != null && !(value is string))
                return "{" + string.Join(",", array.Cast<object>().Select(Show)) + "}";
            if (value is string)
                return "\"" + value + "\"";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Zero or negative file times print as "0". Any other value prints as its UTC time of day,
        /// to the millisecond.
        /// </summary>
        private static string Time(long fileTime)
        {
            return fileTime <= 0 ? "0" : DateTime.FromFileTimeUtc(fileTime).ToString("HH:mm:ss.fff");
        }

        /// <summary>
        /// The first word is matched without regard to case. Later words are read by position, so a
        /// line with too few words throws an IndexOutOfRangeException, which Main catches.
        /// </summary>
        private static void Run(string[] w)
        {
            switch (w[0].ToLowerInvariant())
            {
                case "status": Status(); break;
                case "clientname": ClientName(w[1]); break;
                case "locale": Locale(); break;
                case "errorstring":
                    string text;
                    // The code is parsed as bare hex digits, without a 0x prefix, as in C0040007.
                    var errorResult = _server.GetErrorString(uint.Parse(w[1], NumberStyles.HexNumber), out text);
                    Print("  {0}: {1}", errorResult, text);
                    break;
                // "-" asks for an empty name; the group is then recorded under the name the server
                // gives it. The deadband is optional and stays null when the third word is absent.
                case "addgroup": AddGroup(w[1] == "-" ? "" : w[1], uint.Parse(w[2]), w.Length > 3 ? (float?)float.Parse(w[3], CultureInfo.InvariantCulture) : null); break;
                case "additems": AddItems(_groups[w[1]], w.Skip(2).ToArray()); break;
                case "read": Read(_groups[w[1]], w[2]); break;
                // The value words are joined again with single spaces, so a value may contain
                // spaces, but runs of spaces shrink to one.
                case "write": Write(_groups[w[1]], w[2], string.Join(" ", w.Skip(3)), false); break;
                case "asyncwrite": Write(_groups[w[1]], w[2], string.Join(" ", w.Skip(3)), true); break;
                case "serverread": ServerRead(w.Skip(1).ToArray()); break;
                case "removegroup": RemoveGroup(w[1]); break;
                case "keepalive":
                    {
                        uint revisedKeepAlive;
                        // The printed revised time is what the server accepted, which can differ
                        // from the time asked for.
                        Print("  {0}, revised {1} ms", Err(_groups[w[1]].Group.SetKeepAliveTime(uint.Parse(w[2]), out revisedKeepAlive)), revisedKeepAlive);
                    }
                    break;
                case "refresh":
                    {
                        uint cancelId;
                        // The refresh's data does not come back here. It arrives through the
                        // ItemUpdateCallback that Watch attached to the group.
                        Print("  {0}, cancel id {1}", Err(_groups[w[1]].Group.Refresh(0, 77, false, out cancelId)), cancelId);
                    }
                    break;
                case "groupstate":
                    {
                        uint revisedRate, rate, clientHandle, serverHandle;
                        bool refresh, active;
                        string name;
                        int bias, locale;
                        float deadband;
                        var g = _groups[w[1]].Group;
                        // The new rate comes from the third word and the active flag from "on"
                        // versus anything else; the remaining optional arguments are passed as
                        // null. GetState then reads the group back, so the effect of SetState is
                        // visible.
                        Print("  set {0}, revised rate {1}", Err(g.SetState(uint.Parse(w[2]), out revisedRate, w[3] == "on", null, null, null, null, out refresh)), revisedRate);
                        Print("  get {0}: \"{1}\" rate {2} active {3}", Err(g.GetState(out rate, out active, out name, out bias, out deadband, out locale, out clientHandle, out serverHandle)), name, rate, active);
                    }
                    break;
                case "rename":
                    {
                        // The group's Name is read after the call, so the printout shows the name
                        // the server kept. This holds even when the rename failed.
                        var e = _groups[w[1]].Group.SetName(w[2]);
                        Print("  {0}: now \"{1}\"", Err(e), _groups[w[1]].Group.Name);
                        if (e == OpcError.S_OK)
                            _groups[w[2]] = _groups[w[1]];
                    }
                    break;
                case "clone":
                    {
                        IGroup cloned;
                        // The clone is recorded under the name the server reports and watched like
                        // a new group, so its callbacks print too. Its item lists start empty,
                        // even though the server's clone may hold items.
                        uint handle = _nextGroupHandle++;
                        Print("  {0}: \"{1}\" server handle {2}", Err(_groups[w[1]].Group.CloneGroup(w[2], handle, out cloned)), cloned == null ? "-" : cloned.Name, handle);
                        if (cloned != null)
                            Watch(_groups[cloned.Name] = new GroupEntry { Group = cloned, ServerHandle = handle });
                    }
                    break;
                case "removeitems":
                case "activate":
                case "deadband":
                    {
                        var entry = _groups[w[1]];
                        // For removeitems the item ids start at the third word. Activate and
                        // deadband carry their setting in the third word, so their ids start at
                        // the fourth.
                        var ids = w.Skip(w[0] == "removeitems" ? 2 : 3).ToArray();
                        // Each id is mapped to its handle through the parallel lists. This uses
                        // IndexOf, which matches case exactly, unlike Write. An id that is not in
                        // the group gives index -1, and the indexer throws.
                        uint[] handles = ids.Select(id => entry.ItemHandles[entry.ItemIds.IndexOf(id)]).ToArray();
                        OpcError[] errors;
                        // Deadband sends one value per id, all of them the same percentage from
                        // the third word.
                        OpcError e = w[0] == "removeitems" ? entry.Group.RemoveItems(handles, out errors)
                            : w[0] == "activate" ? entry.Group.SetActiveState(handles, w[2] == "on", out errors)
                            : entry.Group.SetItemDeadband(handles, ids.Select(id => float.Parse(w[2], CultureInfo.InvariantCulture)).ToArray(), out errors);
                        // Each id is printed with the error at its own position, so the server's
                        // error array must be as long as the id list.
                        Print("  {0}: {1}", Err(e), string.Join(", ", ids.Select((id, i) => id + " " + Err(errors[i]))));
                        // Items are dropped from the program's lists by removeitems whatever their
                        // individual errors were. Both lists are cut at the same index, which
                        // keeps the pairing.
                        if (w[0] == "removeitems")
                        {
                            foreach (string id in ids)
                            {
                                int at = entry.ItemIds.IndexOf(id);
                                entry.ItemIds.RemoveAt(at);
                                entry.ItemHandles.RemoveAt(at);
                            }
                        }
                    }
                    break;
                case "browse": NewBrowse(w[1]); break;
                // The organization comes back as an int and is shown by its namespace-type name.
                case "organization": Print("  {0}", (OpcNamespaceType)_browse.QueryOrganization()); break;
                case "browse205": Browse205(); break;
                // Words after the name filter are joined into the vendor filter, so the vendor
                // filter may contain spaces.
                case "browse300": Browse300(w[1] == "-" ? "" : w[1], uint.Parse(w[2]), w.Length > 3 ? w[3] : "", w.Length > 4 ? string.Join(" ", w.Skip(4)) : ""); break;
                case "properties": Properties(w[1]); break;
                case "field": Field(w); break;
                // Only this thread sleeps; callbacks on the queue threads keep arriving and
                // printing during the wait.
                case "wait": Thread.Sleep(int.Parse(w[1])); break;
                case "diagnostics": Diagnostics(); break;
                default: Print("  unknown call {0}", w[0]); break;
            }
        }

        private static void Status()
        {
            OpcServerStatus s;
            // The start, current and last-update times are file times; Time prints them as times
            // of day, or as "0" when they are not set.
            var e = _server.GetStatus(out s);
            Print("  {0}: state {1}, groups {2}, version {3}.{4}.{5}, vendor \"{6}\", started {7}, now {8}, last update {9}",
                Err(e), s.ServerState, s.GroupCount, s.MajorVersion, s.MinorVersion, s.BuildNumber, s.VendorInfo, Time(s.StartTime), Time(s.CurrentTime), Time(s.LastUpdateTime));
        }

        private static void ClientName(string name)
        {
            // The name is set and then read back, so the output shows what the server stored.
            var e = _server.SetClientName(name);
            string back;
            var e2 = _server.GetClientName(out back);
            Print("  set {0}, get {1}: \"{2}\"", Err(e), Err(e2), back);
        }

        private static void Locale()
        {
            int locale;
            // Both results print even on failure. A null list prints as "-".
            var e = _server.GetLocaleId(out locale);
            IEnumerable<int> locales;
            var e2 = _server.QueryAvailableLocaleIDs(out locales);
            Print("  locale {0}: {1}; available {2}: {3}", Err(e), locale, Err(e2), locales == null ? "-" : string.Join(",", locales));
        }

        private static void AddGroup(string name, uint rate, float? deadband)
        {
            uint revised;
            IGroup group;
            uint handle = _nextGroupHandle++;
            // The group is requested active, at the given rate and with the optional deadband. The
            // server handle printed and stored is the group's own ServerGroupHandle.
            var e = _server.AddGroup(name, true, rate, 1000 + handle, null, deadband, 0, handle, out revised, out group);
            Print("  {0}: group \"{1}\" server handle {2}, revised rate {3}", Err(e), group == null ? "-" : group.Name, group == null ? 0 : group.ServerGroupHandle, revised);
            // A failed add records nothing, but the handle counter has already moved on.
            if (group == null)
                return;
            // The entry is keyed by group.Name, not the requested name, so a group added with "-"
            // is reached by the name the server chose.
            Watch(_groups[group.Name] = new GroupEntry { Group = group, ServerHandle = group.ServerGroupHandle });
        }

        /// <summary>Prints the group's data and write-complete callbacks.</summary>
        private static void Watch(GroupEntry entry)
        {
            // The callbacks run on the server's threads. The whole printout sits under the print
            // lock, so the lines of one callback stay together. The group's name is read when the
            // callback fires, so a rename shows in later callbacks.
            entry.Group.ItemUpdateCallback += (clientGroup, states, transaction, type) =>
            {
                lock (_print)
                {
                    Console.WriteLine("  [data callback {0}] group {1} \"{4}\", transaction {2}, {3} item(s)", type, clientGroup, transaction, states.Length, entry.Group.Name);
                    foreach (var s in states)
                        Console.WriteLine("    client handle {0}: {1} quality 0x{2:X2} at {3} {4}", s.ClientHandle, Show(s.Value.Value), s.Value.Quality, Time(s.Value.TimeStamp), Err(s.Error));
                }
            };
            // Write-complete callbacks come from asyncwrite. Each result is printed with its
            // client handle and error.
            entry.Group.ItemWriteCompletedCallback += (clientGroup, results, transaction) =>
            {
                lock (_print)
                {
                    Console.WriteLine("  [write complete] group {0}, transaction {1}", clientGroup, transaction);
                    foreach (var r in results)
                        Console.WriteLine("    client handle {0}: {1}", r.ClientHandle, Err(r.Error));
                }
            };
        }

        private static void AddItems(GroupEntry entry, string[] ids)
        {
            // Client handles continue from the number of items already recorded. With two items in
            // the group, adding three gives them 3, 4 and 5. VT_EMPTY asks for the item's native
            // type.
            var defs = ids.Select((id, i) => new OpcItemDef
            {
                ItemId = id,
                Active = true,
                ClientHandle = (uint)(entry.ItemIds.Count + i + 1),
                RequestedVariantType = VarEnum.VT_EMPTY,
                RequestedDataType = TypeCode.Object
            }).ToArray();
            OpcAddItemResult[] results;
            OpcError[] errors;
            var e = entry.Group.AddItems(defs, out results, out errors);
            Print("  {0}", Err(e));
            // The results and errors arrays are read at the same index as the ids, so both must be
            // as long as the request.
            for (int i = 0; i < ids.Length; i++)
            {
                Print("    {0}: {1}, server handle {2}, type {3}, access {4}", ids[i], Err(errors[i]), results[i].ServerHandle, results[i].CanonicalDataType, results[i].AccessRights);
                // Only items that were added successfully are recorded. Later read, write and
                // item-state calls therefore cover only those items.
                if (errors[i] == OpcError.S_OK)
                {
                    entry.ItemIds.Add(ids[i]);
                    entry.ItemHandles.Add(results[i].ServerHandle);
                }
            }
        }

        private static void Read(GroupEntry entry, string source)
        {
            OpcItemState[] states;
            OpcError[] errors;
            uint maxAge;
            // A numeric word selects ReadMaxAge, with that one age repeated for every handle.
            // "device" reads from the device, and any other word reads from the cache. Every call
            // covers all of the group's recorded items.
            var e = uint.TryParse(source, out maxAge)
                ? entry.Group.SyncReadMaxAge(entry.ItemHandles.Select(h => maxAge).ToArray(), entry.ItemHandles.ToArray(), out states, out errors)
                : entry.Group.SyncRead(source == "device" ? MaxAge.ReadFromDevice : MaxAge.ReadFromCache, entry.ItemHandles.ToArray(), out states, out errors);
            Print("  {0}", Err(e));
            // The states come back in the order of the handles, which is the order of ItemIds, so
            // index i names the right item.
            for (int i = 0; i < entry.ItemIds.Count; i++)
            {
                var s = states[i];
                Print("    {0}: {1} quality 0x{2:X2} {3}", entry.ItemIds[i], Show(s.Value.Value), s.Value.Quality, Err(errors[i]));
            }
        }

        private static void Write(GroupEntry entry, string id, string value, bool async)
        {
            // Unlike the item-state calls, this lookup ignores case.
            int i = entry.ItemIds.FindIndex(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
            {
                Print("  no item {0} in the group", id);
                return;
            }
            // The value is sent as text, and the item's type converts it on the server side.
            // Quality and timestamp are left unset.
            var vqt = new[] { new OpcItemVQT { Value = value } };
            OpcError[] errors;
            OpcError e;
            if (async)
            {
                uint cancel;
                // An async write takes the next transaction id; its result arrives later in
                // ItemWriteCompletedCallback.
                e = entry.Group.AsyncWrite(new[] { entry.ItemHandles[i] }, vqt, _nextTransaction++, out cancel, out errors);
                // A null error array prints as "-" instead of throwing.
                Print("  {0}, cancel id {1}, item {2}", Err(e), cancel, errors == null ? "-" : Err(errors[0]));
            }
            else
            {
                e = entry.Group.SyncWrite(new[] { entry.ItemHandles[i] }, vqt, out errors);
                Print("  {0}, item {1}", Err(e), errors == null ? "-" : Err(errors[0]));
            }
        }

        private static void ServerRead(string[] ids)
        {
            object[] values;
            ushort[] qualities;
            long[] times;
            OpcError[] errors;
            // A server-level read by item id, which needs no group. Each returned array may be
            // null, and each is printed as "-" or 0 in that case.
            var e = _server.Read(ids, out values, out qualities, out times, out errors);
            Print("  {0}", Err(e));
            for (int i = 0; i < ids.Length; i++)
                Print("    {0}: {1} quality 0x{2:X2} {3}", ids[i], values == null ? "-" : Show(values[i]), qualities == null ? 0 : qualities[i], errors == null ? "-" : Err(errors[i]));
        }

        private static void RemoveGroup(string name)
        {
            var entry = _groups[name];
            // The local entry is removed whatever the server returns. A second key left behind by
            // a rename still points at the removed group.
            var e = _server.RemoveGroup(entry.ServerHandle, false);
            _groups.Remove(name);
            Print("  {0}", Err(e));
        }

        /// <summary>
        /// Any previous browse object is released first, so only one exists at a time. Any layout
        /// word other than "hierarchy" gives the flat layout.
        /// </summary>
        private static void NewBrowse(string layout)
        {
            if (_browse != null)
                _browse.ReleaseBrowse();
            var hierarchy = layout == "hierarchy" ? ScadaBrowseHierarchy.Hierarchy : ScadaBrowseHierarchy.Flat;
            _browse = BrowseFactory.CreateOpcDaBrowseFactory(_io, _taskManager, new HostConfiguration(hierarchy)).CreateOpcDaBrowse(ServerHandle);
            Print("  browse object over the {0} layout", hierarchy);
        }

        private static void Browse205()
        {
            // A flat address space is listed with one call. A hierarchical one is walked branch by
            // branch from the current browse position.
            if ((OpcNamespaceType)_browse.QueryOrganization() == OpcNamespaceType.OPC_NS_FLAT)
            {
                string[] items;
                var e = _browse.BrowseOPCItemIDs((int)BrowseFilterType.OPC_FLAT, "", 0, out items);
                Print("  flat {0}: {1}", Err(e), items == null ? "-" : string.Join(" ", items));
                return;
            }
            Walk205(1);
        }

        /// <summary>
        /// The browse position is kept by the browse object, not passed in. Each level lists its
        /// leaves with their full item ids, then its branches. It moves down into each branch,
        /// recurses, and moves back up before the next branch, so the position ends where it began.
        /// A branch it cannot enter is skipped without a move up. S_FALSE counts as success here.
        /// The indentation grows by two spaces per level.
        /// </summary>
        private static void Walk205(int depth)
        {
            string indent = new string(' ', 2 * depth);
            string[] leaves;
            var e = _browse.BrowseOPCItemIDs((int)BrowseFilterType.OPC_LEAF, "", 0, out leaves);
            foreach (var leaf in leaves ?? new string[0])
            {
                string itemId;
                var e2 = _browse.GetItemID(leaf, out itemId);
                Print("{0}{1} -> {2} ({3})", indent, leaf, itemId, Err(e2));
            }
            if (e != (uint)OpcError.S_OK && e != (uint)OpcError.S_FALSE)
                Print("{0}leaves: {1}", indent, Err(e));
            string[] branches;
            e = _browse.BrowseOPCItemIDs((int)BrowseFilterType.OPC_BRANCH, "", 0, out branches);
            if (e != (uint)OpcError.S_OK && e != (uint)OpcError.S_FALSE)
                Print("{0}branches: {1}", indent, Err(e));
            foreach (var branch in branches ?? new string[0])
            {
                Print("{0}[{1}]", indent, branch);
                var down = _browse.ChangeBrowsePosition((int)BrowseDirection.OPC_BROWSE_DOWN, branch);
                if (down != (uint)OpcError.S_OK)
                {
                    Print("{0}  down: {1}", indent, Err(down));
                    continue;
                }
                Walk205(depth + 1);
                var up = _browse.ChangeBrowsePosition((int)BrowseDirection.OPC_BROWSE_UP, "");
                if (up != (uint)OpcError.S_OK)
                    Print("{0}  up: {1}", indent, Err(up));
            }
        }

        private static void Browse300(string itemId, uint max, string nameFilter, string vendorFilter)
        {
            // The continuation point starts empty, and Browse updates it through the ref argument.
            // The loop stops when it comes back empty, on any result other than S_OK or S_FALSE,
            // or after 20 calls, whichever comes first.
            string continuation = "";
            int call = 0;
            do
            {
                bool more;
                OpcBrowseElement[] elements;
                // Every element type is asked for, with an empty property id list.
                var e = _browse.Browse(itemId, ref continuation, max, (int)OpcBrowseFilter.OPC_BROWSE_FILTER_ALL, nameFilter, vendorFilter, false, false, new uint[0], out more, out elements);
                Print("  call {0}: {1}, {2} element(s), more {3}, continuation \"{4}\"", ++call, Err(e), elements == null ? 0 : elements.Length, more, continuation);
                foreach (var el in elements ?? new OpcBrowseElement[0])
                    Print("    {0} -> {1} ({2})", el.szName, el.szItemID, (BrowseElementType)el.dwFlagValue);
                if (e != (uint)OpcError.S_OK && e != (uint)OpcError.S_FALSE)
                    break;
            } while (!string.IsNullOrEmpty(continuation) && call < 20);
        }

        /// <summary>
        /// Queries the same item through three interfaces in turn. If the first query returns no
        /// property ids, the rest is skipped.
        /// </summary>
        private static void Properties(string itemId)
        {
            uint[] ids;
            string[] descriptions;
            ushort[] types;
            var e = _browse.QueryAvailableProperties(itemId, out ids, out descriptions, out types);
            Print("  QueryAvailableProperties {0}: {1} properties", Err(e), ids == null ? 0 : ids.Length);
            if (ids == null)
                return;
            object[] values;
            uint[] errors;
            var e2 = _browse.GetItemProperties(itemId, ids, out values, out errors);
            Print("  GetItemProperties {0}", Err(e2));
            // The descriptions and types are indexed like ids, so they must be as long as the ids
            // array.
            for (int i = 0; i < ids.Length; i++)
                Print("    {0,4} {1,-22} {2,-10} {3} {4}", ids[i], descriptions[i], (VarEnum)types[i], values == null ? "-" : Show(values[i]), errors == null ? "-" : Err(errors[i]));
            string[] itemIds;
            var e3 = _browse.LookupItemIDs(itemId, ids, out itemIds, out errors);
            // Only the properties whose lookup error is zero are shown, as id=itemid pairs; if
            // there are none, it prints "none".
            var found = itemIds == null ? new string[0] : ids.Select((id, i) => errors[i] == 0 ? id + "=" + itemIds[i] : null).Where(x => x != null).ToArray();
            Print("  LookupItemIDs {0}: {1}", Err(e3), found.Length == 0 ? "none" : string.Join(" ", found));
            OpcItemProperties[] props;
            // A fixed list of property ids is requested. Each returned property prints with its
            // own error, so ids the item lacks show up as errors, not as omissions.
            var e4 = _browse.GetProperties(new[] { itemId }, true, new uint[] { 1, 2, 100, 101, 5002 }, out props);
            Print("  DA3 GetProperties {0}", Err(e4));
            foreach (var p in props ?? new OpcItemProperties[0])
                foreach (var ip in p.itemProperties ?? new OpcItemProperty[0])
                    Print("    {0,4} {1,-22} {2} {3}", ip.dwPropertyID, ip.szDescription, Show(ip.vValue), Err(ip.hrErrorID));
        }

        /// <summary>
        /// "set" joins the remaining words into the value, so a value can contain spaces. "down"
        /// and "up" change the I/O server's state, which the handler registered in Main reports.
        /// Any other subcommand does nothing.
        /// </summary>
        private static void Field(string[] w)
        {
            switch (w[1])
            {
                case "set":
                    Print("  {0}", _io.SetValue(w[2], string.Join(" ", w.Skip(3))) ? "set" : "no such tag");
                    break;
                case "down":
                    _io.SetServerState(false);
                    break;
                case "up":
                    _io.SetServerState(true);
                    break;
            }
        }

        private static void Diagnostics()
        {
            // The entries come from a task that has to be enqueued and waited on before Prop1
            // holds them. Each server entry prints with its group, item and traffic counts.
            var task = _serverFactory.ServerDiagnostics.GetServerEntries();
            task.EnqueueAndWait();
            foreach (var d in task.Prop1)
                Print("  server 0x{0:X} #{1}: groups {2} (active {3}), items {4}, reads {5}, writes {6}, updates {7}", d.ServerHandle, d.Index, d.GroupCount, d.ActiveGroupCount, d.ItemCount, d.ReadCount, d.WriteCount, d.UpdateCount);
        }
    }
}
