/*
 * Adds an extension that appends one list to another only when both are non-null and returns the
 * first.
 */
namespace JaldeMex.Alarm.Client.Connection.Manager
{
    using System.Collections.Generic;

    public static class ListExtensions
    {
        public static List<T> CheckedAddRange<T>(this List<T> lhs, List<T> rhs)
        {
            if (lhs != null && rhs != null)
            {
                lhs.AddRange(rhs);
            }

            return lhs;
        }
    }
}
