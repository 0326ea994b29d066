using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Represents a server instance where <see cref="ServerPropertyType">property types</see> of a given server instance are retrieved.
    /// </summary>
    public interface IServerProperty
    {
        /// <summary>
        /// Fixed when the instance is created through CreateServerProperty.
        /// </summary>
        ServerPropertyType PropertyType { get; }

        /// <summary>
        /// The value comes back as a string whatever the property type, so callers parse it.
        /// </summary>
        string GetPropertyValue();
    }

    /// <summary>
    /// property types specified to the server instance
    /// </summary>
    public enum ServerPropertyType 
    {
        SyncStatus,

        SyncProgress,

        // The names the adaptor uses for the same properties.
        Status = SyncStatus,
        Progress = SyncProgress
    }
}
