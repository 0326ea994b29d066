namespace RalriFen.Client.Simple
{
    using System;
    using RalriFen.Client.Advanced;

    /// <summary>
    /// Represents an Aggregate definition.
    /// </summary>
    public sealed class AggregateDefinition
    {
        /// <summary>
        /// Read-only view over aggregate metadata. ParentClass supplies the connection used to
        /// resolve the permitted classes.
        /// </summary>
        private readonly ClassDefinition parent;
        private readonly AggregateMetadata details;

        // cached member variables
        private ClassDefinitionCollection aggregateClasses;

        internal AggregateDefinition(ClassDefinition parent, AggregateMetadata details)
        {
            this.parent = parent;
            this.details = details;
        }

        /// <summary>
        /// Gets the name of the aggregate.
        /// </summary>
        public string Name
        {
            get
            {
                return this.details.Name;
            }
        }

        /// <summary>
        /// Gets the name of the aggregate that is affiliated with the current user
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
        /// Gets the definition of the class containing the aggregate.
        /// </summary>
        public ClassDefinition ParentClass
        {
            get
            {
                return this.parent;
            }
        }

        /// <summary>
        /// Gets a value that indicates whether the aggregate can be filled and emptied.
        /// </summary>
        public bool CanDisable
        {
            get
            {
                return this.details.CanDisable;
            }
        }
       
        /// <summary>
        /// Gets a collection of permitted classes for instances of the aggregate.
        /// </summary>
        public ClassDefinitionCollection AggregateClasses
        {
            get
            {
                // Resolved once and kept. The connection check only happens on that first access,
                // so later reads return the cached collection even when disconnected.
                if (this.aggregateClasses == null)
                {
                    if (this.parent.Connection.Server == null)
                    {
                        throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
                    }

                    this.aggregateClasses = this.parent.Connection.InternalGetClasses(this.details.Classes);
                }

                return this.aggregateClasses;
            }
        }
    }
}
