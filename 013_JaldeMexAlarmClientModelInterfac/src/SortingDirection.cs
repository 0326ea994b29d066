namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Sort settings their corresponding field.
    /// </summary>
    public enum SortingDirection
    {
        /// <summary>
        /// Sorting in descending ordering
        /// </summary>
        Descending,

        /// <summary>
        /// Sorting in ascending ordering
        /// </summary>
        Ascending,

        ASC = Ascending
    }
}
