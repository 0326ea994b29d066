using System;
using System.Diagnostics;
using System.Globalization;

namespace RalriFen.Client.Simple
{
    /// <summary>
    /// Represents a active database object aggregate.
    /// </summary>
    [DebuggerDisplay("Aggr = {Name}, Parent = {ParentObject}")]
    public sealed class Aggregate
    {
        /// <summary>
        /// connection is stored rather than its server, so every call uses whatever server the
        /// connection holds at that moment and fails once it disconnects.
        /// </summary>
        private readonly Connection connection;
        private readonly DBObject parentObject;
        private RalriFen.Client.Advanced.AggregateDetails details;
        /// <summary>
        /// Rebuilt on every InitDetails call, so a caller holding the old dictionary keeps
        /// conditions for the old details.
        /// </summary>
        private AlarmConditionDictionary alarmConditions;
        private AggregateDefinition aggregateDefinition;

        /// <summary>
        /// Initializes a new instance of the Aggregate class.
        /// </summary>
        /// <param name="connection">The connection associated with this aggregate.</param>
        /// <param name="details">The aggregate details.</param>
        /// <param name="parentObject">The parent object of this aggregate.</param>
        internal Aggregate(Connection connection, RalriFen.Client.Advanced.AggregateDetails details, DBObject parentObject)
        {
            this.connection = connection;
            this.parentObject = parentObject;

            InitDetails(details);
        }

        /// <summary>
        /// Gets the database object to which this aggregate belongs to.
        /// </summary>
        /// <value>A <see cref="DBObject"/> instance.</value>
        public DBObject ParentObject
        {
            get { return parentObject; }
        }

        /// <summary>
        /// Gets the name of this aggregate.
        /// </summary>
        /// <value>The name of the aggregate.</value>
        public string Name
        {
            get { return details.Name; }
        }

