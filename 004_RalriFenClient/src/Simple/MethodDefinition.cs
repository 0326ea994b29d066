namespace RalriFen.Client.Simple
{
    using System;
    using RalriFen.Client.Advanced;

    /// <summary>
    /// Represents a Method definition.
    /// </summary>
    public sealed class MethodDefinition
    {
        /// <summary>
        /// Read-only view over method metadata. Parameter definitions are built once, in the
        /// constructor.
        /// </summary>
        private readonly ClassDefinition parent;
        private readonly MethodMetadata details;
        private readonly MethodParameterDefinitionCollection parameters;

        internal MethodDefinition(ClassDefinition parent, MethodMetadata details)
        {
            this.parent = parent;
            this.details = details;

            // cache child parameters
            MethodParameterDefinition[] prms = new MethodParameterDefinition[this.details.Parameters.Count];
            // Parameters keep the metadata order, and each one points back to this method.
            for (int i = 0; i < prms.Length; i++)
            {
                prms[i] = new MethodParameterDefinition(this, this.details.Parameters[i]);
            }

            this.parameters = new MethodParameterDefinitionCollection(prms);
        }

        /// <summary>
        /// Gets the name of the method.
        /// </summary>
        public string Name    
        {
            get
            {
                return this.details.Name;
            }
        }

        /// <summary>
        /// Gets the name of the method that is affiliated with the current user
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
        /// Gets the description of the method that is affiliated with the current user
        /// interface language setting.
        /// </summary>
        public string Description
        {
            get
            {
                return this.details.Description;
            }
        }

        /// <summary>
        /// Gets the definition of the class containing the method.
        /// </summary>
        public ClassDefinition ParentClass
        {
            get
            {
                return this.parent;
            }
        }

        /// <summary>
        /// Gets a collection containing the parameter definitions associated with the method.
        /// </summary>
        public MethodParameterDefinitionCollection Parameters
        {
            get
            {
                return this.parameters;
            }
        }

        /// <summary>
        /// Gets the <see cref="Type"/> of the method return value.
        /// </summary>
        public Type ReturnType
        {
            get
            {
                return this.details.ReturnType;
            }
        }

        /// <summary>
        /// Gets a <see cref="ObjectPermissionSet"/> defining the object permissions required to invoke the method.
        /// </summary>
        public ObjectPermissionSet InvokePermissions
        {
            get
            {
                // A new ObjectPermissionSet is built on every access, so two reads never return
                // the same instance.
                return new ObjectPermissionSet(this.details.InvokePermissions);
            }
        }
    }
}
