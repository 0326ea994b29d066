namespace Torleren.Platform.PSI.Client
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A change of an I/O server's state that the client reports.
    /// </summary>
    public enum IOServerStateChange
    {
        Online,
        Offline,
        Started,
        Stopped,
        ConfigurationChanged
    }

    public delegate void IOStateChangedHandler(string ioServerName, IOServerStateChange stateChange);

    /// <summary>
    /// The connection to the I/O servers that the host hands in. Calls may block; the proxies of
    /// this namespace make them on their task queues and deliver the results there.
    /// </summary>
    public interface IClient
    {
        /// <summary>Resolves a full tag name (see <see cref="TagReference"/>) to a configured tag.</summary>
        OperationStatus ResolveTagName(string fullTagName, out TagReference tagReference);

        /// <summary>Reads a tag (or its element) from the device; a failure shows in the quality.</summary>
        TagValue Read(TagElementReference tag);

        OperationStatus Write(TagElementReference tag, TagValue value);

        /// <summary>The tag's configured properties; null when the tag is unknown.</summary>
        IDictionary<PropertyId, TagProperty> GetProperties(TagReference tag);

        /// <summary>
        /// Starts pushing the tag's value to <paramref name="valueChanged"/> (on any thread): the
        /// current value first, then each change as the attributes ask. Returns the handle to stop it.
        /// </summary>
        object Subscribe(TagElementReference tag, IList<PSIAttribute> attributes, Action<TagValue> valueChanged);

        void Unsubscribe(object subscriptionHandle);

        /// <summary>Opens a browse session over the tags that match the input's filter, and gives their number.</summary>
        TagBrowseError BrowseOpen(TagBrowseOpenInputData input, out int session, out int recordCount);

        /// <summary>Moves to the first matching record; END_OF_DATA when there is none.</summary>
        TagBrowseError BrowseFirst(int session);

        /// <summary>Moves to the next record; END_OF_DATA after the last.</summary>
        TagBrowseError BrowseNext(int session);

        TagBrowseError BrowseClose(int session);

        /// <summary>A field of the current record; the field must have been asked for at open.</summary>
        TagBrowseError BrowseGetField(int session, TagBrowseFieldId field, out IPSIValue value);

        event IOStateChangedHandler IOStateChanged;
    }
}
