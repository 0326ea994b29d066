using System;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Describes a database/class field, its type, and whether it should be tabled.
    /// </summary>
    public interface IFieldDescriptor
    {
        /// <summary>
        /// Field name as used in filter text; IFilterParser.Fields holds these descriptors keyed by
        /// name.
        /// </summary>
        string Name { get; }

        TypeCode Type { get; }

        bool HasTable { get; }
    }
}