        /// <summary>
        /// Gets the class definition of this aggregate.
        /// </summary>
        /// <value>An <see cref="Simple.AggregateDefinition"/> instance, or null if the server did not specify one.</value>
        public AggregateDefinition AggregateDefinition
        {
            get
            {
                if (aggregateDefinition == null)
                {
                    aggregateDefinition = FindDefinition();
                }

                return aggregateDefinition;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this aggregate is enabled.
        /// </summary>
        /// <value>True if the aggregate is enabled; false if it is disabled.</value>
        public bool Enabled
        {
            // An index of -1 marks a disabled aggregate. Any other value is taken as an index into
            // details.Classes.
            get { return details.Index != -1; }
            set
            {
                if (value)
                {
                    // Enabling is only possible when exactly one class is on offer. Zero or
                    // several choices throw, because there is no single class to pick.
                    if (details.Classes.Count != 1)
                    {
                        throw new AggregateException(ExceptionMessages.Aggregate_EnableMultiChoiceAggregate, ParentObject.Id, ParentObject.FullName, details.Name);
                    }

                    ClassName = details.Classes[0];
                }
                else
                {
                    // Setting the class name to empty is how this aggregate is disabled on the
                    // server.
                    ClassName = string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets or sets the class name of this aggregate.
        /// </summary>
        /// <value>
        /// <para>
        /// An empty string if the aggregate is disabled, the class name if
        /// the aggregate is enabled and is single-choice. For multi-choice
        /// aggregates, this is a class name chosen on the server, possibly
        /// by the user. It may also be empty.
        /// </para>
        /// <para>
        /// If you attempt to set this aggregate to multi-choice, then the
        /// server will throw an exception because this library cannot do this.
        /// </para>
        /// </value>
        public string ClassName
        {
            get
            {
                // Returns empty when disabled, and otherwise the class chosen from the list, so it
                // is never null while the details are well formed.
                return (details.Index == -1) ? string.Empty : details.Classes[details.Index];
            }

            set
            {
                if (connection.Server == null)
                {
                    throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
                }

                // Whatever the server returns replaces the details and rebuilds AlarmConditions.
                // AggregateDefinition is kept, because it depends only on the name.
                InitDetails(connection.Server.SetAggregate(ParentObject.Id, Name, value));
            }
        }

        /// <summary>
        /// Gets a collection of conditions for this aggregate.
        /// </summary>
        /// <value>An <see cref="AlarmConditionDictionary"/> instance.</value>
        public AlarmConditionDictionary AlarmConditions
        {
            get { return alarmConditions; }
        }

        /// <summary>
        /// Gets or sets the specified property for this aggregate.
        /// </summary>
        /// <value>The value of the property.</value>
        /// <exception cref="System.InvalidOperationException">The client is not connected to a SCADA server.</exception>
        /// <exception cref="AggregateException">The aggregate is not enabled.</exception>
        public object this[string propertyName]
        {
            get { return GetProperty(propertyName); }
            set { SetProperty(propertyName, value); }
        }

        /// <summary>
        /// Gets the value of the specified property for this aggregate.
        /// </summary>
        /// <param name="propertyName">Name of the property to get.</param>
        /// <returns>The value of the property.</returns>
        public object GetProperty(string propertyName)
        {
            if (connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            // A disabled aggregate has no properties to address, so the call fails here with an
            // AggregateException rather than at the server.
            if (!Enabled)
            {
                throw new AggregateException(string.Format(CultureInfo.CurrentUICulture, ExceptionMessages.Aggregate_NotEnabled, Name), ParentObject.Id, ParentObject.FullName, Name);
            }

            return connection.Server.GetProperty(ParentObject.Id, GetFullyQualifiedName(propertyName));
        }

        /// <summary>
        /// Sets the value of the specified property for this aggregate.
        /// </summary>
        /// <param name="propertyName">Name of the property to set.</param>
        /// <param name="value">New value of the property.</param>
        public void SetProperty(string propertyName, object value)
        {
            if (connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            if (!Enabled)
            {
                throw new AggregateException(string.Format(CultureInfo.CurrentUICulture, ExceptionMessages.Aggregate_NotEnabled, Name), ParentObject.Id, ParentObject.FullName, Name);
            }

            connection.Server.SetProperty(ParentObject.Id, GetFullyQualifiedName(propertyName), value);
        }

        /// <summary>
        /// Invokes the specified method for this aggregate.
        /// </summary>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="arguments">Arguments to the method.</param>
        /// <returns>Value returned by the method.</returns>
        public object InvokeMethod(string methodName, params object[] arguments)
        {
            if (connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            if (!Enabled)
            {
                throw new AggregateException(string.Format(CultureInfo.CurrentUICulture, ExceptionMessages.Aggregate_NotEnabled, Name), ParentObject.Id, ParentObject.FullName, Name);
            }

            return ((RalriFen.Client.Advanced.IObjectConfiguration)connection.Server).InvokeMethod(ParentObject.Id, GetFullyQualifiedName(methodName), arguments);
        }

        /// <summary>
        /// Determines whether the specified property for this aggregate can be set.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns>True if the given property can be set; false if it is read-only.</returns>
        public bool IsPropertyWritable(string propertyName)
        {
            if (connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            if (!Enabled)
            {
                throw new AggregateException(string.Format(CultureInfo.CurrentUICulture, ExceptionMessages.Aggregate_NotEnabled, Name), ParentObject.Id, ParentObject.FullName, Name);
            }

            return connection.Server.IsPropertyWritable(ParentObject.Id, GetFullyQualifiedName(propertyName));
        }

        /// <summary>
        /// Initializes the details of this aggregate.
        /// </summary>
        /// <param name="details">An <see cref="RalriFen.Client.Advanced.AggregateDetails"/> instance.</param>
        private void InitDetails(RalriFen.Client.Advanced.AggregateDetails details)
        {
            this.details = details;

            // Each condition is linked to both the parent object and this aggregate, so its
            // property names are qualified with the aggregate name.
            AlarmCondition[] conditions = new AlarmCondition[this.details.AlarmConditions.Count];
            for (int i = 0; i < conditions.Length; i++)
            {
                conditions[i] = new AlarmCondition(connection, this.details.AlarmConditions[i], parentObject, this);
            }

            alarmConditions = new AlarmConditionDictionary(conditions);
        }

        /// <summary>
        /// Gets the fully qualified name of a property or method.
        /// </summary>
        /// <param name="name">The name of the property or method to be qualified.</param>
        /// <returns>The fully qualified name.</returns>
        private string GetFullyQualifiedName(string name)
        {
            // Joins with a dot using the invariant culture. For example, aggregate "Alarm" and
            // property "State" give "Alarm.State".
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", details.Name, name);
        }

        /// <summary>
        /// Finds an <see cref="AggregateDefinition"/> from the class definition of the parent object.
        /// </summary>
        /// <returns>The definition of this aggregate; or null if none was found.</returns>
        private AggregateDefinition FindDefinition()
        {
            // Walks from the object's own class through its base classes, and the first aggregate
            // whose name matches wins. A miss returns null, and the getter then searches again on
            // every later access.
            for (ClassDefinition cd = ParentObject.ClassDefinition; cd != null; cd = cd.BaseClass)
            {
                foreach (AggregateDefinition ad in cd.Aggregates)
                {
                    if (ad.Name == details.Name)
                    {
                        return ad;
                    }
                }
            }

            return null;
        }
    }
}
