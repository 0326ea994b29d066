/*
 * Tests one DataRow column against a fixed value with a comparison operator. The constructor
 * stores the column name and calls the virtual SetupMatchFunction, which turns the operator string
 * into a predicate held in MatchFunction. IsMatch reads the column through ToFieldValue and runs
 * that predicate on the value. Subclasses can override SetupMatchFunction to change how the
 * operators match.
 */
using System;
using System.Data;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    internal class DataFieldExpression<T> : IDataFieldExpression where T : IComparable
    {
        protected Func<T, bool> MatchFunction { get; set; }
        protected string FieldName { get; private set; }

        protected DataFieldExpression(string fieldName, T expectedValue, string condition)
        {
            FieldName = fieldName;
            SetupMatchFunction(expectedValue, condition);
        }

        /// <summary>
        /// Called from the base constructor, so an override runs before the derived constructor's
        /// body and must not rely on fields that body sets. Each case compares the input with
        /// expectedValue through CompareTo; for example, with "&lt;=" and an expected value of 5,
        /// an input of 5 gives 0 and matches.
        /// </summary>
        protected virtual void SetupMatchFunction(T expectedValue, string condition)
        {
            switch (condition)
            {
                case "=":
                    MatchFunction = input =>
                        {
                            return input.CompareTo(expectedValue) == 0;
                        };
                    break;
                case "<>":
                    MatchFunction = input =>
                        {
                            return input.CompareTo(expectedValue) != 0;
                        };
                    break;
                case "<":
                    MatchFunction = input =>
                    {
                        return input.CompareTo(expectedValue) < 0;
                    };
                    break;
                case "<=":
                    MatchFunction = input =>
                        {
                            return input.CompareTo(expectedValue) <= 0;
                        };
                    break;
                case ">":
                    MatchFunction = input =>
                        {
                            return input.CompareTo(expectedValue) > 0;
                        };
                    break;
                case ">=":
                    MatchFunction = input =>
                        {
                            return input.CompareTo(expectedValue) >= 0;
                        };
                    break;
                // Any unrecognised operator, including a null or empty one, yields a predicate
                // that never matches.
                default:
                    MatchFunction = input =>
                        {
                            return false;
                        };
                    break;
            }
        }

        public bool IsMatch(DataRow row)
        {
            return MatchFunction(ToFieldValue(row, FieldName));
        }

        public static IDataFieldExpression Create(string fieldName, T expectedValue, string condition)
        {
            return new DataFieldExpression<T>(fieldName, expectedValue, condition);
        }

        /// <summary>
        /// Returns default(T) when the row is null, the column is absent, or the cell holds null or
        /// DBNull, so a missing integer field reads as 0. Otherwise Field&lt;T&gt; converts the
        /// cell.
        /// </summary>
        protected static T ToFieldValue(DataRow record, string fieldName)
        {
            if (record == null)
            {
                return default(T);
            }

            object result = null;

            if (record.Table.Columns.Contains(fieldName))
            {
                result = record[fieldName];
            }
            
            if (result == null || result == DBNull.Value)
            {
                return default(T);
            }

            return record.Field<T>(fieldName);
        }
    }
}
