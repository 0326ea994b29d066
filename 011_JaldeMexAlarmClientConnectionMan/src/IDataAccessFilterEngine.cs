using JaldeMex.Alarm.Client.Model.Interfaces;
using System.Collections.Generic;
using System.Data;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    public interface IDataAccessFilterEngine
    {
        /// <summary>
        /// Gets or sets the name of the default field.
        /// This is used to evaluate the row filter against the value when field name are not specified.
        /// </summary>
        /// <value>
        /// The name of the default field.
        /// </value>
        string DefaultFieldName { get; set; }

        /// <summary>
        /// Gets or sets the Alarm Filter.
        /// The current Alarm Filter on the engine
        /// </summary>
        /// <value>
        /// The filter.
        /// </value>
        IAlarmFilter Filter { get; set; }

        /// <summary>
        /// Attempts to set the cached IAlarmFilter on the engine
        /// </summary>
        AlarmError TrySetFilter(IAlarmFilter filter);

        /// <summary>
        /// Splits the input into rows that match the current filter and rows that are removed.
        /// </summary>
        void FilterRows(IEnumerable<DataRow> input, out IEnumerable<DataRow> filteredData,
            out IEnumerable<DataRow> removedData);

        /// <summary>
        /// Gives callers a separate engine to filter with, so they do not share this one.
        /// </summary>
        IDataAccessFilterEngine Copy();

        bool IsMatchingRow(DataRow row);
    }

    /// <summary>
    /// One field test in a row filter; a row matches when IsMatch returns true.
    /// </summary>
    internal interface IDataFieldExpression
    {
        bool IsMatch(DataRow row);
    }
}
