using System;
using System.Collections;
using System.Collections.Generic;

namespace RalriFen.Client
{
    /// <summary>
    /// Represents an ordered list of <see cref="AccessControlEntry">AccessControlEntries</see>, each of which specifies
    /// access permissions for one user.
    /// </summary>
    /// <remarks>
    /// <p>
    /// When <see cref="ServerNode.AccessControlList"/> refers to a server object, the <see cref="AccessControlList"/>
    /// defines the permissions which access to that object is granted to each relevant user.
    /// </p>
    /// <para>
    /// <i>Note</i>: <see cref="AccessControlList"/> is an <see cref="IDictionary{TKey,TValue}"/> implementation whose
    /// keys are user names.
    /// </para>
    /// </remarks>
    /// <example>
    /// <para>
    /// This example reads the access control list of a server object, adds a new user and persists the access control
    /// list back to the server.
    /// </para>
    /// <code>
    /// using System;
    /// using RalriFen.Client;
    /// 
    /// class MyApp
    /// {
    ///     static void Main()
    ///     {
    ///         using (ServerNode node = new ServerNode(ConnectionType.TCP, ".", 5481, new AccessCredentials("JohnDoe", "Passw0rd"), false))
    ///         {
    ///             AccessControlList acl = node.AccessControlList;
    ///             acl.Add(new AccessControlEntry("BillSmith", ObjectPermissions.View));
    ///             node.AccessControlList = acl;
    ///         }
    ///     }
    /// }
    /// </code>
    /// </example>
    public sealed class AccessControlList : IDictionary<string, AccessControlEntry>
    {
        /// <summary>
        /// This flag is independent of the entries: Clear and Remove leave it untouched, and it
        /// must be set explicitly.
        /// </summary>
        private bool inheritedFromParent;
        private readonly Dictionary<string, AccessControlEntry> dict = new Dictionary<string, AccessControlEntry>();

        /// <summary>
        /// Initializes a new instance of the <see cref="AccessControlList"/> class.
        /// </summary>
        public AccessControlList()
        {
        }
        

        /// <summary>
        /// Initializes a new instance of the <see cref="AccessControlList"/> class as a copy of the specified
        /// <see cref="AccessControlList"/> instance.
        /// </summary>
        /// <param name="acl">The <see cref="AccessControlList"/> to copy.</param>
        public AccessControlList(AccessControlList acl)
        {
            if (acl == null)
            {
                throw new ArgumentNullException("acl");
            }

            // Each entry is rebuilt rather than shared, so changing the copy's entries cannot
            // alter the source list.
            foreach (AccessControlEntry entry in acl.Values)
            {
                Add(new AccessControlEntry(entry.UserName, (ObjectPermissions) entry.Permissions));
            }

            // The inheritance flag is copied last, after all entries; it does not depend on them.
            InheritedFromParent = acl.InheritedFromParent;
        }


        /// <summary>
        /// Gets or sets a value indicating whether the entries in the <see cref="AccessControlList"/> are inherited
        /// from the parent object.
        /// </summary>
        public bool InheritedFromParent
        {
            get { return inheritedFromParent; }
            set { inheritedFromParent = value; }
        }

        /// <summary>
        /// Gets the number of <see cref="AccessControlEntry">AccessControlEntries</see> contained in the
        /// <see cref="AccessControlList"/>.
        /// </summary>
        /// <value>The number of key/value pairs contained in the <see cref="AccessControlList"/>.</value>
        public int Count
        {
            get { return dict.Count; }
        }

        /// <summary>
        /// Gets a collection containing the keys of the <see cref="AccessControlList"/>.
        /// </summary>
        /// <value>An <see cref="ICollection{String}"/> containing the user names which appear in the list.</value>
        public ICollection<string> Keys
        {
            get { return dict.Keys; }
        }

         /// <summary>
        /// Gets a collection containing the values of the <see cref="AccessControlList"/>.
        /// </summary>
        /// <value>An <see cref="ICollection{AccessControlEntry}"/> containing the <see cref="AccessControlEntry"/> values
        /// which appear in the list.</value>
        public ICollection<AccessControlEntry> Values
        {
            get { return dict.Values; }
        }
        
        /// <summary>
        /// Gets a value indicating whether the <see cref="AccessControlList"/> is read-only.
        /// </summary>
        /// <value>This property always returns <see langword="false"/>.</value>
        bool ICollection<KeyValuePair<string, AccessControlEntry>>.IsReadOnly
        {
            get { return false; }
        }
        

        /// <summary>
        /// Gets or sets the value for the specified user name.
        /// </summary>
        /// <value>The <see cref="AccessControlEntry"/> value for the specifed user.</value>
        public AccessControlEntry this[string key]
        {
            // A missing user name throws KeyNotFoundException here; use TryGetValue to probe
            // without an exception.
            get { return dict[key]; }
            set
            {
                // Unlike the explicit IDictionary Add, this setter does not check that the key
                // matches value.UserName, so an entry can end up stored under a different name.
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                
                // Assignment replaces an existing entry for the key instead of throwing, unlike
                // Add.
                dict[key] = value;
            }
        }


