/*
 * Declares a parameterless callback for filter changes and an enum naming which part of a filter
 * changed.
 */
using System;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public delegate void FilterModifiedEventHandler();

    public enum FilterModifiedEventType
    {
        /// <summary>
        /// Values count up from 0 in declaration order. The aliases below reuse them, so a switch
        /// over this enum cannot list both a base name and its alias.
        /// </summary>
        Unsubscribe,
        Type,
        ClusterNames,        
        FieldNames,
        RowFilters,
        OrderbyKeys,
        MaxRows,

        Keys,
        AreaFilter,
        CategoryFilter,

        // The names the filter link asks a change for, for the same values.
        TypeChanged = Type,
        ClusterNamesChanged = ClusterNames,
        FieldsChanged = FieldNames,
        RowFilterChanged = RowFilters,
        OrderbyChanged = OrderbyKeys,
        OrderByKeys = OrderbyKeys,
        MaxRowsChanged = MaxRows,
        KeysChanged = Keys,
        AreaFilterChanged = AreaFilter,
        CategoryFilterChanged = CategoryFilter
    }
}
