using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace RalriFen.Client
{
    /// <summary>
    /// A change to an object of the server: created, modified, deleted or renamed.
    /// </summary>
    public sealed class ObjectUpdateEventArgs : EventArgs
    {
        public ObjectUpdateEventArgs(ObjectUpdateType updateType, ObjectId objectId, string objectName, string className)
        {
            UpdateType = updateType;
            ObjectId = objectId;
            ObjectName = objectName;
            ClassName = className;
        }

        public ObjectUpdateType UpdateType { get; private set; }

        public ObjectId ObjectId { get; private set; }

        public string ObjectName { get; private set; }

        public string ClassName { get; private set; }
    }

    /// <summary>
    /// A new value of a property of an object.
    /// </summary>
    public sealed class PropertyUpdateEventArgs : EventArgs
    {
        public ObjectId ObjectId { get; internal set; }

        public string Property { get; internal set; }

        public object PreviousValue { get; internal set; }

        public object CurrentValue { get; internal set; }
    }

    /// <summary>
    /// The names of the properties whose values an object sets itself rather than takes from its
    /// template.
    /// </summary>
    public sealed class PropertyOverrideCollection : Collection<string>
    {
    }

    /// <summary>
    /// A set of object permissions.
    /// </summary>
    public sealed class ObjectPermissionSet : IEnumerable<ObjectPermissions>
    {
        public ObjectPermissionSet(ObjectPermissions permissions)
        {
            Permissions = permissions;
        }

        public ObjectPermissions Permissions { get; private set; }

        public static explicit operator ObjectPermissions(ObjectPermissionSet set)
        {
            return set.Permissions;
        }

        public bool Contains(ObjectPermissions permission)
        {
            return (Permissions & permission) == permission;
        }

        public IEnumerator<ObjectPermissions> GetEnumerator()
        {
            return Enum.GetValues(typeof(ObjectPermissions)).Cast<ObjectPermissions>()
                .Where(p => p != ObjectPermissions.None && Contains(p)).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            return Permissions.ToString();
        }
    }

    /// <summary>Converts object ids to and from their number as text.</summary>
    public sealed class ObjectIdTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            return text != null ? new ObjectId(int.Parse(text, CultureInfo.InvariantCulture)) : base.ConvertFrom(context, culture, value);
        }
    }

    /// <summary>Converts area ids to and from their number as text.</summary>
    public sealed class AreaOfInterestIdTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            return text != null ? (AreaOfInterestId)int.Parse(text, CultureInfo.InvariantCulture) : base.ConvertFrom(context, culture, value);
        }
    }

    /// <summary>Converts object permissions to and from their names, such as "Browse, Configure".</summary>
    public sealed class ObjectPermissionsTypeConverter : EnumConverter
    {
        public ObjectPermissionsTypeConverter() : base(typeof(ObjectPermissions))
        {
        }
    }
}

namespace RalriFen.Client.Advanced
{
    /// <summary>
    /// A tag of the server that the client observes or controls. The caller of AddTags gives its
    /// id, path and update rate; the server's reply fills the rest, and the rate it grants.
    /// </summary>
    public sealed class TagDetails
    {
        public int Id { get; set; }

        public string Path { get; set; }

        public bool IsValid { get; internal set; }

        public Type DataType { get; internal set; }

        public TimeSpan UpdateRate { get; set; }

        public string InitialStatus { get; internal set; }

        public object InitialValue { get; internal set; }
    }

    /// <summary>
    /// A new value and status of a tag.
    /// </summary>
    public struct TagUpdate
    {
        public int Id { get; set; }

        public string Status { get; set; }

        public object Value { get; set; }
    }

    public sealed class TagsUpdatedEventArgs : EventArgs
    {
        public TagsUpdatedEventArgs(TagUpdate[] updates)
        {
            Updates = Array.AsReadOnly(updates);
        }

        public ReadOnlyCollection<TagUpdate> Updates { get; private set; }
    }
}
