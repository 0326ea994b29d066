using System;
using System.Collections.Generic;

namespace System.Collections.Generic
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Adds the elements of the specified collection to the specified ICollection(Of T).
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="destCollection">The ICollection(Of T) to add the elements to.</param>
        /// <param name="sourceCollection">The collection whose elements to add.</param>
        public static void AddRange<T>(this ICollection<T> destCollection,
                                       IEnumerable<T> sourceCollection)
        {
            // Items are added one at a time, so if an Add throws partway, the earlier items stay
            // in destCollection.
            foreach (T item in sourceCollection)
                destCollection.Add(item);
        }

        /// <summary>
        /// Removes the elements of the specified collection from the specified ICollection(Of T).
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="destCollection">The ICollection(Of T) to remove the elements from.</param>
        /// <param name="sourceCollection">The collection whose elements to remove.</param>
        public static void RemoveRange<T>(this ICollection<T> destCollection,
                                          IEnumerable<T> sourceCollection)
        {
            // Remove drops only the first matching occurrence per source item; items not present
            // are silently skipped.
            foreach (T item in sourceCollection)
                destCollection.Remove(item);
        }

        /// <summary>
        /// Moves an item in a list from one element to another
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="source">The IList(Of T) to move the elements in.</param>
        /// <param name="oldIndex">The index of the existing item.</param>
        /// <param name="newIndex">The index to move the item to.</param>
        public static void Move<T>(this IList<T> source, int oldIndex, int newIndex)
        {
            // ObservableCollection gets its own Move so subscribers see a single Move notification
            // instead of a Remove followed by an Add.
            var observable = source as System.Collections.ObjectModel.ObservableCollection<T>;
            if (observable != null)
                observable.Move(oldIndex, newIndex);
            else
            {
                // The item is read before removal, so newIndex is taken against the list after
                // removal; for example moving index 1 to 3 in a five-item list leaves it at final
                // position 3.
                T item = source[oldIndex];
                source.RemoveAt(oldIndex);
                source.Insert(newIndex, item);
            }
        }

        /// <summary>
        /// Performs a shallow copy of the items in one List object into another.
        /// </summary>
        /// <typeparam name="T">The type</typeparam>
        /// <param name="source">The IList of T to clone</param>
        /// <returns>The cloned list</returns>
        public static List<T> Clone<T>(this IList<T> source)
        {
            // The new list shares element references with the source; only the list itself is new.
            return new List<T>(source);
        }

        /// <summary>
        /// Calls TryGetValue on the IDictionary, and either returns the value or the defaultValue if TryGetValue returned false
        /// </summary>
        /// <param name="dict">The dictionary</param>
        /// <param name="name">The name to try to get</param>
        /// <param name="defaultValue">The value to return if it wasn't in the dictionary</param>
        /// <returns>The value or defaultValue</returns>
        public static T GetValueOrDefault<T>(this IDictionary<string, object> dict, string name, T defaultValue)
        {
            object value;
            // A missing key returns defaultValue, but a present key whose value is not a T makes
            // the cast throw InvalidCastException, and a stored null cast to a value type throws
            // as well.
            if (!dict.TryGetValue(name, out value))
                return defaultValue;
            else
                return (T)value;
        }
    }
}

namespace System.ComponentModel
{
    public static class ComponentModelExtensions
    {
        /// <summary>
        /// Raises the event in a null-safe way
        /// </summary>
        /// <param name="eventHandler">The event handler</param>
        /// <param name="sender">The notification originator</param>
        /// <param name="args">The args</param>
        public static void Raise(this System.ComponentModel.PropertyChangedEventHandler eventHandler, object sender, PropertyChangedEventArgs args)
        {
            // A handler with no subscribers is null, so raising it directly would throw
            // NullReferenceException.
            if (eventHandler != null)
            {
                eventHandler(sender, args);
            }
        }
    }

}

