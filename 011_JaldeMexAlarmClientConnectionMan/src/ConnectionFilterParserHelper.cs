/*
 * Turns a text filter into a postfix token list. PrepareFilters normalizes the raw string,
 * InitializeFiltersRegex fills FiltersRegexFormat with the known field names to build the
 * tokenizer, and InfixToPostfix splits the filter with that regex and reorders the logical
 * operators using a stack, ranked by GetPrecedence and GetAssociativity.
 */
namespace JaldeMex.Alarm.Client.Connection.Manager
{
    using JaldeMex.Alarm.Client.Model.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Text;
    using System.Text.RegularExpressions;

    public static class ConnectionFilterParserHelper
    {
        /// <summary>
        /// Alternatives are tried left to right: brackets, then a field name (the {0} placeholder)
        /// only when followed by &gt;, &lt; or =, then comparison and logical operators, then a
        /// quoted or unbroken value, and finally whitespace, which may match empty.
        /// </summary>
        public static readonly string FiltersRegexFormat = @"(?<obr>\()|(?<cbr>\))|(?<fld>{0})\s*(?=[\>\<=])|(?<cmp>" + Operator.ComparisonOpsForRegex + @")|(?<log>" + Operator.LogicalOpsForRegex + @")|(?<val>""[^""]*""|[^\s\(\)]+)|(?<nbs>\s*)";

