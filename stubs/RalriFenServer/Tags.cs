// The stand-in server's tag data source (see Program.cs): a tag is a property of an object, its
// path the object's full name and the property's name (a property of the root: its name alone);
// each client adds tags under ids of its own and hears of their changes.
using System.IO;
using System.Linq;

namespace RalriFenServer
{
    internal sealed class Tag
    {
        public string Path;
        public uint Rate;
        public int NodeId;
        public string Property;
    }

    internal sealed partial class Program
    {
        /// <summary>
        /// AddTags: each tag's validity, type, update rate (the one asked for), status and value;
        /// then whether the client has tags now and had none.
        /// </summary>
        private byte[] AddTags(Session session, BinaryReader r)
        {
            bool had = session.Tags.Count > 0;
            var added = Enumerable.Range(0, r.ReadInt32()).Select(i => new { Id = r.ReadInt32(), Path = ReadStr(r), Rate = r.ReadUInt32() }).ToList();
            return Body(w =>
            {
                foreach (var tag in added)
                {
                    bool valid = TagOf(tag.Path, out Node node, out string property);
                    object value = valid ? node.Properties[property].Value : null;
                    if (valid)
                        session.Tags[tag.Id] = new Tag { Path = tag.Path, Rate = tag.Rate, NodeId = node.Id, Property = property };
                    w.Write(valid);
                    w.Write(VarType(value));
                    w.Write(tag.Rate);
                    Str(w, valid ? "Good" : "Bad: no object holds the property " + tag.Path);
                    Variant(w, value);
                }
                w.Write(!had && session.Tags.Count > 0);
            });
        }

        /// <summary>The object and property of a tag's path.</summary>
        private bool TagOf(string path, out Node node, out string property)
        {
            int dot = path.Length;
            do
            {
                dot = dot == 0 ? -1 : path.LastIndexOf('.', dot - 1);
                node = dot < 0 ? tree.Nodes[0] : tree.Find(path.Substring(0, dot));
                string name = path.Substring(dot + 1);
                property = node?.Properties.Keys.FirstOrDefault(k => Same(k, name));
            }
            while (property == null && dot >= 0);
            return property != null;
        }

        private object TagValue(Tag tag)
        {
            return Lookup(tag.NodeId)?.Properties[tag.Property].Value;
        }

        /// <summary>A property's change, to each client with a tag of it: the tags' ids, status and value.</summary>
        private void TagsChanged(Node node, string property, object value)
        {
            foreach (Session s in sessions.Where(s => s.Sink != null))
            {
                var ids = s.Tags.Where(t => t.Value.NodeId == node.Id && Same(t.Value.Property, property)).Select(t => t.Key).ToList();
                if (ids.Count > 0)
                    s.Sink.Event(s.LinkId, Body(w => { w.Write(0x190); w.Write(ids.Count); ids.ForEach(id => { w.Write(id); Str(w, "Good"); Variant(w, value); }); }));
            }
        }
    }
}
