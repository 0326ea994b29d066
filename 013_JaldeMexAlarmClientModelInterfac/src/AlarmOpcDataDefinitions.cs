/*
 * Names OPC item paths for the server's main and status items and for the first standby's sync
 * state, and supplies a typed default value for each through a case-insensitive lookup.
 * TryGetDefaultValue lowers the requested name and looks it up in a dictionary whose keys were
 * lowered the same way when the class was initialised.
 */
using System;
using System.Collections.Generic;


namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public static class AlarmOpcDataDefinitions
    {
        #region Public fields
        public const string OpcServerIsMain = "ServerIsMain";
        public const string OpcServerStatus = "ServerStatus.Value";

        public const string OpcStandbyConnected = "Standby0.Connected";
        public const string OpcStandbyPercentConfigSync = "Standby0.PercentConfigSync";
        public const string OpcStandbyPercentDataSync = "Standby0.PercentDataSync";
        public const string OpcStandbyPercentDynamicSync = "Standby0.PercentDynamicSync";
        public const string OpcStandbyPercentHisSync = "Standby0.PercentHisSync";
        #endregion Public fields

        #region Public methods
        /// <summary>
        /// Returns false, with a null default, for a null or unknown name; for example
        /// "SERVERISMAIN" and "ServerIsMain" both lower to "serverismain" and find false.
        /// </summary>
        public static bool TryGetDefaultValue(string itemName, out object defaultValue)
        {
            defaultValue = null;

            if (itemName == null)
                return false;

            // Lowering with the invariant culture matches how the keys were built, so the lookup
            // ignores case without depending on the current culture.
            string itemNameRev = itemName.ToLowerInvariant();
            if (!_defaultOpcDataValues.ContainsKey(itemNameRev))
                return false;

            defaultValue = _defaultOpcDataValues[itemNameRev];
            return true;
        }
        #endregion Public methods

        #region Private fields
        /// <summary>
        /// Values are boxed with specific types: short for the status, double for the sync
        /// percentages and bool for the flags, so unboxing the result must use exactly that type.
        /// </summary>
        private static readonly Dictionary<string, object> _defaultOpcDataValues = 
            new Dictionary<string, object>() 
        {
            {OpcServerIsMain.ToLowerInvariant(),false},
            {OpcServerStatus.ToLowerInvariant(),(short)0},
            {OpcStandbyConnected.ToLowerInvariant(),false},
            {OpcStandbyPercentConfigSync.ToLowerInvariant(),0.0},
            {OpcStandbyPercentDataSync.ToLowerInvariant(),0.0},
            {OpcStandbyPercentDynamicSync.ToLowerInvariant(),0.0},
            {OpcStandbyPercentHisSync.ToLowerInvariant(),0.0}
        };
        #endregion Private fields
    }
}
