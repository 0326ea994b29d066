namespace JaldeMex.TimeSchedulerControls
{
    /// <summary>
    /// The log priorities of the scheduler controls' messages (see Torleren.Platform.Logging).
    /// </summary>
    public static class Category
    {
        /// <summary>Messages about the user interface.</summary>
        public const int UI = 30;
    }
}
