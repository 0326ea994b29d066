// The stand-in server's configuration transfer and documents (see Program.cs): a subtree exported
// in the data file's own lines (see Tree.cs) and imported under a parent, checked for references
// to objects that are gone; documents' content by version.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Checksum;

namespace RalriFenServer
{
    internal sealed partial class Program
    {
        /// <summary>ExportConfig: the object and those below it, named from the object, as object, property and aggregate lines.</summary>
        private byte[] Export(BinaryReader r)
        {
            int version = r.ReadInt32();
            Node node = Object(r.ReadInt32());
            if (version != 0 && version != tree.Version)
                throw new Fault("System.ArgumentException", "The stand-in server exports no version " + version + ".");
            var text = new StringBuilder();
            var warnings = new List<KeyValuePair<Node, string>>();
            Export(node, node.Name, text, warnings);
            byte[] bytes = Encoding.UTF8.GetBytes(text.ToString());
            return Body(w =>
            {
                w.Write(bytes.Length);
                w.Write(bytes);
                w.Write(warnings.Count);
                warnings.ForEach(x => Warning(w, "The value of the property is not one the data file holds; it is left out.", x.Key, x.Value));
            });
        }

        private void Export(Node node, string name, StringBuilder text, List<KeyValuePair<Node, string>> warnings)
        {
            text.AppendLine("object " + Quoted(name) + " " + node.ClassName);
            foreach (var property in node.Properties)
            {
                string value = Exported(property.Value);
                if (value == null)
                    warnings.Add(new KeyValuePair<Node, string>(node, property.Key));
                else
                    text.AppendLine("property " + Quoted(name) + " " + Quoted(property.Key) + " " + value
                        + (property.Value.ReadOnly ? " readonly" : string.Empty) + (property.Value.Live ? " live" : string.Empty));
            }
            foreach (var aggregate in node.Aggregates)
                text.AppendLine("aggregate " + Quoted(name) + " " + Quoted(aggregate.Key) + " " + Quoted(aggregate.Value));
            foreach (Node child in tree.Nodes.Values.Where(n => n.ParentId == node.Id).ToList())
                Export(child, name + "." + child.Name, text, warnings);
        }

        /// <summary>A property's type and value as a data file line has them; null for a value it cannot hold.</summary>
        private string Exported(Property property)
        {
            switch (property.Value)
            {
                case int id when property.Ref:
                    return Lookup(id) == null ? null : "ref " + Quoted(Lookup(id).FullName);
                case string s:
                    return s.Contains("\"") ? null : "string \"" + s + "\"";
                case double d:
                    return "double " + d.ToString("R", CultureInfo.InvariantCulture);
                case int i:
                    return "int " + i.ToString(CultureInfo.InvariantCulture);
                case short h:
                    return "short " + h.ToString(CultureInfo.InvariantCulture);
                case uint u:
                    return "uint " + u.ToString(CultureInfo.InvariantCulture);
                case bool b:
                    return "bool " + b;
                default:
                    return null;
            }
        }

        /// <summary>ImportConfig: exported lines under the parent; as new, an object that is there is refused, else it is merged.</summary>
        private byte[] Import(BinaryReader r)
        {
            Node parent = Parent(r.ReadInt32());
            bool merge = r.ReadInt32() != 0;
            string text = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
            var added = new List<Node>();
            Node top;
            try
            {
                top = tree.Import(parent, text.Split('\n'), merge, added);
            }
            catch (System.Exception e) when (e is InvalidDataException || e is System.FormatException || e is System.OverflowException)
            {
                throw new Fault("System.ArgumentException", "The configuration is not imported: " + e.Message);
            }
            added.ForEach(n => ObjectEvent(0xC8, n));
            return Body(w => { Details(w, top); w.Write(0); });
        }

        /// <summary>ValidateConfig: a warning for each ref property, of the object or one below it, whose object is gone.</summary>
        private byte[] Validate(BinaryReader r)
        {
            r.ReadInt32();
            Node node = Object(r.ReadInt32());
            var gone = tree.Nodes.Values.Where(n => n == node || tree.IsBelow(n, node.Id, tree.Nodes))
                .SelectMany(n => n.Properties.Where(p => p.Value.Ref && Lookup((int)p.Value.Value) == null).Select(p => new KeyValuePair<Node, string>(n, p.Key))).ToList();
            return Body(w =>
            {
                w.Write(gone.Count);
                gone.ForEach(x => Warning(w, "The property refers to no object.", x.Key, x.Value));
            });
        }

        private Node Document(int id)
        {
            Node node = Object(id);
            return node.Content != null ? node : throw new Fault("System.InvalidOperationException", "The object " + node.FullName + " is not a document.");
        }

        /// <summary>SetDocumentContent: unless forced, the version the client has must be the document's; the content then takes the next.</summary>
        private byte[] SetDocument(BinaryReader r)
        {
            Node node = Document(r.ReadInt32());
            int version = r.ReadInt32();
            bool force = r.ReadBoolean();
            byte[] content = r.ReadBytes(r.ReadInt32());
            if (!force && version != node.ContentVersion)
                throw new Fault("System.InvalidOperationException", "The document " + node.FullName + " is at version " + node.ContentVersion + ", not " + version + ".");
            node.Content = content;
            node.ContentVersion++;
            ObjectEvent(0xC9, node);
            return Body(w => { w.Write(node.ContentVersion); w.Write(Crc(content)); });
        }

        private static int Crc(byte[] bytes)
        {
            var crc = new Crc32();
            crc.Update(bytes);
            return (int)crc.Value;
        }

        private static void Warning(BinaryWriter w, string text, Node node, string field)
        {
            Str(w, text);
            w.Write(node.Id);
            Str(w, node.FullName);
            w.Write(0);
            Str(w, string.Empty);
            Str(w, field);
        }

        /// <summary>A name or class as a data file line has it: in double quotes if empty or holding spaces.</summary>
        private static string Quoted(string text)
        {
            return text.Length == 0 || text.Contains(" ") ? "\"" + text + "\"" : text;
        }
    }
}