        /// <summary>
        /// Adds an entry for the specified value to the <see cref="AccessControlList"/>.
        /// </summary>
        /// <param name="value">The <see cref="AccessControlEntry"/> to add to the list.</param>
        public void Add(AccessControlEntry value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // The key is taken from the entry itself; adding a second entry for the same user
            // throws ArgumentException from the dictionary.
            dict.Add(value.UserName, value);
        }

        /// <summary>
        /// Removes all entries from the <see cref="AccessControlList"/>.
        /// </summary>
        /// <remarks>
        /// The <see cref="Count"/> property will return zero after the successful completion of this method.
        /// </remarks>
        public void Clear()
        {
            dict.Clear();
        }

        /// <summary>
        /// Determines whether the <see cref="AccessControlList"/> contains a specific user.
        /// </summary>
        /// <param name="key">The user name to locate in the <see cref="AccessControlList"/>.</param>
        /// <returns><see langword="true"/> if the list contains an entry for the specified user; otherwise
        /// <see langword="false"/>.</returns>
        public bool ContainsKey(string key)
        {
            return dict.ContainsKey(key);
        }


        /// <summary>
        /// Removes the entry with the specified user name from the <see cref="AccessControlList"/>.
        /// </summary>
        /// <param name="key">The user name of the entry to remove from the list.</param>
        /// <returns>
        /// <see langword="true"/> if the <see cref="AccessControlEntry"/> is successfully removed; otherwise
        /// <see langword="false"/>.
        /// </returns>
        public bool Remove(string key)
        {
            return dict.Remove(key);
        }


        /// <summary>
        /// Gets the value associated with the specified user name.
        /// </summary>
        /// <param name="key">The user name of the entry to retrieve from the list.</param>
        /// <param name="value">When this method returns, if the specified key is found, contains the
        /// <see cref="AccessControlEntry"/> associated with the user; otherwise <see langword="null"/>.</param>
        /// <returns>
        /// <see langword="true"/> if the list contains an entry for the specified user; otherwise
        /// <see langword="false"/>.
        /// </returns>
        public bool TryGetValue(string key, out AccessControlEntry value)
        {
            return dict.TryGetValue(key, out value);
        }
        


        /// <summary>
        /// Adds the specified key and value to the <see cref="AccessControlList"/>.
        /// </summary>
        /// <param name="key">The user name of the <paramref name="value"/> entry to add to the <see cref="AccessControlList"/>.</param>
        /// <param name="value">The <see cref="AccessControlEntry"/> to add to the list.</param>
        /// <exception cref="ArgumentException">The <paramref name="key"/> does <b>not</b> match the
        /// <see cref="AccessControlEntry.UserName"/> property of the <paramref name="value"/>.</exception>
        void IDictionary<string, AccessControlEntry>.Add(string key, AccessControlEntry value)
        {
            // This overload checks key and value separately, then requires them to agree, so the
            // list keeps each entry under its own user name.
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            // The comparison is ordinal and case-sensitive, so keys differing only in case are
            // rejected.
            if (value.UserName != key)
            {
                throw new ArgumentException("key does not match value.UserName", "key");
            }

            dict.Add(key, value);
        }

        /// <summary>
        /// Adds an entry to the <see cref="AccessControlList"/>.
        /// </summary>
        /// <param name="item">The <see cref="KeyValuePair{String,AccessControlEntry}"/> to add to the list.</param>
        /// <exception cref="ArgumentException">The key of the <paramref name="item"/> does <b>not</b> match the
        /// <see cref="AccessControlEntry.UserName"/> property of the value.</exception>
        void ICollection<KeyValuePair<string, AccessControlEntry>>.Add(KeyValuePair<string, AccessControlEntry> item)
        {
            ((IDictionary<string, AccessControlEntry>) this).Add(item.Key, item.Value);
        }


        /// <summary>
        /// Removal needs both the key and the same entry instance to match; an equal-looking but
        /// different entry is not removed.
        /// </summary>
        bool ICollection<KeyValuePair<string, AccessControlEntry>>.Remove(KeyValuePair<string, AccessControlEntry> item)
        {
            return ((ICollection<KeyValuePair<string, AccessControlEntry>>) dict).Remove(item);
        }

        /// <summary>
        /// Like Remove, this matches the entry by reference equality, not by user name and
        /// permissions.
        /// </summary>
        bool ICollection<KeyValuePair<string, AccessControlEntry>>.Contains(KeyValuePair<string, AccessControlEntry> item)
        {
            return ((ICollection<KeyValuePair<string, AccessControlEntry>>) dict).Contains(item);
        }

        void ICollection<KeyValuePair<string, AccessControlEntry>>.CopyTo(KeyValuePair<string, AccessControlEntry>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<string, AccessControlEntry>>) dict).CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Enumeration order is that of the underlying dictionary, which is not guaranteed to
        /// follow insertion order.
        /// </summary>
        IEnumerator<KeyValuePair<string, AccessControlEntry>> IEnumerable<KeyValuePair<string, AccessControlEntry>>.GetEnumerator()
        {
            return dict.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return dict.GetEnumerator();
        }
    }
}
