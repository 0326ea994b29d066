namespace RalriFen.Client.Advanced
{
    using System;

    /// <summary>
    /// Indicates attributes of an aggregate instance.
    /// </summary>
    [Flags]
    internal enum AggregateFlags
    {
        /// <summary>
        /// Indicates the aggregate holds historic data.
        /// </summary>
        IsHistoric = 1,
    }
}
