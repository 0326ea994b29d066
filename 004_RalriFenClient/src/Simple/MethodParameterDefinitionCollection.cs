namespace RalriFen.Client.Simple
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Represents a collection of method parameter definitions.
    /// </summary>
    public sealed class MethodParameterDefinitionCollection : ReadOnlyCollection<MethodParameterDefinition>
    {
        /// <summary>
        /// Wraps the given list without copying it; only this assembly can construct one.
        /// </summary>
        internal MethodParameterDefinitionCollection(IList<MethodParameterDefinition> list)
          : base(list)
        {
        }
    }
}
