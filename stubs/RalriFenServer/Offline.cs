// The stand-in server's offline edits (see Program.cs): offline copies of objects and new offline
// objects, edited as objects are, assigned, deployed, then committed to the tree.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalriFenServer
{
    internal sealed partial class Program
    {
        /// <summary>
        /// OfflineObjectCreate: an offline copy of each object given (the one it has, if any) and
        /// the new offline objects; all are checked before any is made.
        /// </summary>
        private byte[] OfflineCreate(BinaryReader r)
        {
            var existing = Enumerable.Range(0, r.ReadInt32()).Select(i => Object(r.ReadInt32())).ToList();
            var added = Enumerable.Range(0, r.ReadInt32()).Select(i => new { Parent = Parent(r.ReadInt32()), Name = ReadStr(r), Class = ReadStr(r) }).ToList();
            if (existing.Any(n => n.Id == 0))
                throw new Fault("System.InvalidOperationException", "The root has no offline copy.");
            foreach (var n in added)
            {
                Free(n.Parent, n.Name);
                if (tree.Offline.Values.Any(o => o.OriginalId == -1 && o.ParentId == n.Parent.Id && Same(o.Name, n.Name)) || added.Count(o => o.Parent == n.Parent && Same(o.Name, n.Name)) > 1)
                    throw new Fault("System.ArgumentException", "An offline object named " + n.Name + " is already in " + n.Parent.FullName + ".");
            }
            var made = existing.Select(n => OfflineOf(n.Id) ?? OfflineCopy(n)).ToList();
            made.AddRange(added.Select(n => tree.Add(n.Parent.Id, n.Class, n.Name, null, tree.Offline)));
            return Body(w => { w.Write(made.Count); made.ForEach(n => Details(w, n)); });
        }

        private Node OfflineCopy(Node node)
        {
            Node copy = tree.Add(node.ParentId, node.ClassName, node.Name, null, tree.Offline);
            foreach (var property in node.Properties)
                copy.Properties[property.Key] = property.Value.Copy();
            foreach (var aggregate in node.Aggregates)
                copy.Aggregates[aggregate.Key] = aggregate.Value;
            copy.OriginalId = node.Id;
            return copy;
        }

        /// <summary>The offline object of the id, or the offline copy of the object of the id; null if none.</summary>
        private Node OfflineOf(int id)
        {
            return tree.Offline.TryGetValue(id, out Node node) ? node : tree.Offline.Values.FirstOrDefault(o => o.OriginalId == id);
        }

        /// <summary>The offline objects of a request's ids, each of which must have one.</summary>
        private List<Node> Offline(BinaryReader r)
        {
            return Enumerable.Range(0, r.ReadInt32()).Select(i => r.ReadInt32())
                .Select(id => OfflineOf(id) ?? throw new Fault("InvalidObjectException", "The object " + id + " has no offline copy.", id)).ToList();
        }

        /// <summary>
        /// OfflineObjectCommit: deployed offline objects, assigned to none or to the user, become
        /// real: a copy's changes go to its object, a new object joins the tree. All are checked first.
        /// </summary>
        private byte[] OfflineCommit(Session session, List<Node> copies)
        {
            foreach (Node copy in copies)
            {
                if (!copy.Deployed)
                    throw new Fault("System.InvalidOperationException", "The offline object " + copy.FullName + " is not deployed.");
                if (copy.AssignedTo != null && !Same(copy.AssignedTo, session.User))
                    throw new Fault("System.UnauthorizedAccessException", "The offline object " + copy.FullName + " is assigned to " + copy.AssignedTo + ".");
                if (copy.OriginalId == -1 ? !tree.Nodes.ContainsKey(copy.ParentId) : !tree.Nodes.ContainsKey(copy.OriginalId))
                    throw new Fault("InvalidObjectException", "The object of the offline object " + copy.FullName + " is gone.", copy.Id);
                if (copy.OriginalId == -1)
                    Free(tree.Nodes[copy.ParentId], copy.Name);
            }
            foreach (Node copy in copies)
            {
                tree.Offline.Remove(copy.Id);
                if (copy.OriginalId == -1)
                {
                    tree.Nodes[copy.Id] = copy;
                    ObjectEvent(0xC8, copy);
                    continue;
                }
                Node original = tree.Nodes[copy.OriginalId];
                foreach (var property in copy.Properties.Where(p => !original.Properties.ContainsKey(p.Key) || !Equals(original.Properties[p.Key].Value, p.Value.Value)))
                {
                    if (!original.Properties.ContainsKey(property.Key))
                        original.Properties[property.Key] = new Property();
                    Set(original, property.Key, property.Value.Value);
                }
                foreach (var aggregate in copy.Aggregates)
                    original.Aggregates[aggregate.Key] = aggregate.Value;
            }
            return Body(w => { });
        }

        /// <summary>An offline object's id, whether it is new and deployed, its name and the properties it changes.</summary>
        private void Changes(BinaryWriter w, Node copy)
        {
            Node original = copy.OriginalId == -1 ? null : Lookup(copy.OriginalId);
            var changes = copy.Properties.Where(p => original == null || !original.Properties.ContainsKey(p.Key) || !Equals(original.Properties[p.Key].Value, p.Value.Value)).ToList();
            w.Write(copy.Id);
            w.Write(copy.OriginalId == -1);
            w.Write(copy.Deployed);
            Str(w, copy.FullName);
            w.Write(changes.Count);
            foreach (var change in changes)
            {
                Str(w, change.Key);
                Variant(w, original != null && original.Properties.TryGetValue(change.Key, out Property old) ? old.Value : null);
                Variant(w, change.Value.Value);
            }
        }

        /// <summary>An object's flags: group, instance, and of offline copies and the objects they copy.</summary>
        private int Flags(Node node)
        {
            int flags = (node.ClassName == "CGroup" ? 0x2 : 0) | (node.TemplateId != -1 ? 0x4 : 0);
            if (tree.Offline.ContainsKey(node.Id))
                flags |= 0x100000 | (node.OriginalId == -1 ? 0x200000 : 0) | (node.Deployed ? 0x400000 : 0);
            else if (tree.Offline.Values.Any(o => o.OriginalId == node.Id))
                flags |= 0x80000;
            return flags;
        }
    }
}
