namespace Torleren.PelnoVik.RuntimeManager
{
    /// <summary>
    /// Torleren runtime RDB Reload return state enumerated type.
    /// </summary>
    public enum RDBReloadReturnStateEnum : int
    {
        /// <summary>
        /// Zero means success; every nonzero value is an error, so callers can test against zero.
        /// </summary>
        Success = 0x0000,
        Error_RDBReloadBusy = 0x0001,
        Error_RDBReloadFailure = 0x0002,
        Error_RDBReloadDisabled = 0x0003,
    }
}
