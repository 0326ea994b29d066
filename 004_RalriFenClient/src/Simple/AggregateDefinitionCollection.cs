namespace RalriFen.Client.Simple
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Represents a collection of aggregate definitions.
    /// </summary>
    public sealed class AggregateDefinitionCollection : ReadOnlyCollection<AggregateDefinition>
    {
        /// <summary>
        /// Wraps the given list without copying it; only this assembly can construct one.
        /// </summary>
        internal AggregateDefinitionCollection(IList<AggregateDefinition> list)
          : base(list)
        {
        }
    }
}
