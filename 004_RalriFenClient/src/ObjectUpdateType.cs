namespace RalriFen.Client
{
    using System.Diagnostics.CodeAnalysis;
    using RalriFen.Client.Advanced;

    /// <summary>
    /// Indicates the type of object configuration update received from the server.
    /// </summary>
    public enum ObjectUpdateType
    {
        /// <summary>
        /// Indicates an object has been created.
        /// </summary>
        Created = 0,

        /// <summary>
        /// Indicates an object has been modified.
        /// </summary>
        Modified = 1,

        /// <summary>
        /// Indicates an object has been deleted.
        /// </summary>
        Deleted = 2,

        /// <summary>
        /// Indicates an object has been renamed.
        /// </summary>
        Renamed = 3,
    }
}