namespace System.Reflection
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Extensions on System.Reflection.MemberInfo, similar to the versions that are available for namespaces found in other DLLs.
    /// </summary>
    public static class ReflectionExtensions
    {
        /// <summary>
        /// Returns a single custom attribute. If no such attribute is found then null is returned.
        /// If multiple instances of the attribute are found then an <see cref="InvalidOperationException"/> exception is thrown.
        /// </summary>
        /// <typeparam name="T">The type of the attribute to search for.</typeparam>
        /// <param name="member">The <see cref="MemberInfo"/> to search on.</param>
        /// <param name="inherit">When true look up the hierarchy chain for the custom attribute.</param>
        /// <returns>A single custom attribute of type <typeparamref name="T"/>.</returns>
        public static T GetCustomAttribute<T>(this MemberInfo member, bool inherit)
            where T : Attribute
        {
            var attributes = member.GetCustomAttributes(typeof(T), inherit);

            // Zero matches gives null and more than one throws, so callers can rely on at most one
            // instance.
            if (attributes.Length == 0)
                return null;
            else if (attributes.Length == 1)
                return (T)attributes[0];
            else
                throw new InvalidOperationException(string.Format("Multiple attributes derived from {0} found on {1}.", typeof(T).FullName, member.Name));
        }

        /// <summary>
        /// Returns the custom attributes for this member investigating underlaying declarations when not found on the derived type.
        /// </summary>
        /// <typeparam name="T">The type of attribute to search for.</typeparam>
        /// <param name="member">The <see cref="MemberInfo"/> to search on.</param>
        /// <param name="inherit">When true look up the hierarchy chain for the custom attribute.</param>
        /// <returns>An enumerable of all custom attributes of type <typeparamref name="T"/>.</returns>
        public static IEnumerable<T> GetCustomAttributes<T>(this MemberInfo member, bool inherit)
            where T : Attribute
        {
            // GetCustomAttributes already filters by typeof(T), so every Cast succeeds; an empty
            // result yields an empty sequence.
            return member.GetCustomAttributes(typeof(T), inherit).Cast<T>();
        }

        /// <summary>
        /// Returns a single custom attribute. If no such attribute is found then null is returned.
        /// If multiple instances of the attribute are found then an <see cref="InvalidOperationException"/> exception is thrown.
        /// </summary>
        /// <typeparam name="T">The type of the attribute to search for.</typeparam>
        /// <param name="assembly">The <see cref="Assembly"/> to search on.</param>
        /// <param name="inherit">When true look up the hierarchy chain for the custom attribute.</param>
        /// <returns>A single custom attribute of type <typeparamref name="T"/>.</returns>
        public static T GetCustomAttribute<T>(this Assembly assembly, bool inherit)
            where T : Attribute
        {
            var attributes = assembly.GetCustomAttributes(typeof(T), inherit);

            // Same zero, one or many rule as the MemberInfo overload, reporting the assembly name
            // when there are several.
            if (attributes.Length == 0)
                return null;
            else if (attributes.Length == 1)
                return (T)attributes[0];
            else
                throw new InvalidOperationException(string.Format("Multiple attributes derived from {0} found on assembly {1}.", typeof(T).FullName, assembly.FullName));
        }

        /// <summary>
        /// Returns the custom attributes for this assembly investigating underlaying declarations when not found on the derived type.
        /// </summary>
        /// <typeparam name="T">The type of attribute to search for.</typeparam>
        /// <param name="assembly">The <see cref="Assembly"/> to search on.</param>
        /// <param name="inherit">When true look up the hierarchy chain for the custom attribute.</param>
        /// <returns>An enumerable of all custom attributes of type <typeparamref name="T"/>.</returns>
        public static IEnumerable<T> GetCustomAttributes<T>(this Assembly assembly, bool inherit)
            where T : Attribute
        {
            return assembly.GetCustomAttributes(typeof(T), inherit).Cast<T>();
        }

        /// <summary>
        /// Indicates whether the calling type implements/inherits the given interface.
        /// </summary>
        /// <param name="type">The calling type.</param>
        /// <param name="interface">The interface that <paramref name="type"/> may implement.</param>
        /// <returns>True if the calling type directly or indirectly implements or inherits the given interface.</returns>
        /// <exception cref="System.ArgumentException">If <paramref name="interface"/> is not an interface.</exception>
        public static bool ImplementsInterface(this Type type, Type @interface)
        {
            return GetInterface(type, @interface) != null;
        }

        /// <summary>
        /// Gets the interface implemented by the calling type
        /// </summary>
        /// <param name="type">The calling type.</param>
        /// <param name="interface">The interface that <paramref name="type"/> may implement.</param>
        /// <returns>Either null or the interface</returns>
        /// <exception cref="System.ArgumentException">If <paramref name="interface"/> is not an interface.</exception>
        public static Type GetInterface(this Type type, Type @interface)
        {
            // Checked first so a class type is rejected with ArgumentException instead of quietly
            // returning null.
            if(!@interface.IsInterface)
                throw new ArgumentException("interface must be an interface type", "interface");

            var interfaces = type.GetInterfaces();
            // GetInterfaces on an interface type excludes the type itself, so it is appended so
            // that an interface counts as implementing itself.
            if (type.IsInterface) interfaces = interfaces.Concat(Enumerable.Repeat(type, 1)).ToArray();
            if (@interface.IsGenericTypeDefinition)
            {
                // An open generic such as IList<> matches the first closed form found, for example
                // IList<int>; with several closed forms, which one comes back depends on
                // GetInterfaces order.
                return interfaces.FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == @interface);
            }
            else
            {
                if (interfaces.Contains(@interface))
                {
                    return @interface;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Indicates whether the calling type is a nullable version of the specified type.
        /// </summary>
        /// <param name="type">The calling type.</param>
        /// <param name="valueType">The specified type.</param>
        /// <returns>
        /// True if the calling type is a nullable version of the specified type.
        /// </returns>
        public static bool IsNullable(this Type type, Type valueType)
        {
            // Only an exact match on the type argument counts: int? against int is true, int?
            // against long is false, and a non-nullable int is false.
            return (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)
                 && type.GetGenericArguments()[0] == valueType);
        }
    }
}
