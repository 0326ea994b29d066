/*
 * Turns an alarm filter into a postfix list of row predicates and logical operators, and uses it
 * to split DataRows into kept and removed sets. Setting Filter sends the filter's row-filter
 * string through ConnectionFilterParserHelper (prepare, then infix to postfix). OptimisePostfix
 * then turns each field, condition and value triple into a typed compare function. The same setter
 * checks the order-by keys against the known field table. FilterRows first drops rows whose state
 * does not fit the filter type, sorts the rest, then runs the stack evaluator on each row,
 * stopping at MaxRows. The static field name to TypeCode table is built once and shared by
 * parsing, sorting and comparing.
 */
namespace JaldeMex.Alarm.Client.Connection.Manager
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text.RegularExpressions;
    using JaldeMex.Alarm.Client.Model.Interfaces;

    public class DataAccessFilterEngine : IDataAccessFilterEngine
    {
        /// <summary>
        /// Current filter. While null, FilterRows applies no type prefilter and no MaxRows limit,
        /// and Evaluate passes every non-null row because _filterExpression stays null.
        /// </summary>
        private IAlarmFilter _filter;
        /// <summary>
        /// Only read when Filter is assigned, so changing it afterwards has no effect until Filter
        /// is set again.
        /// </summary>
        private string _defaultFieldName = "TAG";
        /// <summary>
        /// Built once from the field names and shared by every engine instance.
        /// </summary>
        private static readonly Regex _filtersRegex;
        private static IDictionary<string, TypeCode> _fields;
        /// <summary>
        /// Postfix form of the row filter. Null means every non-null row matches.
        /// </summary>
        private IList<PostfixMember> _filterExpression;
        /// <summary>
        /// Stays null until Filter or TrySetFilter runs; Order returns early on null, so rows are
        /// then left unsorted.
        /// </summary>
        private IList<KeyValuePair<string, SortingDirection>> _sortOrderExpression;

        static DataAccessFilterEngine()
        {
            // The ignore-case comparer lets lookups such as "recordtime" find "RECORDTIME".
            _fields = new Dictionary<string, TypeCode>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var kvp in AlarmFilterConstants.AlarmModelFieldsTypes)
            {
                // Dictionary.Add throws if two source keys differ only by case, which would make
                // the type initializer fail.
                _fields.Add(new KeyValuePair<string, TypeCode>(kvp.Key, kvp.Value.TypeCode));
            }

            // Must run after _fields is filled, because the regex is built from its keys.
            _filtersRegex = ConnectionFilterParserHelper.InitializeFiltersRegex(_fields.Keys, ConnectionFilterParserHelper.FiltersRegexFormat);

            // With no filter, rows sort newest first by RECORDTIME. The same list object is handed
            // to every engine, not copied.
            DefaultSortOrder = new List<KeyValuePair<string, SortingDirection>>
            {
                new KeyValuePair<string, SortingDirection>("RECORDTIME",
                    SortingDirection.Descending)
            };
        }

        public static IList<KeyValuePair<string, SortingDirection>> DefaultSortOrder { get; private set; }

        public string DefaultFieldName
        {
            get { return _defaultFieldName; }
            set { _defaultFieldName = value; }
        }

        public IAlarmFilter Filter
        {
            get { return _filter; }
            set
            {
                _filter = value;
                _filterExpression = null;
                // Reset before parsing, so a null filter leaves no expression and the default
                // order.
                _sortOrderExpression = DefaultSortOrder;

                if (_filter != null)
                {
                    // Can throw AlarmModelException with BadArgument for an unknown field or an
                    // unparsable value. By then _filter already holds the new value, while the
                    // expression stays null and the sort order stays at the default.
                    _filterExpression = DataAccessFilterEngineHelper.BuildFilterExpr(_filter.ParsedRowFilter, _filtersRegex, _fields, _defaultFieldName, FilterParserDefs.Separator);
                    // A fresh list, so a filter with an empty OrderbyKeyList gives no sorting at
                    // all rather than the default order.
                    _sortOrderExpression = new List<KeyValuePair<string, SortingDirection>>();
                    foreach (KeyValuePair<string, SortingDirection> kvp in _filter.OrderbyKeyList)
                    {
                        // The lookup is case-insensitive. An unknown key aborts the assignment,
                        // leaving the keys before it in the half-built list.
                        if (_fields.ContainsKey(kvp.Key.ToUpperInvariant()))
                        {
                            _sortOrderExpression.Add(kvp);
                        }
                        else
                        {
                            throw new AlarmModelException("OrderbyKeyList", AlarmError.BadArgument);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Wrapper that does not throw. It returns None on success, the exception's own code for
        /// AlarmModelException, and Invalid for any other exception. On failure the expression and
        /// sort order are reset, but _filter keeps the rejected value.
        /// </summary>
        public AlarmError TrySetFilter(IAlarmFilter value)
        {
            var rtn = AlarmError.Invalid;

            try
            {
                this.Filter = value;
                return AlarmError.None;
            }
            catch (AlarmModelException ex)
            {
                rtn = ex.AlarmError;
            }
            catch (Exception)
            {
                rtn = AlarmError.Invalid;
            }

            // Discards any half-built sort list left by a key that failed inside the setter.
            _filterExpression = null;
            _sortOrderExpression = DefaultSortOrder;
            return rtn;
        }

        /// <summary>
        ///     Filters and sorts the DataRows from the Alarms table, or other tables if necessary
        /// </summary>
        /// <param name="input">A list of DataRows</param>
        /// <param name="filteredData">The filtered and sorted DataRows</param>
        /// <param name="removedData">The filtered out dataRows</param>
        public virtual void FilterRows(IEnumerable<DataRow> input, out IEnumerable<DataRow> filteredData, out IEnumerable<DataRow> removedData)
        {
            // A null input leaves both outputs null, not empty.
            filteredData = null;
            removedData = null;
            if (input != null)
            {
                List<DataRow> prefilteredData = new List<DataRow>();
                // rows that are removed by the filter engine.
                List<DataRow> malformedRows = new List<DataRow>();

                // Type check only. The postfix expression is applied later, after sorting.
                Func<DataRow, bool> prefilter = row => _filter == null || DataAccessFilterEngineHelper.IsRowMatchingFilterType(row, _filter.Type);

                // Rows failing the type check come first in removedData. Note that input is
                // enumerated more than once.
                malformedRows.AddRange(input.Where(row => !prefilter(row)));
                input = input.Where(prefilter);
                // Sorting happens before the MaxRows limit, so the limit keeps the first rows in
                // sort order. With the default order and MaxRows 100, the 100 newest matching rows
                // are kept.
                DataAccessFilterEngineHelper.Order(ref input, _sortOrderExpression, _fields);

                // Now apply the filter itself
                foreach (DataRow row in input)
                {
                    // MaxRows of zero or less means no limit. Once the limit is reached, && skips
                    // Evaluate and every later row goes to the removed list. With MaxRows 2, the
                    // third matching row is removed.
                    if ((_filter == null || 0 >= _filter.MaxRows || prefilteredData.Count < _filter.MaxRows) &&
                        DataAccessFilterEngineHelper.Evaluate(row, _filterExpression))
                    {
                        prefilteredData.Add(row);
                    }
                    else
                    {
                        malformedRows.Add(row);
                    }
                }

                filteredData = prefilteredData;
                // Holds the type mismatches, followed by sorted rows that failed the expression or
                // came past the limit.
                removedData = malformedRows;

            }
        }

        /// <summary>
        /// The copy shares the filter, the postfix list and the sort list by reference and does not
        /// re-parse. It is built in the object initializer because only this class can set the
        /// private fields.
        /// </summary>
        public IDataAccessFilterEngine Copy()
        {
            var rtn = new DataAccessFilterEngine
            {
                _filter = _filter,
                _filterExpression = _filterExpression,
                _sortOrderExpression = _sortOrderExpression,
                DefaultFieldName = this.DefaultFieldName
            };
            return rtn;
        }

        /// <summary>
        /// Applies only the postfix expression. Filter type and MaxRows are ignored, and a null
        /// expression matches any non-null row.
        /// </summary>
        public bool IsMatchingRow(DataRow row)
        {
            return DataAccessFilterEngineHelper.Evaluate(row, _filterExpression);
        }
    }

    public static class DataAccessFilterEngineHelper
    {
        /// <summary>
        /// Filter values for Boolean fields must be exactly these strings.
        /// </summary>
        public const string TrueValue = "1";
        public const string FalseValue = "0";

        /// <summary>
        /// Fallback table for callers that pass no fields. It uses the default case-sensitive
        /// comparer, unlike the engine's own table.
        /// </summary>
        private static readonly IDictionary<string, TypeCode> FieldTypes = AlarmFilterConstants.AlarmModelFieldsTypes.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.TypeCode);

        /// <summary>
        /// Determines if a row from the provider meets the filter type criteria set on the thread for this filter engine
        /// </summary>
        /// <param name="row">The row of alarm data returned from the server based on the supplied query</param>
        /// <param name="filterType">The type of filter to be applied</param>
        /// <returns>True if the row meets the criteria necessary for the filter type; false otherwise</returns>
        public static bool IsRowMatchingFilterType(DataRow row, FilterType filterType)
        {
            bool isRowMatchingFilterType = false;
            switch (filterType)
            {
                case FilterType.ActiveAlarms:
                    // Enabled and either still active or not yet acknowledged. ACTIVE false,
                    // ACKNOWLEDGED false, DISABLED false gives true.
                    if ((row.Field<bool>("ACTIVE") || !row.Field<bool>("ACKNOWLEDGED")) && !row.Field<bool>("DISABLED"))
                    {
                        isRowMatchingFilterType = true;
                    }
                    break;
                case FilterType.RtnAlarms:
                    if (!row.Field<bool>("ACTIVE") && !row.Field<bool>("DISABLED"))
                    {
                        isRowMatchingFilterType = true;
                    }
                    break;
                case FilterType.NormAlarms:
                    if ((row.Field<bool>("ACTIVE")) && (!row.Field<bool>("DISABLED")))
                    {
                        isRowMatchingFilterType = true;
                    }
                    break;
                case FilterType.RaiseRtnAlarm:
                    // Enabled, active and already acknowledged.
                    if (row.Field<bool>("ACKNOWLEDGED") && row.Field<bool>("ACTIVE")
                        && !row.Field<bool>("DISABLED"))
                    {
                        isRowMatchingFilterType = true;
                    }
                    break;
                case FilterType.ValidAlarms:
                    if (!row.Field<bool>("ACKNOWLEDGED") && !row.Field<bool>("DISABLED"))
                    {
                        isRowMatchingFilterType = true;
                    }
                    break;
                case FilterType.DisabledAlarms:
                    if (row.Field<bool>("DISABLED"))
                    {
                        isRowMatchingFilterType = true;
                    }
                    break;
                case FilterType.AllAlarmsHb: // These cases always return true
                case FilterType.AllAlarms:
                case FilterType.None:
                    isRowMatchingFilterType = true;
                    break;
                default:
                    // An unknown filter type is logged and the row is rejected, so it ends up in
                    // removedData.
                    Torleren.Platform.Logging.Logger.Write(
                        "Error",
                        string.Format("The filter type {0} is not handled properly", filterType),
                        0,
                        System.Diagnostics.TraceEventType.Error,
                        "ConnectionManager");
                    break;
            }

            return isRowMatchingFilterType;
        }

        /// <summary>
        /// Exact, case-sensitive match. Any other token maps to And.
        /// </summary>
        public static Operator.LogicalOp GetOp(string op)
        {
            switch (op)
            {
                case "NOT":
                    return Operator.LogicalOp.Not;
                case "AND":
                    return Operator.LogicalOp.And;
                case "OR":
                    return Operator.LogicalOp.Or;
                default:
                    return Operator.LogicalOp.And;
            }
        }

        /// <summary>
        /// The pipeline runs in order: prepare the raw string, convert it to postfix tokens, then
        /// turn the tokens into typed members.
        /// </summary>
        public static IList<PostfixMember> BuildFilterExpr(string filters, Regex filtersRegex, IDictionary<string, TypeCode> fields, string defaultFieldName, char separator)
        {
            string preparedFilters = ConnectionFilterParserHelper.PrepareFilters(filters, defaultFieldName, separator);
            IList<string> postfix = ConnectionFilterParserHelper.InfixToPostfix(preparedFilters, filtersRegex);

            return OptimisePostfix(postfix, fields);
        }

        /// <summary>
        /// Null row gives false and null expression gives true, checked in that order.
        /// </summary>
        public static bool Evaluate(DataRow dataRow, IList<PostfixMember> filterExpression)
        {
            if (dataRow == null)
            {
                return false;
            }

            if (filterExpression == null)
            {
                return true;
            }

            // Standard postfix evaluation. For [A, B, AND, C, OR], A and B are pushed, AND
            // replaces them with A&&B, C is pushed, and OR leaves (A&&B)||C.
            Stack<bool> stack = new Stack<bool>();
            for (int cont = 0; cont < filterExpression.Count; cont++)
            {
                PostfixMember item = filterExpression[cont];
                if (item.IsOpType)
                {
                    switch (item.Op)
                    {
                        case Operator.LogicalOp.Not:
                            {
                                // NOT takes one operand.
                                bool val1 = stack.Pop();
                                stack.Push(!val1);
                                break;
                            }

                        case Operator.LogicalOp.And:
                            {
                                // Both operands were computed when their leaves were pushed, so &&
                                // and || here do not skip any predicate.
                                bool val2 = stack.Pop();
                                bool val1 = stack.Pop();
                                stack.Push(val2 && val1);
                                break;
                            }

                        case Operator.LogicalOp.Or:
                            {
                                bool val2 = stack.Pop();
                                bool val1 = stack.Pop();
                                stack.Push(val2 || val1);
                                break;
                            }
                    }
                }
                else
                {
                    // A leaf runs its compare function on the row and pushes the result.
                    stack.Push(item.Func(dataRow));
                }
            }

            // An empty expression matches. Otherwise the top value is the result, and any values
            // under it are ignored. Too few operands for an operator make Pop throw.
            return stack.Count <= 0 || stack.Pop();
        }

        /// <summary>
        /// Any token other than AND, OR or NOT starts a triple of field, condition and value, which
        /// becomes one compiled predicate.
        /// </summary>
        private static List<PostfixMember> OptimisePostfix(IList<string> postfix, IDictionary<string, TypeCode> fields = null)
        {
            if (postfix == null)
            {
                return null;
            }

            if (fields == null)
            {
                fields = FieldTypes;
            }
            try
            {
                List<PostfixMember> optimised = new List<PostfixMember>();
                for (int cont = 0; cont < postfix.Count; cont++)
                {
                    string actual = postfix[cont];
                    switch (actual)
                    {
                        case "AND":
                        case "OR":
                        case "NOT":
                            optimised.Add(new PostfixMember(GetOp(actual)));
                            break;
                        default:
                            // Upper-casing matches the field table keys, which the engine's table
                            // also matches case-insensitively.
                            string fieldName = actual.ToUpperInvariant();
                            // The two pre-increments use up the condition and value tokens so the
                            // loop resumes after the triple.
                            string condition = postfix[++cont];
                            string value = postfix[++cont];
                            // An unknown field throws KeyNotFoundException, a truncated triple
                            // throws ArgumentOutOfRangeException, and a bad value throws
                            // FormatException. The catch below turns all of them into BadArgument.
                            var compareFunc = CompareFunc(fieldName, condition, value, fields[fieldName]);
                            optimised.Add(new PostfixMember(compareFunc));
                            break;
                    }
                }

                return optimised;
            }
            catch (Exception e)
            {
                throw new AlarmModelException("Failed to optimize filter expression", e, AlarmError.BadArgument);
            }
        }

        /// <summary>
        /// Builds a lazy sorted sequence in place. Keys missing from fields are skipped silently.
        /// </summary>
        public static void Order(ref IEnumerable<DataRow> entries, IList<KeyValuePair<string, SortingDirection>> sortingSpec, IDictionary<string, TypeCode> fields = null)
        {
            if ((entries == null) || (sortingSpec == null))
            {
                return;
            }

            if (fields == null)
            {
                fields = FieldTypes;
            }

            int count = 1;
            foreach (var kvp in sortingSpec)
            {
                if (fields.ContainsKey(kvp.Key))
                {
                    // count grows only when a key is applied, so the first applied key uses
                    // OrderBy and later keys use ThenBy, even if earlier keys were skipped.
                    entries = entries.OrderBy(count++, GetFieldFunc(kvp.Key), kvp.Value, new FieldComparer(fields[kvp.Key]));
                }
            }
        }

        /// <summary>
        /// The cast in the ThenBy branch relies on the previous call having returned an ordered
        /// sequence, which Order's counting ensures.
        /// </summary>
        private static IEnumerable<DataRow> OrderBy(this IEnumerable<DataRow> source, int count, Func<DataRow, object> fieldFunc, SortingDirection direction, FieldComparer comparer)
        {
            if (count == 1)
            {
                return ((direction == SortingDirection.Descending) ? source.OrderByDescending(fieldFunc, comparer) : source.OrderBy(fieldFunc, comparer));
            }

            return ((direction == SortingDirection.Descending) ? ((IOrderedEnumerable<DataRow>)source).ThenByDescending(fieldFunc, comparer) : ((IOrderedEnumerable<DataRow>)source).ThenBy(fieldFunc, comparer));
        }

        /// <summary>
        /// Check for null values and if null return the equivalent blank value for the type.
        /// </summary>
        /// <param name="fieldName">The name of the field in question</param>
        /// <returns>A func to retrieve the value stored in the field</returns>
        static Func<DataRow, object> GetFieldFunc(string fieldName)
        {
            // The column check runs per row when the lambda is called, so rows from different
            // tables can be mixed.
            return row =>
                {
                    if (row.Table.Columns.Contains(fieldName))
                    {
                        object fieldValue = null;
                        fieldValue = row[fieldName];

                        if (fieldValue == null || fieldValue == DBNull.Value)
                        {
                            try
                            {
                                // A null is replaced by the column type's default, for example 0
                                // for Int32 or false for Boolean, so it sorts as that value.
                                // String has no parameterless constructor and falls to DBNull
                                // below.
                                fieldValue = Activator.CreateInstance(row.Table.Columns[fieldName].DataType);
                            }
                            catch (MissingMethodException)
                            {
                                fieldValue = DBNull.Value;
                            }

                            return fieldValue;
                        }
                        else
                        {
                            return fieldValue;
                        }
                    }
                    else
                    {
                        // A missing column gives DBNull, which FieldComparer places before any
                        // real value.
                        return DBNull.Value;
                    }
                };
        }

        private static T FromString<T>(string str)
        {
            // Invariant culture makes "1.5" parse the same on any machine. Bad text throws
            // FormatException.
            return (T)Convert.ChangeType(str, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }

        private static IDataFieldExpression CreateFieldExpression(TypeCode typeCode, string fieldName, string expectedValue, string condition)
        {
            switch (typeCode)
            {
                case TypeCode.SByte:
                    return DataFieldExpression<sbyte>.Create(fieldName, FromString<sbyte>(expectedValue), condition);
                case TypeCode.Byte:
                    return DataFieldExpression<byte>.Create(fieldName, FromString<byte>(expectedValue), condition);
                case TypeCode.Int16:
                    return DataFieldExpression<Int16>.Create(fieldName, FromString<Int16>(expectedValue), condition);
                case TypeCode.Int32:
                    return DataFieldExpression<Int32>.Create(fieldName, FromString<Int32>(expectedValue), condition);
                case TypeCode.Double:
                    return DataFieldExpression<double>.Create(fieldName, FromString<double>(expectedValue), condition);
                case TypeCode.UInt16:
                    return DataFieldExpression<UInt16>.Create(fieldName, FromString<UInt16>(expectedValue), condition);
                case TypeCode.UInt32:
                    return DataFieldExpression<UInt32>.Create(fieldName, FromString<UInt32>(expectedValue), condition);
                case TypeCode.Single:
                    return DataFieldExpression<float>.Create(fieldName, FromString<float>(expectedValue), condition);
                case TypeCode.Char:
                    return DataFieldExpression<char>.Create(fieldName, FromString<char>(expectedValue), condition);
                case TypeCode.Int64:
                    return DataFieldExpression<Int64>.Create(fieldName, FromString<Int64>(expectedValue), condition);
                case TypeCode.UInt64:
                    return DataFieldExpression<UInt64>.Create(fieldName, FromString<UInt64>(expectedValue), condition);
                case TypeCode.Decimal:
                    return DataFieldExpression<decimal>.Create(fieldName, FromString<decimal>(expectedValue), condition);
                case TypeCode.String:
                    return StringFieldExpression.Create(fieldName, expectedValue, condition);
                case TypeCode.DateTime:
                    // DateTime filter values are Unix seconds in UTC, fractions allowed. "86400"
                    // becomes 1970-01-02 00:00 UTC.
                    var secondsSinceEpoch = FromString<double>(expectedValue);
                    var timestamp = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(secondsSinceEpoch);
                    return DataFieldExpression<DateTime>.Create(fieldName, timestamp, condition);
                case TypeCode.Boolean:
                    var boolValue = false;

                    // Can't convert directly because we need "1" to be true 
                    if (expectedValue == TrueValue)
                    {
                        boolValue = true;
                    }
                    else if (expectedValue == FalseValue)
                    {
                        boolValue = false;
                    }
                    else
                    {
                        return BadDataFieldExpression.Create();
                    }

                    return DataFieldExpression<bool>.Create(fieldName, boolValue, condition);
                default:
                    // Field types not listed above also give a BadDataFieldExpression.
                    return BadDataFieldExpression.Create();
            }
        }
        private static Func<DataRow, bool> CompareFunc(string fieldNameStr, string conditionStr, string valueStr, TypeCode typeCode)
        {
            var fieldExpr = CreateFieldExpression(typeCode, fieldNameStr, valueStr, conditionStr);
            // Returns the instance's IsMatch method as a delegate bound to the compiled
            // expression.
            return fieldExpr.IsMatch;
        }

        /// <summary>
        /// Compares key by key and stops at the first non-zero result. An empty sortOrder returns
        /// 0. Descending keys swap the rows instead of negating the result.
        /// </summary>
        internal static int CompareDataRows(DataRow row1, DataRow row2, IList<KeyValuePair<string, SortingDirection>> sortOrder, IDictionary<string, TypeCode> fields = null)
        {
            var compare = 0;
            if (fields == null)
            {
                fields = FieldTypes;
            }

            foreach (var kvp in sortOrder)
            {
                var valueExtractor = GetFieldFunc(kvp.Key);
                var typeCode = TypeCode.String;
                // Keys not in the table are compared as strings.
                if (fields.ContainsKey(kvp.Key))
                {
                    // Finds the entry by exact key equality.
                    typeCode = fields.First(fieldKeyValue => fieldKeyValue.Key == kvp.Key).Value;
                }

                var comparer = new FieldComparer(typeCode);
                var rowA = kvp.Value == SortingDirection.Ascending ? row1 : row2;
                var rowB = kvp.Value == SortingDirection.Ascending ? row2 : row1;
                compare = comparer.Compare(valueExtractor(rowA), valueExtractor(rowB));
                if (compare != 0)
                {
                    break;
                }
            }

            return compare;
        }
    }
}
