namespace JaldeMex.CTAPIWrapper
{
    /// <summary>
    /// Values are fixed explicitly, so reordering members keeps each numeric code unchanged.
    /// </summary>
    public enum TorlerenDisplayMode
    {
        TorlerenMode_PelnoVik_DisplayClient = 0,    // Torleren Display Client                
        TorlerenMode_SCADAReports_WebClient = 1,   // SCADA Reports Web Client
        TorlerenMode_PelnoVik_WebClient = 2,   // PelnoVik Web Client
        /// <summary>
        /// Marks that no display client mode applies.
        /// </summary>
        TorlerenMode_None = 3
    }
}
