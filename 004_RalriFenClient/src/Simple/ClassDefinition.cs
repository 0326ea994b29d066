namespace RalriFen.Client.Simple
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using RalriFen.Client.Advanced;

    /// <summary>
    /// Represents a class definition.
    /// </summary>
    public sealed class ClassDefinition
    {
        /// <summary>
        /// Built from one metadata snapshot. Property, method, aggregate and alarm condition
        /// definitions are created up front in the constructor, while derived classes and the icon
        /// are resolved on first use.
        /// </summary>
        private readonly Advanced.ClassMetadata details;
        private readonly PropertyDefinitionCollection configurationProperties;
        private readonly PropertyDefinitionCollection dataProperties;
        private readonly PropertyDefinitionCollection dynamicProperties;
        private readonly MethodDefinitionCollection methods;
        private readonly AggregateDefinitionCollection aggregates;
        private readonly AlarmConditionDefinitionCollection alarmConditions;
        private readonly Connection connection;

        // lazy evaluated members
        private ClassDefinitionCollection derivedClasses;
        private Bitmap icon; 

        internal ClassDefinition(Connection connection, Advanced.ClassMetadata details)
        {
            this.connection = connection;
            this.details = details;

            // create properties
            List<PropertyDefinition> configurationProps = new List<PropertyDefinition>();
            List<PropertyDefinition> dataPropertys = new List<PropertyDefinition>();
            List<PropertyDefinition> dynamicProps = new List<PropertyDefinition>();

            // Properties are split by PropertyType into three collections and keep their metadata
            // order. Any other type falls to the default case and appears in none of them.
            foreach (Advanced.PropertyMetadata propertyMetadataItem in this.details.Properties)
            {
                switch (propertyMetadataItem.PropertyType)
                {
                    case PropertyType.Configuration:
                        configurationProps.Add(new PropertyDefinition(this, propertyMetadataItem));
                        break;

                    case PropertyType.Data:
                        dataPropertys.Add(new PropertyDefinition(this, propertyMetadataItem));
                        break;

                    case PropertyType.Dynamic:
                        dynamicProps.Add(new PropertyDefinition(this, propertyMetadataItem));
                        break;

                    default:
                        break;
                }
            }

            this.configurationProperties = new PropertyDefinitionCollection(configurationProps);
            this.dataProperties = new PropertyDefinitionCollection(dataPropertys);
            this.dynamicProperties = new PropertyDefinitionCollection(dynamicProps);

            // Create methods
            MethodDefinition[] definitions = new MethodDefinition[this.details.Methods.Count];
            // Each member definition gets this class as its parent so it can reach the connection
            // later.
            for (int i = 0; i < definitions.Length; i++)
            {
                definitions[i] = new MethodDefinition(this, this.details.Methods[i]);
            }

            this.methods = new MethodDefinitionCollection(definitions);

            // Create aggregates
            AggregateDefinition[] aggregateDefinitions = new AggregateDefinition[this.details.Aggregates.Count];
            for (int i = 0; i < aggregateDefinitions.Length; i++)
            {
                aggregateDefinitions[i] = new AggregateDefinition(this, this.details.Aggregates[i]);
            }

            this.aggregates = new AggregateDefinitionCollection(aggregateDefinitions);

            // Create alarm conditions
            AlarmConditionDefinition[] alarmDefinitions = new AlarmConditionDefinition[this.details.AlarmConditions.Count];
            for (int i = 0; i < alarmDefinitions.Length; i++)
            {
                alarmDefinitions[i] = new AlarmConditionDefinition(this, this.details.AlarmConditions[i]);
            }

            this.alarmConditions = new AlarmConditionDefinitionCollection(alarmDefinitions);
        }

        /// <summary>
        /// Gets the name of the class.
        /// </summary>
        public string Name
        {
            get
            {
                return this.details.Name;
            }
        }

        /// <summary>
        /// Gets the name of the class that is affiliated with the current user interface language setting.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return this.details.DisplayName;
            }
        }

        /// <summary>
        /// Gets the category to which the class belongs.
        /// </summary>
        public string Category
        {
            get
            {
                return this.details.Category;
            }
        }

        /// <summary>
        /// Gets the definition of the class from which the current class directly derives.
        /// </summary>
        public ClassDefinition BaseClass
        {
            get
            {
                // An empty base class name marks a class with no base and gives null without a
                // lookup.
                if (this.details.BaseClass.Length == 0)
                {
                    return null;
                }

                return this.connection.GetClass(this.details.BaseClass);
            }
        }

        /// <summary>
        /// Gets a collection containing the class definitions of classes that directly derive from the current class.
        /// </summary>
        public ClassDefinitionCollection DerivedClasses
        {
            get
            {
                // Resolved once and cached; the connection check applies only to that first
                // resolution.
                if (this.derivedClasses == null)
                {
                    if (this.connection.Server == null)
                    {
                        throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
                    }

                    this.derivedClasses = this.connection.InternalGetClasses(this.details.DerivedClasses);
                }

                return this.derivedClasses;
            }
        }

        /// <summary>
        /// Gets the icon associated with the class.
        /// </summary>
        public Bitmap Icon
        {
            get
            {
                // Decoded once and cached. Empty icon data gives null on every call, and a decode
                // that returns null leaves the cache empty so the next access tries again.
                if ((this.icon == null) && (this.details.Icon.Length != 0))
                {
                    // newer servers supply the icon as bitmap data
                    VersionNumber peerVersion = Connection.Server.PeerVersion;
                    // The data is read as a bitmap only when both the minor and the build number
                    // reach these values; otherwise it goes through the icon resource path.
                    if (peerVersion.Minor >= 69 && this.Connection.Server.PeerVersion.Build >= 3294)
                    {
                        this.icon = new Bitmap(this.details.Icon);
                    }
                    else
                    {
                        // older servers supply the icon as icon resource data
                        this.icon = CreateBitmapFromHicon(this.details.Icon);
                    }
                }

                return this.icon;
            }
        }

        /// <summary>
        /// Gets a collection containing the configuration properties associated with the class.
        /// </summary>
        public PropertyDefinitionCollection ConfigurationProperties
        {
            get
            {
                return this.configurationProperties;
            }
        }

        /// <summary>
        /// Gets a collection containing the data properties associated with the class.
        /// </summary>
        public PropertyDefinitionCollection DataProperties
        {
            get
            {
                return this.dataProperties;
            }
        }

        /// <summary>
        /// Gets a collection containing the dynamic properties associated with the class.
        /// </summary>
        public PropertyDefinitionCollection DynamicProperties
        {
            get
            {
                return this.dynamicProperties;
            }
        }

        /// <summary>
        /// Gets a collection containing the methods associated with the class.
        /// </summary>
        public MethodDefinitionCollection Methods
        {
            get
            {
                return this.methods;
            }
        }

        /// <summary>
        /// Gets a collection containing the aggregates associated with the class.
        /// </summary>
        public AggregateDefinitionCollection Aggregates
        {
            get
            {
                return this.aggregates;
            }
        }

        /// <summary>
        /// Gets a collection containing the alarm conditions associated with the class.
        /// </summary>
        public AlarmConditionDefinitionCollection AlarmConditions
        {
            get
            {
                return this.alarmConditions;
            }
        }

        /// <summary>
        /// Lets member definitions resolve classes through the same connection as their class.
        /// </summary>
        internal Connection Connection
        {
            get
            {
                return this.connection;
            }
        }

        private static Bitmap CreateBitmapFromHicon(MemoryStream stream)
        {
            byte[] icon = new byte[stream.Length];
            // Rewinds first so the whole stream is copied wherever an earlier read left the
            // position.
            stream.Position = 0;
            stream.Read(icon, 0, icon.Length);

            IntPtr hIcon = NativeMethods.CreateIconFromResourceEx(icon, icon.Length, true, 0x00030000, 16, 16, 0);
            // Gives null instead of an exception when the data cannot be turned into an icon.
            if (hIcon == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                return Bitmap.FromHicon(hIcon);
            }
            catch (ArgumentException)
            {
                // this might happen with invalid bitmaps
                return null;
            }
            finally
            {
                // The native handle is released on every path: after a successful conversion,
                // after a caught ArgumentException, and after any other exception.
                NativeMethods.DestroyIcon(hIcon);
            }
        }
    }
}
