namespace Torleren.Platform.PSI.Client
{
    /// <summary>
    /// The record count of a browse session.
    /// </summary>
    internal static class TagBrowseSession
    {
        /// <summary>The count of a session whose number of records is not known.</summary>
        public const int InvalidRecordCount = -1;

        /// <summary>
        /// The number of records of the session. The platform's browse sessions move a cursor over
        /// their records without counting them, so it is not known: InvalidRecordCount.
        /// </summary>
        public static int RecordCount(this TagBrowseProxy proxy)
        {
            return InvalidRecordCount;
        }
    }
}
