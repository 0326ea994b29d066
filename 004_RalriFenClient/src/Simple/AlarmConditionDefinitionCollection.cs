namespace RalriFen.Client.Simple
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Represents a collection of alarm condition definitions.
    /// </summary>
    public sealed class AlarmConditionDefinitionCollection : ReadOnlyCollection<AlarmConditionDefinition>
    {
        /// <summary>
        /// Wraps the given list without copying it; only this assembly can construct one.
        /// </summary>
        internal AlarmConditionDefinitionCollection(IList<AlarmConditionDefinition> list)
          : base(list)
        {
        }
    }
}
