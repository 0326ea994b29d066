using System.Collections.Generic;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Filter grammar tokens shared by the row filter parser.
    /// </summary>
    public struct Operator
    {
        public const string OpenBr = "(";
        public const string CloseBr = ")";

        public const string And = "AND";
        public const string Or = "OR";
        public const string Not = "NOT";

        // The names the model's parser uses for the same tokens.
        public const string AND = And;
        public const string OR = Or;
        public const string NOT = Not;

        public const string Eq = "=";
        public const string Neq = "<>";
        public const string Lt = "<";
        public const string Leq = "<=";
        public const string Gt = ">";
        public const string Geq = ">=";

        public const string Tautology = "TRUE"; // always true

        // Supported (by both .Net and C++) comparison and logical operators
        public static readonly IList<string> ComparisonOps =
            new List<string>() { Eq, Neq, Lt, Leq, Gt, Geq };

        public static readonly IList<string> LogicalOps =
            new List<string>() { And, Or, Not };

        // Regex Strings
        public static readonly string LogicalOpsForRegex = Not + "|" + Or + "|" + And;

        // We have "OrderByFollows" as A>= and B>= and we might have conflicting issue if we parsed the rowfilter string with
        // the current comparisonregex, as it will try to find the GreaterOrEqual first. To fix this issue, we put the Neq (<> - a two
        // character operator) first, then the Leq (<=) and Geq (>=), and then the single characters ones (<, >, =).
        public static readonly string ComparisonOpsForRegex = @"\<\>|\<=|\>=|=|\<|\>";



        /// <summary>
        /// Alternation is tried left to right, so two-character operators must stay ahead of the
        /// single ones. For example, "A&lt;=1" matches "&lt;=", not "&lt;".
        /// </summary>
        public static System.Text.RegularExpressions.Regex comparisonRegex =
            new System.Text.RegularExpressions.Regex(
                ComparisonOpsForRegex,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.Compiled
                | System.Text.RegularExpressions.RegexOptions.Singleline);

        /// <summary>
        /// Member names mirror the And, Or and Not string constants.
        /// </summary>
        public enum LogicalOp { AND, OR, NOT, And = AND, Or = OR, Not = NOT }
        public enum Associativity { Left, Right, leftAssoc = Left, rightAssoc = Right }
    }

    /// <summary>
    /// Separator splits list strings such as cluster, field and order-by lists.
    /// </summary>
    public struct FilterParserDefs
    {
        public static readonly char Separator = ';';
        public static readonly char Wildcard = '*';
        public static readonly char Quote = '"';

        // Identifier, such as column name, or alphanumerics.
        // It is composed of underscore, alphabet or alphanumerics.
        public static readonly string SpecialChar = "_";

        // The tokens and fields the data access parser matches.
        public const string TrueValue = Operator.Tautology;
        public const string Equality = Operator.Eq;
        public const string NotEquality = Operator.Neq;
        public const string Less = Operator.Lt;
        public const string LessOrEqual = Operator.Leq;
        public const string Greater = Operator.Gt;
        public const string GreaterOrEqual = Operator.Geq;
        public const string ClusterField = AlarmFilterConstants.Cluster;
        public const string RecordId = AlarmFilterConstants.RecordId;                                                              // second wildcard
    }
}
