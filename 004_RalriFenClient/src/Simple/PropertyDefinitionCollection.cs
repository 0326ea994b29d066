namespace RalriFen.Client.Simple
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Represents a collection of property definitions.
    /// </summary>
    public sealed class PropertyDefinitionCollection : ReadOnlyCollection<PropertyDefinition>
    {
        /// <summary>
        /// Wraps the given list without copying it; only this assembly can construct one.
        /// </summary>
        internal PropertyDefinitionCollection(IList<PropertyDefinition> list)
        : base(list)
        {
        }
    }
}
