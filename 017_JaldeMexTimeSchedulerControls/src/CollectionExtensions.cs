using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.TimeSchedulerControls
{
    public static class CollectionExtensions
    {
        /// <summary>Removes every item the predicate selects from the collection.</summary>
        public static void RemoveAll<T>(this ICollection<T> collection, Func<T, bool> predicate)
        {
            foreach (T item in collection.Where(predicate).ToList())
                collection.Remove(item);
        }
    }
}
