namespace RalriFen.Client.Simple
{
    using System;
    using RalriFen.Client.Advanced;

    /// <summary>
    /// Represents a method parameter definition.
    /// </summary>
    public sealed class MethodParameterDefinition
    {
        /// <summary>
        /// Read-only view over the metadata of one parameter. The back-reference lets callers reach
        /// the method, and through it the class, that the parameter belongs to.
        /// </summary>
        private readonly MethodDefinition parent;
        private readonly MethodParameterMetadata details;

        internal MethodParameterDefinition(MethodDefinition parent, MethodParameterMetadata details)
        {
            this.parent = parent;
            this.details = details;
        }

        /// <summary>
        /// Gets the name of the parameter.
        /// </summary>
        public string Name
        {
            get
            {
                return this.details.Name;
            }
        }

        /// <summary>
        /// Gets the name of the parameter that is affiliated with the current user interface language setting.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return this.details.DisplayName;
            }
        }

        /// <summary>
        /// Gets the description of the parameter that is affiliated with the current user interface language setting.
        /// </summary>
        public string Description
        {
            get
            {
                return this.details.Description;
            }
        }

        /// <summary>
        /// Gets the definition of the method containing the parameter.
        /// </summary>
        public MethodDefinition ParentMethod
        {
            get
            {
                return this.parent;
            }
        }

        /// <summary>
        /// Gets the <see cref="Type"/> of the parameter.
        /// </summary>
        public Type ParameterType
        {
            get
            {
                return this.details.ParameterType;
            }
        }

        /// <summary>
        /// Gets a value that indicates whether the parameter is optional.
        /// </summary>
        public bool IsOptional
        {
            get
            {
                return this.details.IsOptional;
            }
        }
    }
}
