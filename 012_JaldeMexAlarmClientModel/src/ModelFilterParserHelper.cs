namespace JaldeMex.Alarm.Client.Model
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    using JaldeMex.Alarm.Client.Model.Interfaces;

    /// <summary>
    /// Collection of functions to facilitate parsing of filter strings
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods", Justification = "Using the naming convention of the original, from POS")]
    public static class ModelFilterParserHelper
    {
        /// <summary>
        /// Value for true in a filter
        /// </summary>
        public static readonly string TrueValue = "1";

        /// <summary>
        /// Value for false in a filter
        /// </summary>
        public static readonly string FalseValue = "0";

        /// <summary>
        /// A format mask to build the regular expression that will be used to match tokens in a filter
        /// </summary>
        /// <remarks>The regular expression, which when fed to the Regex class, will support the following grammar</remarks>
        /// <remarks>INPUT    : FILTER_EXPR* Whitespace</remarks>
        /// <remarks>FILTER_EXPR  : OPEN_BRACKET FILTER_EXPR CLOSE_BRACKET | COMPARISON | FILTER_EXPR FILTER_OP FILTER_EXPR</remarks>
        /// <remarks>COMPARISON : FIELD Whitespace* COMPARISON_OP Whitespace* VALUE</remarks>
        /// <remarks>The following named sets will be defined by the generated string, and Regexs will be built off these:</remarks>
        /// <remarks>      val: Matches a token</remarks>
        /// <remarks>      fld: Matches a fieldname</remarks>
        /// <remarks>      cmp: Matches a comparison operator (determined by looking at the values in the Operators class)</remarks>
        /// <remarks>      log: Matches an logical operator</remarks>
        /// <remarks>      obr: Matches an open bracket</remarks>
        /// <remarks>      cbr: Matches a close bracket</remarks>
        /// <remarks>      nbs: Matches a non-printable character, or the end of line</remarks>
        public static readonly string FiltersRegexFormat = "(?<obr>\\()|" +
                                                           "(?<cbr>\\))|" +
                                                           "(?<fld>{0})\\s*(?=[\\>\\<=])|" +
                                                           "(?<cmp>" + Operator.ComparisonOpsForRegex + ")|" +
                                                           "(?<log>" + Operator.LogicalOpsForRegex + ")|" +
                                                           "(?<val>\"[^\"]*\"|[^\\s\\(\\)]+)|" +
                                                           "(?<nbs>\\s*)";
        /// <summary>
        /// Gets the precedence of an operator
        /// </summary>
        /// <param name="op">The operator to interrogate</param>
        /// <returns>An integer (0 is the lowest value), which when compared against other operators indicates that operator's precedence</returns>
        public static int GetPrecedence(string op)
        {
            // Unknown strings get 0, below every logical operator, so a bracket on the operator
            // stack is never popped by the precedence loop.
            switch (op)
            {
                // Operator             // Precedence (first to be operated on to last)
                case Operator.NOT:      // 3 (not)
                    return 3;
                case Operator.AND:      // 2 (and)
                    return 2;
                case Operator.OR:       // 1 (or)
                    return 1;
                default:                // Used for filter fields, and comparison ops
                    return 0;
            }
        }

        /// <summary>
        /// Gets the associativity for a LogicalOp operator
        /// </summary>
        /// <param name="op">The operator to get the associativity for</param>
        /// <returns>Left or Right associative</returns>
        public static Operator.Associativity GetAssociativity(string op)
        {
            switch (op)
            {
                case Operator.NOT:  // Unary operator
                    return Operator.Associativity.Right;
            }

            // NOT is right-associative, so "NOT NOT x" stacks both NOTs instead of popping the
            // first when the second arrives.
            return Operator.Associativity.Left;
        }

        /// <summary>
        /// Gets an instance of the LogicalOp enumeration for a given string
        /// </summary>
        /// <param name="op">The string to convert to a LogicalOp</param>
        /// <returns>The corresponding LogicalOp for a given string</returns>
        public static Operator.LogicalOp GetOp(string op)
        {
            switch (op)
            {
                case Operator.NOT:
                    return Operator.LogicalOp.NOT;

                case Operator.AND:
                    return Operator.LogicalOp.AND;

                case Operator.OR:
                    return Operator.LogicalOp.OR;
            }

            // Any unrecognised string maps to AND, so callers must check Operator.LogicalOps
            // before relying on the result.
            return Operator.LogicalOp.AND;
        }

        /// <summary>
        /// Gets the number of arguments for a given logical operator
        /// </summary>
        /// <param name="op">The operator to interrogate</param>
        /// <returns>The number of arguments the given operator accepts (i.e. 1 for NOT, and 2 for AND or OR)</returns>
        public static int GetNumArgs(Operator.LogicalOp op)
        {
            switch (op)
            {
                case Operator.LogicalOp.NOT:
                    return 1;
                case Operator.LogicalOp.AND:
                case Operator.LogicalOp.OR:
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Creates a Regex for matching tokens in a common filter string based on the available fields in the domain
        /// </summary>
        /// <param name="fieldNames">The list of fieldnames from the alarmDataSource, which will be included in the Regex</param>
        /// <param name="filtersRegexFormat">The format string to build the regex off</param>
        /// <returns>A Regex for matching tokens in a filter</returns>
        public static Regex InitializeFiltersRegex(ICollection<string> fieldNames, string filtersRegexFormat)
        {
            if (fieldNames == null)
            {
                throw new ArgumentNullException("fieldNames");
            }

            if (filtersRegexFormat == null)
            {
                throw new ArgumentNullException("filtersRegexFormat");
            }

            StringBuilder sb = new StringBuilder();
            // Field names go into the alternation raw and unescaped, so a name holding regex
            // metacharacters changes the pattern. An empty collection gives an empty alternation,
            // which matches nothing but still needs the lookahead.
            foreach (string fieldName in fieldNames)
            {
                if (sb.Length == 0)
                {
                    sb.Append(fieldName);
                }
                else
                {
                    sb.Append("|" + fieldName);
                }
            }

            // The field alternation replaces {0}. Any other brace in the format string would have
            // to be doubled for string.Format.
            string combinedFieldRegexName = string.Format(CultureInfo.InvariantCulture, filtersRegexFormat, sb.ToString());
            // IgnoreCase lets field names and operators match in any case. Validate also
            // upper-cases the input before tokenising.
            return new Regex(combinedFieldRegexName, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        }

        /// <summary>
        /// Takes an input filter (which is potentially a collection of filters separated by the seperator character),
        /// removes any needless whitespace, inserts the default field where needed, and writes a copy of the alarm string into the summaryAlarmString
        /// if there is only one set it and assume there's no whitespace around it
        /// </summary>
        /// <param name="filters">The filters to prepare (e.g. "   AckState =True And ackUser =\" Hello\"   AND  ackTime <\" 12:00\"  )", or "  1 and 2    ")</param>
        /// <param name="defaultFilter">The default field to insert where a simple filter is found in the filters (e.g. where filters is "   1 ", a defaultField of "ackState" would result in "   AckState=1 ", whilst a simpler filter like "hello" with the same defaultField would become "AckState = hello")</param>
        /// <param name="separator">The filter separator to watch out for in the string</param>
        /// <returns>A filter string that has been prepared for parsing. Whitespace at the start and end of the filter string is removed, and if there is only one filter specified in the string, any whitespace on either side is also cleared. Any filters in the string that have a default field specified have their filters cleared</returns>
        public static string PrepareFilters(string filters, string defaultFilter, char separator)
        {
            string retValue = string.Empty;
            if (filters != null)
            {
                // An input of only whitespace splits to a single empty entry, so filterList[0]
                // always exists here.
                string[] filterList = filters.Trim().Split(new char[] { separator });

                if (filterList.Length <= 1)
                {
                    // A single filter is left unbracketed. For example, "5" with default field
                    // "AckState" becomes "AckState=5".
                    retValue = UpdateDefaultField(defaultFilter, filterList[0]);
                }
                else
                {
                    foreach (string filter in filterList)
                    {
                        string updatedValue = UpdateDefaultField(defaultFilter, filter);
                        if (!string.IsNullOrWhiteSpace(filter))
                        {
                            // Several filters are combined with AND, each in brackets, so their
                            // own logic binds first. For example, with separator ';', "a=1;b=2"
                            // becomes "(a=1) and (b=2)". Blank segments are skipped, so "a=1;;"
                            // gives "(a=1)".
                            retValue = string.IsNullOrEmpty(retValue) ? "(" + updatedValue + ")" : retValue + " and (" + updatedValue + ")";
                        }
                    }
                }
            }

            LoggingHelper.WriteLog(LoggingConstraint.Create(30, System.Diagnostics.TraceEventType.Information, "FilterParse"), LoggingHelper.FormattedMethodName("ModelFilterParserHelper.PrepareFilters"), FormatHelper.Create(" filters=\"{0}\" defaultFilter=\"{1}\" separator=\"{2}\" result={3}", filters, defaultFilter != null ? defaultFilter : "<null>", separator, retValue));
            return retValue;
        }

        private static string UpdateDefaultField(string defaultFieldName, string filter)
        {
            // The default field is added only when the text holds no comparison at all. "x>3"
            // stays unchanged, while "3" becomes "field=3".
            if (!string.IsNullOrEmpty(filter) && !Operator.comparisonRegex.IsMatch(filter))
            {
                if (!string.IsNullOrEmpty(defaultFieldName))
                {
                    return defaultFieldName + "=" + filter;
                }
            }

            return filter;
        }

        /// <summary>
        /// Validate whether an infix filter expression will be able to be converted to postfix
        /// </summary>
        /// <param name="input">The infix filter expression to validate</param>
        /// <param name="re">A Regex to use to break the filter down into tokens. The regular expression, which when fed to the Regex class, will support the following grammar:
        /// INPUT    : FILTER_EXPR* Whitespace
        ///FILTER_EXPR  : OPEN_BRACKET FILTER_EXPR CLOSE_BRACKET | COMPARISON | FILTER_EXPR FILTER_OP FILTER_EXPR
        ///COMPARISON : FIELD Whitespace* COMPARISON_OP Whitespace* VALUE
        ///The following named sets will be defined by the generated string, and Regexs will be built off these:
        ///  val: Matches a token
        ///  fld: Matches a fieldname
        ///  cmp: Matches a comparison operator (determined by looking at the values in the Operators class)
        ///  log: Matches an logical operator
        ///  obr: Matches an open bracket
        ///  cbr: Matches a close bracket
        ///  nbs: Matches a non-printable character, or the end of line.</param>
        /// <param name="fields">The list of fields which the filter expression must not contain references to</param>
        /// <returns>True if the given filter is valid</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "All exceptions in this case leads to the same result, false.")]
        public static bool Validate(string input, Regex re, IDictionary<string, TypeCode> fields)
        {
            LoggingConstraint constraint = LoggingConstraint.Create(30, System.Diagnostics.TraceEventType.Information, "FilterParse");
            string outputFields = null;
            // The field list is formatted only when this logging level is accepted, so it costs
            // nothing otherwise.
            if (constraint != null && constraint.Accepted())
            {
                if (fields == null)
                {
                    outputFields = "<null>";
                }
                else if (fields.Count == 0)
                {
                    outputFields = "<empty>";
                }
                else
                {
                    outputFields = "{" + string.Join("}{", fields.ToArray()) + "}";
                }
            }

            try
            {
                // A null or empty filter counts as valid, which means no filtering. Whitespace
                // alone is not caught here and goes on to tokenising.
                if (string.IsNullOrEmpty(input))
                {
                    return true;
                }

                // Upper-casing here is needed because ValidComparisons looks up field keys in
                // upper case, and the logical operator checks compare strings exactly.
                IList<string> postfix = InfixToPostfix(input.ToUpperInvariant(), re);

                if (postfix == null)
                {
                    return false;
                }

                // Fails fast: a bad comparison gives null, which counts as invalid, and the
                // logical structure is checked only after every comparison has passed.
                IList<string> comparisons = ValidComparisons(postfix, fields);
                if (comparisons == null)
                {
                    return false;
                }

                bool retValue = ValidLogicalStatements(comparisons);

                LoggingHelper.WriteLog(constraint, LoggingHelper.FormattedMethodName("ModelFilterParserHelper.Validate"), FormatHelper.Create(" input=\"{0}\" re=\"{1}\" fields={2} result={3}", input != null ? input : "<null>", re != null ? re.ToString() : "<null>", outputFields, retValue));
                return retValue;
            }
            catch (Exception innerException)
            {
                LoggingHelper.WriteLog(constraint, LoggingHelper.FormattedMethodName("ModelFilterParserHelper.Validate"), FormatHelper.Create(" input=\"{0}\" re=\"{1}\" fields={2}\nException={3}", input != null ? input : "<null>", re != null ? re.ToString() : "<null>", outputFields, innerException.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Convert an infix filter expression to postfix. Useful for ensuring filter expressions are valid before executing the filter.
        /// See http://en.wikipedia.org/wiki/Reverse_Polish_notation for a list of the benefits of Postfix notation
        /// </summary>
        /// <param name="input">The infix filter expression to convert to postfix notation</param>
        /// <param name="re">A Regex to use to break the filter down into tokens</param>
        /// <returns>A Postfix expression</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Refactor. Client model module.")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Security Review Exception. CTAPI module.")]
        private static IList<string> InfixToPostfix(string input, Regex re)
        {
            if (string.IsNullOrEmpty(input))
            {
                return null;
            }

            if (re == null)
            {
                throw new ArgumentNullException("re");
            }

            List<string> resultList = new List<string>();
            Stack<string> workingStack = new Stack<string>();
            // Matches are taken once and used for both the logging pass and the conversion pass.
            MatchCollection exprMatches = re.Matches(input);

            LoggingConstraint constraint = LoggingConstraint.Create(30, System.Diagnostics.TraceEventType.Information, "FilterParse");
            if (constraint != null && constraint.Accepted())
            {
                StringBuilder groupData = new StringBuilder();
                //// This collects the matched groups of the filter string for logging
                foreach (Match matchGroup in exprMatches)
                {
                    int igrp = 0;
                    foreach (Group grp in matchGroup.Groups)
                    {
                        if (grp.Success && igrp > 0)
                        {
                            groupData.Append("{");
                            groupData.Append(re.GroupNameFromNumber(igrp));
                            groupData.Append(":");
                            groupData.Append(grp.Value);
                            groupData.Append("}");
                        }

                        igrp++;
                    }
                }

                LoggingHelper.WriteLog(constraint, LoggingHelper.FormattedMethodName("ModelFilterParserHelper.InfixToPostfix"), FormatHelper.Create(" input=\"{0}\" Groups={1} re={2}", input != null ? input : "<null>", groupData.ToString(), re != null ? re.ToString() : "<null>"));
            }

            // This is Edgers Dijstras algorithm for sorting postfix (http://en.wikipedia.org/wiki/Shunting-yard_algorithm)
            foreach (Match matchEntry in exprMatches)
            {
                int i = 0;

                // Group 0 is the whole match and is skipped. The first named group that succeeded
                // decides the token type, and the break below stops the scan after it.
                foreach (Group grp in matchEntry.Groups)
                {
                    if (grp.Success && i > 0)
                    {
                        string groupName = re.GroupNameFromNumber(i);

                        switch (groupName)
                        {
                            case "nbs":
                                // This group defines all non-printable characters, as well as the end of the string.
                                // Because whitespace can be the delimiter, we need to know when we have reached the end of the line
                                break;

                            case "val":
                            case "fld":
                            case "cmp":
                                // Operands and comparison operators go straight to the output in
                                // input order, so "A = 1" gives "A","=","1" in sequence.
                                // ValidComparisons depends on that triple.
                                resultList.Add(grp.Value);
                                break;

                            case "log":
                                string op = grp.Value;
                                string stackOp = workingStack.Count == 0 ? string.Empty : workingStack.Peek();

                                // Dijkstra's shunting algorithm has it that we update the
                                // stack as needed before pushing the operator
                                while (workingStack.Count > 0 && Operator.LogicalOps.Contains(stackOp) &&
                                    (((GetAssociativity(op) == Operator.Associativity.Left) && (GetPrecedence(op) <= GetPrecedence(stackOp))) ||
                                    ((GetAssociativity(op) == Operator.Associativity.Right) && (GetPrecedence(op) < GetPrecedence(stackOp)))))
                                {
                                    resultList.Add(workingStack.Pop());
                                    stackOp = workingStack.Count == 0 ? string.Empty : workingStack.Peek();
                                }

                                workingStack.Push(op);
                                break;

                            case "obr":
                                // Pushes the literal "(" text, which is what the cbr case and the
                                // final drain compare against.
                                workingStack.Push(matchEntry.Value);
                                break;

                            case "cbr":
                                while (workingStack.Count != 0 && workingStack.Peek() != "(")
                                {
                                    resultList.Add(workingStack.Pop());
                                }

                                // The stack emptied without finding "(", so there were more
                                // closing brackets than opening ones.
                                if (workingStack.Count == 0)
                                {
                                    throw new AlarmModelException("Mismatched bracket", AlarmError.InvalidArgument);
                                }
                                else
                                {
                                    // pop the matching bracket
                                    workingStack.Pop();
                                }

                                break;

                            default:
                                break;
                        }

                        if (constraint != null && constraint.Accepted() && workingStack.Count > 0)
                        {
                            LoggingHelper.WriteLog(constraint, LoggingHelper.FormattedMethodName("ModelFilterParserHelper.InfixToPostfix"), FormatHelper.Create(" grp={0} value=\"{1}\" workingStack={2} resultList={3}", re.GroupNameFromNumber(i), grp.Value, string.Join(" | ", workingStack.ToArray()), string.Join(" | ", resultList.ToArray())));
                        }

                        break;
                    } //// if (grp.Success)

                    i++;
                } //// foreach (Group grp in matchEntry.Groups)
            }

            while (workingStack.Count > 0)
            {
                string op = workingStack.Pop();

                // A "(" left on the stack means there were more opening brackets than closing
                // ones.
                if (op == "(" || op == ")")
                {
                    throw new AlarmModelException("Mismatched bracket", AlarmError.InvalidArgument);
                }

                resultList.Add(op);
            }

            return resultList;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Refactor. Client model module.")]
        private static IList<string> ValidComparisons(IList<string> postfix, IDictionary<string, TypeCode> fields)
        {
            if (postfix == null)
            {
                throw new AlarmModelException("postfix", AlarmError.InvalidArgument);
            }

            // This is where we verify the comparisons are valid in the filter
            // For every comparison (e.g. "ackstate = False", we must have a known Field, a valid Comparison operator,
            // and a term which the comparison operator can help us with. For example, the ackstate is comparing against
            // a Boolean value, so if we tokenize the filter and test the value True, False, 1, or 0 will pass the validation
            List<string> preResults = new List<string>();
            for (int i = 0; i < postfix.Count; i++)
            {
                string token = postfix[i];

                if (Operator.LogicalOps.Contains(token))
                {
                    preResults.Add(token);
                }
                else
                {
                    // A comparison needs two more tokens after the field. If it is short, such as
                    // "A =" at the end of the list, the whole filter is invalid.
                    if (i >= postfix.Count - 2)
                    {
                        return null;
                    }

                    string upperField = token.ToUpperInvariant();
                    string comparison = postfix[++i];
                    string term = postfix[++i];

                    // The field must be a known key in upper case, and the middle token must be a
                    // comparison operator. Token order is not checked beyond this fixed triple
                    // layout.
                    if (!fields.Keys.Contains(upperField) || !Operator.ComparisonOps.Contains(comparison))
                    {
                        return null;
                    }

                    if (fields.ContainsKey(upperField) && !ValidValue(fields[upperField], term))
                    {
                        return null;
                    }

                    // Each valid triple shrinks to a single "true" placeholder, so the next check
                    // sees only operands and logical operators.
                    preResults.Add("true");
                }
            }

            return preResults;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Consuming the exception is part of the design.")]
        private static bool ValidLogicalStatements(IList<string> postfix)
        {
            if (postfix == null)
            {
                throw new AlarmModelException("postfix", AlarmError.InvalidArgument);
            }

            // This is where we verify the comparisons combined with the logical statements are appropriate
            // (which is to say, each operator following some valid arguments).
            // See http://en.wikipedia.org/wiki/Reverse_Polish_notation
            //// The check for correct syntax is simply a simulation of the logical operators in the expression.
            Stack<bool> workingStack = new Stack<bool>();
            for (int i = 0; i < postfix.Count; i++)
            {
                string op = postfix[i];

                if (Operator.LogicalOps.Contains(op))
                {
                    // Each operator consumes its argument count and pushes one result. Running
                    // short of operands means the logic is invalid, for example "AND" with nothing
                    // before it.
                    int args = GetNumArgs(GetOp(op));
                    for (int a = 0; a < args; a++)
                    {
                        if (workingStack.Count == 0)
                        {
                            return false;
                        }

                        workingStack.Pop();
                    }
                }

                // all we want is a way to simulate the logical operators, what we push doesn't matter!
                workingStack.Push(true);
            }

            // More than one result left means operands were not joined by an operator. For
            // example, "A=1 B=2" leaves two results.
            if (workingStack.Count > 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether a given alarm field value is appropriate for writing to the filter string
        /// </summary>
        /// <param name="typeCode">The data type code of the field</param>
        /// <param name="value">The value which will be assigned to a field</param>
        /// <returns>True or False depending on whether the value will be appropriate in a filter</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "All exceptions come from a conversion/parsing function and return the same value.")]
        private static bool ValidValue(TypeCode typeCode, string value)
        {
            bool returnVal = false;
            switch (typeCode)
            {
                case TypeCode.Char:
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    try
                    {
                        // Only parseability is tested. The converted value is discarded, and
                        // parsing uses the invariant culture, so "1.5" passes but "1,5" fails for
                        // Double.
                        Convert.ChangeType(value, typeCode, CultureInfo.InvariantCulture);
                        returnVal = true;
                    }
                    catch (Exception)
                    {
                        returnVal = false;
                    }

                    break;

                case TypeCode.Empty:
                case TypeCode.String:
                    returnVal = true;
                    break;

                case TypeCode.DateTime:
                    try
                    {
                        // DateTime values must be numeric, since they are parsed as Double, so a
                        // date text such as "12:00" fails.
                        Convert.ChangeType(value, TypeCode.Double, CultureInfo.InvariantCulture);
                        returnVal = true;
                    }
                    catch (Exception)
                    {
                        returnVal = false;
                    }

                    break;

                case TypeCode.Boolean:
                    // Booleans accept only "1" and "0", not "True" or "False".
                    if (value == ModelFilterParserHelper.TrueValue)
                    {
                        returnVal = true;
                    }
                    else if (value == ModelFilterParserHelper.FalseValue)
                    {
                        returnVal = true;
                    }
                    else
                    {
                        returnVal = false;
                    }

                    break;

                // Object, DBNull and any other type codes are always rejected.
                default:
                    returnVal = false;
                    break;
            }

            return returnVal;
        }
    }
}
