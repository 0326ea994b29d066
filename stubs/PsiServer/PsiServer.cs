// Stand-in for the I/O server that the platform's PSI client (Torleren.Platform.PSI.Client.IClient)
// connects to: the runtime's tag database and live tag values, which can't be had on this machine.
// It keeps the tags of a data file in memory and answers what the OPC DA server core (015) asks of
// IClient: resolve a tag name, read and write a tag (or an element of an array tag), the tag's
// properties, subscriptions with pushed values, browse sessions over the tags, and I/O state changes.
//
// Data file: one tag a line, fields separated by '|' (spaces around a field are dropped); empty
// lines and lines starting with '#' are skipped:
//
//     cluster | name | type | array size | units | comment | equipment | value
//
//   type        DIGITAL (bool), BYTE, INT (16 bit), UINT (16 bit), LONG (32 bit), ULONG (32 bit),
//               REAL (double) or STRING
//   array size  1 for a single value, more for an array tag
//   equipment   may be empty; dots make a path (Area.Pump1)
//   value       the initial value, invariant culture; an array's elements are separated by ';'
//               (missing elements are the type's default). DIGITAL takes 0/1/true/false.
//
// Behaviour:
// - Names compare without regard to case. A name without a cluster names a tag when exactly one
//   cluster has it. Elements: "" / Field / Value / Valid name the tag's value; others are not
//   found. A valid name resolves even when it names no tag: its reads and subscriptions then
//   answer bad quality, tag not found (the quality that 015 and 006 turn into their errors).
// - Write: a missing tag gives TagNotFound, a value of another type than the tag's gives
//   ValueTypesDoNotMatch, an array of another size (or a single value to an array) gives
//   ValueIsOutOfRange, the server down gives IOServerNotAvailable. Written values are kept, read
//   back and pushed to the tag's subscriptions, as is a value set with SetValue (the field side).
// - Subscriptions get the current value, then each change: a value change of a single
//   numeric value within the subscription's absolute DeadBand attribute is not pushed; a quality
//   change always is. (No cyclic sampling: values are pushed on change only.) Values are pushed
//   from the server's own queue, in order; the first once the caller's task that subscribed (on a
//   task queue of the platform) is over, as a server's answer comes after the request has gone.
// - SetServerState(false) makes every value bad (comms failure), pushes that to the
//   subscriptions, refuses writes and browse opens (DATABASE_NOT_OPEN) and raises IOStateChanged
//   (Offline); SetServerState(true) brings the values back good and raises Online.
// - Browse: see TagBrowseFilter for the filter syntax. Fields must be names of
//   TagBrowseField.IdLookup; a field asked for that the data file does not carry (addr, raw_full,
//   ...) is OK with a null value (value, field and valid give the tag's value); a field not asked for at open gives FIELD_NOT_AVAILABLE. Records
//   are sorted by the sort fields (comma-separated), else by cluster and tag.
namespace Torleren.Stubs.PsiServer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Torleren.Platform.PSI;
    using Torleren.Platform.PSI.Client;
    using Torleren.Platform.Tasks;

    /// <summary>One tag of the data file, with its live value.</summary>
    public class PsiTag
    {
        public string Cluster;
        public string Name;
        public string TypeName;
        public TypeCode Type;
        public int ArraySize;
        public string Units;
        public string Comment;
        public string Equipment;
        public IPSIValue Value;
        public Quality Quality = Quality.GoodGeneral;
        public Timestamp Timestamp = Timestamp.Now;

        public override string ToString()
        {
            return Cluster + "." + Name;
        }
    }

    public class PsiServer : IClient
    {
        private static readonly IDictionary<string, TypeCode> _types = new Dictionary<string, TypeCode>(StringComparer.OrdinalIgnoreCase)
        {
            { "DIGITAL", TypeCode.Boolean },
            { "BYTE", TypeCode.Byte },
            { "INT", TypeCode.Int16 },
            { "UINT", TypeCode.UInt16 },
            { "LONG", TypeCode.Int32 },
            { "ULONG", TypeCode.UInt32 },
            { "REAL", TypeCode.Double },
            { "STRING", TypeCode.String }
        };

        private static readonly HashSet<string> _valueElements = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "", "Field", "Value", "Valid" };

        /// <summary>The queue the values are pushed from.</summary>
        private static readonly TaskQueue _pushes = new TaskQueue("PsiServer", true);

        private readonly object _lock = new object();
        private readonly List<PsiTag> _tags = new List<PsiTag>();
        private readonly List<Subscription> _subscriptions = new List<Subscription>();
        private readonly Dictionary<int, BrowseSession> _sessions = new Dictionary<int, BrowseSession>();
        private int _nextSession = 1;
        private bool _online = true;

        public PsiServer(string ioServerName)
        {
            IOServerName = ioServerName ?? "IOServer";
        }

        /// <summary>The name the IOStateChanged events carry.</summary>
        public string IOServerName { get; private set; }

        public event IOStateChangedHandler IOStateChanged;

        public static PsiServer Load(string path, string ioServerName = "IOServer")
        {
            var server = new PsiServer(ioServerName);
            int lineNumber = 0;
            foreach (var raw in File.ReadAllLines(path))
            {
                lineNumber++;
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                try
                {
                    server.AddTag(line.Split('|').Select(f => f.Trim()).ToArray());
                }
                catch (Exception e)
                {
                    throw new FormatException(string.Format("{0}:{1}: {2}", path, lineNumber, e.Message), e);
                }
            }
            return server;
        }

        /// <summary>Adds a tag from the fields of a data file line.</summary>
        public PsiTag AddTag(string[] fields)
        {
            if (fields.Length != 8)
                throw new FormatException("a tag line has 8 fields: cluster | name | type | array size | units | comment | equipment | value");
            TypeCode type;
            if (!_types.TryGetValue(fields[2], out type))
                throw new FormatException("unknown type \"" + fields[2] + "\"");
            int arraySize = int.Parse(fields[3], CultureInfo.InvariantCulture);
            if (arraySize < 1)
                throw new FormatException("array size below 1");
            if (!TagReference.IsFullTagNameSyntaxValid(fields[0] + "." + fields[1]))
                throw new FormatException("not a valid cluster or tag name");
            var tag = new PsiTag
            {
                Cluster = fields[0],
                Name = fields[1],
                TypeName = fields[2].ToUpperInvariant(),
                Type = type,
                ArraySize = arraySize,
                Units = fields[4],
                Comment = fields[5],
                Equipment = fields[6],
                Value = ParseValue(type, arraySize, fields[7])
            };
            lock (_lock)
            {
                if (FindTag(tag.Cluster, tag.Name) != null)
                    throw new FormatException("tag " + tag + " is there twice");
                _tags.Add(tag);
            }
            return tag;
        }

        public IList<PsiTag> Tags
        {
            get { lock (_lock) return _tags.ToList(); }
        }

        #region Values

        private static object ParseElement(TypeCode type, string text)
        {
            text = text.Trim();
            if (type == TypeCode.String)
                return text;
            if (text.Length == 0)
                return Convert.ChangeType(0, type, CultureInfo.InvariantCulture);
            if (type == TypeCode.Boolean)
            {
                if (text == "0") return false;
                if (text == "1") return true;
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>A value of the type from its text (array elements separated by ';').</summary>
        public static IPSIValue ParseValue(TypeCode type, int arraySize, string text)
        {
            if (arraySize == 1)
                return MakeValue(type, new[] { ParseElement(type, text) }, false);
            var parts = text.Length == 0 ? new string[0] : text.Split(';');
            if (parts.Length > arraySize)
                throw new FormatException("more elements than the array size");
            var elements = Enumerable.Range(0, arraySize).Select(i => ParseElement(type, i < parts.Length ? parts[i] : "")).ToArray();
            return MakeValue(type, elements, true);
        }

        private static IPSIValue MakeValue(TypeCode type, object[] elements, bool array)
        {
            switch (type)
            {
                case TypeCode.Boolean: return Make(elements.Cast<bool>().ToArray(), array);
                case TypeCode.Byte: return Make(elements.Cast<byte>().ToArray(), array);
                case TypeCode.Int16: return Make(elements.Cast<short>().ToArray(), array);
                case TypeCode.UInt16: return Make(elements.Cast<ushort>().ToArray(), array);
                case TypeCode.Int32: return Make(elements.Cast<int>().ToArray(), array);
                case TypeCode.UInt32: return Make(elements.Cast<uint>().ToArray(), array);
                case TypeCode.Double: return Make(elements.Cast<double>().ToArray(), array);
                case TypeCode.String: return Make(elements.Cast<string>().ToArray(), array);
                default: throw new NotSupportedException(type.ToString());
            }
        }

        private static IPSIValue Make<T>(T[] elements, bool array) where T : IConvertible, IComparable<T>
        {
            return array ? (IPSIValue)new PSIValueArray<T>(elements) : new PSIValue<T>(elements[0]);
        }

        private TagValue CurrentValue(PsiTag tag, int index)
        {
            var quality = _online ? tag.Quality : Quality.BadCommsFailure;
            var value = tag.Value;
            if (index >= 0)
            {
                if (!value.IsArray || index >= value.ArraySize)
                    return new TagValue(null, Quality.BadConfigurationError, Timestamp.Now);
                value = value.GetAsIPSIValue(index);
            }
            return new TagValue(value, quality, tag.Timestamp);
        }

        #endregion

        #region Names

        private PsiTag FindTag(string cluster, string name)
        {
            var matches = _tags.Where(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrEmpty(cluster) || string.Equals(t.Cluster, cluster, StringComparison.OrdinalIgnoreCase))).ToList();
            return matches.Count == 1 ? matches[0] : null;
        }

        private PsiTag FindTag(TagReference reference)
        {
            if (reference == null)
                return null;
            var element = reference as TagElementReference;
            if (element != null && !_valueElements.Contains(element.ElementName))
                return null;
            return FindTag(reference.ClusterName, reference.TagName);
        }

        public OperationStatus ResolveTagName(string fullTagName, out TagReference tagReference)
        {
            var parsed = TagReference.TryCreateFromFullName(fullTagName);
            tagReference = parsed;
            if (parsed == null)
                return OperationStatus.TagNameNotValid;
            lock (_lock)
            {
                var tag = FindTag(parsed);
                if (tag == null)
                    return OperationStatus.Success;
                if (parsed.Index >= tag.ArraySize || (parsed.Index >= 0 && tag.ArraySize == 1))
                    return OperationStatus.ValueIsOutOfRange;
                var element = parsed as TagElementReference;
                tagReference = element != null
                    ? new TagElementReference(tag.Cluster, tag.Name, element.ElementName, parsed.Index)
                    : new TagReference(tag.Cluster, tag.Name, parsed.Index);
                return OperationStatus.Success;
            }
        }

        #endregion

        #region Read, write, properties

        public TagValue Read(TagElementReference tagRef)
        {
            lock (_lock)
            {
                var tag = FindTag(tagRef);
                if (tag == null)
                    return new TagValue(null, Quality.BadTagNotFound, Timestamp.Now);
                return CurrentValue(tag, tagRef.Index);
            }
        }

        public OperationStatus Write(TagElementReference tagRef, TagValue value)
        {
            lock (_lock)
            {
                var tag = FindTag(tagRef);
                if (tag == null)
                    return OperationStatus.TagNotFound;
                if (!_online)
                    return OperationStatus.IOServerNotAvailable;
                if (value.Value == null)
                    return OperationStatus.Failure;
                if (value.Value.TypeInformation != tag.Type)
                    return OperationStatus.ValueTypesDoNotMatch;

                IPSIValue newValue;
                if (tagRef.Index >= 0)
                {
                    if (value.Value.IsArray || !tag.Value.IsArray || tagRef.Index >= tag.ArraySize)
                        return OperationStatus.ValueIsOutOfRange;
                    var elements = tag.Value.GetAsArray();
                    elements[tagRef.Index] = value.Value.GetAsArray()[0];
                    newValue = MakeValue(tag.Type, elements, true);
                }
                else
                {
                    if (value.Value.IsArray != tag.Value.IsArray || value.Value.ArraySize != tag.ArraySize)
                        return OperationStatus.ValueIsOutOfRange;
                    newValue = value.Value;
                }
                Change(tag, newValue, tag.Quality);
            }
            return OperationStatus.Success;
        }

        /// <summary>
        /// Changes a tag's value as the field would (the text as in the data file); the
        /// subscriptions get it. False when the tag is not there.
        /// </summary>
        public bool SetValue(string fullTagName, string valueText)
        {
            lock (_lock)
            {
                var tag = FindTag(TagReference.TryCreateFromFullName(fullTagName));
                if (tag == null)
                    return false;
                Change(tag, ParseValue(tag.Type, tag.ArraySize, valueText), Quality.GoodGeneral);
            }
            return true;
        }

        /// <summary>Under the lock: stores the value and offers it to the tag's subscriptions.</summary>
        private void Change(PsiTag tag, IPSIValue value, Quality quality)
        {
            tag.Value = value;
            tag.Quality = quality;
            tag.Timestamp = Timestamp.Now;
            foreach (var s in _subscriptions.Where(s => s.Tag == tag))
                s.Offer(CurrentValue(tag, s.Index));
        }

        public IDictionary<PropertyId, TagProperty> GetProperties(TagReference tagRef)
        {
            lock (_lock)
            {
                var tag = FindTag(tagRef);
                if (tag == null)
                    return null;
                var properties = new Dictionary<PropertyId, TagProperty>();
                // The native type is told by the type of the value the property holds (its default).
                properties[PropertyId.NativeDataType] = new TagProperty(MakeValue(tag.Type, new[] { tag.Type == TypeCode.String ? (object)string.Empty : Convert.ChangeType(0, tag.Type, CultureInfo.InvariantCulture) }, false));
                properties[PropertyId.ArraySize] = new TagProperty(new PSIValue<int>(tag.ArraySize));
                return properties;
            }
        }

        #endregion

        #region Subscriptions

        private class Subscription
        {
            public PsiTag Tag;
            public int Index;
            public double DeadBand;
            public Action<TagValue> Callback;
            public TagValue LastSent;
            public bool Sent;

            /// <summary>Under the server's lock: pushes the value unless the dead band holds it back.</summary>
            public void Offer(TagValue value)
            {
                if (Sent && value.Quality == LastSent.Quality && DeadBand > 0 && WithinDeadBand(value))
                    return;
                Sent = true;
                LastSent = value;
                var callback = Callback;
                _pushes.Enqueue(new Task(t => callback(value)));
            }

            private bool WithinDeadBand(TagValue value)
            {
                if (value.Value == null || LastSent.Value == null || value.Value.IsArray)
                    return false;
                switch (value.Value.TypeInformation)
                {
                    case TypeCode.Boolean:
                    case TypeCode.String:
                        return false;
                }
                return Math.Abs(value.Value.GetAsDouble() - LastSent.Value.GetAsDouble()) <= DeadBand;
            }
        }

        public object Subscribe(TagElementReference tagRef, IList<PSIAttribute> attributes, Action<TagValue> valueChanged)
        {
            lock (_lock)
            {
                var tag = FindTag(tagRef);
                var subscription = new Subscription { Tag = tag, Index = tagRef.Index, Callback = valueChanged };
                var deadBand = attributes == null ? null : attributes.FirstOrDefault(a => a.Id == AttributeId.DeadBand);
                if (deadBand != null && deadBand.Value != null)
                    subscription.DeadBand = deadBand.Value.GetAsDouble();
                if (tag != null)
                    _subscriptions.Add(subscription);
                // The server answers with the current value once the caller's task that subscribed
                // is over (a tag that is not there: one bad value, nothing more).
                (BaseTaskQueue.Current ?? _pushes).Enqueue(new Task(t =>
                {
                    lock (_lock)
                        subscription.Offer(tag == null ? new TagValue(null, Quality.BadTagNotFound, Timestamp.Now) : CurrentValue(tag, tagRef.Index));
                }));
                return subscription;
            }
        }

        public void Unsubscribe(object subscriptionHandle)
        {
            lock (_lock)
                _subscriptions.Remove(subscriptionHandle as Subscription);
        }

        #endregion

        #region I/O state

        /// <summary>Takes the I/O server down (false) or up (true), as the runtime would report it.</summary>
        public void SetServerState(bool online)
        {
            lock (_lock)
            {
                if (_online == online)
                    return;
                _online = online;
                foreach (var s in _subscriptions.Where(s => s.Tag != null))
                    s.Offer(CurrentValue(s.Tag, s.Index));
            }
            var handler = IOStateChanged;
            if (handler != null)
                handler(IOServerName, online ? IOServerStateChange.Online : IOServerStateChange.Offline);
        }

        #endregion

        #region Browse

        private class BrowseSession
        {
            public List<PsiTag> Records;
            public HashSet<TagBrowseFieldId> Fields;
            public int Cursor = -1;
        }

        public TagBrowseError BrowseOpen(TagBrowseOpenInputData input, out int session, out int recordCount)
        {
            session = 0;
            recordCount = -1;
            if (input == null)
                return TagBrowseError.PARAMETER;
            var fields = new HashSet<TagBrowseFieldId>();
            foreach (var name in SplitList(input.Fields))
            {
                TagBrowseFieldId id;
                if (!TagBrowseField.IdLookup.TryGetValue(name, out id))
                    return TagBrowseError.PARAMETER;
                fields.Add(id);
            }
            var sortFields = new List<TagBrowseFieldId>();
            foreach (var name in SplitList(input.SortFields))
            {
                TagBrowseFieldId id;
                if (!TagBrowseField.IdLookup.TryGetValue(name, out id))
                    return TagBrowseError.PARAMETER;
                sortFields.Add(id);
            }
            if (sortFields.Count == 0)
                sortFields.AddRange(new[] { TagBrowseFieldId.Cluster, TagBrowseFieldId.Name });

            TagBrowseFilter filter;
            try
            {
                filter = TagBrowseFilter.Parse(input.Filter, input.IgnoreCase);
            }
            catch (FormatException)
            {
                return TagBrowseError.PARAMETER;
            }

            lock (_lock)
            {
                if (!_online)
                    return TagBrowseError.DATABASE_NOT_OPEN;
                var comparison = input.IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
                IEnumerable<PsiTag> records = _tags.Where(t => input.Cluster.Length == 0 || comparison.Equals(t.Cluster, input.Cluster))
                    .Where(t => filter.Matches(id => FilterText(t, id)));
                IOrderedEnumerable<PsiTag> ordered = records.OrderBy(t => FilterText(t, sortFields[0]), comparison);
                foreach (var id in sortFields.Skip(1))
                {
                    var field = id;
                    ordered = ordered.ThenBy(t => FilterText(t, field), comparison);
                }
                session = _nextSession++;
                _sessions[session] = new BrowseSession { Records = ordered.ToList(), Fields = fields };
                recordCount = _sessions[session].Records.Count;
            }
            return TagBrowseError.OK;
        }

        private static IEnumerable<string> SplitList(string list)
        {
            return list.Split(',').Select(s => s.Trim()).Where(s => s.Length != 0);
        }

        public TagBrowseError BrowseFirst(int session)
        {
            lock (_lock)
            {
                BrowseSession s;
                if (!_sessions.TryGetValue(session, out s))
                    return TagBrowseError.PARAMETER;
                s.Cursor = 0;
                return s.Records.Count == 0 ? TagBrowseError.END_OF_DATA : TagBrowseError.OK;
            }
        }

        public TagBrowseError BrowseNext(int session)
        {
            lock (_lock)
            {
                BrowseSession s;
                if (!_sessions.TryGetValue(session, out s) || s.Cursor < 0)
                    return TagBrowseError.PARAMETER;
                if (s.Cursor < s.Records.Count)
                    s.Cursor++;
                return s.Cursor >= s.Records.Count ? TagBrowseError.END_OF_DATA : TagBrowseError.OK;
            }
        }

        public TagBrowseError BrowseClose(int session)
        {
            lock (_lock)
                return _sessions.Remove(session) ? TagBrowseError.OK : TagBrowseError.PARAMETER;
        }

        public TagBrowseError BrowseGetField(int session, TagBrowseFieldId field, out IPSIValue value)
        {
            value = null;
            lock (_lock)
            {
                BrowseSession s;
                if (!_sessions.TryGetValue(session, out s) || s.Cursor < 0)
                    return TagBrowseError.PARAMETER;
                if (s.Cursor >= s.Records.Count)
                    return TagBrowseError.END_OF_DATA;
                if (!s.Fields.Contains(field))
                    return TagBrowseError.FIELD_NOT_AVAILABLE;
                var tag = s.Records[s.Cursor];
                switch (field)
                {
                    case TagBrowseFieldId.Cluster: value = new PSIValue<string>(tag.Cluster); break;
                    case TagBrowseFieldId.Name: value = new PSIValue<string>(tag.Name); break;
                    case TagBrowseFieldId.Equipment: value = new PSIValue<string>(tag.Equipment); break;
                    case TagBrowseFieldId.EngUnits: value = new PSIValue<string>(tag.Units); break;
                    case TagBrowseFieldId.Comment: value = new PSIValue<string>(tag.Comment); break;
                    case TagBrowseFieldId.Value:
                    case TagBrowseFieldId.Field:
                    case TagBrowseFieldId.Valid: value = _online ? tag.Value : null; break;
                    case TagBrowseFieldId.Type:
                    case TagBrowseFieldId.ScaledType: value = new PSIValue<short>((short)tag.Type); break;
                    case TagBrowseFieldId.ArraySize: value = new PSIValue<int>(tag.ArraySize); break;
                    default: value = null; break; // a column the data file does not carry
                }
                return TagBrowseError.OK;
            }
        }

        /// <summary>A field's text for filters and sorting (the type by its name).</summary>
        private static string FilterText(PsiTag tag, TagBrowseFieldId field)
        {
            switch (field)
            {
                case TagBrowseFieldId.Cluster: return tag.Cluster;
                case TagBrowseFieldId.Name: return tag.Name;
                case TagBrowseFieldId.Equipment: return tag.Equipment;
                case TagBrowseFieldId.EngUnits: return tag.Units;
                case TagBrowseFieldId.Comment: return tag.Comment;
                case TagBrowseFieldId.Value: return tag.Value.ToString();
                case TagBrowseFieldId.Type:
                case TagBrowseFieldId.ScaledType: return tag.TypeName;
                case TagBrowseFieldId.ArraySize: return tag.ArraySize.ToString(CultureInfo.InvariantCulture);
                default: return string.Empty;
            }
        }

        #endregion
    }
}
