namespace Torleren.Platform.PSI.Client
{
    using System;
    using System.Collections.Generic;
    using Torleren.Platform.Tasks;

    public enum TagBrowseError
    {
        OK = 0,
        /// <summary>A bad filter, field list or session.</summary>
        PARAMETER,
        /// <summary>The tag database can't be reached (yet).</summary>
        DATABASE_NOT_OPEN,
        /// <summary>No (more) records.</summary>
        END_OF_DATA,
        /// <summary>A field that was not asked for at open, or that the tag lacks.</summary>
        FIELD_NOT_AVAILABLE
    }

    /// <summary>
    /// The fields (columns) of a tag browse record.
    /// </summary>
    public enum TagBrowseFieldId
    {
        Cluster,
        Name,
        Equipment,
        Value,
        EngUnits,
        Comment,
        EngFull,
        EngZero,
        RawFull,
        RawZero,
        Deadband,
        IODevice,
        Address,
        Type,
        Format,
        Field,
        Valid,
        Override,
        OverrideMode,
        ControlMode,
        Status,
        ScaledType,
        ArraySize
    }

    /// <summary>
    /// The field names used in browse filters and field lists.
    /// </summary>
    public static class TagBrowseField
    {
        /// <summary>Field name (any case) to field.</summary>
        public static readonly IDictionary<string, TagBrowseFieldId> IdLookup = new Dictionary<string, TagBrowseFieldId>(StringComparer.OrdinalIgnoreCase)
        {
            { "cluster", TagBrowseFieldId.Cluster },
            { "tag", TagBrowseFieldId.Name },
            { "equipment", TagBrowseFieldId.Equipment },
            { "value", TagBrowseFieldId.Value },
            { "eng_units", TagBrowseFieldId.EngUnits },
            { "comment", TagBrowseFieldId.Comment },
            { "eng_full", TagBrowseFieldId.EngFull },
            { "eng_zero", TagBrowseFieldId.EngZero },
            { "raw_full", TagBrowseFieldId.RawFull },
            { "raw_zero", TagBrowseFieldId.RawZero },
            { "deadband", TagBrowseFieldId.Deadband },
            { "iodev", TagBrowseFieldId.IODevice },
            { "addr", TagBrowseFieldId.Address },
            { "type", TagBrowseFieldId.Type },
            { "format", TagBrowseFieldId.Format },
            { "field", TagBrowseFieldId.Field },
            { "valid", TagBrowseFieldId.Valid },
            { "override", TagBrowseFieldId.Override },
            { "ovr_mode", TagBrowseFieldId.OverrideMode },
            { "ctrl_mode", TagBrowseFieldId.ControlMode },
            { "status", TagBrowseFieldId.Status },
            { "scaled_type", TagBrowseFieldId.ScaledType },
            { "arr_size", TagBrowseFieldId.ArraySize }
        };
    }

    /// <summary>
    /// What a browse session is opened with: a filter such as <c>(tag=Pump* AND cluster=Plant)</c>
    /// (terms <c>field=pattern</c>, <c>*</c> any text, joined with AND / OR), the comma-separated
    /// fields to return, the fields to sort by, the cluster to keep to (empty: all), and whether
    /// names compare without regard to case.
    /// </summary>
    public class TagBrowseOpenInputData
    {
        public TagBrowseOpenInputData(string filter, string fields, string sortFields, string cluster, bool ignoreCase)
        {
            Filter = filter ?? string.Empty;
            Fields = fields ?? string.Empty;
            SortFields = sortFields ?? string.Empty;
            Cluster = cluster ?? string.Empty;
            IgnoreCase = ignoreCase;
        }

        public string Filter { get; private set; }

        public string Fields { get; private set; }

        public string SortFields { get; private set; }

        public string Cluster { get; private set; }

        public bool IgnoreCase { get; private set; }
    }

    /// <summary>
    /// A browse session: open, then first and next move a cursor over the matching records, whose
    /// fields are read while the cursor is on them; close ends the session.
    /// </summary>
    public interface ITagBrowse
    {
        /// <summary>Prop1 is the input, Prop2 the result.</summary>
        Task<TagBrowseOpenInputData, TagBrowseError> Open(TagBrowseOpenInputData input);

        Task<TagBrowseError> First();

        Task<TagBrowseError> Next();

        Task<TagBrowseError> Close();

        TagBrowseError GetField(TagBrowseFieldId field, out IPSIValue value);
    }

    /// <summary>
    /// A browse session over the client; the tasks it returns run on its queue.
    /// </summary>
    public class TagBrowseProxy : ITagBrowse
    {
        private const int NoSession = -1;

        private readonly ITaskQueue _taskQueue;
        private readonly IClient _client;
        private int _session = NoSession;

        /// <param name="handle">the caller's own number for the session, kept as <see cref="Handle"/></param>
        public TagBrowseProxy(ITaskQueue taskQueue, int handle, IClient client)
        {
            _taskQueue = taskQueue;
            Handle = handle;
            _client = client;
        }

        public int Handle { get; private set; }

        /// <summary>
        /// The number of records of the open session, as the client gave it at open; -1 while no
        /// session is open.
        /// </summary>
        public int RecordCount { get; private set; } = -1;

        public Task<TagBrowseOpenInputData, TagBrowseError> Open(TagBrowseOpenInputData input)
        {
            return new Task<TagBrowseOpenInputData, TagBrowseError>(input, _taskQueue, task =>
            {
                if (_session != NoSession)
                {
                    task.Prop2 = TagBrowseError.PARAMETER;
                    return;
                }
                int session, count;
                task.Prop2 = _client.BrowseOpen(task.Prop1, out session, out count);
                if (task.Prop2 != TagBrowseError.OK)
                    return;
                _session = session;
                RecordCount = count;
            });
        }

        public Task<TagBrowseError> First()
        {
            return new Task<TagBrowseError>(_taskQueue, task => task.Prop1 = _session == NoSession ? TagBrowseError.PARAMETER : _client.BrowseFirst(_session));
        }

        public Task<TagBrowseError> Next()
        {
            return new Task<TagBrowseError>(_taskQueue, task => task.Prop1 = _session == NoSession ? TagBrowseError.PARAMETER : _client.BrowseNext(_session));
        }

        public Task<TagBrowseError> Close()
        {
            return new Task<TagBrowseError>(_taskQueue, task =>
            {
                if (_session == NoSession)
                {
                    task.Prop1 = TagBrowseError.PARAMETER;
                    return;
                }
                task.Prop1 = _client.BrowseClose(_session);
                _session = NoSession;
                RecordCount = -1;
            });
        }

        public TagBrowseError GetField(TagBrowseFieldId field, out IPSIValue value)
        {
            if (_session == NoSession)
            {
                value = null;
                return TagBrowseError.PARAMETER;
            }
            return _client.BrowseGetField(_session, field, out value);
        }
    }
}
