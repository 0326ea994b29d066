/*
 * Plain data holders for server metadata: class descriptions, object details, warnings, journal
 * events, alarms, user profile settings and configuration changes. Their constructors and setters
 * are internal, so code outside the assembly can read these objects but cannot build or change
 * them; the library creates each one and then fills its properties one by one. Lists are exposed
 * as ReadOnlyCollection wrappers. ClassMetadata links to the property, method, aggregate and alarm
 * condition descriptions, and MethodMetadata links to its parameter descriptions. ObjectDetails
 * derives IsGroup from a hidden flags field, and UserProfileDetails sizes its capability array
 * when it is constructed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace RalriFen.Client.Advanced
{
    /// <summary>
    /// Describes a class of the server's database: its properties, methods, aggregates and alarm
    /// conditions.
    /// </summary>
    public sealed class ClassMetadata
    {
        /// <summary>
        /// An internal constructor with no arguments, so the instance starts with every property at
        /// its default value (null, 0 or false) until the library sets it.
        /// </summary>
        internal ClassMetadata()
        {
        }

        public string Name { get; internal set; }

        public string DisplayName { get; internal set; }

        public string Category { get; internal set; }

        /// <summary>
        /// Kept internal: callers see these flags only through whatever public properties are
        /// derived from them.
        /// </summary>
        internal ClassFlags Flags { get; set; }

        public string BaseClass { get; internal set; }

        /// <summary>
        /// A read-only view, so callers cannot add or remove entries; it stays null if the library
        /// never assigns it.
        /// </summary>
        public ReadOnlyCollection<string> DerivedClasses { get; internal set; }

        /// <summary>Gets the class's icon, as the bytes of an image.</summary>
        public MemoryStream Icon { get; internal set; }

        public string DefaultPropertyName { get; internal set; }

        /// <summary>
        /// Each entry is a PropertyMetadata built the same way, with an internal constructor and
        /// filled afterwards.
        /// </summary>
        public ReadOnlyCollection<PropertyMetadata> Properties { get; internal set; }

        public ReadOnlyCollection<MethodMetadata> Methods { get; internal set; }

        public ReadOnlyCollection<AggregateMetadata> Aggregates { get; internal set; }

        public ReadOnlyCollection<AlarmConditionMetadata> AlarmConditions { get; internal set; }
    }

    /// <summary>
    /// Describes a property of a class.
    /// </summary>
    public sealed class PropertyMetadata
    {
        internal PropertyMetadata()
        {
        }

        public string Name { get; internal set; }

        public string DisplayName { get; internal set; }

        public string Description { get; internal set; }

        public Simple.PropertyType PropertyType { get; internal set; }

        /// <summary>Gets the CLR type of the property's value.</summary>
        public Type DataType { get; internal set; }

        /// <summary>
        /// Length is stored as given; nothing here checks it against DataType.
        /// </summary>
        public int Length { get; internal set; }

        /// <summary>Gets the class a reference property refers to.</summary>
        public string ReferenceClass { get; internal set; }

        public bool IsReadable { get; internal set; }

        public bool IsWritable { get; internal set; }

        /// <summary>
        /// WritePermissions describes who may write the property and is separate from IsWritable.
        /// </summary>
        public ObjectPermissions WritePermissions { get; internal set; }

        public uint OpcPropertyId { get; internal set; }
    }

    /// <summary>
    /// Describes a method of a class.
    /// </summary>
    public sealed class MethodMetadata
    {
        internal MethodMetadata()
        {
        }

        public string Name { get; internal set; }

        public string DisplayName { get; internal set; }

        public string Description { get; internal set; }

        public ObjectPermissions InvokePermissions { get; internal set; }

        public Type ReturnType { get; internal set; }

        /// <summary>
        /// The parameters of the method, each a MethodParameterMetadata; the list may be empty or
        /// null if it was never set.
        /// </summary>
        public ReadOnlyCollection<MethodParameterMetadata> Parameters { get; internal set; }
    }

    /// <summary>
    /// Describes a parameter of a method.
    /// </summary>
    public sealed class MethodParameterMetadata
    {
        internal MethodParameterMetadata()
        {
        }

        public string Name { get; internal set; }

        public string DisplayName { get; internal set; }

        public string Description { get; internal set; }

        public Type ParameterType { get; internal set; }

        public bool IsOptional { get; internal set; }
    }

    /// <summary>
    /// Describes an aggregate of a class and the classes it can take.
    /// </summary>
    public sealed class AggregateMetadata
    {
        internal AggregateMetadata()
        {
        }

        public string Name { get; internal set; }

        public string DisplayName { get; internal set; }

        public bool CanDisable { get; internal set; }

        /// <summary>
        /// The names of the classes this aggregate can take.
        /// </summary>
        public ReadOnlyCollection<string> Classes { get; internal set; }
    }

    /// <summary>
    /// Describes an alarm condition of a class.
    /// </summary>
    public sealed class AlarmConditionMetadata
    {
        internal AlarmConditionMetadata()
        {
        }

        public string Name { get; internal set; }

        public string DisplayName { get; internal set; }

        public string Category { get; internal set; }

        public ReadOnlyCollection<string> SubConditions { get; internal set; }
    }

    /// <summary>
    /// Describes an object of the server's database.
    /// </summary>
    public class ObjectDetails
    {
        /// <summary>
        /// Unlike the other holders in this file, ObjectDetails is not sealed, so it can be derived
        /// from.
        /// </summary>
        internal ObjectDetails()
        {
        }

        public ObjectId Id { get; internal set; }

        public string ClassName { get; internal set; }

        public ObjectId ParentId { get; internal set; }

        public string Name { get; internal set; }

        public string FullName { get; internal set; }

        public ObjectId TemplateId { get; internal set; }

        /// <summary>
        /// The raw flag bits; IsGroup below is the only public view of them shown here.
        /// </summary>
        internal ObjectFlags Flags { get; set; }

        /// <summary>
        /// IsGroup masks a single bit: if Flags holds IsGroup together with any other flag, the
        /// result is still true, and with that bit clear it is false.
        /// </summary>
        public bool IsGroup { get { return (Flags & ObjectFlags.IsGroup) != 0; } }

        public ObjectPermissions AccessRights { get; internal set; }

        /// <summary>
        /// ConfigVersion is a counter held next to ConfigCrc; both are plain ints with no checks
        /// here.
        /// </summary>
        public int ConfigVersion { get; internal set; }

        public ObjectId InstanceId { get; internal set; }

        /// <summary>
        /// Each entry is an AggregateDetails.
        /// </summary>
        public ReadOnlyCollection<AggregateDetails> Aggregates { get; internal set; }

        /// <summary>Gets the checksum of the object's configuration.</summary>
        public int ConfigCrc { get; internal set; }

        public ReadOnlyCollection<string> AlarmConditions { get; internal set; }
    }

    /// <summary>
    /// A warning the server gives about an object while it carries out a request.
    /// </summary>
    public sealed class Warning
    {
        internal Warning()
        {
        }

        public string Text { get; internal set; }

        public ObjectId ObjectId { get; internal set; }

        public string ObjectName { get; internal set; }

        /// <summary>
        /// An integer that travels with the warning; this class does not interpret it.
        /// </summary>
        public int Data { get; internal set; }

        public string AggregateName { get; internal set; }

        public string FieldName { get; internal set; }
    }

    /// <summary>
    /// An event of an object's journal.
    /// </summary>
    public sealed class EventDetails
    {
        internal EventDetails()
        {
        }

        public Severity Severity { get; internal set; }

        /// <summary>
        /// A DateTimeOffset, so the time keeps its offset from UTC.
        /// </summary>
        public DateTimeOffset Time { get; internal set; }

        public string Source { get; internal set; }

        public string Message { get; internal set; }

        public string Category { get; internal set; }

        public string User { get; internal set; }
    }

    /// <summary>
    /// ReadOnlyCollection wraps the given list without copying it, so later changes to that list
    /// show through the collection.
    /// </summary>
    public sealed class EventDetailsCollection : ReadOnlyCollection<EventDetails>
    {
        internal EventDetailsCollection(IList<EventDetails> events) : base(events)
        {
        }
    }

    /// <summary>
    /// An alarm of an object.
    /// </summary>
    public sealed class AlarmDetails
    {
        internal AlarmDetails()
        {
        }

        public AlarmState State { get; internal set; }

        public Severity Severity { get; internal set; }

        public string ConditionName { get; internal set; }

        public string SubConditionName { get; internal set; }

        public DateTimeOffset ActiveTime { get; internal set; }

        public string Source { get; internal set; }

        public string Message { get; internal set; }

        public string Category { get; internal set; }
    }

    /// <summary>
    /// Wraps the list in the same way as EventDetailsCollection, without copying it.
    /// </summary>
    public sealed class AlarmDetailsCollection : ReadOnlyCollection<AlarmDetails>
    {
        internal AlarmDetailsCollection(IList<AlarmDetails> alarms) : base(alarms)
        {
        }
    }

    /// <summary>
    /// The settings of a user's profile.
    /// </summary>
    public sealed class UserProfileDetails
    {
        internal UserProfileDetails()
        {
            // Sized as the number of values Enum.GetValues returns for UserCapability, plus one.
            // For example, 5 values give 6 slots with indices 0 through 5, so an enum whose values
            // run from 1 to 5 can index the array directly. Every slot starts as false.
            Capabilities = new bool[Enum.GetValues(typeof(UserCapability)).Length + 1];
        }

        /// <summary>
        /// Locale is an integer identifier and is stored as given.
        /// </summary>
        public int Locale { get; internal set; }

        public CalendarType Calendar { get; internal set; }

        public bool DisplayTimesInUtc { get; internal set; }

        public string DefaultDateFormat { get; internal set; }

        public string Homepage { get; internal set; }

        /// <summary>
        /// Stored as a TimeSpan, so the unit is part of the value itself.
        /// </summary>
        public TimeSpan InactivityTimeout { get; internal set; }

        public bool MustConfirmMethods { get; internal set; }

        public int MinimumAlarmBannerRows { get; internal set; }

        public TimeSpan AlarmBannerFilterTimeout { get; internal set; }

        public string Favorites { get; internal set; }

        /// <summary>
        /// One string per dock state; it is null until the library sets it.
        /// </summary>
        public string[] DockStates { get; internal set; }

        /// <summary>Gets what the user may do, indexed by <see cref="UserCapability"/>.</summary>
        public bool[] Capabilities { get; private set; }
    }

    /// <summary>
    /// The changes to an object's configuration.
    /// </summary>
    public sealed class ObjectChangeDetails
    {
        internal ObjectChangeDetails()
        {
        }

        public ObjectId Id { get; internal set; }

        public bool IsNew { get; internal set; }

        public bool IsDeployed { get; internal set; }

        public string FullName { get; internal set; }

        /// <summary>
        /// One PropertyChangeDetails for each changed property of the object.
        /// </summary>
        public ReadOnlyCollection<PropertyChangeDetails> Changes { get; internal set; }
    }

    /// <summary>
    /// A change to a property's value.
    /// </summary>
    public sealed class PropertyChangeDetails
    {
        internal PropertyChangeDetails()
        {
        }

        public string Name { get; internal set; }

        /// <summary>
        /// Values are typed as object, so a value of a value type is boxed and the caller casts it
        /// back.
        /// </summary>
        public object OldValue { get; internal set; }

        public object NewValue { get; internal set; }
    }
}
