namespace Torleren.Platform.PSI.Client
{
    using System;
    using System.Collections.Generic;
    using Torleren.Platform.Tasks;

    /// <summary>
    /// A tag of this side: its reference and data type. Reads, writes, properties and
    /// subscriptions are the platform's tag operations, which each kind of tag implements.
    /// </summary>
    internal abstract class BaseTag : ITagProxy
    {
        protected BaseTag(TagReference reference, TypeDescriptor dataType)
        {
            if (reference == null)
                throw new ArgumentNullException("reference");
            Reference = reference;
            DataType = dataType;
        }

        public TagReference Reference { get; private set; }

        /// <summary>The tag's data type; null when it is not known.</summary>
        public TypeDescriptor DataType { get; private set; }

        public TagReference TagReference
        {
            get { return Reference; }
        }

        public abstract IDictionary<PropertyId, TagProperty> Properties { get; }

        public abstract Task<TagValue> TagRead(string elementName);

        public abstract Task<OperationStatus> TagWrite(string elementName, TagValue value);

        public abstract void AddSubscription(ISubscription subscription);

        public abstract void RemoveSubscription(ISubscription subscription);
    }

    /// <summary>
    /// A tag of a local variable, whose value the runtime keeps in this process. Its reference
    /// names no cluster. The kinds of local tag and their values are the runtime's; here they are
    /// only resolved and licence-counted.
    /// </summary>
    internal abstract class LocalTag : BaseTag
    {
        protected LocalTag(TagReference reference, TypeDescriptor dataType) : base(reference, dataType)
        {
        }
    }

    /// <summary>
    /// Finds the local variables' tags by reference (names compare without regard to case, as
    /// references do).
    /// </summary>
    internal class LocalTagResolver
    {
        private readonly Dictionary<TagReference, LocalTag> _tags = new Dictionary<TagReference, LocalTag>();

        public LocalTagResolver(IEnumerable<LocalTag> tags)
        {
            foreach (LocalTag tag in tags)
                _tags[tag.Reference] = tag;
        }

        /// <summary>The local tag the reference names; null when it names no local variable.</summary>
        public LocalTag ResolveTag(TagReference reference)
        {
            LocalTag tag;
            return _tags.TryGetValue(reference, out tag) ? tag : null;
        }
    }

    /// <summary>
    /// Resolving a tag before use and unresolving it after. The platform's tags need neither: a
    /// remote proxy reaches the client when it is first used, and a local tag is ready once the
    /// resolver has found it. So both leave the tag as it is.
    /// </summary>
    internal static class TagResolution
    {
        public static void Resolve(this ITagProxy tag)
        {
        }

        public static void Unresolve(this ITagProxy tag)
        {
        }
    }

    /// <summary>A tag that a client of another process has added, reported to this instance.</summary>
    internal class RemoteTagAddedEventArgs : EventArgs
    {
        public RemoteTagAddedEventArgs(TagReference reference)
        {
            Reference = reference;
        }

        public TagReference Reference { get; private set; }
    }

    /// <summary>The status of a tag has changed (the outcome of its last resolve, read or write).</summary>
    internal delegate void StatusChangedEventHandler(TagReference reference, OperationStatus status);
}
