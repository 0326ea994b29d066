using System;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Model
{
    /// <summary>
    /// Provide concrete implementation of validating alarm field names according to the type
    /// </summary>
    internal class AlarmFieldDescriptor : IFieldDescriptor
    {
        /// <summary>
        /// Used to create the alarms model field descriptor when the incoming type is known
        /// </summary>
        /// <param name="name"></param>
        /// <param name="type"></param>
        internal AlarmFieldDescriptor(String name, TypeCode t)
        {
            // Names are upper-cased here as well as in the other constructor, so two descriptors
            // for the same field compare equal whatever case the caller used; a null name throws
            // here.
            Name = name.ToUpperInvariant();
            Type = t;
        }

        /// <summary>
        /// Used only to validate schema field_names when the incoming type may not be known
        /// </summary>
        /// <param name="name"></param>
        internal AlarmFieldDescriptor(String name)
        {
            // The name field must be converted to a ToUpperInvariant()
            // The drivers and schema are sensitive to the case and therefore
            // we are at the lowest level of the API making sure that the proper
            // case information is being passed along.
            // When the name is not a known field the type falls back to TypeCode.Empty.
            Name = name.ToUpperInvariant();
            // Lookup is by exact upper-case key; an unknown name makes Find return a default pair
            // whose Value is null.
            AlarmFilterConstants.FieldType type = AlarmFilterConstants.AlarmModelFieldsTypes.Find(s => s.Key == Name).Value;
            // A null field type maps to TypeCode.Empty, so an unknown field is kept rather than
            // rejected, and callers can detect it by this value.
            Type = type == null ? TypeCode.Empty : type.TypeCode;
        }

        /// <summary>
        /// The field/column/object name of a particular server field.
        /// The name is always stored in upper case.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Representation of the data type that this field can safely store.
        /// </summary>
        public TypeCode Type { get; private set; }

        /// <summary>
        /// Specifies that this is a table not a column.
        /// </summary>
        public bool HasTable { get { return false; } }
    }
}
