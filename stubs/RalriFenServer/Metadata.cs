// The stand-in server's metadata (see Program.cs): class definitions and severities, built from the
// data file's lines (see Tree.cs).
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
            if ((Link.Version & 0xFFFF) >= 3725)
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
