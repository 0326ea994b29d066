// The stand-in server's browse links (see Program.cs): a browse of objects (of a class, or holding
// others) or of tags (child objects, and the properties of the object it is at, writable ones only
// if asked), from the object the browse started at.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalriFenServer
{
    internal sealed partial class Program
    {
        private byte[] Browse(Session session, int code, BinaryReader r)
        {
            switch (code)
            {
                case 100: // Init: not flat, with branches, the root selectable in an object browse
                    session.Browse = Enumerable.Range(0, r.ReadInt32()).Select(i => ReadVariant(r)).ToArray();
                    session.Position.Clear();
                    return Body(w => { w.Write(false); w.Write(true); w.Write(!Tags(session)); });
                case 101: // List
                {
                    Node at = BrowsedAt(session);
                    var children = tree.Nodes.Values.Where(n => n.ParentId == at.Id && n.Id != 0
                        && (Tags(session) || (string)session.Browse[2] == string.Empty || IsA(n.ClassName, (string)session.Browse[2]) || HasChildren(n))).ToList();
                    var tags = Tags(session) ? at.Properties.Where(p => ((int)session.Browse[2] & 2) == 0 || !p.Value.ReadOnly).Select(p => p.Key).ToList() : new List<string>();
                    return Body(w =>
                    {
                        w.Write(children.Count + tags.Count);
                        foreach (Node child in children)
                        {
                            w.Write(HasChildren(child));
                            Str(w, child.Name);
                            Str(w, child.ClassName);
                            Str(w, child.Properties.TryGetValue("Description", out Property d) ? d.Value as string : string.Empty);
                        }
                        foreach (string tag in tags)
                        {
                            w.Write(false);
                            Str(w, tag);
                            Str(w, "SCX_ICON_TAG");
                            Str(w, string.Empty);
                        }
                    });
                }
                case 102: // MoveTo: the names of the objects from the browsed one down
                {
                    var position = Enumerable.Range(0, r.ReadInt32()).Select(i => ReadStr(r)).ToList();
                    Node at = Browsed(session);
                    foreach (string name in position)
                        at = Child(at, name) ?? throw new Fault("System.ArgumentException", "No object " + name + " is in " + at.FullName + ".");
                    session.Position.Clear();
                    session.Position.AddRange(position);
                    return Body(w => { });
                }
                case 103: // GetFullName: of a child object, or a tag of the object it is at
                {
                    Node at = BrowsedAt(session);
                    string name = ReadStr(r);
                    Node child = Child(at, name);
                    string fullName = child != null ? child.FullName
                        : Tags(session) && at.Properties.ContainsKey(name) ? (at.Id == 0 ? name : at.FullName + "." + name)
                        : throw new Fault("System.ArgumentException", "Nothing named " + name + " is in " + at.FullName + ".");
                    return Body(w => Str(w, fullName));
                }
                case 104: // GetPath: the names from the browsed object down to the object or tag
                {
                    string fullName = ReadStr(r);
                    Node node = tree.Find(fullName);
                    string tag = null;
                    if (node == null && Tags(session))
                        TagOf(fullName, out node, out tag);
                    int root = (int)session.Browse[1];
                    if (node == null || (node.Id != root && !tree.IsBelow(node, root, tree.Nodes)))
                        throw new Fault("System.ArgumentException", fullName + " is not in the browse.");
                    var path = new List<string>();
                    if (tag != null)
                        path.Add(tag);
                    for (; node.Id != root; node = tree.Nodes[node.ParentId])
                        path.Insert(0, node.Name);
                    return Body(w => { w.Write(path.Count); path.ForEach(p => Str(w, p)); });
                }
            }
            throw new Fault("System.NotSupportedException", "The stand-in server does not answer browse request " + code + ".");
        }

        private static bool Tags(Session session)
        {
            return Equals(session.Browse[0], "tags");
        }

        private Node Browsed(Session session)
        {
            return Lookup((int)session.Browse[1]) ?? throw new Fault("InvalidObjectException", "The browsed object is gone.", (int)session.Browse[1]);
        }

        /// <summary>The object the browse is at.</summary>
        private Node BrowsedAt(Session session)
        {
            Node at = Browsed(session);
            foreach (string name in session.Position)
                at = Child(at, name) ?? throw new Fault("InvalidObjectException", "The browse's object " + name + " is gone.", at.Id);
            return at;
        }

        private Node Child(Node parent, string name)
        {
            return tree.Nodes.Values.FirstOrDefault(n => n.ParentId == parent.Id && n.Id != 0 && Same(n.Name, name));
        }

        private bool HasChildren(Node node)
        {
            return tree.Nodes.Values.Any(n => n.ParentId == node.Id);
        }

        /// <summary>Whether the class is the other or derives from it.</summary>
        private bool IsA(string className, string baseClass)
        {
            for (string c = className; c != null; c = tree.Bases.TryGetValue(c, out string b) ? b : null)
                if (Same(c, baseClass))
                    return true;
            return false;
        }
    }
}
