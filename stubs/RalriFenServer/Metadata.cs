// The stand-in server's metadata (see Program.cs): class definitions and severities, built from the
// data file's lines (see Tree.cs); an object's methods and menu.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RalriFenServer
{
    internal sealed partial class Program
    {
        /// <summary>
        /// A class's definition: name, display name, category, flags, base, derived classes, icon,
        /// properties, methods with their parameters, aggregates and alarm conditions.
        /// </summary>
        private void ClassMetadata(BinaryWriter w, string className)
        {
            Str(w, className);
            Str(w, className);
            Str(w, string.Empty);
            w.Write(0);
            Str(w, tree.Bases.TryGetValue(className, out string baseClass) ? baseClass : string.Empty);
            var derived = tree.Bases.Where(b => Same(b.Value, className)).Select(b => b.Key).ToList();
            w.Write(derived.Count);
            derived.ForEach(d => Str(w, d));
            w.Write(0);                                         // icon
            if (tree.From(3725))
                Str(w, string.Empty);                           // default property
            var properties = tree.ClassProperties.TryGetValue(className, out var defaults) ? defaults.ToList() : new List<KeyValuePair<string, Property>>();
            w.Write(properties.Count);
            foreach (var property in properties)
            {
                Str(w, property.Key);
                Str(w, property.Key);
                Str(w, string.Empty);
                w.Write(property.Value.Live ? 2 : 0);           // dynamic, else configuration
                w.Write(FieldType(property.Value));
                w.Write(false);                                 // nullable
                w.Write(0);                                     // length
                Str(w, string.Empty);                           // reference class
                w.Write(true);
                w.Write(!property.Value.ReadOnly);
                w.Write(0);                                     // write permissions
            }
            var methods = tree.Methods.Where(m => m.Key.StartsWith(className + ".", StringComparison.OrdinalIgnoreCase)).ToList();
            w.Write(methods.Count);
            foreach (var method in methods)
            {
                string name = method.Key.Substring(className.Length + 1);
                Str(w, name);
                Str(w, name);
                Str(w, string.Empty);
                w.Write(0);                                     // invoke permissions
                w.Write(VarType(Returned(method.Value)));
                w.Write(method.Value.Parameters.Count);
                foreach (Parameter parameter in method.Value.Parameters)
                {
                    Str(w, parameter.Name);
                    Str(w, parameter.Name);
                    Str(w, string.Empty);
                    w.Write(VarType(parameter.Sample));
                    w.Write(parameter.Optional);
                }
            }
            var aggregates = tree.Nodes.Values.Where(n => Same(n.ClassName, className)).SelectMany(n => n.Aggregates.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            w.Write(aggregates.Count);
            foreach (string aggregate in aggregates)
            {
                var classes = AggregateClasses(className, aggregate);
                Str(w, aggregate);
                Str(w, aggregate);
                w.Write(true);                                  // can disable
                w.Write(classes.Count);
                classes.ForEach(c => Str(w, c));
            }
            w.Write(0);                                         // alarm conditions
        }

        /// <summary>The methods of an object's class, and those of its aggregates' classes with the aggregate's name.</summary>
        private List<(string Aggregate, string Name, Method Method)> MethodsOf(Node node)
        {
            var methods = new List<(string, string, Method)>();
            foreach (var owner in new[] { new KeyValuePair<string, string>(null, node.ClassName) }.Concat(node.Aggregates.Where(a => a.Value.Length > 0)))
                methods.AddRange(tree.Methods.Where(m => m.Key.StartsWith(owner.Value + ".", StringComparison.OrdinalIgnoreCase))
                    .Select(m => (owner.Key, m.Key.Substring(owner.Value.Length + 1), m.Value)));
            return methods;
        }

        /// <summary>
        /// A method's details: its display name, the aggregate it is reached through, its name, its
        /// parameters, confirmation text, flags (it returns a value; it needs no confirmation) and
        /// description.
        /// </summary>
        private static void MethodDetails(BinaryWriter w, string aggregate, string name, Method method)
        {
            Str(w, name);
            w.Write(aggregate == null ? 0 : 1);
            if (aggregate != null)
            {
                w.Write(0x30000000);
                Str(w, aggregate);
            }
            w.Write(0);
            w.Write(name.PadRight(24, '\0').Substring(0, 24).ToCharArray());
            w.Write(method.Parameters.Count);
            foreach (Parameter parameter in method.Parameters)
            {
                Str(w, parameter.Name);
                w.Write(0);                                     // no range or enumeration
                Variant(w, null);                               // default value
                Str(w, parameter.Name);
                w.Write(parameter.Optional ? 2 : 0);
                w.Write(VarType(parameter.Sample));
                Str(w, string.Empty);                           // format
                Str(w, string.Empty);                           // description
            }
            Str(w, string.Empty);                               // confirmation text
            w.Write(0x82);
            Str(w, string.Empty);
        }

        /// <summary>
        /// GetObjectMenu: the object's methods, no trends, the query definitions among its children,
        /// its ref properties as links, no views, the template of its hierarchy and its own.
        /// </summary>
        private byte[] Menu(Node node)
        {
            var methods = MethodsOf(node);
            var queries = tree.Nodes.Values.Where(n => n.ParentId == node.Id && n.Properties.TryGetValue("Query", out Property q) && q.Value is string).ToList();
            var links = node.Properties.Where(p => p.Value.Ref && Lookup((int)p.Value.Value) != null).ToList();
            return Body(w =>
            {
                w.Write(methods.Count);
                methods.ForEach(m => MethodDetails(w, m.Aggregate, m.Name, m.Method));
                w.Write(0);
                w.Write(queries.Count);
                foreach (Node query in queries)
                {
                    Str(w, query.Name);
                    Str(w, query.Name);
                    Str(w, (string)query.Properties["Query"].Value);
                }
                w.Write(links.Count);
                foreach (var link in links)
                {
                    Str(w, link.Key);
                    Details(w, Lookup((int)link.Value.Value));
                }
                w.Write(false);
                w.Write(false);
                w.Write(false);
                Found(w, TemplateOf(node), Details);
                Found(w, Lookup(node.TemplateId), Details);
            });
        }

        /// <summary>The database field type of a property's value.</summary>
        private static int FieldType(Property property)
        {
            switch (property.Value)
            {
                case short _: return 1;
                case int _: return 2;
                case double _: return 4;
                case string _: return 6;
                case bool _: return 7;
                case uint _: return 13;
                default: return 8;                              // variant
            }
        }

        /// <summary>A value of the type a method returns: the value it sets, a record's id, true, a state's name, a row count.</summary>
        private static object Returned(Method method)
        {
            switch (method.Kind)
            {
                case "set": return method.Value;
                case "delete": return true;
                case "state": return string.Empty;
                default: return 0;
            }
        }

        /// <summary>The VARTYPE a value goes over the wire with.</summary>
        private static short VarType(object value)
        {
            return BitConverter.ToInt16(Body(w => Variant(w, value)), 0);
        }

        private void Severity(BinaryWriter w, int priority)
        {
            w.Write(priority);
            Str(w, tree.Severities.FirstOrDefault(s => s.Key == priority).Value ?? string.Empty);
        }
    }
}
