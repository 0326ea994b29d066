/*
 * Orders field values for sorting. Null and DBNull sort before any real value and compare equal to
 * each other. Strings are compared ordinally ignoring case, and other types use their own
 * CompareTo.
 */
namespace JaldeMex.Alarm.Client.Connection.Manager
{
    using System;
    using System.Collections.Generic;

    public class FieldComparer : IComparer<object>
    {
        public TypeCode FieldType { get; private set; }

        public FieldComparer(TypeCode fieldType)
        {
            this.FieldType = fieldType;
        }

        public int Compare(object left, object right)
        {
            var rtn = 0;
            if (IsNullOrDbNull(left) && !IsNullOrDbNull(right))
            {
                rtn = -1;
            }
            else if (!IsNullOrDbNull(left) && IsNullOrDbNull(right))
            {
                rtn = 1;
            }
            else if (!IsNullOrDbNull(left) && !IsNullOrDbNull(right))
            {
                if (this.FieldType == TypeCode.String)
                {
                    // Ordinal ignore-case comparison treats "abc" and "ABC" as equal.
                    rtn = string.Compare(left as string, right as string, StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    // Needs left to be IComparable and right to be the same runtime type. Int32
                    // against Int64 throws ArgumentException.
                    rtn = ((IComparable)left).CompareTo(right);
                }
            }

            return rtn;
        }

        private static bool IsNullOrDbNull(object obj)
        {
            return obj == null || obj == System.DBNull.Value;
        }
    }
}
