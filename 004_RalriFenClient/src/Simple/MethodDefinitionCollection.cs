namespace RalriFen.Client.Simple
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Represents a collection of method definitions.
    /// </summary>
    public sealed class MethodDefinitionCollection : ReadOnlyCollection<MethodDefinition>
    {
        /// <summary>
        /// Wraps the given list without copying it; only this assembly can construct one.
        /// </summary>
        internal MethodDefinitionCollection(IList<MethodDefinition> list)
          : base(list)
        {
        }
    }
}
