/*
 * Matches a string column against a value: equality tests use a case-insensitive wildcard pattern,
 * and ordering tests compare ordinally. It overrides SetupMatchFunction, which the base
 * constructor calls, so the regex is built during base construction. IsMatch and field reading
 * come from the base class.
 */
using System.Text.RegularExpressions;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    internal class StringFieldExpression : DataFieldExpression<string>
    {
        private Regex _expression;

        protected StringFieldExpression(string fieldName, string expectedValue, string condition)
            : base(fieldName, expectedValue, condition)
        {

        }

        protected override void SetupMatchFunction(string expectedValue, string condition)
        {
            // Escaping makes every character literal, then each escaped asterisk is turned back
            // into ".*". For example, "PUMP*" becomes ^PUMP.*$, which matches "pump 7" but not "A
            // PUMP".
            var expression = Regex.Escape(expectedValue);
            expression = expression.Replace("\\*", ".*");
            _expression = new Regex("^" + expression + "$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

            switch (condition)
            {
                case "=":
                    MatchFunction = input =>
                        {
                            // A null cell is matched as an empty string, so "*" matches it and a
                            // plain value does not.
                            return _expression.IsMatch(input ?? string.Empty);
                        };
                    break;
                case "<>":
                    MatchFunction = input =>
                        {
                            return !_expression.IsMatch(input ?? string.Empty);
                        };
                    break;
                // Ordering uses the unescaped expectedValue with case sensitivity and ignores
                // wildcards. CompareOrdinal treats a null input as less than any non-null string.
                case "<":
                    MatchFunction = input =>
                        {
                            return string.CompareOrdinal(input, expectedValue) < 0;
                        };
                    break;
                case "<=":
                    MatchFunction = input =>
                        {
                            return string.CompareOrdinal(input, expectedValue) <= 0;
                        };
                    break;
                case ">":
                    MatchFunction = input =>
                        {
                            return string.CompareOrdinal(input, expectedValue) > 0;
                        };
                    break;
                case ">=":
                    MatchFunction = input =>
                    {
                        return string.CompareOrdinal(input, expectedValue) >= 0;
                    };
                    break;
                default:
                    MatchFunction = input =>
                        {
                            return false;
                        };
                    break;
            }
        }

        public static IDataFieldExpression Create(string fieldName, string expression, string condition)
        {
            return new StringFieldExpression(fieldName, expression, condition);
        }
    }
}
