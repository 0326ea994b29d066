namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    internal interface IGroupStateManager
    {
        /// <summary>
        /// Returns a string after the group has been renamed.
        /// </summary>
        string SetName(IGroupInternal group, string newName);

        /// <summary>
        /// Creates a copy of the given group under a new name and a new server handle.
        /// </summary>
        IGroupInternal CloneGroup(IGroupInternal groupCloner, string newName, uint serverGroupHandle);

        /// <summary>The rate a requested update rate of 0 is revised to.</summary>
        uint MinimumUpdateInterval { get; }
    }
}
