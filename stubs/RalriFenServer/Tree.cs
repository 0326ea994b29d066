// The object tree the stand-in server works on, loaded from a data file. Lines:
//   user NAME PASSWORD
//   object FULL.NAME CLASS                       (the parent is the object named by the part before the last dot)
//   property FULL.NAME PROPERTY TYPE VALUE [readonly]   (TYPE: int, double, bool, string; a string value runs to the line's end)
//   method CLASS METHOD set PROPERTY TYPE VALUE   (sets the property and returns its new value)
//   method CLASS METHOD record CLASS              (adds a child of that class holding the arguments as Arg0.., returns its id)
//   method CLASS METHOD delete                    (deletes the child whose id is the first argument, returns true)
//   method CLASS METHOD state STATE               (puts the server in that state, Shutdown too, and returns its name)
//   state STATE [SINCE]                           (the server's state, Main by default, since the time given: ISO 8601, UTC)
//   area FULL.NAME                                (an area of interest; the parent is named as for objects)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RalriFenServer
{
    internal sealed class Property
    {
        public object Value;
        public bool ReadOnly;
    }

    internal sealed class Node
    {
        public int Id;
        public int ParentId;
        public string ClassName;
        public string Name;
        public string FullName;
        public readonly Dictionary<string, Property> Properties = new Dictionary<string, Property>(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class Method
    {
        public string Kind;
        public string Target;
        public object Value;
    }

    internal sealed class Tree
    {
        public readonly Dictionary<string, string> Users = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<int, Node> Nodes = new Dictionary<int, Node>();
        public readonly Dictionary<int, Node> Areas = new Dictionary<int, Node>();
        public readonly Dictionary<string, Method> Methods = new Dictionary<string, Method>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The server states by number, as the client's ServerState names them.</summary>
        public static readonly string[] StateNames = { "None", "Starting", "ConfigurationError", "Main", "Synchronizing", "Standby", "Shutdown", "Initializing", "Loading", "SynchronizingHistoric" };
        public int State = 3;
        public DateTime StateSince = DateTime.UtcNow;
        private int nextId = 1;
        private int nextAreaId = 1;

        public Tree(string path)
        {
            Nodes[0] = new Node { Id = 0, ParentId = -1, ClassName = "CRoot", Name = "Root", FullName = "Root" };
            Areas[0] = new Node { Id = 0, ParentId = -1, Name = "Root", FullName = "Root" };
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                string[] f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                switch (f[0])
                {
                    case "user":
                        Users[f[1]] = f[2];
                        break;
                    case "object":
                        int dot = f[1].LastIndexOf('.');
                        Node parent = dot < 0 ? Nodes[0] : Find(f[1].Substring(0, dot));
                        Add(parent.Id, f[2], f[1].Substring(dot + 1));
                        break;
                    case "area":
                        int last = f[1].LastIndexOf('.');
                        AddArea(last < 0 ? 0 : FindArea(f[1].Substring(0, last)).Id, f[1].Substring(last + 1));
                        break;
                    case "property":
                        bool readOnly = f[f.Length - 1] == "readonly";
                        Find(f[1]).Properties[f[2]] = new Property { Value = Parse(f[3], Rest(line, 4, readOnly)), ReadOnly = readOnly };
                        break;
                    case "method":
                        var method = new Method { Kind = f[3] };
                        if (method.Kind == "set")
                        {
                            method.Target = f[4];
                            method.Value = Parse(f[5], Rest(line, 6, false));
                        }
                        else if (method.Kind == "record" || method.Kind == "state")
                            method.Target = f[4];
                        Methods[f[1] + "." + f[2]] = method;
                        break;
                    case "state":
                        State = StateNumber(f[1]);
                        if (f.Length > 2)
                            StateSince = DateTime.Parse(f[2], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                        break;
                    default:
                        throw new InvalidDataException("Unknown line: " + line);
                }
            }
        }

        public Node Add(int parentId, string className, string name)
        {
            Node parent = Nodes[parentId];
            var node = new Node
            {
                Id = nextId++,
                ParentId = parentId,
                ClassName = className,
                Name = name,
                FullName = parentId == 0 ? name : parent.FullName + "." + name
            };
            Nodes[node.Id] = node;
            return node;
        }

        public Node AddArea(int parentId, string name)
        {
            var area = new Node { Id = nextAreaId++, ParentId = parentId, Name = name };
            Areas[area.Id] = area;
            Rename(area, name);
            return area;
        }

        /// <summary>Names an area and renames the areas below it to match.</summary>
        public void Rename(Node area, string name)
        {
            area.Name = name;
            area.FullName = area.ParentId == 0 ? name : Areas[area.ParentId].FullName + "." + name;
            foreach (Node child in Areas.Values.Where(a => a.ParentId == area.Id).ToList())
                Rename(child, child.Name);
        }

        public Node FindArea(string fullName)
        {
            return Areas.Values.FirstOrDefault(a => a.Id != 0 && string.Equals(a.FullName, fullName, StringComparison.OrdinalIgnoreCase));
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

        private static string Rest(string line, int field, bool dropLast)
        {
            string[] f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", f.Skip(field).Take(f.Length - field - (dropLast ? 1 : 0)));
        }

        private static object Parse(string type, string text)
        {
            switch (type)
            {
                case "int": return int.Parse(text, CultureInfo.InvariantCulture);
                case "double": return double.Parse(text, CultureInfo.InvariantCulture);
                case "bool": return bool.Parse(text);
                case "string": return text;
                default: throw new InvalidDataException("Unknown type: " + type);
            }
        }
    }
}
