namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Default is -1, so Display is 0.
    /// </summary>
    public enum AlarmViewType
    {
        Default = -1,
        Display,
        Browse,
        Query,

        // The names the views give themselves for the same types.
        Unknown = Default,
        Normal = Display,
        BrowseView = Browse
    } ;
}
