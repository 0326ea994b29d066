/*
 * Turns a client filter string into the text of an SQL WHERE clause and reports which fields the
 * filter used. Parse first prepares the input and converts it to postfix tokens with helpers, then
 * Optimise rewrites that token list in place, folding wildcard-only filters and redundant TRUE
 * operands away. A list that empties out yields an empty clause, a list with no AND or NOT goes to
 * ConvertOROnlyFiltersToSQLWhereClause, and anything else goes to ConvertFiltersToSQLWhereClause.
 * Both converters evaluate the postfix list with a string stack and call ConvertFilter for each
 * field, condition and value triple, which renders one comparison according to the field's type
 * code. Each rejected filter, and each exception that reaches Parse, ends as
 * AlarmError.InvalidArgument with a null output.
 */
namespace JaldeMex.Alarm.Client.Connection.Manager
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using Model.Interfaces;

    #endregion

    /// <summary>
    /// Data Access filters parser.
    /// </summary>
    public class DataAccessFilterParser : IFilterParser
    {
        /// <summary>
        /// SQL wildcard character.
        /// </summary>
        private const char SqlWildcard = '%';

        /// <summary>
        /// SQL special character.
        /// </summary>
        private const string SqlSpecialChar = "\\_";

        /// <summary>
        /// SQL space character.
        /// </summary>
        private const char SqlSpace = ' ';

        /// <summary>
        /// SQL qutation character.
        /// </summary>
        private const char SqlQuotation = '\'';

        /// <summary>
        /// SQL opening bracket character.
        /// </summary>
        private const char SqlOpenBracket = '(';

        /// <summary>
        /// SQL clossing bracket character.
        /// </summary>
        private const char SqlCloseBracket = ')';

        /// <summary>
        /// SQL TIMESTAMP opening bracket character.
        /// </summary>
        private const char SqlOpenBrace = '{';

        /// <summary>
        /// SQL TIMESTAMP closing bracket character.
        /// </summary>
        private const char SqlCloseBrace = '}';

        /// <summary>
        /// SQL backslash string.
        /// </summary>
        private const string SqlBackslash = "\\\\";

        /// <summary>
        /// SQL condition string for case insensitive comparison: UPPER.
        /// </summary>
        private const string SqlUpper = "UPPER";

        /// <summary>
        /// SQL condition string for case insensitive not equal comparison: LIKE.
        /// </summary>
        private const string SqlLike = "LIKE";

        /// <summary>
        /// SQL condition string for case insensitive not equal comparison: NOT LIKE.
        /// </summary>
        private const string SqlNotLike = "NOT LIKE";

        /// <summary>
        /// SQL condition string for logical NOT: NOT.
        /// </summary>
        private const string SqlNot = "NOT";

        /// <summary>
        /// SQL condition string for logical AND: AND.
        /// </summary>
        private const string SqlAnd = "AND";

        /// <summary>
        /// SQL condition string for logical OR: OR.
        /// </summary>
        private const string SqlOr = "OR";

        /// <summary>
        /// SQL keyword for TIMESTAMP: TS.
        /// </summary>
        private const string SqlTimeStamp = "TS";

        /// <summary>
        /// SQL keyword for Boolean TRUE:TRUE.
        /// </summary>
        private const string SqlTrue = "true";

        /// <summary>
        /// SQL keyword for Boolean FALSE:FALSE.
        /// </summary>
        private const string SqlFalse = "false";

        /// <summary>
        /// Boolean TRUE for Clustered DB.
        /// </summary>
        private const string TrueValue = "1";

        /// <summary>
        /// Boolean FALSE for Clustered DB.
        /// </summary>
        private const string FalseValue = "0";

        /// <summary>
        /// Time format used in timestamp comparisons.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

        /// <summary>
        /// Filters regular expression.
        /// </summary>
        private Regex _filtersRegex;
        /// <summary>
        /// Cluster name that ConvertFilter writes as a quoted, uppercased literal in place of a
        /// column whenever a filter names FilterParserDefs.ClusterField.
        /// </summary>
        private String _cluster;

        /// <summary>
        /// Filter type passed unchanged by Parse through both converters into ConvertFilter.
        /// </summary>
        private FilterType _type;

        /// <summary>
        ///  Initializes a new instance of the <see cref="DataAccessFilterParser"/> class.
        /// </summary>
        /// <param name="fields">List of fields.</param>
        /// <param name="defaultFieldName">Default field name.</param>
        /// <param name="cluster">Cluster</param>
        /// <param name="type">Type</param>
        public DataAccessFilterParser(IDictionary<string, IFieldDescriptor> fields, string defaultFieldName, String cluster, FilterType type)
        {
            // Keyed by the client field names that filters use; each descriptor gives the database
            // column name, the type code that selects how ConvertFilter renders the value, and
            // whether the field counts as a database field.
            this.Fields = fields;
            // Handed to PrepareFilters on every Parse call.
            this.DefaultFieldName = defaultFieldName;
            this._cluster = cluster;
            this._type = type;

            // The token regex is built once here from the field keys and reused by every Parse
            // call.
            _filtersRegex = ConnectionFilterParserHelper.InitializeFiltersRegex(this.Fields.Keys, ConnectionFilterParserHelper.FiltersRegexFormat);
        }

        #region IFilterParser Members

        /// <summary>
        /// Gets the list of fields.
        /// </summary>
        public IDictionary<string, IFieldDescriptor> Fields { get; private set; }

        /// <summary>
        /// Gets the default field name.
        /// </summary>
        public string DefaultFieldName { get; private set; }




        /// <summary>
        /// Parses the filters in input string to SQL WHERE clause.
        /// </summary>
        /// <param name="input">Input string.</param>
        /// <param name="databaseFieldsUsed">Returned list of database fields used in filtering.</param>
        /// <param name="clientFieldsUsed">Returned list of client fields used in filtering.</param>
        /// <param name="output">Output string.</param>
        /// <returns><see cref="AlarmError"/> value.</returns>
        public AlarmError Parse(string input, out HashSet<string> databaseFieldsUsed, out HashSet<string> clientFieldsUsed, out string output)
        {
            // Both field sets stay null when the filter optimises away to nothing or an exception
            // is caught, so callers must handle null as well as empty sets.
            databaseFieldsUsed = null;
            clientFieldsUsed = null;

            try
            {
                // Normalises the raw string with the default field name and separator before
                // tokenising.
                string preparedInput = ConnectionFilterParserHelper.PrepareFilters(input, this.DefaultFieldName, FilterParserDefs.Separator);
                // The converters below read this list as filters of three consecutive tokens,
                // field name, condition and value, with AND, OR and NOT placed after their
                // operands.
                var postfix = ConnectionFilterParserHelper.InfixToPostfix(preparedInput, _filtersRegex);

                // Optimise edits postfix in place and returns the remaining token count; zero
                // means the whole filter reduced to TRUE.
                if( Optimise(postfix) > 0)
                {
                    // A filter made only of OR links can be joined without brackets, so it takes
                    // the flatter converter.
                    if (IsOROnly(postfix))
                    {
                        return ConvertOROnlyFiltersToSQLWhereClause(_type, postfix, _cluster, out databaseFieldsUsed, out clientFieldsUsed, out output);
                    }

                    return ConvertFiltersToSQLWhereClause(_type, postfix, _cluster, out databaseFieldsUsed, out clientFieldsUsed, out output);
                }
                // An empty clause with NoError means no row restriction at all, unlike the null
                // output of a failure.
                output = String.Empty;
                return AlarmError.NoError;
            }
            catch (Exception)
            {
                // Reached by any exception below, such as Pop on an empty stack or an index past
                // the end of a malformed token list, or a failure inside the helpers.
                output = null;
                return AlarmError.InvalidArgument;
            }
        }

        #endregion

        /// <summary>
        /// Converts the filter expressions in postfix format to an equivalent SQL WHERE clause.
        /// </summary>
        /// <param name="postfixFilters">Postfix filter expressions.</param>
        /// <param name="databaseFields">Returns a list of fields used in filtering expressions.</param>
        /// <param name="output">Returns an equivalent SQL WHERE clause.</param>
        /// <returns><see cref="AlarmError"/> value.</returns>
        private AlarmError ConvertFiltersToSQLWhereClause(FilterType type, IList<string> postfixFilters, String currentCluster, out HashSet<string> databaseFields, out HashSet<string> clientFields, out string output)
        {
            // Both sets are created before the null check, so even an InvalidArgument result hands
            // back empty, non-null sets.
            databaseFields = new HashSet<string>();
            clientFields = new HashSet<string>();
            if (postfixFilters == null)
            {
                output = null;
                return AlarmError.InvalidArgument;
            }

            // Postfix evaluation: each triple pushes a finished SQL fragment and each operator
            // pops its operands and pushes the combined fragment, leaving the whole clause on top
            // at the end.
            var filtersStack = new Stack<string>();
            for (int i = 0; i < postfixFilters.Count; i++)
            {
                string element = postfixFilters[i];
                // Operator tokens match in any letter case because the token is uppercased before
                // it is compared with AND, OR and NOT.
                switch (element.ToUpperInvariant())
                {
                    // The first pop is the right operand and the second the left, so source order
                    // is kept: for a AND b the stack holds a then b, and the push is (a) AND (b).
                    // Each side is bracketed so nested operators keep their grouping.
                    case DataAccessFilterParser.SqlAnd:
                        {
                            // pop the top two expressions
                            var anExpr = filtersStack.Pop();
                            var aBigExpr = filtersStack.Pop();

                            // make an and expression out of the top expressions
                            filtersStack.Push(DataAccessFilterParser.SqlOpenBracket + aBigExpr +
                                              DataAccessFilterParser.SqlCloseBracket + DataAccessFilterParser.SqlSpace +
                                              DataAccessFilterParser.SqlAnd + DataAccessFilterParser.SqlSpace +
                                              DataAccessFilterParser.SqlOpenBracket + anExpr +
                                              DataAccessFilterParser.SqlCloseBracket);
                            break;
                        }

                    // Same order as AND despite the swapped variable names: the top of the stack
                    // is the right operand, giving (left) OR (right).
                    case DataAccessFilterParser.SqlOr:
                        {
                            // pop the top two expressions
                            var aBigExpr = filtersStack.Pop();
                            var anExpr = filtersStack.Pop();

                            // make a OR expression out of the top expressions
                            filtersStack.Push(DataAccessFilterParser.SqlOpenBracket + anExpr +
                                              DataAccessFilterParser.SqlCloseBracket + DataAccessFilterParser.SqlSpace +
                                              DataAccessFilterParser.SqlOr + DataAccessFilterParser.SqlSpace +
                                              DataAccessFilterParser.SqlOpenBracket + aBigExpr +
                                              DataAccessFilterParser.SqlCloseBracket);
                            break;
                        }

                    // Unary, so only the top fragment is popped, giving NOT (expr).
                    case DataAccessFilterParser.SqlNot:
                        {
                            string expr = filtersStack.Pop();
                            filtersStack.Push(DataAccessFilterParser.SqlNot + DataAccessFilterParser.SqlSpace +
                                              DataAccessFilterParser.SqlOpenBracket + expr +
                                              DataAccessFilterParser.SqlCloseBracket);
                            break;
                        }
                    // TRUE tokens left by Optimise become a comparison that always holds, so they
                    // can still sit inside AND, OR or NOT.
                    case FilterParserDefs.TrueValue:
                        {
                            // TRUE is expressed as the comparison true=true
                            filtersStack.Push("true=true");
                            break;
                        }

                    default:
                        {
                            // Any other token is taken as a field name; the two pre-increments
                            // consume the condition and value, so the loop's own increment then
                            // moves past the whole triple.
                            string fieldName = element;
                            string conditionStr = postfixFilters[++i];
                            string valueStr = postfixFilters[++i];

                            string filterExpression;
                            // ConvertFilter adds the database column name to databaseFields
                            // itself; the client name is recorded here.
                            AlarmError error = ConvertFilter(fieldName, conditionStr, valueStr, databaseFields, currentCluster, type, out filterExpression);
                            if (error == AlarmError.NoError)
                            {
                                if (!clientFields.Contains(fieldName))
                                {
                                    clientFields.Add(fieldName);
                                }

                                filtersStack.Push(filterExpression);
                            }
                            else
                            {
                                // One bad triple rejects the whole filter and the fragments
                                // already on the stack are discarded.
                                output = null;
                                return AlarmError.InvalidArgument;
                            }

                            break;
                        }
                }
            }

            // The clause is the fragment on top of the stack; for triples A, B followed by OR and
            // NOT it reads NOT ((A') OR (B')), where A' and B' are the comparisons ConvertFilter
            // rendered.
            output = filtersStack.Pop();
            return AlarmError.NoError;
        }

      
        /// <summary>
        /// Stack evaluation for lists IsOROnly accepted: operands are joined without brackets,
        /// which keeps the meaning because a chain of ORs groups the same either way. With A, B,
        /// OR, C, OR the result is A' OR B'  OR C' with a doubled and a trailing space, which SQL
        /// ignores.
        /// </summary>
        private AlarmError ConvertOROnlyFiltersToSQLWhereClause(FilterType type, IList<string> postfixFilters, String currentCluster, out HashSet<string> databaseFields, out HashSet<string> clientFields, out string output)
        {
            databaseFields = new HashSet<string>();
            clientFields = new HashSet<string>();
            if (postfixFilters == null)
            {
                output = null;
                return AlarmError.InvalidArgument;
            }

            var filtersStack = new Stack<string>();
            // Records whether any TRUE token was met; such tokens are never pushed onto the stack.
            bool foundTrue = false;
            for (int i = 0; i < postfixFilters.Count; i++)
            {
                string element = postfixFilters[i];
                switch (element.ToUpperInvariant())
                {
                    case DataAccessFilterParser.SqlOr:
                        {
                            // pop the top two expressions
                            var aBigExpr = filtersStack.Pop();
                            var anExpr = filtersStack.Pop();

                            // make a OR expression out of the top expressions
                            filtersStack.Push(anExpr + DataAccessFilterParser.SqlSpace +
                                              DataAccessFilterParser.SqlOr + DataAccessFilterParser.SqlSpace +
                                              aBigExpr + DataAccessFilterParser.SqlSpace);
                            break;
                        }

                    // AND and NOT would need brackets this converter does not write, so they are
                    // refused; through Parse, IsOROnly keeps them from reaching here.
                    case DataAccessFilterParser.SqlAnd:
                        {
                            output = null;
                            return AlarmError.InvalidArgument;
                        }

                    case DataAccessFilterParser.SqlNot:
                        {
                            output = null;
                            return AlarmError.InvalidArgument;
                        }
                    case FilterParserDefs.TrueValue:
                        {
                            foundTrue = true;
                            break;
                        }

                    default:
                        {
                            string fieldName = element;
                            String conditionStr = postfixFilters[++i];
                            String valueStr = postfixFilters[++i];

                            string filterExpression;
                            AlarmError error = ConvertFilter(fieldName, conditionStr, valueStr, databaseFields, currentCluster, type, out filterExpression);
                            if (error == AlarmError.NoError)
                            {
                                if (!clientFields.Contains(fieldName))
                                {
                                    clientFields.Add(fieldName);
                                }

                                filtersStack.Push(filterExpression);
                            }
                            else
                            {
                                output = null;
                                return AlarmError.InvalidArgument;
                            }

                            break;
                        }
                }
            }

            // When a TRUE token was seen the clause is empty, meaning no restriction, and the
            // stack is not read; otherwise the joined ORs are on top.
            output = foundTrue ? String.Empty : filtersStack.Pop();
            return AlarmError.NoError;
        }

        /// <summary>
        /// Scans every token, field names and values included, and answers false at the first AND
        /// or NOT in any letter case. A list with no operators at all, such as a single triple,
        /// also counts as OR-only; null counts as not.
        /// </summary>
        private bool IsOROnly(IList<string> postfixFilters)
        {
            if (postfixFilters == null)            
                return false;

            for (int i = 0; i < postfixFilters.Count; i++)
            {
                string element = postfixFilters[i];
                switch (element.ToUpperInvariant())
                {
                    case DataAccessFilterParser.SqlOr:
                        {
                            break;
                        }

                    case DataAccessFilterParser.SqlAnd:
                        {
                            return false;
                        }

                    case DataAccessFilterParser.SqlNot:
                        {
                            return false;
                        }
                    
                    default:
                        {
                            break;
                        }
                }
            }
            return true;
        }

        /// <summary>
        /// Optimise the filter expressions in postfix format to an equivalent SQL WHERE clause.
        /// </summary>
        /// <param name="postfixFilters">Postfix filter expressions.</param>
        /// <returns>count of filters after optimisation</returns>
        private int Optimise(IList<string> postfixFilters)
        {
            // Null is reported as zero tokens, which Parse turns into an empty clause.
            if (postfixFilters == null)
                return 0;

            // Despite its name, stop is true right after a rewrite; each rewrite breaks out of the
            // scan and restarts it from index 0 on the shortened list, and the outer loop ends
            // after a full pass that changed nothing.
            bool stop = true;
            while (stop)
            {
                stop = false;
                for (int i = 0; i < postfixFilters.Count; i++)
                {
                    string element = postfixFilters[i];
                    switch (element.ToUpperInvariant())
                    {
                        case DataAccessFilterParser.SqlOr:
                            {
                                // OR of two TRUE operands is itself TRUE, so the two operands
                                // collapse into a single TRUE token placed where the OR was. The
                                // operand at i - 1 is removed before the one at i - 2 so the lower
                                // index still points at the right token.
                                if (postfixFilters[i-1].Trim() == FilterParserDefs.TrueValue && postfixFilters[i - 2].Trim() == FilterParserDefs.TrueValue)
                                {
                                    postfixFilters[i] = FilterParserDefs.TrueValue;
                                    postfixFilters.RemoveAt(i - 1); postfixFilters.RemoveAt(i - 2);
                                    stop = true;
                                }                                                            
                                break;
                            }

                        // TRUE AND x equals x, so a TRUE operand drops out. Only the two tokens
                        // directly before the operator, at i - 1 and i - 2, are examined.
                        case DataAccessFilterParser.SqlAnd:
                            {
                                if (postfixFilters[i - 1].Trim() == FilterParserDefs.TrueValue)
                                {
                                    stop = true;
                                    if (postfixFilters[i - 2].Trim() == FilterParserDefs.TrueValue)
                                    { // remove true AND query but only 1 TRUE to keep the SQL query well formated
                                        postfixFilters[i] = FilterParserDefs.TrueValue;
                                        postfixFilters.RemoveAt(i - 1); postfixFilters.RemoveAt(i - 2);
                                    }
                                    else // remove query AND true
                                    {
                                        // Removing index i before i - 1 keeps i - 1 pointing at
                                        // the TRUE token. Example: field a, condition c, value v,
                                        // TRUE, AND becomes a, c, v.
                                        postfixFilters.RemoveAt(i); postfixFilters.RemoveAt(i - 1);
                                    }
                                }
                                else
                                    if (postfixFilters[i - 2].Trim() == FilterParserDefs.TrueValue) // remove true AND query
                                    {
                                        // The AND at i goes first so that i - 2 still addresses
                                        // the TRUE token.
                                        postfixFilters.RemoveAt(i); postfixFilters.RemoveAt(i - 2);
                                        stop = true;
                                    }
                                                                                                     
                                break;
                            }
                        // NOT is left in place; a NOT over TRUE is not folded.
                        case DataAccessFilterParser.SqlNot:
                            {                               
                                break;
                            }
                        case FilterParserDefs.TrueValue:
                            {
                                break;
                            }
                        // Any other token is the field name of a triple whose value sits two
                        // places further on.
                        default:
                            {
                                // Near the end of the list the value falls back to empty, which
                                // never equals the wildcard, so a short trailing sequence is left
                                // for the converters to reject.
                                var value = (postfixFilters.Count > i + 2) ? postfixFilters[i + 2] : String.Empty;

                                // A value that is just the wildcard matches everything, so the
                                // triple collapses to one TRUE token; the value is removed before
                                // the condition so index i + 1 stays valid. Example: a, c,
                                // wildcard, b, c, v, AND becomes TRUE, b, c, v, AND. Otherwise i
                                // skips the condition and value.
                                if(value.Trim()==FilterParserDefs.Wildcard.ToString())
                                {
                                    postfixFilters[i] = FilterParserDefs.TrueValue;
                                    postfixFilters.RemoveAt(i + 2); postfixFilters.RemoveAt(i + 1);
                                    stop = true;
                                }
                                else
                                    i += 2;
                                break;                               
                            }
                    }
                    if (stop)
                        break;
                }
            }
            // A lone TRUE means the filter accepts everything, so the list is emptied and Parse
            // returns an empty clause instead of true=true.
            if( postfixFilters.Count == 1 && postfixFilters[0].Trim() == FilterParserDefs.TrueValue)
                postfixFilters.Clear();
            return postfixFilters.Count;
        }

        /// <summary>
        /// Converts single filter expression to SQL WHERE clause.
        /// </summary>
        /// <param name="fieldNameStr">Field name.</param>
        /// <param name="conditionStr">Condition.</param>
        /// <param name="valueStr">Given value.</param>
        /// <param name="usedFields">List of fields used in filtering expressions.</param>
        /// <param name="output">Returns an equivalent SQL WHERE clause.</param>
        /// <returns><see cref="AlarmError"/> value.</returns>
        private AlarmError ConvertFilter(string fieldNameStr, string conditionStr, string valueStr, HashSet<string> usedFields, String currentCluster, FilterType type, out string output)
        {
            var outputBuffer = new StringBuilder();
            IFieldDescriptor field;
            // Fields is looked up by the client name from the filter, while the SQL uses
            // field.Name.
            if (this.Fields.TryGetValue(fieldNameStr, out field))
            {
                switch (field.Type)
                {
                    case TypeCode.String:
                        {
                            // For the cluster field the left side is no column but the current
                            // cluster as a quoted, uppercased literal with single quotes doubled,
                            // so the comparison is decided by literals alone: cluster c1 against
                            // value c1 renders 'C1', the condition, then 'C1'.
                            if( fieldNameStr == FilterParserDefs.ClusterField )
                            {
                                outputBuffer.Append(SqlQuotation + currentCluster.ToUpperInvariant().Replace("'", "''") + SqlQuotation);
                            }
                            else if(fieldNameStr != FilterParserDefs.RecordId)
                            {
                                // Other string columns are wrapped in UPPER so they compare with
                                // the uppercased value whatever the stored case; RecordId is left
                                // bare.
                                outputBuffer.Append(SqlUpper);
                                outputBuffer.Append(SqlOpenBracket);
                                outputBuffer.Append(field.Name);
                                outputBuffer.Append(SqlCloseBracket);
                            }
                            else
                            {
                                outputBuffer.Append(field.Name);
                            }

                            // A value holding the wildcard or the special character is turned into
                            // a LIKE pattern.
                            if (valueStr.Contains(FilterParserDefs.Wildcard) || valueStr.Contains(FilterParserDefs.SpecialChar))
                            {
                                // The client wildcard becomes the SQL % wildcard.
                                string tmp = valueStr.Replace(FilterParserDefs.Wildcard, SqlWildcard);
                                // Backslashes are doubled before the special character is
                                // replaced, so the backslash that replacement inserts as an escape
                                // is not doubled again.
                                tmp = tmp.Replace("\\", SqlBackslash);
                                tmp = tmp.Replace(FilterParserDefs.SpecialChar, SqlSpecialChar);

                                string condition;
                                // Equality and NotEquality become LIKE and NOT LIKE, the four
                                // ordering conditions are kept, and any other condition is
                                // rejected.
                                switch (conditionStr)
                                {
                                    case FilterParserDefs.Equality:
                                        condition = SqlLike;
                                        break;
                                    case FilterParserDefs.NotEquality:
                                        condition = SqlNotLike;
                                        break;
                                    case FilterParserDefs.Less:
                                    case FilterParserDefs.LessOrEqual:
                                    case FilterParserDefs.Greater:
                                    case FilterParserDefs.GreaterOrEqual:
                                        condition = conditionStr;
                                        break;
                                    default:
                                        output = null;
                                        return AlarmError.InvalidArgument;
                                }

                                // Example: value ab plus the wildcard with Equality on column COL
                                // gives UPPER(COL) LIKE 'AB%'.
                                outputBuffer.Append(SqlSpace + condition + SqlSpace + SqlQuotation +
                                                    tmp.ToUpperInvariant().Replace("'", "''") + SqlQuotation);
                            }
                            else
                            {
                                // final SQL query shall look like [ column <= 'FALSE' ] or [ column <= ''  ]
                                String res = ("''" == valueStr) ? valueStr : SqlQuotation + valueStr.ToUpperInvariant().Replace("'", "''") + SqlQuotation;

                                // A value of exactly two single quotes passes through as the empty
                                // string literal; any other value is uppercased, has single quotes
                                // doubled and is quoted, so it's becomes 'IT''S'. The condition is
                                // written as given.
                                outputBuffer.Append(SqlSpace + conditionStr + SqlSpace + res);
                            }
                            break;
                        }
                    // The value is read as seconds since 1970-01-01 UTC, fractions allowed, and
                    // written as an ODBC timestamp literal.
                    case TypeCode.DateTime:
                        {
                            outputBuffer.Append(field.Name);

                            switch (conditionStr)
                            {
                                case FilterParserDefs.Equality:
                                case FilterParserDefs.NotEquality:
                                case FilterParserDefs.Less:
                                case FilterParserDefs.LessOrEqual:
                                case FilterParserDefs.Greater:
                                case FilterParserDefs.GreaterOrEqual:
                                    try
                                    {
                                        double uStamp = 0;
                                        try
                                        {
                                            // Invariant culture makes the decimal point a period
                                            // whatever the machine locale; a FormatException here
                                            // reaches the outer catch and becomes InvalidArgument.
                                            uStamp = Convert.ToDouble(valueStr, CultureInfo.InvariantCulture);
                                        }
                                        catch (OverflowException)
                                        {
                                            // On overflow only a console message is written and
                                            // uStamp stays 0, so the filter compares against the
                                            // epoch itself.
                                            Console.WriteLine("{0} is outside the range of the double type.",
                                                              valueStr);
                                        }
                                        var start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                                        // Seconds times 10,000,000 gives ticks of 100 ns, and the
                                        // cast truncates anything below one tick. Example: 1.5
                                        // gives 15,000,000 ticks, formatted as 1970-01-01
                                        // 00:00:01.5000000, so the output reads COL, the
                                        // condition, then {TS '1970-01-01 00:00:01.5000000'}. A
                                        // result outside DateTime's range throws and becomes
                                        // InvalidArgument.
                                        start = start.AddTicks((long)(uStamp*10000000));

                                        // Seven fraction digits keep the full tick precision.
                                        var value = start.ToString(DataAccessFilterParser.TimeFormat,
                                                                   CultureInfo.InvariantCulture);
                                        
                                        outputBuffer.Append(SqlSpace + conditionStr + SqlSpace +
                                                            SqlOpenBrace + SqlTimeStamp + SqlSpace + SqlQuotation +
                                                            value +
                                                            SqlQuotation + SqlCloseBrace);
                                    }
                                    catch (Exception)
                                    {
                                        output = null;
                                        return AlarmError.InvalidArgument;
                                    }
                                    break;
                                // Conditions outside the six comparisons are rejected for dates.
                                default:
                                    output = null;
                                    return AlarmError.InvalidArgument;
                            }

                            break;
                        }

                    // Only Equality and NotEquality with the value 1 or 0 are accepted, rendered
                    // as the SQL words true or false; value 1 gives COL, the condition, then true.
                    case TypeCode.Boolean:
                        // internal boolean type
                        {
                            switch (conditionStr)
                            {
                                case FilterParserDefs.Equality:
                                case FilterParserDefs.NotEquality:
                                    if (valueStr == DataAccessFilterParser.TrueValue)
                                    {
                                        outputBuffer.Append(field.Name + SqlSpace + conditionStr + SqlSpace +
                                                            SqlTrue);
                                    }
                                    else if (valueStr == DataAccessFilterParser.FalseValue)
                                    {
                                        outputBuffer.Append(field.Name + SqlSpace + conditionStr + SqlSpace +
                                                            SqlFalse);
                                    }
                                    else
                                    {
                                        output = null;
                                        return AlarmError.InvalidArgument;
                                    }
                                    break;
                                default:
                                    output = null;
                                    return AlarmError.InvalidArgument;
                            }

                            break;
                        }

                    default:
                        {
                            // numeric values are written as literals and must parse as a finite number
                            string numberStr = valueStr == null ? null : valueStr.Trim();
                            double number;
                            // The text must parse as a finite double under invariant culture with
                            // NumberStyles.Float, which allows sign, decimal point, exponent and
                            // surrounding whitespace; thousands separators, NaN and infinity are
                            // rejected.
                            if (String.IsNullOrEmpty(numberStr) ||
                                !double.TryParse(numberStr, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ||
                                double.IsNaN(number) || double.IsInfinity(number))
                            {
                                output = null;
                                return AlarmError.InvalidArgument;
                            }

                            // The trimmed original text is written, not the parsed double, so 1e3
                            // stays 1e3 and a padded 42 becomes 42; the condition is inserted as
                            // given.
                            outputBuffer.Append(field.Name + SqlSpace + conditionStr + SqlSpace + numberStr);
                            break;
                        }
                }
            }

            // Only the database column name is recorded, and only for descriptors with HasTable,
            // so fields without a table appear in clientFields but not here.
            if (usedFields != null)
            {
                if (field.HasTable) // only fields with tables are putted into HashSet
                {
                    usedFields.Add(field.Name);
                }
            }
            // On success output is a single comparison without surrounding brackets; the
            // converters add any grouping.
            output = outputBuffer.ToString();
            return AlarmError.NoError;
        }
    }
}
