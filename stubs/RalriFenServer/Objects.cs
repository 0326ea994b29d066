// The stand-in server's object edits (see Program.cs): instances of templates, delete, rename,
// move, copy, conversions and aggregates; security.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalriFenServer
{
    internal sealed partial class Program
    {
        /// <summary>CreateInstance: a copy of the template and the objects below it, made from the template.</summary>
        private byte[] CreateInstance(BinaryReader r)
        {
            Node parent = Parent(r.ReadInt32());
            Node template = Object(r.ReadInt32());
            Node instance = CopyObject(template, parent, ReadStr(r));
            instance.TemplateId = template.Id;
            return Body(w => Details(w, instance));
        }

        /// <summary>GetTemplateObject: the template of the nearest instance that holds the object, or is it.</summary>
        private Node TemplateOf(Node node)
        {
            while (node != null && node.TemplateId == -1)
                node = Lookup(node.ParentId);
            return node == null ? null : Lookup(node.TemplateId);
        }

        /// <summary>DeleteObject: without force, an object that holds others is refused; with force they go too.</summary>
        private byte[] Delete(BinaryReader r)
        {
            Node node = Object(r.ReadInt32());
            bool force = r.ReadInt32() != 0;
            if (node.Id == 0)
                throw new Fault("System.InvalidOperationException", "The root cannot be deleted.");
            if (!force && tree.Nodes.Values.Any(n => n.ParentId == node.Id))
                throw new Fault("System.InvalidOperationException", "The object " + node.FullName + " holds other objects.");
            Remove(node);
            return Body(w => w.Write(0));
        }

        private byte[] Rename(BinaryReader r)
        {
            Node node = Object(r.ReadInt32());
            string name = ReadStr(r);
            if (node.Id == 0)
                throw new Fault("System.InvalidOperationException", "The root cannot be renamed.");
            if (!Same(node.Name, name))
                Free(Lookup(node.ParentId), name);
            tree.Rename(node, name, tree.Nodes);
            ObjectEvent(0xCB, node);
            return Body(w => Details(w, node));
        }

        private byte[] MoveOrCopy(BinaryReader r)
        {
            Node node = Object(r.ReadInt32());
            Node parent = Parent(r.ReadInt32());
            if (r.ReadInt32() == 0)
            {
                Node copy = CopyObject(node, parent, ReadStr(r));
                return Body(w => { Details(w, copy); w.Write(0); });
            }
            if (parent == node || tree.IsBelow(parent, node.Id, tree.Nodes))
                throw new Fault("System.InvalidOperationException", "The object " + node.FullName + " cannot move below itself.");
            Free(parent, node.Name);
            node.ParentId = parent.Id;
            tree.Rename(node, node.Name, tree.Nodes);
            ObjectEvent(0xCB, node);
            return Body(w => { Details(w, node); w.Write(0); });
        }

        /// <summary>Copies an object and the objects below it under the parent, telling advised clients of each copy.</summary>
        private Node CopyObject(Node source, Node parent, string name)
        {
            if (parent == source || tree.IsBelow(parent, source.Id, tree.Nodes))
                throw new Fault("System.InvalidOperationException", "The object " + source.FullName + " cannot be copied below itself.");
            Free(parent, name);
            Node copy = tree.Add(parent.Id, source.ClassName, name);
            foreach (var property in source.Properties)
                copy.Properties[property.Key] = property.Value.Copy();
            foreach (var aggregate in source.Aggregates)
                copy.Aggregates[aggregate.Key] = aggregate.Value;
            copy.TemplateId = source.TemplateId;
            ObjectEvent(0xC8, copy);
            foreach (Node child in tree.Nodes.Values.Where(n => n.ParentId == source.Id).ToList())
                CopyObject(child, copy, child.Name);
            return copy;
        }

        /// <summary>The classes an object converts to: the others that share its class's base.</summary>
        private List<string> Conversions(Node node)
        {
            if (!tree.Bases.TryGetValue(node.ClassName, out string baseClass))
                return new List<string>();
            return tree.Bases.Where(b => Same(b.Value, baseClass) && !Same(b.Key, node.ClassName)).Select(b => b.Key).ToList();
        }

        /// <summary>ConvertObject: the object takes the class, and the properties of the class it lacks.</summary>
        private byte[] ConvertObject(BinaryReader r)
        {
            Node node = Object(r.ReadInt32());
            string className = ReadStr(r);
            node.ClassName = Conversions(node).FirstOrDefault(c => Same(c, className))
                ?? throw new Fault("System.InvalidOperationException", "The object " + node.FullName + " does not convert to " + className + ".");
            tree.TakeDefaults(node);
            ObjectEvent(0xC9, node);
            return Body(w => { Details(w, node); w.Write(0); });
        }

        /// <summary>
        /// ConvertInstance: the instance takes copies of the other template's objects in place of its
        /// own, and its properties' values, but for its overridden properties unless forced.
        /// </summary>
        private byte[] ConvertInstance(BinaryReader r)
        {
            Node instance = Object(r.ReadInt32());
            Node template = Object(r.ReadInt32());
            bool force = r.ReadInt32() != 0;
            if (instance.TemplateId == -1)
                throw new Fault("System.InvalidOperationException", "The object " + instance.FullName + " is not an instance.");
            if (template == instance || tree.IsBelow(template, instance.Id, tree.Nodes) || tree.IsBelow(instance, template.Id, tree.Nodes))
                throw new Fault("System.InvalidOperationException", "The instance " + instance.FullName + " cannot take a template that holds it or that it holds.");
            foreach (Node child in tree.Nodes.Values.Where(n => n.ParentId == instance.Id).ToList())
                Remove(child);
            foreach (Node child in tree.Nodes.Values.Where(n => n.ParentId == template.Id).ToList())
                CopyObject(child, instance, child.Name);
            foreach (var property in template.Properties.Where(p => force || !instance.Overrides.Contains(p.Key, StringComparer.OrdinalIgnoreCase)))
                instance.Properties[property.Key] = property.Value.Copy();
            if (force)
                instance.Overrides.Clear();
            instance.TemplateId = template.Id;
            ObjectEvent(0xC9, instance);
            return Body(w => w.Write(0));
        }

        /// <summary>SetAggregate: the aggregate, new or not, takes the class; an empty class disables it.</summary>
        private byte[] SetAggregate(BinaryReader r)
        {
            Node node = Object(r.ReadInt32());
            string name = ReadStr(r);
            name = node.Aggregates.Keys.FirstOrDefault(k => Same(k, name)) ?? name;
            node.Aggregates[name] = ReadStr(r);
            ObjectEvent(0xC9, node);
            return Body(w => AggregateDetails(w, node, name));
        }

        /// <summary>
        /// An aggregate's name, the index of its class among those it has on the objects of its
        /// object's class (-1: disabled), flags, those classes and alarm conditions.
        /// </summary>
        private void AggregateDetails(BinaryWriter w, Node node, string name)
        {
            var classes = AggregateClasses(node.ClassName, name);
            Str(w, name);
            w.Write(classes.FindIndex(c => Same(c, node.Aggregates[name])));
            w.Write(0);
            w.Write(classes.Count);
            classes.ForEach(c => Str(w, c));
            w.Write(0);
        }

        /// <summary>The access control list the object has, or takes from the nearest object above it that has one.</summary>
        private byte[] Security(BinaryReader r)
        {
            Node node = Object(r.ReadInt32());
            Node holder = node;
            while (holder != null && holder.Security == null)
                holder = Lookup(holder.ParentId);
            var entries = holder == null ? new Dictionary<string, int>() : holder.Security;
            return Body(w =>
            {
                w.Write(entries.Count);
                foreach (var entry in entries)
                {
                    Str(w, entry.Key);
                    w.Write(entry.Value);
                }
                w.Write(node.Security == null && node.Id != 0 ? 1 : 0);
            });
        }

        /// <summary>
        /// SetSecurity: the object keeps the list, or none if the list is inherited from its parent;
        /// the objects below it may lose theirs.
        /// </summary>
        private byte[] SetSecurity(BinaryReader r)
        {
            Node node = Object(r.ReadInt32());
            var entries = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int count = r.ReadInt32(); count > 0; count--)
                entries[ReadStr(r)] = r.ReadInt32();
            bool inherited = r.ReadInt32() != 0;
            bool removeFromDescendants = r.ReadInt32() != 0;
            node.Security = inherited ? null : entries;
            if (removeFromDescendants)
                foreach (Node below in tree.Nodes.Values.Where(n => tree.IsBelow(n, node.Id, tree.Nodes)))
                    below.Security = null;
            return Body(w => w.Write(0));
        }

        /// <summary>
        /// The session user's rights over the object from the nearest access control list (all if
        /// there is none): the user's and Everyone's, or a client that has not logged on Guest's.
        /// </summary>
        private int Rights(Node node)
        {
            for (; node != null; node = Lookup(node.ParentId))
            {
                var entries = node.Security;
                int Of(string user) => user != null && entries.TryGetValue(user, out int rights) ? rights : 0;
                if (entries != null)
                    return current?.User == null ? Of("Guest") | Of("Web") : Of(current.User) | Of("Everyone");
            }
            return -1;
        }

        /// <summary>The classes an aggregate has on the objects of a class.</summary>
        private List<string> AggregateClasses(string className, string name)
        {
            return tree.Nodes.Values.Where(n => Same(n.ClassName, className) && n.Aggregates.ContainsKey(name))
                .Select(n => n.Aggregates[name]).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Refuses a name that an object in the parent has.</summary>
        private void Free(Node parent, string name)
        {
            if (tree.Find(parent.Id == 0 ? name : parent.FullName + "." + name) != null)
                throw new Fault("System.ArgumentException", "An object named " + name + " is already in " + parent.FullName + ".");
        }

        private Node Parent(int id)
        {
            id = id == -1 ? 0 : id;
            return tree.Nodes.TryGetValue(id, out Node parent) ? parent : throw new Fault("InvalidObjectException", "No object has the id " + id + ".", id);
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
