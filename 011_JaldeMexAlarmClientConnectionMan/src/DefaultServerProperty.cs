using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// The class provide properties that are never supported 
    /// by Alarm Database.  A default value is provided.
    /// </summary>
    internal class DefaultServerProperty : IServerProperty
    {
        /// <summary>
        /// The constructor takes a server property type and its default value.
        /// </summary>
        /// <param name="type">Server property type. </param>
        /// <param name="defaultValue">Server property default value. </param>
        public DefaultServerProperty(ServerPropertyType type, string defaultValue)
        {
            // The value is stored as given, and GetPropertyValue returns it unchanged.
            this.PropertyType = type;
            this._defaultValue = defaultValue;
        }

        /// <summary>
        /// Implementation of 
        /// <see cref="IServerProperty.PropertyType">'PropertyType'</see>.
        /// </summary>
        public ServerPropertyType PropertyType
        {
            get;
            private set;
        }

        /// <summary>
        /// Implementation of 
        /// <see cref="IServerProperty.GetPropertyValue()">'GetPropertyValue'</see>.
        /// </summary>
        /// <returns>Default property value.</returns>
        public string GetPropertyValue()
        {
            return this._defaultValue;
        }

        /// <summary>
        /// Data member to hold the default value.
        /// </summary>
        private string _defaultValue;
    }
}
