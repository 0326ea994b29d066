namespace RalriFen
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// An extended version of <see cref="KeyedCollection{TKey, TItem}"/>.
    /// </summary>
    /// <typeparam name="TKey">The type of the key.</typeparam>
    /// <typeparam name="TItem">The type of the item.</typeparam>
    public class KeyedCollectionEx<TKey, TItem> : KeyedCollection<TKey, TItem>
    {
        private readonly Func<TItem, TKey> keyFunc;

        /// <summary>
        /// Initializes a new instance of the KeyedCollectionEx class.
        /// </summary>
        /// <param name="keyFunc">The function that extracts the key from an item.</param>
        public KeyedCollectionEx(Func<TItem, TKey> keyFunc)
            : this(keyFunc, null, 0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the KeyedCollectionEx class that uses an equality comparer for the keys.
        /// </summary>
        /// <param name="keyFunc">The function that extracts the key from an item.</param>
        /// <param name="comparer">The implementation of the IEqualityComparer generic interface to use when comparing keys, or null to use the default equality comparer for the type of the key, obtained from EqualityComparer&lt;TKey>.Default.</param>
        public KeyedCollectionEx(Func<TItem, TKey> keyFunc, IEqualityComparer<TKey> comparer)
            : this(keyFunc, comparer, 0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the KeyedCollectionEx class with the specified comparer and dictionary creation threshold.
        /// </summary>
        /// <param name="keyFunc">The function that extracts the key from an item.</param>
        /// <param name="comparer">The implementation of the IEqualityComparer generic interface to use when comparing keys, or null to use the default equality comparer for the type of the key, obtained from EqualityComparer&lt;TKey>.Default.</param>
        /// <param name="dictionaryCreationThreshold">The number of elements the collection can hold without creating a lookup dictionary (0 creates the lookup dictionary when the first item is added), or -1 to specify that a lookup dictionary is never created.</param>
        /// <exception cref="ArgumentOutOfRangeException">dictionaryCreationThreshold is less than -1.</exception>
        public KeyedCollectionEx(Func<TItem, TKey> keyFunc, IEqualityComparer<TKey> comparer, int dictionaryCreationThreshold)
            : base(comparer, dictionaryCreationThreshold)
        {
            // Checked after the base constructor has run, because a constructor initializer always
            // executes before the body.
            if (keyFunc == null)
            {
                throw new ArgumentNullException("keyFunc");
            }

            this.keyFunc = keyFunc;
        }

        /// <summary>
        /// Gets the item for the key specified. Returns true if the item was found.
        /// </summary>
        /// <param name="key">The key to look up.</param>
        /// <param name="item">Will be populated with the item if the key is found.</param>
        /// <returns>True if the item was found; otherwise false.</returns>
        public bool TryGetValue(TKey key, out TItem item)
        {
            // A null key is rejected here even when no lookup dictionary exists and the linear
            // search could have handled it.
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            // The base class only creates Dictionary once the threshold is passed, or never for
            // -1, so both paths must give the same answer.
            if (this.Dictionary != null)
            {
                return this.Dictionary.TryGetValue(key, out item);
            }
            else
            {
                // Linear search with the collection's own comparer, so results match the
                // dictionary path; the first matching item wins.
                foreach (var i in this.Items)
                {
                    if (this.Comparer.Equals(this.GetKeyForItem(i), key))
                    {
                        item = i;
                        return true;
                    }
                }

                item = default(TItem);

                return false;
            }
        }

        /// <summary>
        /// Extracts the key from the specified element.
        /// </summary>
        /// <param name="item">The element from which to extract the key.</param>
        /// <returns>The key for the specified element.</returns>
        protected sealed override TKey GetKeyForItem(TItem item)
        {
            // Sealed, so the key is always taken from keyFunc and subclasses cannot make it
            // disagree with what the dictionary stored.
            return this.keyFunc(item);
        }
    }
}
