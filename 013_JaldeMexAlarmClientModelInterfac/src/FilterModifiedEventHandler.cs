using System;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public delegate void FilterModifiedEventHandler();

    /// <summary>
    /// Names which filter property changed.
    /// </summary>
    public enum FilterModifiedEventType
    {
        Unsubscribe,
        Type,
        ClusterNames,        
        FieldNames,
        RowFilters,
        OrderbyKeys,
        MaxRows,

        Keys,
        AreaFilter,
        CategoryFilter
    }
}
