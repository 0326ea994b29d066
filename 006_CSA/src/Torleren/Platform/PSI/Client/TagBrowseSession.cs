namespace Torleren.Platform.PSI.Client
{
    /// <summary>
    /// The record count of a browse session.
    /// </summary>
    internal static class TagBrowseSession
    {
        /// <summary>The count of a session whose number of records is not known (no session is open).</summary>
        public const int InvalidRecordCount = -1;
    }
}
