namespace RalriFen.Client.Simple
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Represents a collection of class definitions.
    /// </summary>
    public sealed class ClassDefinitionCollection : ReadOnlyCollection<ClassDefinition>
    {
        /// <summary>
        /// Wraps the given list without copying it; only this assembly can construct one.
        /// </summary>
        internal ClassDefinitionCollection(IList<ClassDefinition> list)
          : base(list)
        {
        }
    }
}
