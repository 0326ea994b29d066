namespace System.Collections.Generic
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;

    /// <summary>
    /// Extensions on collections and IEnumerables.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Excludes a value from an enumerable.
        /// </summary>
        /// <typeparam name="TSource">The type of the items.</typeparam>
        /// <param name="source">The source enumerable.</param>
        /// <param name="exclude">The value to exclude.</param>
        /// <returns>A new enumerable with the specified value excluded, based on reference equality.</returns>
        public static IEnumerable<TSource> Exclude<TSource>(this IEnumerable<TSource> source, TSource exclude)
            where TSource : class
        {
            // Checked eagerly, so a null source throws here rather than later when the result is
            // first enumerated.
            ThrowIfNull(source, "source");

            // Uses != on a class constraint, which is reference equality even when TSource
            // overloads Equals; a null exclude removes null items.
            return source.Where(i => i != exclude);
        }

        /// <summary>
        /// Determines whether the collection is empty.
        /// </summary>
        /// <typeparam name="TSource">The type of the items.</typeparam>
        /// <param name="source">The source enumerable.</param>
        /// <returns>true if the collection has no elements; otherwise, false.</returns>
        public static bool IsEmpty<TSource>(this IEnumerable<TSource> source)
        {
            ThrowIfNull(source, "source");

            // An ICollection answers through Count without enumerating, so lazy or one-shot
            // sequences are only touched when they are not collections.
            var collection = source as ICollection<TSource>;

            if (collection != null)
            {
                return collection.Count == 0;
            }
            else
            {
                // Any stops after at most one element, so an infinite sequence still returns.
                return !source.Any();
            }
        }

        /// <summary>
        /// Determines if all the items in the enumerable are equal, using the default equality comparer.
        /// </summary>
        /// <typeparam name="TSource">The type of the items.</typeparam>
        /// <param name="source">The source enumerable.</param>
        /// <returns>true if all the items equal, using the default equality comparer; otherwise, false.</returns>
        public static bool AllEqual<TSource>(this IEnumerable<TSource> source)
        {
            return source.AllEqual(EqualityComparer<TSource>.Default);
        }

        /// <summary>
        /// Determines if all the items in the enumerable are equal, using a specific equality comparer.
        /// </summary>
        /// <typeparam name="TSource">The type of the items.</typeparam>
        /// <param name="source">The source enumerable.</param>
        /// <param name="comparer">The comparer to use to compare items.</param>
        /// <returns>true if all the items equal, using the specified equality comparer; otherwise, false.</returns>
        public static bool AllEqual<TSource>(this IEnumerable<TSource> source, IEqualityComparer<TSource> comparer)
        {
            ThrowIfNull(source, "source");
            ThrowIfNull(comparer, "comparer");

            using (var enumerator = source.GetEnumerator())
            {
                // An empty sequence counts as all equal.
                if (!enumerator.MoveNext())
                {
                    return true;
                }

                // Every later item is compared with the first, so a comparer that is not
                // transitive can give a different answer than comparing neighbours would.
                var first = enumerator.Current;

                while (enumerator.MoveNext())
                {
                    if (!comparer.Equals(enumerator.Current, first))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Creates a <see cref="ReadOnlyCollection{T}"/> from an enumerable.
        /// </summary>
        /// <typeparam name="TSource">The type of the items.</typeparam>
        /// <param name="source">The source enumerable.</param>
        /// <returns>The new read-only collection containing the items of the source enumerable.</returns>
        public static ReadOnlyCollection<TSource> ToReadOnlyCollection<TSource>(this IEnumerable<TSource> source)
        {
            ThrowIfNull(source, "source");

            // ToList copies the items, so later changes to the source do not show in the returned
            // collection.
            return new ReadOnlyCollection<TSource>(source.ToList());
        }

        /// <summary>
        /// Zip two enumerable collections together into a new enumerable returning tuples of the items.
        /// </summary>
        /// <remarks>
        /// The resulting sequence is as long as the shorter of the two sequences.
        /// </remarks>
        /// <typeparam name="TFirst">The type stored in the first sequence.</typeparam>
        /// <typeparam name="TSecond">The type stored in the second sequence.</typeparam>
        /// <param name="first">The first sequence.</param>
        /// <param name="second">The second sequence.</param>
        /// <returns>An enumerable containing the tuples of zipped items.</returns>
        public static IEnumerable<Tuple<TFirst, TSecond>> Zip<TFirst, TSecond>(this IEnumerable<TFirst> first, IEnumerable<TSecond> second)
        {
            ThrowIfNull(first, "first");
            ThrowIfNull(second, "second");

            // Tuple.Create binds to the LINQ Zip overload with a result selector; the extra items
            // of the longer sequence are dropped, so lengths 3 and 5 give 3 tuples.
            return first.Zip(second, Tuple.Create);
        }

        /// <summary>
        /// Returns the element in an enumerable having the minimum value of the specified selector function.
        /// </summary>
        /// <typeparam name="TSource">The type of the source elements.</typeparam>
        /// <typeparam name="TValue">The type of the value to compare.</typeparam>
        /// <param name="source">The source enumerable.</param>
        /// <param name="selector">The function that selects elements.</param>
        /// <returns>The element with the minimum value, using the default comparer.</returns>
        public static TSource MinBy<TSource, TValue>(this IEnumerable<TSource> source, Func<TSource, TValue> selector)
        {
            return source.MinBy(selector, Comparer<TValue>.Default);
        }

        /// <summary>
        /// Returns the element in an enumerable having the minimum value of the specified selector function.
        /// </summary>
        /// <typeparam name="TSource">The type of the source elements.</typeparam>
        /// <typeparam name="TValue">The type of the value to compare.</typeparam>
        /// <param name="source">The source enumerable.</param>
        /// <param name="selector">The function that selects elements.</param>
        /// <param name="comparer">The comparer to use to compare values.</param>
        /// <returns>The element with the minimum value, using the specified comparer.</returns>
        public static TSource MinBy<TSource, TValue>(this IEnumerable<TSource> source, Func<TSource, TValue> selector, IComparer<TValue> comparer)
        {
            ThrowIfNull(source, "source");
            // The name reported is "valueSelector", not the parameter name selector.
            ThrowIfNull(selector, "valueSelector");
            ThrowIfNull(comparer, "comparer");

            using (var enumerator = source.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                {
                    // An empty source returns default(TSource), null for reference types, instead
                    // of throwing like Enumerable.Min does.
                    return default(TSource);
                }

                var item = enumerator.Current;
                var extreme = selector(item);

                while (enumerator.MoveNext())
                {
                    var next = selector(enumerator.Current);

                    // Strictly less than, so on ties the earliest item is kept; for values 3, 1, 1
                    // the first 1 is returned.
                    if (comparer.Compare(next, extreme) < 0)
                    {
                        extreme = next;
                        item = enumerator.Current;
                    }
                }

                return item;
            }
        }

        /// <summary>
        /// Returns the element in an enumerable having the maximum value of the specified selector function.
        /// </summary>
        /// <typeparam name="TSource">The type of the source elements.</typeparam>
        /// <typeparam name="TValue">The type of the value to compare.</typeparam>
        /// <param name="source">The source enumerable.</param>
        /// <param name="selector">The function that selects elements.</param>
        /// <returns>The element with the maximum value, using the default comparer.</returns>
        public static TSource MaxBy<TSource, TValue>(this IEnumerable<TSource> source, Func<TSource, TValue> selector)
        {
            return source.MaxBy(selector, Comparer<TValue>.Default);
        }

        /// <summary>
        /// Returns the element in an enumerable having the maximum value of the specified selector function.
        /// </summary>
        /// <typeparam name="TSource">The type of the source elements.</typeparam>
        /// <typeparam name="TValue">The type of the value to compare.</typeparam>
        /// <param name="source">The source enumerable.</param>
        /// <param name="selector">The function that selects elements.</param>
        /// <param name="comparer">The comparer to use to compare values.</param>
        /// <returns>The element with the maximum value, using the specified comparer.</returns>
        public static TSource MaxBy<TSource, TValue>(this IEnumerable<TSource> source, Func<TSource, TValue> selector, IComparer<TValue> comparer)
        {
            ThrowIfNull(source, "source");
            ThrowIfNull(selector, "valueSelector");
            ThrowIfNull(comparer, "comparer");

            using (var enumerator = source.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                {
                    // An empty source returns default(TSource) instead of throwing.
                    return default(TSource);
                }

                var item = enumerator.Current;
                var extreme = selector(item);

                while (enumerator.MoveNext())
                {
                    var next = selector(enumerator.Current);

                    // Strictly greater than, so on ties the earliest item is kept.
                    if (comparer.Compare(next, extreme) > 0)
                    {
                        extreme = next;
                        item = enumerator.Current;
                    }
                }

                return item;
            }
        }

        /// <summary>
        /// Throws an ArgumentNullException if a given value is null.
        /// </summary>
        private static void ThrowIfNull(this object value, string argName)
        {
            // Defined as an extension on object so that any argument, including values of generic
            // type, can be checked without a constraint.
            if (value == null)
            {
                throw new ArgumentNullException(argName);
            }
        }
    }
}
