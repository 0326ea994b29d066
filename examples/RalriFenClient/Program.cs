// Example caller of 004: initialises 005's file logging, connects a Connection to HOST PORT,
// logs on and runs the calls named on the command line, printing what comes back.
//
//   RalriFenClientExample.exe HOST PORT USER PASSWORD CALL [CALL ...]
//   calls:  get OBJECT PROPERTY              set OBJECT PROPERTY int|double|bool|string VALUE
//           invoke OBJECT METHOD [ARG ...]   find OBJECT|ID
//           children OBJECT                  descendants OBJECT
//           watch OBJECT PROPERTY CLASS SECONDS   (updates of the property, and of objects of the class)
//           create CLASS PARENT NAME         setall OBJECT PROPERTY VALUE [PROPERTY VALUE ...] (string values)
//           areas                            area-create PARENT|- NAME
//           area-rename AREA NAME            area-move AREA PARENT      area-delete AREA
//           area-copy AREA PARENT NAME
//           state                            poll
//           monitor HOST:PORT HOST:PORT SECONDS   (ServerSystemMonitor over two nodes)
//   object edits:  instance TEMPLATE PARENT NAME   delete OBJECT force|keep   rename OBJECT NAME
//           move OBJECT PARENT   copy OBJECT PARENT NAME   convert OBJECT CLASS (prints the conversions first)
//           convert-instance INSTANCE TEMPLATE force|keep   aggregate OBJECT AGGREGATE CLASS|- (-: disable)
//   users:  password USEROBJECT OLD NEW   pin USEROBJECT OLD NEW   logon USER PASSWORD (logs off, then on again)
//           validate PASSWORD   validate-user USER PASSWORD   profile   inactivity (the inactivity log-off)
//           secure-session OBJECT PROPERTY int|double|bool|string VALUE   (starts a secure session, gets and sets the
//           property in it, starts a second one, which the client refuses, and ends it)
//   metadata:  class CLASS[,CLASS...] (definitions)   classes BASE|- (derived from BASE; -: those of no base)
//           severities   queries
//   security:  security OBJECT PERMISSION (its list, and whether this user has the permission)
//           secure OBJECT USER PERMISSION[,PERMISSION...]|inherit only|descendants (descendants: theirs go)
//           overrides OBJECT [NAME,NAME...|-] (sets them, -: none, then prints them)   references OBJECT
//   transfer:  export OBJECT FILE   import PARENT FILE   versions (of the export format)   validate-config OBJECT
//           stores (document stores)   document OBJECT   document-set OBJECT VERSION TEXT (unforced: VERSION must be the document's)
//   alarms and events:  alarms OBJECT   events OBJECT FROM TO (times in ISO 8601)
//   menu and status:  menu OBJECT   methods OBJECT   method OBJECT NAME   status OBJECT
//   offline edits:  offline OBJECT PROPERTY VALUE PARENT NAME CLASS   (an offline copy of OBJECT whose PROPERTY
//           takes VALUE, and a new offline object; queried, committed before it is deployed (refused),
//           assigned to this user, deployed, committed, queried again)
//   tags:   tags PATH int|double|bool|string VALUE   (a tag is an object's property, OBJECT.PROPERTY: validated
//           with a misspelt one, added here and by a second client, listed, read, written, and the second
//           client's TagsUpdated printed; an unknown tag id read; removed)
//   browse: browse OBJECT CLASS|- CHILD[.CHILD...]   tag-browse OBJECT CHILD[.CHILD...]   (lists at OBJECT, moves to
//           the child, lists there, and gives the last item's full name and its path from OBJECT)
// A call that fails prints its error, and the next call runs; the exit code is then 1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using NLog;
using RalriFen.Client;
using RalriFen.Client.Advanced;
using RalriFen.Client.Simple;
using RalriFen.Logging;

