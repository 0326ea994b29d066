namespace RalriFen.Client.Simple
{
    using System.Collections.ObjectModel;
    using RalriFen.Client.Advanced;

    /// <summary>
    /// Represents an AlarmCondition definition.
    /// </summary>
    public sealed class AlarmConditionDefinition
    {
        /// <summary>
        /// Read-only view over the metadata of one alarm condition, owned by one class definition.
        /// </summary>
        private readonly ClassDefinition parent;
        private readonly AlarmConditionMetadata details;
        private readonly ReadOnlyCollection<string> subConditions;

        internal AlarmConditionDefinition(ClassDefinition parent, AlarmConditionMetadata details)
        {
            this.parent = parent;
            this.details = details;
            // Wrapped once here, so every read of SubConditions returns the same read-only
            // collection.
            this.subConditions = new ReadOnlyCollection<string>(this.details.SubConditions);
        }

        /// <summary>
        /// Gets the name of the alarm condition.
        /// </summary>
        public string Name
        {
            get
            {
                return this.details.Name;
            }
        }

        /// <summary>
        /// Gets the name of the alarm condition that is affiliated with the current user
        /// interface language setting.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return this.details.DisplayName;
            }
        }

        /// <summary>
        /// Gets the definition of the class containing the alarm condition.
        /// </summary>
        public ClassDefinition ParentClass
        {
            get
            {
                return this.parent;
            }
        }

        /// <summary>
        /// Gets the Category text of the alarm condition.
        /// </summary>
        public string Category
        {
            get
            {
                return this.details.Category;
            }
        }

        /// <summary>
        /// Gets a collection of sub-conditions that may qualify the alarm state.
        /// </summary>
        public ReadOnlyCollection<string> SubConditions
        {
            get
            {
                return this.subConditions;
            }
        }

        /// <summary>
        /// Gets the definition of the CAlarm class.
        /// </summary>
        public ClassDefinition AlarmClass
        {
            get
            {
                // Every alarm condition reports the same class. It is looked up by the name
                // "CAlarm" through the parent's connection on each access, with nothing cached.
                return this.parent.Connection.GetClass("CAlarm");
            }
        }
    }
}
