using System;
using System.Globalization;
using System.Diagnostics;

namespace RalriFen.Client.Simple
{
    /// <summary>
    /// Represents a active database object alarm condition.
    /// </summary>
    [DebuggerDisplay("Cond = {Name}, Parent = {ParentAggregate != null ? ParentAggregate : ParentObject}")]
    public sealed class AlarmCondition
    {
        private readonly Connection connection;
        private readonly DBObject parentObject;
        private readonly Aggregate parentAggregate;
        private readonly string name;
        private AlarmConditionDefinition alarmConditionDefinition;

        /// <summary>
        /// Initializes a new instance of the AlarmCondition class.
        /// </summary>
        /// <param name="connection">The connection associated with this alarm condition.</param>
        /// <param name="name">The name of the alarm condition.</param>
        /// <param name="parentObject">The object that directly owns the alarm condition.</param>
        /// <param name="parentAggregate">The aggregate that owns this alarm condition, or null if the parent object owns it directly.</param>
        internal AlarmCondition(Connection connection, string name, DBObject parentObject, Aggregate parentAggregate)
        {
            this.connection = connection;
            this.name = name;
            this.parentObject = parentObject;
            this.parentAggregate = parentAggregate;
        }

        /// <summary>
        /// Gets the parent object of this alarm condition.
        /// </summary>
        /// <value>The associated <see cref="DBObject"/>.</value>
        public DBObject ParentObject
        {
            get { return parentObject; }
        }

        /// <summary>
        /// Gets the aggregate parent of this alarm condition.
        /// </summary>
        /// <value>The associated <see cref="Aggregate"/>, or null if this alarm condition is directly owned by an object.</value>
        public Aggregate ParentAggregate
        {
            get { return parentAggregate; }
        }

        /// <summary>
        /// Gets the name of this alarm condition.
        /// </summary>
        /// <value>The name of this alarm condition.</value>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets the class definition of this alarm condition.
        /// </summary>
        /// <value>An <see cref="Simple.AlarmConditionDefinition" /> instance, or null if the server was unable to find one.</value>
        public AlarmConditionDefinition AlarmConditionDefinition
        {
            get
            {
                if (alarmConditionDefinition == null)
                {
                    alarmConditionDefinition = FindDefinition();
                }

                return alarmConditionDefinition;
            }
        }

        /// <summary>
        /// Gets or sets the specified property for this alarm condition.
        /// </summary>
        /// <value>The value of the property.</value>
        /// <exception cref="System.InvalidOperationException">The client is not connected to a SCADA server.</exception>
        public object this[string propertyName]
        {
            get { return GetProperty(propertyName); }
            set { SetProperty(propertyName, value); }
        }

        /// <summary>
        /// Gets the value of the specified property for this alarm condition.
        /// </summary>
        /// <param name="propertyName">Name of the property to get.</param>
        /// <returns>The value of the property.</returns>
        public object GetProperty(string propertyName)
        {
            if (connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            // Unlike Aggregate, there is no Enabled check here. A condition under a disabled
            // aggregate is passed to the server as it stands.
            return connection.Server.GetProperty(parentObject.Id, GetFullyQualifiedName(propertyName));
        }

        /// <summary>
        /// Sets the value of the specified property for this alarm condition.
        /// </summary>
        /// <param name="propertyName">Name of the property to set.</param>
        /// <param name="value">New value of the property.</param>
        public void SetProperty(string propertyName, object value)
        {
            if (connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            connection.Server.SetProperty(parentObject.Id, GetFullyQualifiedName(propertyName), value);
        }

        /// <summary>
        /// Invokes the specified method for this alarm condition.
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

            return ((RalriFen.Client.Advanced.IObjectConfiguration)connection.Server).InvokeMethod(parentObject.Id, GetFullyQualifiedName(methodName), arguments);
        }

        /// <summary>
        /// Determines whether the specified property for this alarm condition can be set.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns>True if the given property can be set; false if it is read-only.</returns>
        public bool IsPropertyWritable(string propertyName)
        {
            if (connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            return connection.Server.IsPropertyWritable(parentObject.Id, GetFullyQualifiedName(propertyName));
        }

        /// <summary>
        /// Gets the fully qualified name of a property or method.
        /// </summary>
        /// <param name="name">The name of the property or method to be qualified.</param>
        /// <returns>The fully qualified name.</returns>
        private string GetFullyQualifiedName(string name)
        {
            // A condition owned directly by the object has two parts, "Cond.Prop". One under an
            // aggregate has three, "Aggr.Cond.Prop".
            if (parentAggregate == null)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", this.name, name);
            }

            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", parentAggregate.Name, this.name, name);
        }

        /// <summary>
        /// Finds an <see cref="AlarmConditionDefinition"/> from the class definition of the parent object.
        /// </summary>
        /// <returns>The definition of this alarm condition; or null if none was found.</returns>
        private AlarmConditionDefinition FindDefinition()
        {
            // The search covers only each class's own AlarmConditions, never the conditions
            // defined inside aggregates. A null result is searched again on every access.
            for (ClassDefinition cd = ParentObject.ClassDefinition; cd != null; cd = cd.BaseClass)
            {
                foreach (AlarmConditionDefinition ad in cd.AlarmConditions)
                {
                    if (ad.Name == Name)
                    {
                        return ad;
                    }
                }
            }

            return null;
        }
    }
}
