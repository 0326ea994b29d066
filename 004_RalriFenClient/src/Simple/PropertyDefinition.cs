namespace RalriFen.Client.Simple
{
    using System;
    using RalriFen.Client.Advanced;

    /// <summary>
    /// Represents a property definition.
    /// </summary>
    public sealed class PropertyDefinition
    {
        /// <summary>
        /// Read-only view over the metadata of one property of a class. Writability here is fixed
        /// per class, whereas DBObject.IsPropertyWritable asks the server about a specific object.
        /// </summary>
        private readonly ClassDefinition parent;
        private readonly PropertyMetadata details;

        internal PropertyDefinition(ClassDefinition parent, PropertyMetadata details)
        {
            this.parent = parent;
            this.details = details;
        }

        /// <summary>
        /// Gets the name of the property.
        /// </summary>
        public string Name
        {
            get
            {
                return this.details.Name;
            }
        }

        /// <summary>
        /// Gets the name of the property that is affiliated with the current user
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
        /// Gets the description of the property that is affiliated with the current user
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
        /// Gets the definition of the class containing the property.
        /// </summary>
        public ClassDefinition ParentClass
        {
            get
            {
                return this.parent;
            }
        }

        /// <summary>
        /// Gets a value that indicates the type of property.
        /// </summary>
        public PropertyType PropertyType
        {
            get
            {
                return this.details.PropertyType;
            }
        }

        /// <summary>
        /// Gets the the <see cref="Type"/> of the property.
        /// </summary>
        public Type DataType
        {
            get
            {
                return this.details.DataType;
            }
        }

        /// <summary>
        /// Gets the the definition of the class to which this property refers.
        /// </summary>
        public ClassDefinition ReferenceClass
        {
            get
            {
                // An empty reference class name means the property refers to no class and gives
                // null. Otherwise the class is looked up on every access and never cached.
                if (this.details.ReferenceClass.Length == 0)
                {
                    return null;
                }

                return this.parent.Connection.GetClass(this.details.ReferenceClass);
            }
        }

        /// <summary>
        /// Gets the length of text properties.
        /// </summary>
        public int Length
        {
            get
            {
                return this.details.Length;
            }
        }

        /// <summary>
        /// Gets a value that indicates whether the property value can be read.
        /// </summary>
        public bool IsReadable
        {
            get
            {
                return this.details.IsReadable;
            }
        }

        /// <summary>
        /// Gets a value that indicates whether the property value can be written.
        /// </summary>
        public bool IsWritable
        {
            get
            {
                return this.details.IsWritable;
            }
        }

        /// <summary>
        /// Gets a <see cref="ObjectPermissionSet"/> defining the object permissions required to write to the property.
        /// </summary>
        public ObjectPermissionSet WritePermissions
        {
            get
            {
                // A new ObjectPermissionSet is built on every access.
                return new ObjectPermissionSet(this.details.WritePermissions);
            }
        }
    }
}