        /// <summary>
        /// NOT binds tightest, then AND, then OR; anything else, such as a bracket, ranks 0.
        /// </summary>
        public static int GetPrecedence(String op)
        {
            switch (op)
            {
                case "NOT":
                    return 3;
                case "AND":
                    return 2;
                case "OR":
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Only NOT is right-associative, so consecutive NOTs stack instead of popping each other.
        /// </summary>
        public static Operator.Associativity GetAssociativity(String op)
        {
            switch (op)
            {
                case "NOT":
                    return Operator.Associativity.rightAssoc;
                case "AND":
                case "OR":
                    return Operator.Associativity.leftAssoc;
                default:
                    return Operator.Associativity.leftAssoc;
            }
        }

        public static Regex InitializeFiltersRegex(ICollection<String> fieldNames, String filtersRegexFormat)
        {
            if (filtersRegexFormat == null)
            {
                throw new AlarmModelException("filtersRegexFormat", AlarmError.Argument_Null);
            }

            if (fieldNames == null)
            {
                throw new AlarmModelException("fieldNames", AlarmError.Argument_Empty);
            }

            var builder = new StringBuilder();
            // The alternation always starts with CLUSTER, and each field name is appended after a
            // "|".
            builder.Append("CLUSTER");
            foreach (var name in fieldNames)
            {
                if (builder.Length == 0)
                {
                    builder.Append(name);
                }
                else
                {
                    builder.Append("|" + name);
                }
            }

            // The joined names replace {0}, giving for example (?<fld>CLUSTER|Name|Severity) for
            // the field names Name and Severity.
            var formattedFilterRegex = String.Format(CultureInfo.InvariantCulture, filtersRegexFormat, builder.ToString());

            // IgnoreCase lets field names and operators match in any letter case.
            return new Regex(formattedFilterRegex, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        }

        /// <summary>
        /// Returns an empty string for null or empty input; whitespace-only input also ends as an
        /// empty string.
        /// </summary>
        public static String PrepareFilters(String filters, String defaultFilter, Char separator)
        {
            String returnFilter = string.Empty;

            if (string.IsNullOrEmpty(filters))
            {
                return returnFilter;
            }

            String[] splitFilters = filters.Trim().Split(separator);
            // With separator ';', "a=1;b=2" becomes "(a=1) and (b=2)"; a single part is kept
            // unchanged.
            if (splitFilters.Length > 1)
            {
                foreach (String filter in splitFilters)
                {
                    returnFilter = string.IsNullOrEmpty(returnFilter)
                                       ? ("(" + filter + ")")
                                       : (returnFilter + " and (" + filter + ")");
                }
            }
            else
            {
                returnFilter = splitFilters[0];
            }

            // A filter with no comparison is treated as a value of the default field: "foo" with
            // default "Name" becomes "Name=foo".
            if (!string.IsNullOrEmpty(returnFilter) && Operator.comparisonRegex.IsMatch(returnFilter) == false)
            {
                returnFilter = defaultFilter + "=" + returnFilter;
            }

            return returnFilter;
        }

        /// <summary>
        /// Shunting-yard conversion: returns null for empty input, and throws when brackets do not
        /// pair up.
        /// </summary>
        public static IList<string> InfixToPostfix(string input, Regex re)
        {
            if (string.IsNullOrEmpty(input))
            {
                return null;
            }

            if (re == null)
            {
                throw new AlarmModelException("re", AlarmError.Argument_Null);
            }

            var returnList = new List<string>();
            var opStack = new Stack<string>();
            var inputGroups = re.Matches(input);

            // When tracing is accepted, every successful named group is logged as {name:value}
            // before parsing.
            var infixTrace = LoggingConstraint.Create(30, TraceEventType.Information, "FilterParse");
            if (infixTrace != null && infixTrace.Accepted())
            {
                var builder = new StringBuilder();
                foreach (var match in inputGroups)
                {
                    var m = (Match)match;

                    var index = 0;
                    foreach (Group element in m.Groups)
                    {
                        if (element.Success && index > 0)
                        {
                            builder.Append("{");
                            builder.Append(re.GroupNameFromNumber(index));
                            builder.Append(":");
                            builder.Append(element.Value);
                            builder.Append("}");
                        }

                        index++;
                    }
                }

                LoggingHelper.WriteLog(infixTrace, LoggingHelper.FormattedMethodName("ConnectionFilterParserHelper.InfixToPostfix"), FormatHelper.Create(" input=\"{0}\" Groups={1} re={2}", input ?? "<null>", builder.ToString(), re != null ? re.ToString() : "<null>"));
            }

            foreach (Match m in inputGroups)
            {
                var index = 0;
                foreach (Group element in m.Groups)
                {
                    // Group 0 is the whole match, so only named groups from index 1 onward are
                    // considered.
                    if (!element.Success || index <= 0)
                    {
                        index++;
                        continue;
                    }

                    switch (re.GroupNameFromNumber(index))
                    {
                        case "nbs":
                            break;
                        // Fields, comparison operators and values go straight to the output in
                        // input order, so a comparison stays as three tokens; only logical
                        // operators and brackets use the stack. Example: A = 1 AND ( B = 2 OR C =
                        // 3 ) yields A = 1 B = 2 C = 3 OR AND.
                        case "fld":
                        case "cmp":
                            returnList.Add(element.Value);
                            break;
                        case "val":

                            // Filter delimiters should not be left in the filter expression
                            returnList.Add(element.Value.Trim('"'));
                            break;
                        case "log":
                            // Upper-casing makes the precedence lookups match however the operator
                            // was typed.
                            var currentLogicalOp = element.Value.ToUpperInvariant();
                            var peekStr = opStack.Count == 0 ? String.Empty : opStack.Peek();
                            // Pops earlier logical operators that bind at least as tightly
                            // (strictly tighter for NOT); the loop stops at "(" because it is not
                            // a logical operator. In x AND y OR z, the arrival of OR pops AND.
                            while (opStack.Count > 0 &&
                                   Operator.LogicalOps.Contains(peekStr) &&
                                   (GetAssociativity(currentLogicalOp) == Operator.Associativity.leftAssoc && GetPrecedence(currentLogicalOp) <= GetPrecedence(peekStr) ||
                                    GetAssociativity(currentLogicalOp) == Operator.Associativity.rightAssoc && GetPrecedence(currentLogicalOp) < GetPrecedence(peekStr)))
                            {
                                returnList.Add(opStack.Pop());
                                peekStr = opStack.Count == 0 ? String.Empty : opStack.Peek();
                            }

                            opStack.Push(currentLogicalOp);
                            break;
                        case "obr":
                            opStack.Push(element.Value);
                            break;
                        case "cbr":
                            // Pops operators back to the matching "(" and then discards the
                            // bracket itself.
                            while (opStack.Count != 0 && opStack.Peek() != "(")
                            {
                                returnList.Add(opStack.Pop());
                            }

                            if (opStack.Count == 0)
                            {
                                throw new AlarmModelException("Mismatched bracket", AlarmError.Argument_Null);
                            }

                            opStack.Pop();
                            break;
                    }

                    // Each match has only one successful named group, so the loop ends after the
                    // first one is handled.
                    break;
                }
            }

            // Remaining operators are flushed in stack order; a leftover "(" means an unclosed
            // bracket.
            while (opStack.Count > 0)
            {
                var opStr = opStack.Pop();
                if (opStr == "(" || opStr == ")")
                {
                    throw new AlarmModelException("Mismatched bracket", AlarmError.Argument_Null);
                }

                returnList.Add(opStr);
            }

            return returnList;
        }
    }
}
