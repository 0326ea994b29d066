// The object tree the stand-in server works on, loaded from a data file. Lines:
//   user NAME PASSWORD [PIN]                    (its user object, if any, is the CUser object of that name; PIN: its
//                                                voicemail PIN, none by default)
//   guest                                       (a client that has not logged on may find objects and areas and
//                                                read and advise properties, as the server's guest; without it, nothing)
//   object FULL.NAME CLASS [ID]                 (the parent is the object named by the part before the last dot;
//                                                the root object is named Root; ID: its id, else the next free one)
//   property FULL.NAME PROPERTY TYPE VALUE [readonly] [live]
//                                               (TYPE: int, short, uint, double, bool, string, or ref, whose value is the
//                                                full name of an object given before, kept as its id; a string value runs to
//                                                the line's end, in double quotes if it ends in a flag word; live: a
//                                                client advising it gets its current value at once, then each change)
//   class CLASS PROPERTY TYPE VALUE [readonly] [live]
//                                               (a property each object of the class starts with, those that
//                                                clients create too)
//   aggregate FULL.NAME AGGREGATE CLASS         (an aggregate of the object, disabled if CLASS is ""; PROPERTY
//                                                AGGREGATE.NAME is one of its properties, and AGGREGATE.METHOD runs a
//                                                method of its class)
//   method CLASS METHOD set PROPERTY TYPE VALUE   (sets the property and returns its new value)
//   method CLASS METHOD record CLASS              (adds a child of that class holding the arguments as Arg0.., returns its id)
//   method CLASS METHOD delete                    (deletes the child whose id is the first argument, and the objects
//                                                  below it, returns true)
//   method CLASS METHOD state STATE               (puts the server in that state, Shutdown too, and returns its name;
//                                                  an unknown state is refused as the file is read)
//   method CLASS METHOD sql SOURCES STATEMENT     (runs the SQL statement, to the line's end, against the database and
//                                                  returns the number of rows it changed; one that changes none is
//                                                  refused. Its ? placeholders are bound in order from SOURCES, a
//                                                  comma-separated list of: id (the object's id), arg0, arg1.. (the
//                                                  method's arguments), now (the time, UTC), user (the user's name);
//                                                  - for none)
//   database CONNECTION-STRING                    (the ODBC connection string of the sql methods' database; a relative
//                                                  SystemsXml= path in it is taken from the data file's folder)
//   state STATE [SINCE]                           (the server's state, Main by default, since the time given: ISO 8601, UTC)
//   area FULL.NAME                                (an area of interest; the parent is named as for objects)
//   base CLASS BASECLASS                          (the class derives from the base class; an object converts to the
//                                                  classes that share its class's base)
//   parameter CLASS METHOD NAME TYPE [optional]   (the next parameter of the method, whose line comes before; TYPE as
//                                                  for properties)
//   severity PRIORITY DESCRIPTION                 (a severity; DESCRIPTION runs to the line's end)
//   alarm FULL.NAME STATE PRIORITY CONDITION SUBCONDITION TIME CATEGORY MESSAGE
//                                                 (a current alarm of the object; STATE: Inactive, Disabled,
//                                                  AcceptedUncleared, UnacceptedCleared or UnacceptedUncleared; TIME: when it
//                                                  became active, ISO 8601, UTC; MESSAGE runs to the line's end)
//   event FULL.NAME TIME PRIORITY CATEGORY USER MESSAGE   (a past event of the object, as for alarms)
//   content FULL.NAME TEXT                        (the object is a document holding TEXT, to the line's end, in UTF-8,
//                                                  at version 1; its parent is a document store)
//   version MAJOR.MINOR.BUILD                     (the version the server reports, 6.69.3700 by default; from 6.69.4002
//                                                  passwords come hashed with nonces, see Program.Valid)
//   secure                                        (passwords are taken in a secure session only: outside one, log on,
//                                                  their checks and changes are refused with SecureSessionRequiredException)
// A class's definition holds its class lines' properties (live ones are dynamic, the others configuration),
// its methods with their parameters, the aggregates its objects have, its base and the classes derived from
// it. The objects that hold a string property Query are the query definitions, titled by their names.
// The tags are the objects' properties (see Tags.cs).
// A name holding spaces is written in double quotes ("Operators Group.Operator").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RalriFenServer
{
    internal sealed class Property
    {
        public object Value;
        public bool ReadOnly;
        public bool Live;
        /// <summary>Whether the value is the id of another object.</summary>
        public bool Ref;

        public Property Copy()
        {
            return new Property { Value = Value, ReadOnly = ReadOnly, Live = Live, Ref = Ref };
        }
    }

    internal sealed class Node
    {
        public int Id;
        public int ParentId;
        public string ClassName;
        public string Name;
        public string FullName;
        public readonly Dictionary<string, Property> Properties = new Dictionary<string, Property>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The aggregates by name, each with its class (empty when disabled).</summary>
        public readonly Dictionary<string, string> Aggregates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Of an instance: the template it was made from.</summary>
        public int TemplateId = -1;
        /// <summary>Of an instance: the properties that keep their own values when it takes another template's.</summary>
        public readonly List<string> Overrides = new List<string>();
        /// <summary>The rights of each user over the object and those below it that have none of their own; null: none.</summary>
        public Dictionary<string, int> Security;
        public readonly List<Record> Alarms = new List<Record>();
        public readonly List<Record> Events = new List<Record>();
        /// <summary>Of an offline object: the object it copies (-1: a new one), whether it is deployed, and the user it is assigned to.</summary>
        public int OriginalId = -1;
        public bool Deployed;
        public string AssignedTo;
        /// <summary>Of a document: its content and version.</summary>
        public byte[] Content;
        public int ContentVersion;
    }

    /// <summary>An alarm or event of an object.</summary>
    internal sealed class Record
    {
        public int State;
        public int Priority;
        public DateTime Time;
        public string Condition, SubCondition, Category, User, Message;
    }

    internal sealed class Parameter
    {
        public string Name;
        /// <summary>A value of the parameter's type.</summary>
        public object Sample;
        public bool Optional;
    }

    internal sealed class Method
    {
        public readonly List<Parameter> Parameters = new List<Parameter>();
        public string Kind;
        public string Target;
        public object Value;
        /// <summary>Of a sql method: where each ? of the statement takes its value from, in order.</summary>
        public string[] Sources;
    }

    internal sealed class Tree
    {
        /// <summary>The users' passwords and voicemail PINs, in the form the client sends them.</summary>
        public readonly Dictionary<string, string> Users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Pins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<int, Node> Nodes = new Dictionary<int, Node>();
        public readonly Dictionary<int, Node> Areas = new Dictionary<int, Node>();
        /// <summary>The offline objects, which no name or list finds until they are committed: copies of objects and new ones.</summary>
        public readonly Dictionary<int, Node> Offline = new Dictionary<int, Node>();
        public readonly Dictionary<string, Method> Methods = new Dictionary<string, Method>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The severities' descriptions by priority, in the file's order.</summary>
        public readonly List<KeyValuePair<int, string>> Severities = new List<KeyValuePair<int, string>>();
        /// <summary>The base class of each class that has one.</summary>
        public readonly Dictionary<string, string> Bases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The properties each object of a class starts with, by class.</summary>
        public readonly Dictionary<string, Dictionary<string, Property>> ClassProperties = new Dictionary<string, Dictionary<string, Property>>(StringComparer.OrdinalIgnoreCase);
        public bool Guest;
        public bool Secure;
        public int Version = 6 << 24 | 69 << 16 | 3700;
        /// <summary>The ODBC connection string the sql methods run on, if the data file gives one.</summary>
        public string Database;
        /// <summary>The server states by number, as the client's ServerState names them.</summary>
        public static readonly string[] StateNames = { "None", "Starting", "ConfigurationError", "Main", "Synchronizing", "Standby", "Shutdown", "Initializing", "Loading", "SynchronizingHistoric" };
        /// <summary>The alarm states by number, as the client's AlarmState names them.</summary>
        public static readonly string[] AlarmStates = { "Inactive", "Disabled", "AcceptedUncleared", "UnacceptedCleared", "UnacceptedUncleared" };
        public int State = 3;
        public DateTime StateSince = DateTime.UtcNow;
        private int nextId = 1;
        /// <summary>The ids the data file gives its objects, which no other object may take.</summary>
        private readonly HashSet<int> givenIds = new HashSet<int>();
        private int nextAreaId = 1;
        private static readonly Regex Token = new Regex("\"[^\"]*\"|\\S+");

        public Tree(string path)
        {
            Nodes[0] = new Node { Id = 0, ParentId = -1, ClassName = "CRoot", Name = "Root", FullName = "Root" };
            Areas[0] = new Node { Id = 0, ParentId = -1, Name = "Root", FullName = "Root" };
            string[] lines = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
            foreach (string line in lines)
            {
                string[] f = Token.Matches(line).Cast<Match>().Select(m => Unquote(m.Value)).ToArray();
                if (f[0] == "object" && f.Length > 3 && (int.Parse(f[3], CultureInfo.InvariantCulture) < 1 || !givenIds.Add(int.Parse(f[3], CultureInfo.InvariantCulture))))
                    throw new InvalidDataException("The id " + f[3] + " is the root's or another object's: " + line);
            }
            foreach (string line in lines)
            {
                MatchCollection tokens = Token.Matches(line);
                string[] f = tokens.Cast<Match>().Select(m => Unquote(m.Value)).ToArray();
                switch (f[0])
                {
                    case "user":
                        Users[f[1]] = Transform(f[2]);
                        Pins[f[1]] = Transform(f.Length > 3 ? f[3] : string.Empty);
                        break;
                    case "guest":
                        Guest = true;
                        break;
                    case "secure":
                        Secure = true;
                        break;
                    case "version":
                        int[] parts = f[1].Split('.').Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                        Version = parts[0] << 24 | parts[1] << 16 | parts[2];
                        break;
                    case "object":
                        int dot = f[1].LastIndexOf('.');
                        Node parent = dot < 0 ? Nodes[0] : Find(f[1].Substring(0, dot));
                        Add(parent.Id, f[2], f[1].Substring(dot + 1), f.Length > 3 ? int.Parse(f[3], CultureInfo.InvariantCulture) : (int?)null);
                        break;
                    case "area":
                        int last = f[1].LastIndexOf('.');
                        AddArea(last < 0 ? 0 : FindArea(f[1].Substring(0, last)).Id, f[1].Substring(last + 1));
                        break;
                    case "property":
                        Find(f[1]).Properties[f[2]] = ReadProperty(line, tokens, f[3]);
                        break;
                    case "class":
                        if (!ClassProperties.TryGetValue(f[1], out var defaults))
                            ClassProperties[f[1]] = defaults = new Dictionary<string, Property>(StringComparer.OrdinalIgnoreCase);
                        defaults[f[2]] = ReadProperty(line, tokens, f[3]);
                        foreach (Node node in Nodes.Values.Where(n => string.Equals(n.ClassName, f[1], StringComparison.OrdinalIgnoreCase) && !n.Properties.ContainsKey(f[2])))
                            node.Properties[f[2]] = defaults[f[2]].Copy();
                        break;
                    case "aggregate":
                        Find(f[1]).Aggregates[f[2]] = f[3];
                        break;
                    case "method":
                        var method = new Method { Kind = f[3] };
                        if (method.Kind == "set")
                        {
                            method.Target = f[4];
                            method.Value = Parse(f[5], Rest(line, tokens, 6, 0));
                        }
                        else if (method.Kind == "record" || method.Kind == "state")
                            method.Target = method.Kind == "state" ? StateNames[StateNumber(f[4])] : f[4];
                        else if (method.Kind == "sql")
                        {
                            method.Sources = f[4] == "-" ? new string[0] : f[4].Split(',');
                            method.Target = Rest(line, tokens, 5, 0);
                            if (method.Sources.Any(s => !Regex.IsMatch(s, "^(id|now|user|arg[0-9]+)$")))
                                throw new InvalidDataException("Unknown source in: " + line);
                            if (Regex.Replace(method.Target, "'[^']*'", "").Count(c => c == '?') != method.Sources.Length)
                                throw new InvalidDataException("The statement's ? and the sources differ in number: " + line);
                        }
                        Methods[f[1] + "." + f[2]] = method;
                        break;
                    case "database":
                        // A relative SystemsXml path is taken from the data file's folder.
                        string folder = Path.GetDirectoryName(Path.GetFullPath(path));
                        Database = Regex.Replace(Rest(line, tokens, 1, 0), "(?<=(^|;)\\s*SystemsXml\\s*=\\s*)[^;]*", m =>
                            Path.IsPathRooted(m.Value.Trim()) ? m.Value : Path.Combine(folder, m.Value.Trim()), RegexOptions.IgnoreCase);
                        break;
                    case "base":
                        Bases[f[1]] = f[2];
                        break;
                    case "parameter":
                        if (!Methods.TryGetValue(f[1] + "." + f[2], out Method owner))
                            throw new InvalidDataException("No method " + f[1] + "." + f[2] + " given before: " + line);
                        owner.Parameters.Add(new Parameter { Name = f[3], Sample = f[4] == "string" ? "" : f[4] == "bool" ? false : Parse(f[4], "0"), Optional = f.Length > 5 && f[5] == "optional" });
                        break;
                    case "alarm":
                        int alarmState = Array.IndexOf(AlarmStates, f[2]);
                        Find(f[1]).Alarms.Add(new Record
                        {
                            State = alarmState >= 0 ? alarmState : throw new InvalidDataException("Unknown alarm state: " + line),
                            Priority = int.Parse(f[3], CultureInfo.InvariantCulture),
                            Condition = f[4],
                            SubCondition = f[5],
                            Time = Time(f[6]),
                            Category = f[7],
                            Message = Rest(line, tokens, 8, 0)
                        });
                        break;
                    case "event":
                        Find(f[1]).Events.Add(new Record { Time = Time(f[2]), Priority = int.Parse(f[3], CultureInfo.InvariantCulture), Category = f[4], User = f[5], Message = Rest(line, tokens, 6, 0) });
                        break;
                    case "content":
                        Find(f[1]).Content = Encoding.UTF8.GetBytes(Rest(line, tokens, 2, 0));
                        Find(f[1]).ContentVersion = 1;
                        break;
                    case "severity":
                        Severities.Add(new KeyValuePair<int, string>(int.Parse(f[1], CultureInfo.InvariantCulture), Rest(line, tokens, 2, 0)));
                        break;
                    case "state":
                        State = StateNumber(f[1]);
                        if (f.Length > 2)
                            StateSince = Time(f[2]);
                        break;
                    default:
                        throw new InvalidDataException("Unknown line: " + line);
                }
            }
        }

        /// <summary>Adds an object under the parent, to the tree or to the objects given (as offline objects are).</summary>
        public Node Add(int parentId, string className, string name, int? id = null, Dictionary<int, Node> into = null)
        {
            Node parent = Nodes[parentId];
            if (id == null)
            {
                while (Nodes.ContainsKey(nextId) || givenIds.Contains(nextId))
                    nextId++;
                id = nextId++;
            }
            var node = new Node
            {
                Id = id.Value,
                ParentId = parentId,
                ClassName = className,
                Name = name,
                FullName = parentId == 0 ? name : parent.FullName + "." + name
            };
            TakeDefaults(node);
            (into ?? Nodes)[node.Id] = node;
            return node;
        }

        /// <summary>Gives the object the properties of its class that it lacks.</summary>
        public void TakeDefaults(Node node)
        {
            if (ClassProperties.TryGetValue(node.ClassName, out var defaults))
                foreach (var property in defaults.Where(p => !node.Properties.ContainsKey(p.Key)))
                    node.Properties[property.Key] = property.Value.Copy();
        }

        public Node AddArea(int parentId, string name)
        {
            var area = new Node { Id = nextAreaId++, ParentId = parentId, Name = name };
            Areas[area.Id] = area;
            Rename(area, name, Areas);
            return area;
        }

        /// <summary>Names an object or area and renames those below it to match.</summary>
        public void Rename(Node node, string name, Dictionary<int, Node> nodes)
        {
            node.Name = name;
            node.FullName = node.ParentId == 0 ? name : nodes[node.ParentId].FullName + "." + name;
            foreach (Node child in nodes.Values.Where(a => a.ParentId == node.Id).ToList())
                Rename(child, child.Name, nodes);
        }

        /// <summary>The classes the file names: of objects, aggregates, properties, methods and bases.</summary>
        public List<string> Classes()
        {
            return Nodes.Values.Select(n => n.ClassName).Concat(Nodes.Values.SelectMany(n => n.Aggregates.Values).Where(c => c.Length > 0))
                .Concat(ClassProperties.Keys).Concat(Methods.Keys.Select(m => m.Substring(0, m.IndexOf('.'))))
                .Concat(Bases.Keys).Concat(Bases.Values).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public Node FindArea(string fullName)
        {
            return Areas.Values.FirstOrDefault(a => a.Id != 0 && string.Equals(a.FullName, fullName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Whether the client reads what changed at the build given, as it judges: minor 69 or more, and the build at least that.</summary>
        public bool From(int build)
        {
            return (Version >> 16 & 0xFF) >= 69 && (Version & 0xFFFF) >= build;
        }

        public Node Find(string fullName)
        {
            return Nodes.Values.FirstOrDefault(n => string.Equals(n.FullName, fullName, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsBelow(Node node, int ancestorId, Dictionary<int, Node> nodes)
        {
            for (Node n = node; n.ParentId != -1; n = nodes[n.ParentId])
                if (n.ParentId == ancestorId)
                    return true;
            return false;
        }

        public static int StateNumber(string name)
        {
            int state = Array.FindIndex(StateNames, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            return state >= 0 ? state : throw new InvalidDataException("Unknown state: " + name);
        }

        /// <summary>
        /// Reads exported object, property and aggregate lines, their names taken from the parent:
        /// checks them all, then adds the objects they name (with merge, those there already take
        /// the lines too; without, they are refused). Gives the first line's object; the objects
        /// added go to the list.
        /// </summary>
        public Node Import(Node parent, IEnumerable<string> lines, bool merge, List<Node> added)
        {
            string prefix = parent.Id == 0 ? string.Empty : parent.FullName + ".";
            var names = new HashSet<string>(Nodes.Values.Select(n => n.FullName), StringComparer.OrdinalIgnoreCase);
            var steps = new List<Action>();
            string top = null;
            foreach (string line in lines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                MatchCollection tokens = Token.Matches(line);
                string[] f = tokens.Cast<Match>().Select(m => Unquote(m.Value)).ToArray();
                if (f.Length < (f[0] == "object" ? 3 : 4) || (f[0] != "object" && f[0] != "property" && f[0] != "aggregate"))
                    throw new InvalidDataException("Not an object, property or aggregate line: " + line);
                string name = prefix + f[1];
                int dot = name.LastIndexOf('.');
                if (f[0] == "object")
                {
                    if (!merge && names.Contains(name))
                        throw new InvalidDataException("An object named " + name + " is there already.");
                    if (dot >= 0 && !names.Contains(name.Substring(0, dot)))
                        throw new InvalidDataException("No object holds " + name + ".");
                    names.Add(name);
                    top = top ?? name;
                    steps.Add(() =>
                    {
                        if (Find(name) == null)
                            added.Add(Add(dot < 0 ? 0 : Find(name.Substring(0, dot)).Id, f[2], name.Substring(dot + 1)));
                    });
                    continue;
                }
                if (!names.Contains(name))
                    throw new InvalidDataException("No object " + name + " for: " + line);
                if (f[0] == "property")
                {
                    Property property = ReadProperty(line, tokens, f[3]);
                    steps.Add(() => Find(name).Properties[f[2]] = property);
                }
                else
                    steps.Add(() => Find(name).Aggregates[f[2]] = f[3]);
            }
            if (top == null)
                throw new InvalidDataException("No object line.");
            steps.ForEach(step => step());
            return Find(top);
        }

        /// <summary>The form the client sends a password in: base64 of the MD5 of 64 zero bytes and the password's UTF-16.</summary>
        public static string Transform(string password)
        {
            if (password.Length == 0)
                return password;
            byte[] data = new byte[64].Concat(Encoding.Unicode.GetBytes(password)).ToArray();
            using (var md5 = MD5.Create())
                return Convert.ToBase64String(md5.ComputeHash(data));
        }

        /// <summary>The value and flags of a property or class line, from its TYPE field on.</summary>
        private Property ReadProperty(string line, MatchCollection tokens, string type)
        {
            var property = new Property();
            int flags = 0;
            for (int t = tokens.Count - 1; t > 3; t--, flags++)
            {
                if (tokens[t].Value == "readonly")
                    property.ReadOnly = true;
                else if (tokens[t].Value == "live")
                    property.Live = true;
                else
                    break;
            }
            string text = Rest(line, tokens, 4, flags);
            property.Ref = type == "ref";
            property.Value = property.Ref ? (Find(text) ?? throw new InvalidDataException("No object " + text + " given before: " + line)).Id : Parse(type, text);
            return property;
        }

        /// <summary>A time in ISO 8601, UTC.</summary>
        private static DateTime Time(string text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        /// <summary>The line from the field given to the end, less the flags at its end; the quotes round one token are dropped.</summary>
        private static string Rest(string line, MatchCollection tokens, int field, int flags)
        {
            int last = tokens.Count - 1 - flags;
            if (field > last)
                return string.Empty;
            string text = line.Substring(tokens[field].Index, tokens[last].Index + tokens[last].Length - tokens[field].Index);
            return field == last ? Unquote(text) : text;
        }

        private static string Unquote(string text)
        {
            return text.Length > 1 && text[0] == '"' && text[text.Length - 1] == '"' ? text.Substring(1, text.Length - 2) : text;
        }

        private static object Parse(string type, string text)
        {
            switch (type)
            {
                case "int": return int.Parse(text, CultureInfo.InvariantCulture);
                case "short": return short.Parse(text, CultureInfo.InvariantCulture);
                case "uint": return uint.Parse(text, CultureInfo.InvariantCulture);
                case "double": return double.Parse(text, CultureInfo.InvariantCulture);
                case "bool": return bool.Parse(text);
                case "string": return text;
                default: throw new InvalidDataException("Unknown type: " + type);
            }
        }
    }
}
