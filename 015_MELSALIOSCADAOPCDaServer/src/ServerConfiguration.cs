using Torleren.Platform.Logging;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
using Torleren.Platform.PSI;
using Torleren.Platform.Tasks;

namespace MELSALIO.SCADA.OPC.DaServer
{
    #region Configuration

    /// <summary>
    /// Contains configuration settings for the OPC DA Server.
    /// </summary>
    public class ServerConfiguration : IServerConfiguration
    {
        #region Fields

        /// <summary>
        /// All settings are readonly and fixed at construction.
        /// </summary>
        readonly bool _validValue;
        /// <summary>
        /// The default constructor leaves this at 1000 ms, every flag false and the browse
        /// hierarchy at the enum's zero value.
        /// </summary>
        readonly uint _minimumUpdateInterval = 1000;
        readonly ScadaBrowseHierarchy _browseHierarchy;
        readonly bool _fieldValue;
        readonly bool _overrideMode;
        readonly bool _controlMode;
        readonly bool _status;
        readonly bool _override;

        #endregion

        #region Constructors

        /// <summary>
        /// Create a new instance of the ServerConfiguration class using default settings.
        /// </summary>
        public ServerConfiguration()
        {
        }

        /// <summary>
        /// Create a new instance of the ServerConfiguration class using the specified settings.
        /// </summary>
        public ServerConfiguration(ScadaBrowseHierarchy browseHierarchy, bool fieldValue, bool validValue, bool overrideMode, bool controlMode, bool status, bool tagOverride, uint minimumUpdateInterval)
        {
            _browseHierarchy = browseHierarchy;
            _fieldValue = fieldValue;
            _validValue = validValue;
            _overrideMode = overrideMode;
            _controlMode = controlMode;
            _status = status;
            _override = tagOverride;
            // The value is stored as given with no lower bound; zero is accepted.
            _minimumUpdateInterval = minimumUpdateInterval;
        }

        #endregion
        #region Properties

        /// <summary>
        /// Gets a value indicating whether the display names returned by ScadaOpcServer.Browse should use the full hierarchy or just the local part of a value.
        /// </summary>
        public ScadaBrowseHierarchy BrowseHierarchy
        {
            get { return _browseHierarchy; }
        }

        /// <summary>
        /// Gets a value indicating whether the field value sub-item is supported for all tags.
        /// </summary>
        public bool FieldValue
        {
            get { return _fieldValue; }
        }

        /// <summary>
        /// Gets a value indicating whether the valid value sub-item is supported for all tags.
        /// </summary>
        public bool ValidValue
        {
            get { return _validValue; }
        }

        /// <summary>
        /// Gets a value indicating whether the override mode sub-item is supported for all tags.
        /// </summary>
        public bool OverrideMode
        {
            get { return _overrideMode; }
        }

        /// <summary>
        /// Gets a value indicating whether the control mode sub-item is supported for all tags.
        /// </summary>
        public bool ControlMode
        {
            get { return _controlMode; }
        }

        /// <summary>
        /// Gets a value indicating whether the status sub-item is supported for all tags.
        /// </summary>
        public bool Status
        {
            get { return _status; }
        }

        /// <summary>
        /// Gets a value indicating whether the override sub-item is supported for all tags.
        /// </summary>
        public bool Override
        {
            get { return _override; }
        }

        /// <summary>
        /// Gets the minimum update interval (in milliseconds) that is supported for all tags.
        /// </summary>
        public uint MinimumUpdateInterval
        {
            get { return _minimumUpdateInterval; }
        }

        #endregion
    }
    #endregion
}