/// <summary>
/// Main connects and logs on, then hands each call word to Run. Run returns the index of the next
/// call word.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // Log files go under a RalriFenClientExample folder in the temporary directory, at Info
        // level.
        LogHelper.InitializeLogging(Path.Combine(Path.GetTempPath(), "RalriFenClientExample"), 1024 * 1024, 2, 2,
            new Dictionary<string, LogLevel> { { "*", LogLevel.Info } });
        var node = new ServerNode(ConnectionType.Standard, args[0], int.Parse(args[1], CultureInfo.InvariantCulture));
        bool failed = false;
        // The using block disposes the connection on every path, including the returns of 1 inside
        // it.
        using (var connection = new Connection("Example"))
        {
            try
            {
                connection.Connect(node);
                connection.LogOn(args[2], args[3]);
                Console.WriteLine("logged on as {0} (user object {1})", connection.UserName, connection.UserObjectId);
                // a indexes the current call word. next is worked out before the call runs: it is
                // the following word that IsCall recognises, so a failed call skips its own
                // arguments. In "get A B set A B int 5", a failing get moves a to "set". An
                // argument spelt like a call name ends that skip early.
                for (int a = 4; a < args.Length;)
                {
                    int next = a + 1;
                    while (next < args.Length && !IsCall(args[next]))
                        next++;
                    try
                    {
                        a = Run(connection, args, a);
                    }
                    catch (Exception e) when (e is RalriFenException || e is ArgumentException || e is InvalidOperationException || e is UnauthorizedAccessException)
                    {
                        Console.WriteLine("{0} failed: {1}: {2}", args[a], e.GetType().FullName, e.Message);
                        failed = true;
                        a = next;
                    }
                }
                // Reached even after failed calls, since those were caught inside the loop.
                connection.LogOff();
                Console.WriteLine("logged off");
            }
            catch (RalriFenException e)
            {
                Console.WriteLine("{0}: {1}", e.GetType().FullName, e.Message);
                return 1;
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
            {
                Console.WriteLine("{0}: {1}", e.GetType().FullName, e.Message);
                return 1;
            }
        }
        return failed ? 1 : 0;
    }

    /// <summary>
    /// A name that parses as an int is looked up as an object id, so a name made only of digits
    /// never reaches the name lookup. A null result becomes an ArgumentException, which Main's loop
    /// catches.
    /// </summary>
    private static DBObject Get(Connection connection, string name)
    {
        DBObject o = int.TryParse(name, out int id) ? connection.GetObject((ObjectId)id) : connection.GetObject(name);
        if (o == null)
            throw new ArgumentException("no object " + name);
        return o;
    }

    private static AreaOfInterest Area(Connection connection, string name)
    {
        // Looks up areas by name only. A missing area throws ArgumentException, as Get does for
        // objects.
        return connection.GetArea(name) ?? throw new ArgumentException("no area " + name);
    }

    private static void Print(AreaOfInterest area)
    {
        Console.WriteLine("  area {0} {1}", (int)area.Id, area.FullName);
    }

    private static void Print(BrowseNode[] nodes)
    {
        // The class name and the description are added only when they are not empty. A node with
        // neither prints as "type label (icon)".
        foreach (BrowseNode node in nodes)
            Console.WriteLine("  {0} {1} ({2}{3}){4}", node.NodeType, node.Label, node.IconType, node.ClassName.Length == 0 ? string.Empty : " " + node.ClassName,
                node.Description.Length == 0 ? string.Empty : ": " + node.Description);
    }

    private static void Print(DBObject o)
    {
        Console.WriteLine("  {0} {1}{2}", (int)o.Id, o.FullName, o.IsGroup ? " (group)" : string.Empty);
    }

    /// <summary>
    /// Each case reads its arguments at fixed offsets from a and returns a plus the count it used.
    /// invoke, setall and overrides read on until the next call word. An unknown word throws
    /// ArgumentException, which Main reports before going on.
    /// </summary>
    private static int Run(Connection connection, string[] args, int a)
    {
        string call = args[a];
        switch (call)
        {
            case "get":
                // A null property value prints as "(null)".
                Console.WriteLine("{0}.{1} = {2}", args[a + 1], args[a + 2], Get(connection, args[a + 1]).GetProperty(args[a + 2]) ?? "(null)");
                return a + 3;
            case "set":
                // Value converts the text by the type word in args[a + 3]. An unknown type word
                // leaves the text as a string.
                Get(connection, args[a + 1]).SetProperty(args[a + 2], Value(args[a + 3], args[a + 4]));
                Console.WriteLine("{0}.{1} set", args[a + 1], args[a + 2]);
                return a + 5;
            case "invoke":
            {
                var arguments = new List<object>();
                int end = a + 3;
                // Each argument that parses as an int is passed as an int, and every other one as
                // a string. "invoke O M 5 x get ..." passes [5, "x"] and returns the index of
                // "get".
                for (; end < args.Length && !IsCall(args[end]); end++)
                    arguments.Add(int.TryParse(args[end], out int n) ? (object)n : args[end]);
                object result = Get(connection, args[a + 1]).InvokeMethod(args[a + 2], arguments.ToArray());
                Console.WriteLine("{0}.{1}() = {2}", args[a + 1], args[a + 2], result ?? "(null)");
                return end;
            }
            case "find":
                Print(Get(connection, args[a + 1]));
                return a + 2;
            case "children":
            case "descendants":
            {
                DBObject parent = Get(connection, args[a + 1]);
                DBObjectCollection found = call == "children" ? parent.GetChildren(string.Empty, "*") : parent.GetDescendants(string.Empty, "*");
                Console.WriteLine("{0} of {1}: {2}", call, args[a + 1], found.Count);
                foreach (DBObject o in found)
                    Print(o);
                return a + 2;
            }
            case "watch":
            {
                DBObject o = Get(connection, args[a + 1]);
                // args[a + 2] is the property to watch and args[a + 3] the class. The thread
                // sleeps for args[a + 4] seconds (invariant culture, so "1.5" works) and then
                // unregisters both.
                o.PropertyUpdated += (s, e) => Console.WriteLine("PropertyUpdated {0} {1}: {2} -> {3}", (int)e.ObjectId, e.Property, e.PreviousValue, e.CurrentValue);
                connection.ObjectUpdated += (s, e) => Console.WriteLine("ObjectUpdated {0} {1} {2} ({3})", e.UpdateType, (int)e.ObjectId, e.ObjectName, e.ClassName);
                o.RegisterForPropertyUpdates(args[a + 2]);
                connection.RegisterForObjectUpdates(args[a + 3]);
                Console.WriteLine("watching for {0} s", args[a + 4]);
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(args[a + 4], CultureInfo.InvariantCulture)));
                o.UnregisterPropertyUpdates();
                connection.UnregisterObjectUpdates();
                return a + 5;
            }
            case "create":
                Print(connection.CreateObject(args[a + 1], Get(connection, args[a + 2]).Id, args[a + 3]));
                return a + 4;
            case "setall":
            {
                var names = new List<string>();
                var values = new List<object>();
                int end = a + 2;
                // Takes name and value pairs from a + 2 while both words exist and the name is not
                // a call word. "setall O p1 v1 p2 v2" sets p1 and p2. Values stay strings, and a
                // lone trailing name is left for the next call.
                for (; end + 1 < args.Length && !IsCall(args[end]); end += 2)
                {
                    names.Add(args[end]);
                    values.Add(args[end + 1]);
                }
                Get(connection, args[a + 1]).SetProperties(names.ToArray(), values.ToArray());
                Console.WriteLine("{0}: {1} set", args[a + 1], string.Join(", ", names));
                return end;
            }
            case "areas":
                foreach (AreaOfInterest area in connection.GetAreas(string.Empty))
                    Console.WriteLine("  {0} {1}", (int)area.Id, area.FullName);
                return a + 1;
            case "area-create":
                // "-" creates the area under the root. Any other word names the parent area.
                Print(args[a + 1] == "-" ? connection.CreateArea(AreaOfInterestId.Root, args[a + 2]) : Area(connection, args[a + 1]).CreateArea(args[a + 2]));
                return a + 3;
            case "area-rename":
            {
                AreaOfInterest area = Area(connection, args[a + 1]);
                area.Rename(args[a + 2]);
                Print(area);
                return a + 3;
            }
            case "area-move":
            {
                AreaOfInterest area = Area(connection, args[a + 1]);
                area.MoveTo(Area(connection, args[a + 2]));
                Print(area);
                return a + 3;
            }
            case "area-copy":
                Print(Area(connection, args[a + 1]).CopyTo(Area(connection, args[a + 2]), args[a + 3]));
                return a + 4;
            case "area-delete":
                Area(connection, args[a + 1]).Delete(false);
                Console.WriteLine("{0} deleted", args[a + 1]);
                return a + 2;
            case "state":
            {
                ServerStateDetails state = connection.Server.GetServerState();
                Console.WriteLine("state {0} '{1}' since {2:u}", state.State, state.StateDescription, state.StateChangeTime);
                return a + 1;
            }
            case "poll":
                connection.Server.Poll();
                Console.WriteLine("poll ok");
                return a + 1;
            case "monitor":
                Monitor(args[a + 1], args[a + 2], args[a + 3]);
                return a + 4;
            case "instance":
            {
                // The argument order is TEMPLATE PARENT NAME, so the parent (a + 2) creates an
                // instance of the template (a + 1).
                DBObject instance = Get(connection, args[a + 2]).CreateInstance(Get(connection, args[a + 1]), args[a + 3]);
                Print(instance);
                Console.WriteLine("  template {0}, descendants {1}", instance.TemplateObject.FullName, instance.GetDescendants(string.Empty, "*").Count);
                return a + 4;
            }
            case "delete":
                // Only the exact word "force" passes true. "keep", or any other word, passes
                // false.
                Get(connection, args[a + 1]).Delete(args[a + 2] == "force");
                Console.WriteLine("{0} deleted", args[a + 1]);
                return a + 3;
            case "rename":
            case "move":
            {
                DBObject o = Get(connection, args[a + 1]);
                if (call == "rename")
                    o.Rename(args[a + 2]);
                else
                    o.MoveTo(Get(connection, args[a + 2]));
                Print(o);
                return a + 3;
            }
            case "copy":
            {
                DBObject copy = Get(connection, args[a + 1]).CopyTo(Get(connection, args[a + 2]), args[a + 3]);
                Print(copy);
                foreach (DBObject o in copy.GetDescendants(string.Empty, "*"))
                    Print(o);
                return a + 4;
            }
            case "convert":
            {
                DBObject o = Get(connection, args[a + 1]);
                // Lists the conversions before converting. The class is then read again from the
                // server through LookupObject rather than from o.
                Console.WriteLine("{0} converts to: {1}", args[a + 1], string.Join(", ", Array.ConvertAll(connection.Server.GetAvailableConversions(o.Id), c => c.Name)));
                o.Convert(args[a + 2]);
                Console.WriteLine("{0} is a {1}", o.FullName, connection.Server.LookupObject(o.Id).ClassName);
                return a + 3;
            }
            case "convert-instance":
            {
                DBObject instance = Get(connection, args[a + 1]);
                // As with delete, only "force" makes the conversion forced. The template and
                // descendants are printed after the conversion.
                connection.ConvertInstance(instance.Id, Get(connection, args[a + 2]).Id, args[a + 3] == "force");
                Console.WriteLine("{0}: template {1}", instance.FullName, instance.TemplateObject.FullName);
                foreach (DBObject o in instance.GetDescendants(string.Empty, "*"))
                    Print(o);
                return a + 4;
            }
            case "password":
                connection.ChangeUserPassword(Get(connection, args[a + 1]).Id, args[a + 2], args[a + 3]);
                Console.WriteLine("{0}: password changed", args[a + 1]);
                return a + 4;
            case "pin":
                connection.ChangeUserVoicemailPin(Get(connection, args[a + 1]).Id, args[a + 2], args[a + 3]);
                Console.WriteLine("{0}: voicemail PIN changed", args[a + 1]);
                return a + 4;
            case "logon":
                // Logs off before logging on. If the new LogOn throws, Main catches it and the
                // calls after it run on a logged-off connection.
                connection.LogOff();
                connection.LogOn(args[a + 1], args[a + 2]);
                Console.WriteLine("logged on as {0} (user object {1})", connection.UserName, connection.UserObjectId);
                return a + 3;
            case "validate":
                Console.WriteLine("password of {0} valid: {1}", connection.UserName, connection.Server.ValidatePassword(args[a + 1]));
                return a + 2;
            case "validate-user":
                Console.WriteLine("password of {0} valid: {1}", args[a + 1], connection.Server.ValidateUser(args[a + 1], args[a + 2]));
                return a + 3;
            case "secure-session":
            {
                // Starts the session before the try, so finally ends a session only once one has
                // started. A refused second start must raise InvalidOperationException to be
                // printed. Any other exception passes out after finally has ended the session.
                connection.Server.StartSecureSession();
                Console.WriteLine("secure session started");
                try
                {
                    DBObject o = Get(connection, args[a + 1]);
                    Console.WriteLine("{0}.{1} = {2}", args[a + 1], args[a + 2], o.GetProperty(args[a + 2]) ?? "(null)");
                    o.SetProperty(args[a + 2], Value(args[a + 3], args[a + 4]));
                    // Fetches the object again so the printed value is the one read after the set.
                    Console.WriteLine("{0}.{1} set, now {2}", args[a + 1], args[a + 2], Get(connection, args[a + 1]).GetProperty(args[a + 2]));
                    try
                    {
                        connection.Server.StartSecureSession();
                        Console.WriteLine("second secure session started");
                    }
                    catch (InvalidOperationException e)
                    {
                        Console.WriteLine("second start refused: {0}", e.Message);
                    }
                }
                finally
                {
                    connection.Server.EndSecureSession();
                    Console.WriteLine("secure session ended");
                }
                return a + 5;
            }
            case "profile":
            {
                UserProfileDetails profile = connection.Server.GetUserProfile();
                Console.WriteLine("profile of {0}: locale {1}, home page '{2}', inactivity timeout {3}, times in UTC {4}",
                    connection.UserName, profile.Locale, profile.Homepage, profile.InactivityTimeout, profile.DisplayTimesInUtc);
                return a + 1;
            }
            case "inactivity":
                connection.Server.InactivityLogOff();
                Console.WriteLine("inactivity log-off: logged on {0}", connection.IsLoggedOn);
                return a + 1;
            case "class":
                foreach (ClassDefinition definition in connection.GetClasses(args[a + 1].Split(',')))
                {
                    Console.WriteLine("class {0}, base {1}, derived: {2}", definition.Name, definition.BaseClass == null ? "-" : definition.BaseClass.Name,
                        string.Join(", ", Array.ConvertAll(new List<ClassDefinition>(definition.DerivedClasses).ToArray(), d => d.Name)));
                    foreach (PropertyDefinition property in definition.ConfigurationProperties)
                        Console.WriteLine("  configuration {0} {1}{2}", property.Name, property.DataType.Name, property.IsWritable ? string.Empty : " (read-only)");
                    foreach (PropertyDefinition property in definition.DynamicProperties)
                        Console.WriteLine("  dynamic {0} {1}", property.Name, property.DataType.Name);
                    foreach (MethodDefinition method in definition.Methods)
                    {
                        var parameters = new List<string>();
                        foreach (MethodParameterDefinition parameter in method.Parameters)
                            parameters.Add(parameter.ParameterType.Name + " " + parameter.Name + (parameter.IsOptional ? " (optional)" : string.Empty));
                        Console.WriteLine("  method {0} {1}({2})", method.ReturnType.Name, method.Name, string.Join(", ", parameters));
                    }
                    foreach (AggregateDefinition aggregate in definition.Aggregates)
                        Console.WriteLine("  aggregate {0}: {1}", aggregate.Name, string.Join(", ", Array.ConvertAll(new List<ClassDefinition>(aggregate.AggregateClasses).ToArray(), c => c.Name)));
                }
                return a + 2;
            case "classes":
                Console.WriteLine("classes of base {0}:", args[a + 1]);
                // "-" asks for the classes listed under an empty base name.
                foreach (ClassMetadata metadata in connection.Server.ListClasses(args[a + 1] == "-" ? string.Empty : args[a + 1]))
                    Console.WriteLine("  {0}", metadata.Name);
                return a + 2;
            case "severities":
                foreach (Severity severity in connection.GetSeverities())
                    Console.WriteLine("  {0} {1}", severity.Priority, severity.Description);
                return a + 1;
            case "queries":
                foreach (QueryDetails query in connection.Server.ListQueries())
                    Console.WriteLine("  {0}: {1}", query.Title, query.Query);
                return a + 1;
            case "security":
            {
                DBObject o = Get(connection, args[a + 1]);
                AccessControlList acl = o.GetSecurity();
                foreach (AccessControlEntry entry in acl.Values)
                    Console.WriteLine("  {0}: {1}", entry.UserName, entry.Permissions);
                Console.WriteLine("{0}: {1}, {2} may {3}: {4}", o.FullName, acl.InheritedFromParent ? "inherited" : "its own", connection.UserName, args[a + 2],
                    o.CheckPermissions((ObjectPermissions)Enum.Parse(typeof(ObjectPermissions), args[a + 2])));
                return a + 3;
            }
            case "secure":
            {
                // The word "inherit" in the permission slot gives a list with no entries that
                // inherits from the parent. Otherwise the list holds one entry for the user with
                // the parsed permissions. Only "descendants" passes true.
                var acl = new AccessControlList { InheritedFromParent = args[a + 3] == "inherit" };
                if (!acl.InheritedFromParent)
                    acl.Add(new AccessControlEntry(args[a + 2], (ObjectPermissions)Enum.Parse(typeof(ObjectPermissions), args[a + 3])));
                Get(connection, args[a + 1]).SetSecurity(acl, args[a + 4] == "descendants");
                Console.WriteLine("{0} secured", args[a + 1]);
                return a + 5;
            }
            case "overrides":
            {
                DBObject o = Get(connection, args[a + 1]);
                int end = a + 2;
                // The name list is optional. If the next word is a call word or there is none, the
                // overrides are only printed. "-" entries are skipped, so "-" alone sets an empty
                // collection.
                if (end < args.Length && !IsCall(args[end]))
                {
                    var overrides = new PropertyOverrideCollection();
                    foreach (string name in args[end++].Split(','))
                        if (name != "-")
                            overrides.Add(name);
                    o.SetPropertyOverrides(overrides);
                }
                Console.WriteLine("{0} overrides: {1}", o.FullName, string.Join(", ", o.GetPropertyOverrides()));
                return end;
            }
            case "references":
            {
                DBObject o = Get(connection, args[a + 1]);
                // GetReferencesTo is printed as objects referring to o, and GetReferencesFrom as o
                // referring to them.
                foreach (DBObject to in o.GetReferencesTo())
                    Console.WriteLine("  {0} refers to {1}", to.FullName, o.FullName);
                foreach (DBObject from in o.GetReferencesFrom())
                    Console.WriteLine("  {0} refers to {1}", o.FullName, from.FullName);
                return a + 2;
            }
            case "export":
                // The using block closes the file before ReadAllText reads the exported text back.
                using (var file = File.Create(args[a + 2]))
                    Get(connection, args[a + 1]).ExportConfiguration(file);
                Console.Write("{0} exported to {1}:\n{2}", args[a + 1], args[a + 2], File.ReadAllText(args[a + 2]));
                return a + 3;
            case "import":
            {
                DBObject imported;
                using (var file = File.OpenRead(args[a + 2]))
                    imported = Get(connection, args[a + 1]).ImportConfiguration(file);
                Print(imported);
                foreach (DBObject o in imported.GetDescendants(string.Empty, "*"))
                    Print(o);
                return a + 3;
            }
            case "versions":
                foreach (var version in connection.Server.GetExportVersions())
                    Console.WriteLine("  export version {0}: {1}", version.Item1, version.Item2);
                return a + 1;
            case "validate-config":
            {
                Warning[] warnings = connection.Server.ValidateConfiguration(Get(connection, args[a + 1]).Id);
                Console.WriteLine("{0}: {1} warnings", args[a + 1], warnings.Length);
                foreach (Warning warning in warnings)
                    Console.WriteLine("  {0}.{1}: {2}", warning.ObjectName, warning.FieldName, warning.Text);
                return a + 2;
            }
            case "stores":
                foreach (ObjectDetails store in connection.Server.ListDocumentStores())
                    Console.WriteLine("  store {0} {1}", (int)store.Id, store.FullName);
                return a + 1;
            case "document":
            {
                var content = new MemoryStream();
                // Version and crc come back as out arguments. crc prints as eight hex digits, and
                // the content is decoded as UTF-8.
                connection.Server.GetDocumentContent(Get(connection, args[a + 1]).Id, content, out int version, out int crc);
                Console.WriteLine("{0}: version {1}, crc {2:x8}: {3}", args[a + 1], version, crc, System.Text.Encoding.UTF8.GetString(content.ToArray()));
                return a + 2;
            }
            case "document-set":
            {
                int version = int.Parse(args[a + 2], CultureInfo.InvariantCulture);
                var content = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(args[a + 3]));
                // version goes in as the version the document must have and comes back as its new
                // version. false makes the write unforced.
                connection.Server.SetDocumentContent(Get(connection, args[a + 1]).Id, content, ref version, false, out int crc);
                Console.WriteLine("{0}: now version {1}, crc {2:x8}", args[a + 1], version, crc);
                return a + 4;
            }
            case "alarms":
                foreach (AlarmDetails alarm in Get(connection, args[a + 1]).GetAlarms())
                    Console.WriteLine("  {0:u} {1} {2} {3}/{4} ({5}, {6}): {7}", alarm.ActiveTime, alarm.Source, alarm.State, alarm.ConditionName, alarm.SubConditionName,
                        alarm.Severity.Description, alarm.Category, alarm.Message);
                return a + 2;
            case "events":
                foreach (EventDetails e in Get(connection, args[a + 1]).GetEvents(DateTimeOffset.Parse(args[a + 2], CultureInfo.InvariantCulture), DateTimeOffset.Parse(args[a + 3], CultureInfo.InvariantCulture)))
                    Console.WriteLine("  {0:u} {1} ({2}, {3}, {4}): {5}", e.Time, e.Source, e.Severity.Description, e.Category, e.User, e.Message);
                return a + 4;
            case "menu":
            {
                ObjectMenuDetails menu = connection.Server.GetObjectMenu(Get(connection, args[a + 1]).Id, GetObjectMenuOptions.None);
                foreach (MethodDetails method in menu.Methods)
                    Console.WriteLine("  method {0}", method.Name);
                foreach (QueryDetails query in menu.Queries)
                    Console.WriteLine("  query {0}: {1}", query.Title, query.Query);
                foreach (LinkDetails link in menu.Links)
                    Console.WriteLine("  link {0}: {1}", link.DisplayName, link.Details.FullName);
                if (menu.TemplateObject != null)
                    Console.WriteLine("  template {0}", menu.TemplateObject.FullName);
                return a + 2;
            }
            case "methods":
            case "method":
            {
                ObjectId id = Get(connection, args[a + 1]).Id;
                // A single method is wrapped in a one-element array so the same loop prints it.
                // methods uses two words and method three.
                foreach (MethodDetails method in call == "methods" ? connection.Server.GetObjectMethods(id) : new[] { connection.Server.GetObjectMethod(id, args[a + 2]) })
                {
                    var parameters = new List<string>();
                    foreach (MethodParameterDetails parameter in method.Parameters)
                        parameters.Add(parameter.DataType.Name + " " + parameter.Name + (parameter.IsEnabled ? string.Empty : " (disabled)"));
                    Console.WriteLine("  {0}({1}){2}, confirm {3}", method.Name, string.Join(", ", parameters), method.HasReturnValue ? " returns a value" : string.Empty, method.ConfirmType);
                }
                return call == "methods" ? a + 2 : a + 3;
            }
            case "status":
                foreach (ObjectStatusDetails status in connection.Server.GetObjectStatus(Get(connection, args[a + 1]).Id))
                    Console.WriteLine("  {0} = {1}", status.Name, status.Value);
                return a + 2;
            case "offline":
                Offline(connection, Get(connection, args[a + 1]), args[a + 2], args[a + 3], Get(connection, args[a + 4]), args[a + 5], args[a + 6]);
                return a + 7;
            case "tags":
                Tags(connection, args, args[a + 1], Value(args[a + 2], args[a + 3]));
                return a + 4;
            case "browse":
            case "tag-browse":
            {
                ObjectId id = Get(connection, args[a + 1]).Id;
                // For browse, "-" gives an empty class. tag-browse asks for readable tags. The
                // child path is at a + 3 for browse and a + 2 for tag-browse, since tag-browse has
                // no class word.
                using (IBrowse browse = call == "browse" ? connection.Server.GetObjectBrowse(id, args[a + 2] == "-" ? string.Empty : args[a + 2], string.Empty, null)
                    : connection.Server.GetTagBrowse(id, null, TagAccessRights.Readable))
                {
                    string child = args[call == "browse" ? a + 3 : a + 2];
                    Console.WriteLine("{0} of {1}: flat {2}, branches {3}, root {4}", call, args[a + 1], browse.IsFlat, browse.AllowBranches, browse.AllowRoot);
                    Print(browse.List());
                    // The dotted path is split into steps, so "A.B" moves through ["A", "B"].
                    browse.MoveTo(child.Split('.'));
                    Console.WriteLine("at {0}:", child);
                    BrowseNode[] nodes = browse.List();
                    Print(nodes);
                    // The full name and the "/"-joined path are printed only when the child's
                    // listing has items, using the label of its last item.
                    if (nodes.Length > 0)
                    {
                        string fullName = browse.GetFullName(nodes[nodes.Length - 1].Label);
                        Console.WriteLine("{0}: path {1}", fullName, string.Join("/", browse.GetPath(fullName)));
                    }
                }
                return call == "browse" ? a + 4 : a + 3;
            }
            case "aggregate":
            {
                // "-" passes an empty class, which disables the aggregate. An Index of -1 prints
                // "disabled"; otherwise Index picks the active class, so Classes [X, Y] with Index
                // 1 prints Y.
                AggregateDetails aggregate = connection.Server.SetAggregate(Get(connection, args[a + 1]).Id, args[a + 2], args[a + 3] == "-" ? string.Empty : args[a + 3]);
                Console.WriteLine("{0}.{1}: {2}; its classes: {3}", args[a + 1], aggregate.Name, aggregate.Index == -1 ? "disabled" : aggregate.Classes[aggregate.Index], string.Join(", ", aggregate.Classes));
                return a + 4;
            }
            default:
                throw new ArgumentException("unknown call " + call);
        }
    }

    /// <summary>
    /// Builds a two-node system from "HOST:PORT" texts, each node with PollInterval 1000. It
    /// attaches printing handlers, starts the monitor, sleeps for the given seconds, stops it and
    /// disposes it.
    /// </summary>
    private static void Monitor(string first, string second, string seconds)
    {
        var system = new ServerSystem("Example");
        for (int n = 0; n < 2; n++)
        {
            string[] hostPort = (n == 0 ? first : second).Split(':');
            system.Nodes[n] = new ServerNode(ConnectionType.Standard, hostPort[0], int.Parse(hostPort[1], CultureInfo.InvariantCulture)) { PollInterval = 1000 };
        }
        using (var monitor = new ServerSystemMonitor(system))
        {
            monitor.NodeAvailable += (s, e) => Console.WriteLine("NodeAvailable {0}", e.Node);
            monitor.NodeFailed += (s, e) => Console.WriteLine("NodeFailed {0}", e.Node);
            monitor.NodeShutdown += (s, e) => Console.WriteLine("NodeShutdown {0}", e.Node);
            monitor.PreferredNodeChanged += (s, e) => Console.WriteLine("PreferredNodeChanged {0}", e.Node);
            monitor.Start();
            Console.WriteLine("monitoring for {0} s", seconds);
            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(seconds, CultureInfo.InvariantCulture)));
            monitor.Stop();
        }
    }

    private static void Offline(Connection connection, DBObject o, string property, string value, DBObject parent, string name, string className)
    {
        IServer server = connection.Server;
        // Each argument array holds one element for o. ids[0] is the first object returned, and
        // only its property is set.
        ObjectDetails[] made = server.OfflineObjectCreate(new[] { o.Id }, new[] { parent.Id }, new[] { name }, new[] { className });
        var ids = Array.ConvertAll(made, m => m.Id);
        foreach (ObjectDetails m in made)
            Console.WriteLine("  offline {0} {1}", (int)m.Id, m.FullName);
        connection.GetObject(ids[0]).SetProperty(property, value);
        PrintChanges(server.OfflineObjectQuery(ids));
        // The commit before deployment is expected to fail. Only InvalidOperationException is
        // caught and printed, and the steps go on.
        try
        {
            server.OfflineObjectCommit(ids);
        }
        catch (InvalidOperationException e)
        {
            Console.WriteLine("commit failed: {0}", e.Message);
        }
        // The objects are assigned to the logged-on user and deployed before the second commit.
        // The deploy warnings are not printed.
        server.OfflineObjectAssign(ids, connection.UserName);
        server.OfflineObjectSetDeployState(ids, true, out Warning[] warnings);
        PrintChanges(server.OfflineObjectQuery(ids));
        server.OfflineObjectCommit(ids);
        // Queries the same ids after the commit and prints how many are still offline. The
        // original object's property and the new object are then read back, the new one by
        // parent.FullName + "." + name.
        Console.WriteLine("committed; offline objects left: {0}", server.OfflineObjectQuery(ids).Length);
        Console.WriteLine("{0}.{1} = {2}", o.FullName, property, o.GetProperty(property));
        Print(Get(connection, parent.FullName + "." + name));
    }

    private static void Tags(Connection connection, string[] args, string path, object value)
    {
        IServer server = connection.Server;
        // Validates the path and a copy with an "X" added, so one result is expected to be
        // invalid. DataType prints as "-" when null.
        foreach (TagDetails checkedTag in server.ValidateTags(path, path + "X"))
            Console.WriteLine("  {0}: valid {1}, {2}", checkedTag.Path, checkedTag.IsValid, checkedTag.DataType == null ? "-" : checkedTag.DataType.Name);
        using (var other = new Connection("Example.Tags"))
        {
            // The second connection logs on with the same host, port and credentials. It is
            // disposed at the end of the using block.
            other.Connect(new ServerNode(ConnectionType.Standard, args[0], int.Parse(args[1], CultureInfo.InvariantCulture)));
            other.LogOn(args[2], args[3]);
            var updated = new ManualResetEventSlim();
            other.Server.TagsUpdated += (s, e) =>
            {
                foreach (TagUpdate update in e.Updates)
                    Console.WriteLine("TagsUpdated on the second client: tag {0} {1} = {2}", update.Id, update.Status, update.Value);
                updated.Set();
            };
            // The second client adds the same path as tag 1 before the first client writes tag 7,
            // so its handler is in place for the write.
            other.Server.AddTags(new TagDetails { Id = 1, Path = path, UpdateRate = TimeSpan.FromSeconds(1) });

            var tag = new TagDetails { Id = 7, Path = path, UpdateRate = TimeSpan.FromMilliseconds(500) };
            server.AddTags(tag);
            // IsValid, DataType and the initial status and value are not set here. They are read
            // from tag after AddTags returns.
            Console.WriteLine("tag {0} {1}: valid {2}, {3} {4} = {5}, every {6} ms", tag.Id, tag.Path, tag.IsValid, tag.DataType.Name, tag.InitialStatus, tag.InitialValue, tag.UpdateRate.TotalMilliseconds);
            foreach (TagDetails listed in server.ListTags())
                Console.WriteLine("  listed tag {0} {1}", listed.Id, listed.Path);
            server.WriteTagValue(7, value);
            Console.WriteLine("tag 7 written: {0}", server.ReadTagValue(7));
            // Waits up to 5 seconds for the second client's TagsUpdated handler to set the event.
            // Prints whether it did.
            Console.WriteLine("second client heard: {0}", updated.Wait(TimeSpan.FromSeconds(5)));
            // Reads tag 8, which neither client added.
            Console.WriteLine("tag 8 read: {0}", server.ReadTagValue(8));
            server.RemoveTags(7);
            Console.WriteLine("tags left: {0}", server.ListTags().Length);
        }
    }

    private static void PrintChanges(ObjectChangeDetails[] objects)
    {
        foreach (ObjectChangeDetails changed in objects)
        {
            Console.WriteLine("  {0} {1}{2}{3}", (int)changed.Id, changed.FullName, changed.IsNew ? " (new)" : string.Empty, changed.IsDeployed ? " (deployed)" : string.Empty);
            foreach (PropertyChangeDetails change in changed.Changes)
                Console.WriteLine("    {0}: {1} -> {2}", change.Name, change.OldValue ?? "(none)", change.NewValue);
        }
    }

    /// <summary>
    /// The list must name every case label in Run. A call missing here would not end the argument
    /// runs of invoke, setall and overrides, nor Main's skip after a failure. The match is
    /// case-sensitive.
    /// </summary>
    private static bool IsCall(string word) =>
        Array.IndexOf(new[] { "get", "set", "invoke", "find", "children", "descendants", "watch", "create", "setall", "areas", "area-create", "area-rename", "area-move", "area-delete", "area-copy", "state", "poll", "monitor",
            "instance", "delete", "rename", "move", "copy", "convert", "convert-instance", "aggregate",
            "password", "pin", "logon", "validate", "validate-user", "secure-session", "profile", "inactivity",
            "class", "classes", "severities", "queries", "security", "secure", "overrides", "references",
            "export", "import", "versions", "validate-config", "stores", "document", "document-set", "alarms", "events",
            "menu", "methods", "method", "status", "offline", "tags", "browse", "tag-browse" }, word) >= 0;

    /// <summary>
    /// bool.Parse takes "true" or "false" in any case. Any type word other than int, double and
    /// bool returns the text unchanged.
    /// </summary>
    private static object Value(string type, string text)
    {
        switch (type)
        {
            case "int": return int.Parse(text, CultureInfo.InvariantCulture);
            case "double": return double.Parse(text, CultureInfo.InvariantCulture);
            case "bool": return bool.Parse(text);
            default: return text;
        }
    }
}
