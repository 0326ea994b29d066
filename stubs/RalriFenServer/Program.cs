// Stand-in for the configuration/realtime server that 004_RalriFenClient talks to (the real server
// is not here). It listens on 127.0.0.1 and answers the requests 004 and 011 send, computed from
// the object tree of the data file named on its command line (see Tree.cs): log on and off (and a
// guest's reads, if the data allows them), find and list objects, get and set properties, invoke
// methods (of objects and their aggregates; some run SQL statements on the database the data file
// names, through ODBC), the server state and poll, areas, object edits (instances of templates,
// delete, rename, move, copy, conversions, aggregates), users (passwords and voicemail PINs checked
// and changed, the profile from the user's object), class definitions, severities and queries,
// security, property overrides and references, configuration export and import in the data file's
// lines, documents, an object's alarms and events, its menu, methods and status, offline edits,
// tags (the objects' properties), browsing objects and tags on a browse link, and object,
// property, tag and state updates and the server's shutdown pushed over each client's advise link.
// From the version 6.69.4002 that the data file may give, passwords come hashed with the server's
// nonce; a secure session (see Secure.cs) carries them in plain text, and the data file may require one.
//
//   RalriFenServer.exe DATAFILE [--port P]   (port: 5481)
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RalriFenServer
{
    internal sealed partial class Program
    {
        private const uint S_OK = 0, S_FALSE = 1;

        private readonly Tree tree;
        private readonly object treeLock = new object();
        private readonly Dictionary<int, Link> sinks = new Dictionary<int, Link>();
        private readonly List<Session> sessions = new List<Session>();
        private int nextSinkId = 1;
        /// <summary>The session whose request is being answered (under the tree's lock).</summary>
        private Session current;

        /// <summary>The requests that change nothing: a guest may make them if the data file allows guests.</summary>
        private static readonly HashSet<int> GuestRequests = new HashSet<int>
        {
            0x12C, 0x12D, 0x13C, 0x12E, 0x190, 0x193, 0x13A, 0x13B, 0x19E, 0x19F, 0x258, 0x259, 0x25A,
            0x12F, 0x135, 0xC8, 0xC9, 0xCA, 0xCB, 0x197, 0x198, 0x19A, 0x19B, 0x138, 0x13D, 0x13F, 0x140, 0x1A0,
            0x19C, 0x19D, 0x1A3, 0x1A4, 0x1A5, 0x1A6, 0x324, 0x2BC, 0x2BD, 0x2BE, 0x2BF, 0x2C0, 0x13E, 0x2C2
        };

        private Program(Tree tree)
        {
            this.tree = tree;
        }

        /// <summary>What one main link, or browse link, has asked for.</summary>
        private sealed class Session
        {
            public Link Link;
            /// <summary>Of a browse link: the browse's state (objects or tags, the object browsed, the filter) and where it is.</summary>
            public object[] Browse;
            public readonly List<string> Position = new List<string>();
            public int LinkId;
            public Link Sink;
            public string User;
            /// <summary>The nonce the server gave last, for a password or a secure session, and the keys of the session being started.</summary>
            public byte[] Nonce, Keys;
            public bool StateUpdates;
            public readonly HashSet<string> ObjectClasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public readonly HashSet<string> Properties = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>The tags the client added, by the ids it gave them.</summary>
            public readonly Dictionary<int, Tag> Tags = new Dictionary<int, Tag>();
        }

        private sealed class Fault : Exception
        {
            public readonly string Name;
            public readonly int? Id;

            public Fault(string name, string message, int? id = null) : base(message)
            {
                Name = name;
                Id = id;
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: RalriFenServer.exe DATAFILE [--port P]");
                return 1;
            }
            int port = args.Length > 2 && args[1] == "--port" ? int.Parse(args[2]) : 5481;
            var program = new Program(new Tree(args[0]));
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:{0}", port);
            while (true)
            {
                Socket socket = listener.AcceptSocket();
                new Thread(() => program.Serve(socket)) { IsBackground = true }.Start();
            }
        }

        private void Serve(Socket socket)
        {
            Session session = null;
            try
            {
                var link = new Link(socket, tree.Version);
                if (link.LinkType == Link.LinkTypeAdvise)
                {
                    int sinkId;
                    lock (treeLock)
                    {
                        sinkId = nextSinkId++;
                        sinks[sinkId] = link;
                    }
                    link.Event(-1, Body(w => { w.Write(1); w.Write(sinkId); }));
                    return;
                }

                session = new Session { Link = link };
                lock (treeLock)
                    sessions.Add(session);
                while (true)
                {
                    BinaryReader request = link.ReadRequest(out int code);
                    byte[] reply;
                    uint status = S_OK;
                    try
                    {
                        lock (treeLock)
                        {
                            current = session;
                            reply = Answer(session, code, request);
                        }
                    }
                    catch (Fault fault)
                    {
                        status = S_FALSE;
                        reply = Body(w =>
                        {
                            Str(w, fault.Name);
                            Str(w, fault.Message);
                            if (fault.Id.HasValue)
                                w.Write(fault.Id.Value);
                        });
                    }
                    link.Reply(status, reply);
                    // A secure session starts after the reply to its start, and ends after the reply to its end.
                    if (status == S_OK && (code == 6 || code == 7))
                        link.Keys(session.Keys);
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
            {
            }
            finally
            {
                // An advise link stays open for the events; a main link ends here.
                if (session != null)
                {
                    lock (treeLock)
                        sessions.Remove(session);
                    socket.Close();
                }
            }
        }

        private byte[] Answer(Session session, int code, BinaryReader r)
        {
            if (session.Link.LinkType == Link.LinkTypeBrowse && code != 1)
                return Browse(session, code, r);
            switch (code)
            {
                case 1: // SetClientDetails: the features of the database
                    return Body(w => w.Write(0));
                case 2: // Advise: this link's events go to the sink
                    session.LinkId = r.ReadInt32();
                    session.Sink = sinks[r.ReadInt32()];
                    if (session.StateUpdates)
                        session.Sink.Event(session.LinkId, Body(w => { w.Write(0x65); State(w); }));
                    foreach (string advised in session.Properties)
                    {
                        int dot = advised.IndexOf('.');
                        Node advisedNode = Lookup(int.Parse(advised.Substring(0, dot), CultureInfo.InvariantCulture));
                        if (advisedNode != null)
                            PushLive(session, advisedNode, advised.Substring(dot + 1));
                    }
                    return Body(w => { });
                case 3: // Unadvise
                    session.Sink = null;
                    return Body(w => { });
                case 4: // Poll
                    return Body(w => { });
                case 0x64: // AdviseStateChange
                    session.StateUpdates = true;
                    return Body(w => w.Write(true));
                case 0x65: // UnadviseStateChange
                    session.StateUpdates = false;
                    return Body(w => { });
                case 0x66: // GetServerState
                    return Body(State);
                case 5: // InitSecureSession: a nonce and the certificate
                    session.Nonce = Secure.Nonce();
                    return Body(w => { w.Write(session.Nonce); w.Write(Secure.Certificate.RawData.Length); w.Write(Secure.Certificate.RawData); });
                case 6: // StartSecureSession: the pre-master secret, encrypted with the certificate's key, and the client's nonce
                {
                    byte[] rest = r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position));
                    session.Keys = Secure.Keys(rest.Take(rest.Length - 32).ToArray(), rest.Skip(rest.Length - 32).Concat(session.Nonce).ToArray());
                    return Body(w => { });
                }
                case 7: // EndSecureSession
                    session.Keys = null;
                    return Body(w => { });
                case 0x1FA: // GetServerNonce
                    session.Nonce = Secure.Nonce();
                    return Body(w => w.Write(session.Nonce));
                case 0x1F4: // LogOn
                    return LogOn(session, r);
                case 0x1F5: // LogOff
                case 0x1F6: // InactivityLogOff
                    session.User = null;
                    return Body(w => { });
            }

            if (session.User == null && !(tree.Guest && GuestRequests.Contains(code)))
                throw new Fault("System.UnauthorizedAccessException", "Not logged on.");

            switch (code)
            {
                case 0x12C: // LookupObject
                    return Found(Lookup(r.ReadInt32()), Details);
                case 0x12D: // FindObject
                    return Found(tree.Find(ReadStr(r)), Details);
                case 0x13C: // FindObjects
                {
                    var names = Enumerable.Range(0, r.ReadInt32()).Select(i => ReadStr(r)).ToList();
                    return Body(w => names.ForEach(n => Found(w, tree.Find(n), Details)));
                }
                case 0x12E: // ListObjects
                {
                    string className = ReadStr(r);
                    var pattern = Pattern(ReadStr(r));
                    int parentId = r.ReadInt32();
                    bool childrenOnly = r.ReadBoolean();
                    var found = tree.Nodes.Values.Where(n => n.Id != 0
                        && (className.Length == 0 || string.Equals(n.ClassName, className, StringComparison.OrdinalIgnoreCase))
                        && pattern.IsMatch(n.Name)
                        && (parentId == -1 || (childrenOnly ? n.ParentId == parentId : tree.IsBelow(n, parentId, tree.Nodes)))).ToList();
                    return Body(w => { w.Write(found.Count); found.ForEach(n => Details(w, n)); });
                }
                case 0x130: // CreateObject
                {
                    string className = ReadStr(r);
                    int parentId = r.ReadInt32();
                    string name = ReadStr(r);
                    Node parent = Parent(parentId);
                    Free(parent, name);
                    Node node = tree.Add(parent.Id, className, name);
                    ObjectEvent(0xC8, node);
                    return Body(w => Details(w, node));
                }
                case 0xC8: // GetClassMetadata
                {
                    var names = Enumerable.Range(0, r.ReadInt32()).Select(i => ReadStr(r)).ToList();
                    var classes = names.Select(n => tree.Classes().FirstOrDefault(c => Same(c, n)) ?? throw new Fault("System.ArgumentException", "No class is named " + n + ".")).ToList();
                    return Body(w => classes.ForEach(c => ClassMetadata(w, c)));
                }
                case 0xCA: // ListClassMetadata: the classes derived from the base, or those of no base
                {
                    string baseClass = ReadStr(r);
                    if (baseClass.Length > 0 && !tree.Classes().Any(c => Same(c, baseClass)))
                        throw new Fault("System.ArgumentException", "No class is named " + baseClass + ".");
                    var classes = tree.Classes().Where(c => Same(tree.Bases.TryGetValue(c, out string b) ? b : string.Empty, baseClass)).ToList();
                    return Body(w => { w.Write(classes.Count); classes.ForEach(c => ClassMetadata(w, c)); });
                }
                case 0xC9: // GetSeverities
                    return Body(w => { w.Write(tree.Severities.Count); tree.Severities.ForEach(s => Severity(w, s.Key)); });
                case 0xCB: // ListQueries
                {
                    var queries = tree.Nodes.Values.Where(n => n.Properties.TryGetValue("Query", out Property q) && q.Value is string).ToList();
                    return Body(w => { w.Write(queries.Count); queries.ForEach(q => { Str(w, q.Name); Str(w, (string)q.Properties["Query"].Value); }); });
                }
                case 0x138: // ExportConfig
                    return Export(r);
                case 0x139: // ImportConfig
                    return Import(r);
                case 0x13D: // GetExportVersions: the stand-in's own format, one version
                    return Body(w => { w.Write(1); w.Write(tree.Version); Str(w, "Stand-in data file lines"); });
                case 0x140: // ValidateConfig
                    return Validate(r);
                case 0x13F: // GetOperatorDocumentStores: the objects that hold documents
                {
                    var stores = tree.Nodes.Values.Where(n => n.Content != null).Select(n => Lookup(n.ParentId)).Where(n => n != null).Distinct().ToList();
                    return Body(w => { w.Write(stores.Count); stores.ForEach(n => Details(w, n)); });
                }
                case 0x1A0: // GetDocumentContent
                {
                    Node node = Document(r.ReadInt32());
                    return Body(w => { w.Write(node.Content.Length); w.Write(node.Content); w.Write(node.ContentVersion); w.Write(Crc(node.Content)); });
                }
                case 0x1A1: // SetDocumentContent
                    return SetDocument(r);
                case 0x19D: // GetAlarms
                {
                    Node node = Object(r.ReadInt32());
                    return Body(w =>
                    {
                        w.Write(node.Alarms.Count);
                        foreach (Record alarm in node.Alarms)
                        {
                            w.Write(alarm.State);
                            Severity(w, alarm.Priority);
                            Str(w, alarm.Condition);
                            Str(w, alarm.SubCondition);
                            w.Write(alarm.Time.ToFileTimeUtc());
                            Str(w, node.FullName);
                            Str(w, alarm.Message);
                            Str(w, alarm.Category);
                        }
                    });
                }
                case 0x19C: // GetEvents: those from the first time to the second
                {
                    Node node = Object(r.ReadInt32());
                    long from = r.ReadInt64(), to = r.ReadInt64();
                    var events = node.Events.Where(e => e.Time.ToFileTimeUtc() >= from && e.Time.ToFileTimeUtc() <= to).ToList();
                    return Body(w =>
                    {
                        w.Write(events.Count);
                        foreach (Record e in events)
                        {
                            Severity(w, e.Priority);
                            w.Write(e.Time.ToFileTimeUtc());
                            Str(w, node.FullName);
                            Str(w, e.Message);
                            Str(w, e.Category);
                            Str(w, e.User);
                        }
                    });
                }
                case 0x12F: // GetTemplateObject
                    return Found(TemplateOf(Lookup(r.ReadInt32())), Details);
                case 0x1A5: // GetObjectMethods
                {
                    var methods = MethodsOf(Object(r.ReadInt32()));
                    return Body(w => { w.Write(methods.Count); methods.ForEach(m => MethodDetails(w, m.Aggregate, m.Name, m.Method)); });
                }
                case 0x1A6: // GetObjectMethod: by its name, AGGREGATE.METHOD for an aggregate's
                {
                    Node node = Object(r.ReadInt32());
                    string name = ReadStr(r);
                    var method = MethodsOf(node).FirstOrDefault(m => Same(m.Aggregate == null ? m.Name : m.Aggregate + "." + m.Name, name));
                    if (method.Method == null)
                        throw new Fault("RalriFen.Client.Advanced.MethodNotFoundException", "The object " + node.FullName + " has no method " + name + ".");
                    return Body(w => MethodDetails(w, method.Aggregate, method.Name, method.Method));
                }
                case 0x1A3: // GetObjectMenu
                    return Menu(Object(r.ReadInt32()));
                case 0x1A4: // GetObjectStatus: the object's live properties
                {
                    var live = Object(r.ReadInt32()).Properties.Where(p => p.Value.Live).ToList();
                    return Body(w => { w.Write(live.Count); live.ForEach(p => { Str(w, p.Key); Variant(w, p.Value.Value); }); });
                }
                case 0x131: // CreateInstance
                    return CreateInstance(r);
                case 0x132: // DeleteObject
                    return Delete(r);
                case 0x133: // RenameObject
                    return Rename(r);
                case 0x134: // MoveObject and CopyObject: one code, told apart by the flag after the parent
                    return MoveOrCopy(r);
                case 0x135: // GetAvailableConversions
                {
                    var classes = Conversions(Object(r.ReadInt32()));
                    return Body(w => { w.Write(classes.Count); classes.ForEach(c => { Str(w, c); Str(w, c); Str(w, ""); w.Write(0); }); });
                }
                case 0x136: // ConvertObject
                    return ConvertObject(r);
                case 0x137: // ConvertInstance
                    return ConvertInstance(r);
                case 0x1F7: // ValidatePassword
                {
                    bool valid = Valid(session, session.User, r);
                    return Body(w => w.Write(valid));
                }
                case 0x1FB: // ValidateUser
                {
                    bool valid = Valid(session, ReadStr(r), r);
                    return Body(w => w.Write(valid));
                }
                case 0x1F8: // ChangePassword
                    return ChangeSecret(session, r, tree.Users, "password");
                case 0x1F9: // ChangeVoicemailPin
                    return ChangeSecret(session, r, tree.Pins, "PIN");
                case 0x1A2: // GetUserProfile
                    return Profile(session);
                case 0x197: // GetSecurity
                    return Security(r);
                case 0x196: // SetSecurity
                    return SetSecurity(r);
                case 0x198: // GetPropertyOverrides
                {
                    Node node = Object(r.ReadInt32());
                    return Body(w => { w.Write(node.Overrides.Count); node.Overrides.ForEach(o => Str(w, o)); });
                }
                case 0x199: // SetPropertyOverrides
                {
                    Node node = Object(r.ReadInt32());
                    var overrides = Enumerable.Range(0, r.ReadInt32()).Select(i => ReadStr(r)).ToList();
                    node.Overrides.Clear();
                    node.Overrides.AddRange(overrides);
                    return Body(w => { });
                }
                case 0x19A: // GetReferencesTo: the objects with a property that holds the object's id
                {
                    Node node = Object(r.ReadInt32());
                    var found = tree.Nodes.Values.Where(n => n.Properties.Values.Any(p => p.Ref && Equals(p.Value, node.Id))).ToList();
                    return Body(w => { w.Write(found.Count); found.ForEach(n => Details(w, n)); });
                }
                case 0x19B: // GetReferencesFrom: the objects whose ids the object's properties hold
                {
                    Node node = Object(r.ReadInt32());
                    var found = node.Properties.Values.Where(p => p.Ref).Select(p => Lookup((int)p.Value)).Where(n => n != null).Distinct().ToList();
                    return Body(w => { w.Write(found.Count); found.ForEach(n => Details(w, n)); });
                }
                case 0x195: // SetAggregate
                    return SetAggregate(r);
                case 0x2BC: // AddTags
                    return AddTags(session, r);
                case 0x2BD: // RemoveTags: the reply says whether the client has no tags left
                {
                    bool had = session.Tags.Count > 0;
                    for (int count = r.ReadInt32(); count > 0; count--)
                        session.Tags.Remove(r.ReadInt32());
                    return Body(w => w.Write(had && session.Tags.Count == 0));
                }
                case 0x2BE: // ValidateTags
                {
                    var paths = Enumerable.Range(0, r.ReadInt32()).Select(i => ReadStr(r)).ToList();
                    return Body(w => paths.ForEach(p =>
                    {
                        bool valid = TagOf(p, out Node node, out string property);
                        w.Write(valid);
                        w.Write(valid ? VarType(node.Properties[property].Value) : (short)0);
                        w.Write(0u);
                    }));
                }
                case 0x2BF: // ListTags
                    return Body(w =>
                    {
                        w.Write(session.Tags.Count);
                        foreach (var tag in session.Tags)
                        {
                            w.Write(tag.Key);
                            Str(w, tag.Value.Path);
                            w.Write(VarType(TagValue(tag.Value)));
                            w.Write(tag.Value.Rate);
                        }
                    });
                case 0x2C0: // ReadTagValue: an unknown tag's value is the error's text
                {
                    int id = r.ReadInt32();
                    object value = session.Tags.TryGetValue(id, out Tag tag) && Lookup(tag.NodeId) != null ? TagValue(tag) : "No tag has the id " + id + ".";
                    return Body(w => Variant(w, value));
                }
                case 0x2C1: // WriteTagValue
                {
                    int id = r.ReadInt32();
                    if (!session.Tags.TryGetValue(id, out Tag tag) || Lookup(tag.NodeId) == null)
                        throw new Fault("System.ArgumentException", "No tag has the id " + id + ".");
                    Node node = Lookup(tag.NodeId);
                    if (PropertyOf(node, tag.Property).ReadOnly)
                        throw NotSettable(node, tag.Property);
                    Set(node, tag.Property, ReadVariant(r));
                    return Body(w => { });
                }
                case 0x13E: // GetObjectBrowse: the state the browse link starts from; the stand-in has no named filters
                {
                    Node node = Object(r.ReadInt32());
                    string className = ReadStr(r);
                    string filter = ReadStr(r);
                    if (filter.Length > 0)
                        throw new Fault("System.ArgumentException", "The stand-in server has no browse filter " + filter + ".");
                    return Body(w => { w.Write((short)0); w.Write(3); Variant(w, "objects"); Variant(w, node.Id); Variant(w, className); });
                }
                case 0x2C2: // GetTagBrowse
                {
                    Node node = Object(r.ReadInt32());
                    r.ReadUInt16();
                    int rights = r.ReadInt16();
                    return Body(w => { w.Write((short)0); w.Write(3); Variant(w, "tags"); Variant(w, node.Id); Variant(w, rights); });
                }
                case 0x320: // OfflineObjectCreate
                    return OfflineCreate(r);
                case 0x321: // OfflineObjectAssign
                {
                    var copies = Offline(r);
                    string user = ReadStr(r);
                    copies.ForEach(n => n.AssignedTo = user.Length == 0 ? null : user);
                    return Body(w => { });
                }
                case 0x322: // OfflineObjectSetDeployState
                {
                    var copies = Offline(r);
                    bool deploy = r.ReadBoolean();
                    copies.ForEach(n => n.Deployed = deploy);
                    return Body(w => w.Write(0));
                }
                case 0x323: // OfflineObjectCommit
                    return OfflineCommit(session, Offline(r));
                case 0x324: // OfflineObjectQuery: the offline objects among those given, or those of the objects given, with their changes
                {
                    var copies = Enumerable.Range(0, r.ReadInt32()).Select(i => OfflineOf(r.ReadInt32())).Where(n => n != null).ToList();
                    return Body(w => { w.Write(copies.Count); copies.ForEach(n => Changes(w, n)); });
                }
                case 0x192: // SetProperties
                {
                    Node node = Object(r.ReadInt32());
                    var values = Enumerable.Range(0, r.ReadInt32()).Select(p => new KeyValuePair<string, object>(ReadStr(r), ReadVariant(r))).ToList();
                    foreach (var value in values)
                    {
                        if (node.Properties.TryGetValue(value.Key, out Property property) && property.ReadOnly)
                            throw NotSettable(node, value.Key);
                        if (property != null)
                            Converted(node, value.Key, property, value.Value);
                    }
                    foreach (var value in values)
                    {
                        if (!node.Properties.ContainsKey(value.Key))
                            node.Properties[value.Key] = new Property();
                        Set(node, value.Key, value.Value);
                    }
                    return Body(w => { });
                }
                case 0x258: // FindArea
                    return Found(tree.FindArea(ReadStr(r)), Area);
                case 0x259: // LookupArea
                {
                    int id = r.ReadInt32();
                    return Found(id == 0 ? null : tree.Areas.TryGetValue(id, out Node area) ? area : null, Area);
                }
                case 0x25A: // ListAreas
                {
                    var pattern = Pattern(ReadStr(r));
                    int parentId = r.ReadInt32();
                    bool childrenOnly = r.ReadBoolean();
                    var found = tree.Areas.Values.Where(a => a.Id != 0 && pattern.IsMatch(a.Name)
                        && (parentId == -1 || (childrenOnly ? a.ParentId == parentId : tree.IsBelow(a, parentId, tree.Areas)))).ToList();
                    return Body(w => { w.Write(found.Count); found.ForEach(a => Area(w, a)); });
                }
                case 0x25B: // CreateArea
                {
                    int parentId = r.ReadInt32();
                    Node area = tree.AddArea(parentId == -1 ? 0 : Area(parentId).Id, ReadStr(r));
                    return Body(w => Area(w, area));
                }
                case 0x25C: // RenameArea
                {
                    Node area = Area(r.ReadInt32());
                    tree.Rename(area, ReadStr(r), tree.Areas);
                    return Body(w => Area(w, area));
                }
                case 0x25D: // DeleteArea
                {
                    Node area = Area(r.ReadInt32());
                    bool force = r.ReadInt32() != 0;
                    var below = tree.Areas.Values.Where(a => tree.IsBelow(a, area.Id, tree.Areas)).ToList();
                    if (below.Count > 0 && !force)
                        throw new Fault("System.InvalidOperationException", "The area " + area.FullName + " holds other areas.");
                    below.Add(area);
                    below.ForEach(a => tree.Areas.Remove(a.Id));
                    return Body(w => w.Write(0));
                }
                case 0x25E: // MoveArea
                {
                    Node area = Area(r.ReadInt32());
                    Node parent = Area(r.ReadInt32());
                    if (parent == area || tree.IsBelow(parent, area.Id, tree.Areas))
                        throw new Fault("System.InvalidOperationException", "The area " + area.FullName + " cannot move below itself.");
                    area.ParentId = parent.Id;
                    tree.Rename(area, area.Name, tree.Areas);
                    return Body(w => Area(w, area));
                }
                case 0x25F: // CopyArea
                {
                    Node area = Area(r.ReadInt32());
                    Node parent = Area(r.ReadInt32());
                    if (parent == area || tree.IsBelow(parent, area.Id, tree.Areas))
                        throw new Fault("System.InvalidOperationException", "The area " + area.FullName + " cannot be copied below itself.");
                    Node copy = Copy(area, parent.Id, ReadStr(r));
                    return Body(w => Area(w, copy));
                }
                case 0x190: // GetProperty
                {
                    Node node = Object(r.ReadInt32());
                    object value = PropertyOf(node, ReadStr(r)).Value;
                    return Body(w => Variant(w, value));
                }
                case 0x191: // SetProperty
                {
                    Node node = Object(r.ReadInt32());
                    string name = ReadStr(r);
                    Property property = PropertyOf(node, name);
                    if (property.ReadOnly)
                        throw NotSettable(node, name);
                    Set(node, name, ReadVariant(r));
                    return Body(w => { });
                }
                case 0x193: // IsPropertyWritable
                {
                    Node node = Object(r.ReadInt32());
                    bool writable = !PropertyOf(node, ReadStr(r)).ReadOnly;
                    return Body(w => w.Write(writable));
                }
                case 0x194: // InvokeMethod
                {
                    Node node = Object(r.ReadInt32());
                    string name = ReadStr(r);
                    var arguments = Enumerable.Range(0, r.ReadInt32()).Select(i => ReadVariant(r)).ToArray();
                    object result = Invoke(session, node, name, arguments);
                    return Body(w => Variant(w, result));
                }
                case 0x13A: // AdviseObjectUpdates
                {
                    int count = r.ReadInt32();
                    for (int c = 0; c < count; c++)
                        session.ObjectClasses.Add(ReadStr(r));
                    return Body(w => w.Write(true));
                }
                case 0x13B: // UnadviseObjectUpdates
                    session.ObjectClasses.Clear();
                    return Body(w => { });
                case 0x19E: // AdvisePropertyUpdates: a live property's value goes at once, if there is a sink yet
                {
                    Node node = Object(r.ReadInt32());
                    int count = r.ReadInt32();
                    for (int c = 0; c < count; c++)
                    {
                        string name = ReadStr(r);
                        session.Properties.Add(node.Id + "." + name);
                        if (session.Sink != null)
                            PushLive(session, node, name);
                    }
                    return Body(w => w.Write(true));
                }
                case 0x19F: // UnadvisePropertyUpdates
                {
                    string prefix = r.ReadInt32() + ".";
                    bool removed = session.Properties.RemoveWhere(p => p.StartsWith(prefix)) > 0;
                    return Body(w => w.Write(removed));
                }
            }
            throw new Fault("System.NotSupportedException", "The stand-in server does not answer request " + code + ".");
        }

        private static Fault NotSettable(Node node, string name)
        {
            return new Fault("RalriFen.Client.Advanced.PropertyNotSettableException", "The property " + name + " of " + node.FullName + " is read-only.");
        }

        private byte[] LogOn(Session session, BinaryReader r)
        {
            byte[] clientNonce = Nonced(session) ? r.ReadBytes(32) : null;
            string user = ReadStr(r);
            if (!Valid(session, user, r, clientNonce))
                throw new Fault("RalriFen.Client.Advanced.InvalidPasswordException", "The user name or password is wrong.");
            session.User = user;
            Node userObject = UserObject(user);
            return Body(w => w.Write(userObject == null ? -1 : userObject.Id));
        }

        /// <summary>
        /// Whether the password that comes next in the request is the user's: in a secure session in
        /// plain text; else, from 6.69.4002, the client's nonce (unless read before) and an HMAC-SHA1
        /// (keyed with 64 zero bytes) of the nonce the server gave last, the client's, the user name and
        /// the password in its kept form; before that, in its kept form.
        /// </summary>
        private bool Valid(Session session, string user, BinaryReader r, byte[] clientNonce = null)
        {
            PasswordsAllowed(session);
            string known = null;
            bool isUser = user != null && tree.Users.TryGetValue(user, out known);
            if (session.Link.Secure)
                return isUser && known == Tree.Transform(ReadStr(r));
            if (!Nonced(session))
                return isUser && known == ReadStr(r);
            clientNonce = clientNonce ?? r.ReadBytes(32);
            byte[] hash = r.ReadBytes(20), serverNonce = session.Nonce;
            session.Nonce = null;
            using (var hmac = new HMACSHA1(new byte[64]))
                return isUser && serverNonce != null
                    && hash.SequenceEqual(hmac.ComputeHash(serverNonce.Concat(clientNonce).Concat(Encoding.Unicode.GetBytes(user + known)).ToArray()));
        }

        /// <summary>Whether a password outside a secure session comes hashed with nonces.</summary>
        private bool Nonced(Session session)
        {
            return !session.Link.Secure && tree.From(4002);
        }

        /// <summary>A server that requires secure sessions takes passwords in one only.</summary>
        private void PasswordsAllowed(Session session)
        {
            if (tree.Secure && !session.Link.Secure)
                throw new Fault("RalriFen.Client.Advanced.SecureSessionRequiredException", "The server takes passwords in a secure session only.");
        }

        /// <summary>The CUser object of the user's name, if any.</summary>
        private Node UserObject(string user)
        {
            return tree.Nodes.Values.FirstOrDefault(n => Same(n.ClassName, "CUser") && Same(n.Name, user));
        }

        /// <summary>
        /// ChangePassword and ChangeVoicemailPin: the user of the user object, whose old password or
        /// PIN (in the kept form) must match, takes the new one.
        /// </summary>
        private byte[] ChangeSecret(Session session, BinaryReader r, Dictionary<string, string> secrets, string what)
        {
            PasswordsAllowed(session);
            Node node = Object(r.ReadInt32());
            string oldSecret = ReadStr(r);
            string newSecret = ReadStr(r);
            string user = tree.Users.Keys.FirstOrDefault(u => Same(node.ClassName, "CUser") && Same(node.Name, u))
                ?? throw new Fault("InvalidObjectException", "The object " + node.FullName + " is not a user.", node.Id);
            if ((secrets.TryGetValue(user, out string known) ? known : string.Empty) != oldSecret)
                throw new Fault("RalriFen.Client.Advanced.InvalidPasswordException", "The old " + what + " of " + user + " is wrong.");
            secrets[user] = newSecret;
            return Body(w => { });
        }

        /// <summary>
        /// GetUserProfile: from the properties of the user's object named as the profile's fields
        /// (Locale, Calendar, DisplayTimesInUtc, DefaultDateFormat, Homepage, InactivityTimeout in
        /// minutes, MustConfirmMethods, MinimumAlarmBannerRows, AlarmBannerFilterTimeout in minutes,
        /// Favorites); those it lacks are zero, false or empty.
        /// </summary>
        private byte[] Profile(Session session)
        {
            Node user = UserObject(session.User);
            T Field<T>(string name, T none) => user != null && user.Properties.TryGetValue(name, out Property p) && p.Value != null
                ? (T)Converted(user, name, new Property { Value = none }, p.Value) : none;
            return Body(w =>
            {
                w.Write(Field("Locale", 0));
                w.Write((byte)Field("Calendar", 0));
                w.Write(Field("DisplayTimesInUtc", false));
                Str(w, Field("DefaultDateFormat", string.Empty));
                Str(w, Field("Homepage", string.Empty));
                w.Write(Field("InactivityTimeout", 0));
                w.Write(Field("MustConfirmMethods", false));
                w.Write(Field("MinimumAlarmBannerRows", 0));
                w.Write(Field("AlarmBannerFilterTimeout", 0));
                Str(w, Field("Favorites", string.Empty));
                w.Write(0);                                     // dock states
                w.Write(0);                                     // features
            });
        }

        private object Invoke(Session session, Node node, string name, object[] arguments)
        {
            // AGGREGATE.METHOD is a method of the aggregate's class, run on the object.
            string className = node.ClassName;
            int dot = name.IndexOf('.');
            if (dot > 0 && node.Aggregates.TryGetValue(name.Substring(0, dot), out string aggregateClass))
            {
                className = aggregateClass;
                name = name.Substring(dot + 1);
            }
            if (!tree.Methods.TryGetValue(className + "." + name, out Method method))
                throw new Fault("RalriFen.Client.Advanced.MethodNotFoundException", "The class " + className + " has no method " + name + ".");
            switch (method.Kind)
            {
                case "set":
                    Set(node, method.Target, method.Value);
                    return node.Properties[method.Target].Value;
                case "record":
                    Node record = tree.Add(node.Id, method.Target, "Record" + (tree.Nodes.Values.Count(n => n.ParentId == node.Id) + 1));
                    for (int a = 0; a < arguments.Length; a++)
                        record.Properties["Arg" + a] = new Property { Value = arguments[a] };
                    ObjectEvent(0xC8, record);
                    return record.Id;
                case "state":
                    tree.State = Tree.StateNumber(method.Target);
                    tree.StateSince = DateTime.UtcNow;
                    bool shutdown = tree.State == 6;
                    foreach (Session s in sessions.Where(s => s.Sink != null && (s.StateUpdates || shutdown)))
                        s.Sink.Event(s.LinkId, shutdown ? Body(w => w.Write(0x64)) : Body(w => { w.Write(0x65); State(w); }));
                    return Tree.StateNames[tree.State];
                case "sql":
                    return RunSql(method, session, node, className + "." + name, arguments);
                default: // delete
                    if (arguments.Length == 0 || !int.TryParse(Convert.ToString(arguments[0], CultureInfo.InvariantCulture), out int id))
                        throw new Fault("System.ArgumentException", "The method " + name + " takes the id of a record.");
                    Node child = Object(id);
                    if (child.ParentId != node.Id)
                        throw new Fault("InvalidObjectException", "Object " + child.Id + " is not a record of " + node.FullName + ".", child.Id);
                    Remove(child);
                    return true;
            }
        }

        /// <summary>
        /// Runs a sql method's statement on the data file's database, its ? bound in order from the
        /// method's sources, and returns the number of rows it changed. A statement that changes
        /// none, or that the database refuses, is refused with an exception reply.
        /// </summary>
        private int RunSql(Method method, Session session, Node node, string name, object[] arguments)
        {
            if (tree.Database == null)
                throw new Fault("System.InvalidOperationException", "The stand-in server has no database for " + name + ".");
            try
            {
                using (var connection = new OdbcConnection(tree.Database))
                using (var command = new OdbcCommand(method.Target, connection))
                {
                    DateTime now = DateTime.UtcNow;
                    foreach (string source in method.Sources)
                        command.Parameters.Add(Parameter(SourceValue(source, session, node, name, arguments, now)));
                    connection.Open();
                    int changed = command.ExecuteNonQuery();
                    if (changed <= 0)
                        throw new Fault("System.InvalidOperationException", name + " of " + node.FullName + " changed nothing.");
                    return changed;
                }
            }
            catch (OdbcException e)
            {
                throw new Fault("System.InvalidOperationException", name + " of " + node.FullName + " failed: " + e.Message);
            }
        }

        private static object SourceValue(string source, Session session, Node node, string name, object[] arguments, DateTime now)
        {
            switch (source)
            {
                case "id": return node.Id;
                case "now": return now;
                case "user": return session.User;
                default: // argN
                    int index = int.Parse(source.Substring(3), CultureInfo.InvariantCulture);
                    if (index >= arguments.Length)
                        throw new Fault("System.ArgumentException", "The method " + name + " takes " + (index + 1) + " arguments or more.");
                    return arguments[index];
            }
        }

        /// <summary>A statement's parameter holding a value as the wire brings it.</summary>
        private static OdbcParameter Parameter(object value)
        {
            switch (value)
            {
                case null: return new OdbcParameter { OdbcType = OdbcType.NVarChar, Value = DBNull.Value };
                case bool b: return new OdbcParameter { OdbcType = OdbcType.Bit, Value = b };
                case short h: return new OdbcParameter { OdbcType = OdbcType.SmallInt, Value = h };
                case int i: return new OdbcParameter { OdbcType = OdbcType.Int, Value = i };
                case uint u: return new OdbcParameter { OdbcType = OdbcType.BigInt, Value = (long)u };
                case long l: return new OdbcParameter { OdbcType = OdbcType.BigInt, Value = l };
                case double d: return new OdbcParameter { OdbcType = OdbcType.Double, Value = d };
                case DateTime t: return new OdbcParameter { OdbcType = OdbcType.DateTime, Value = t };
                case string s: return new OdbcParameter { OdbcType = OdbcType.NVarChar, Size = Math.Max(1, s.Length), Value = s };
                default: throw new Fault("System.NotSupportedException", "The stand-in server binds no " + value.GetType().Name + " values.");
            }
        }

        /// <summary>Sets a property, keeping its type, and pushes the change to the clients that advised it.</summary>
        private void Set(Node node, string name, object value)
        {
            Property property = PropertyOf(node, name);
            name = node.Properties.Keys.First(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            object previous = property.Value;
            value = Converted(node, name, property, value);
            property.Value = value;
            foreach (Session s in sessions.Where(s => s.Sink != null && s.Properties.Contains(node.Id + "." + name)))
                s.Sink.Event(s.LinkId, Body(w => { w.Write(0x12C); w.Write(1); w.Write(node.Id); Str(w, name); Variant(w, previous); Variant(w, value); }));
            TagsChanged(node, name, value);
            ObjectEvent(0xC9, node);
        }

        /// <summary>The value in the type the property keeps, or an exception reply if it does not convert.</summary>
        private static object Converted(Node node, string name, Property property, object value)
        {
            object previous = property.Value;
            if (previous == null || value == null || value.GetType() == previous.GetType())
                return value;
            try
            {
                return Convert.ChangeType(value, previous.GetType(), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
            {
                throw new Fault("System.ArgumentException", "The property " + name + " of " + node.FullName + " takes a " + previous.GetType().Name + " value.");
            }
        }

        /// <summary>Removes an object and the objects below it, telling advised clients of each.</summary>
        private void Remove(Node node)
        {
            var gone = tree.Nodes.Values.Where(n => tree.IsBelow(n, node.Id, tree.Nodes)).ToList();
            gone.Add(node);
            foreach (Node n in gone)
            {
                tree.Nodes.Remove(n.Id);
                Node copy = OfflineOf(n.Id);
                if (copy != null)
                    tree.Offline.Remove(copy.Id);
                ObjectEvent(0xCA, n);
            }
        }

        /// <summary>A live property's current value, pushed to a client that has just advised it.</summary>
        private void PushLive(Session session, Node node, string name)
        {
            string key = node.Properties.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            if (key == null || !node.Properties[key].Live)
                return;
            object value = node.Properties[key].Value;
            session.Sink.Event(session.LinkId, Body(w => { w.Write(0x12C); w.Write(1); w.Write(node.Id); Str(w, key); Variant(w, null); Variant(w, value); }));
        }

        private void ObjectEvent(int code, Node node)
        {
            foreach (Session s in sessions.Where(s => s.Sink != null && s.ObjectClasses.Contains(node.ClassName)))
                s.Sink.Event(s.LinkId, Body(w => { w.Write(code); Str(w, node.ClassName); w.Write(node.Id); Str(w, node.FullName); }));
        }

        /// <summary>The object or offline object of the id, if any.</summary>
        private Node Lookup(int id)
        {
            return tree.Nodes.TryGetValue(id, out Node node) || tree.Offline.TryGetValue(id, out node) ? node : null;
        }

        private Node Object(int id)
        {
            return Lookup(id) ?? throw new Fault("InvalidObjectException", "No object has the id " + id + ".", id);
        }

        /// <summary>A name pattern with * and ?; an empty one matches every name.</summary>
        private static Regex Pattern(string pattern)
        {
            if (pattern.Length == 0)
                pattern = "*";
            return new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
        }

        private Node Area(int id)
        {
            if (id == 0 || id == -1)
                return tree.Areas[0];
            return tree.Areas.TryGetValue(id, out Node area) ? area
                : throw new Fault("InvalidAreaException", "No area has the id " + id + ".", id);
        }

        private Node Copy(Node area, int parentId, string name)
        {
            Node copy = tree.AddArea(parentId, name);
            foreach (Node child in tree.Areas.Values.Where(a => a.ParentId == area.Id).ToList())
                Copy(child, copy.Id, child.Name);
            return copy;
        }

        private static void Area(BinaryWriter w, Node area)
        {
            w.Write(area.Id);
            Str(w, area.Name);
            w.Write(area.ParentId);
            Str(w, area.FullName);
        }

        private static Property PropertyOf(Node node, string name)
        {
            if (!node.Properties.TryGetValue(name, out Property property))
                throw new Fault("System.ArgumentException", "The object " + node.FullName + " has no property " + name + ".");
            return property;
        }

        /// <summary>Whether the object or area was found, then its details.</summary>
        private static byte[] Found(Node node, Action<BinaryWriter, Node> details)
        {
            return Body(w => Found(w, node, details));
        }

        private static void Found(BinaryWriter w, Node node, Action<BinaryWriter, Node> details)
        {
            w.Write(node != null);
            if (node != null)
                details(w, node);
        }

        private void Details(BinaryWriter w, Node node)
        {
            w.Write(node.Id);
            Str(w, node.ClassName);
            w.Write(node.ParentId);
            Str(w, node.Name);
            Str(w, node.FullName);
            w.Write(node.TemplateId);                           // template
            w.Write(Flags(node));
            w.Write(Rights(node));                              // access rights
            w.Write(1);                                         // configuration version
            w.Write(-1);                                        // instance
            w.Write(node.Aggregates.Count);
            foreach (string aggregate in node.Aggregates.Keys)
                AggregateDetails(w, node, aggregate);
            w.Write(node.Properties.Count);                     // configuration checksum
            w.Write(0);                                         // alarm conditions
        }

        private void State(BinaryWriter w)
        {
            w.Write(0);
            w.Write(tree.State);
            Str(w, Tree.StateNames[tree.State]);
            w.Write(0);
            string version = (tree.Version >> 24) + "." + (tree.Version >> 16 & 0xFF) + "." + (tree.Version & 0xFFFF);
            foreach (string text in new[] { version, Environment.OSVersion.ToString(), "", "", "", "", Environment.MachineName })
                Str(w, text);
            w.Write(tree.StateSince.ToFileTimeUtc());
            w.Write(0);
            w.Write(0L);
            w.Write((short)0);
            Str(w, "");
        }

        private static byte[] Body(Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream, Encoding.Unicode);
            write(w);
            w.Flush();
            return stream.ToArray();
        }

        private static void Str(BinaryWriter w, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                w.Write(0);
                return;
            }
            w.Write(text.Length + 1);
            w.Write(text.ToCharArray());
            w.Write('\0');
        }

        private static string ReadStr(BinaryReader r)
        {
            int length = r.ReadInt32();
            return length == 0 ? string.Empty : new string(r.ReadChars(length), 0, length - 1);
        }

        private static void Variant(BinaryWriter w, object value)
        {
            switch (value)
            {
                case null: w.Write((short)0); break;
                case bool b: w.Write((short)11); w.Write((short)(b ? -1 : 0)); break;
                case int i: w.Write((short)3); w.Write(i); break;
                case short h: w.Write((short)2); w.Write(h); break;
                case uint u: w.Write((short)19); w.Write(u); break;
                case long l: w.Write((short)20); w.Write(l); break;
                case double d: w.Write((short)5); w.Write(d); break;
                case DateTime t: w.Write((short)7); w.Write(t.ToOADate()); break;
                case string s when s.Length == 0: w.Write((short)8); w.Write(-1); break;
                case string s: w.Write((short)8); w.Write(s.Length); w.Write(s.ToCharArray()); break;
                default: throw new Fault("System.NotSupportedException", "The stand-in server keeps no " + value.GetType().Name + " values.");
            }
        }

        private static object ReadVariant(BinaryReader r)
        {
            short vt = r.ReadInt16();
            if ((vt & 0x2000) != 0)
            {
                r.ReadInt32();
                r.ReadInt32();
                var items = new object[r.ReadInt32() + 1];
                short elementVt = r.ReadInt16();
                for (int i = 0; i < items.Length; i++)
                    items[i] = elementVt == 12 ? ReadVariant(r) : Content(r, elementVt);
                return string.Join(",", items);
            }
            return Content(r, vt);
        }

        private static object Content(BinaryReader r, short vt)
        {
            switch (vt)
            {
                case 0: case 1: return null;
                case 11: return r.ReadInt16() == -1;
                case 2: return r.ReadInt16();
                case 3: return r.ReadInt32();
                case 20: return r.ReadInt64();
                case 19: return r.ReadUInt32();
                case 4: return (double)r.ReadSingle();
                case 5: return r.ReadDouble();
                case 7: return DateTime.FromOADate(r.ReadDouble());
                case 8:
                    int length = r.ReadInt32();
                    return length == -1 ? string.Empty : new string(r.ReadChars(length));
                default: throw new Fault("System.NotSupportedException", "The stand-in server reads no VARTYPE " + vt + ".");
            }
        }
    }
}
