namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    /// <summary>
    /// Contains configurable values to customize the opc server per data access display
    /// </summary>
    public interface IServerConfiguration
    {
        /// <summary>
        /// How to browse/display the hierarchy clusters/equipment
        /// </summary>
        ScadaBrowseHierarchy BrowseHierarchy { get; }

        /// <summary>
        /// Whether to include the $value property in browsing an item
        /// </summary>
        bool FieldValue { get; }

        /// <summary>
        /// Whether to include the $avalue property in browsing an item
        /// </summary>
        bool ValidValue { get; }

        /// <summary>
        /// Whether to include the OverrideMode property in browsing an item
        /// </summary>
        bool OverrideMode { get; }

        /// <summary>
        /// Whether to include the ControlMode property in browsing an item
        /// </summary>
        bool ControlMode { get; }

        /// <summary>
        /// Whether to include the Status property in browsing an item
        /// </summary>
        bool Status { get; }

        /// <summary>
        /// Whether to include the Override property in browsing an item
        /// </summary>
        bool Override { get; }

        /// <summary>
        /// How quickly the server should update in milliseconds
        /// </summary>
        uint MinimumUpdateInterval { get; }
    }

    public enum ScadaBrowseHierarchy
    {
        /// <summary>
        /// Flat is 0, so an unset configuration value means the flat layout.
        /// </summary>
        Flat = 0,
        Hierarchy = 1
    }
}
