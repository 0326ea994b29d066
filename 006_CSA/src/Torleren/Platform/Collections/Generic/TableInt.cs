namespace Torleren.Platform.Collections.Generic
{
    using System.Collections.Generic;

    /// <summary>
    /// A table of values under int handles, the handles the host holds for them. Allocate hands
    /// out the lowest free handle (from 0) holding the default value until one is stored; a freed
    /// handle is no longer in the table until Allocate hands it out again.
    /// </summary>
    internal class TableInt<T>
    {
        private readonly Dictionary<int, T> _values = new Dictionary<int, T>();
        private readonly SortedSet<int> _freed = new SortedSet<int>();
        private int _next;

        /// <summary>A new handle, or -1 when every handle is in use.</summary>
        public int Allocate()
        {
            int handle;
            if (_freed.Count > 0)
            {
                handle = _freed.Min;
                _freed.Remove(handle);
            }
            else if (_next == int.MaxValue)
            {
                return -1;
            }
            else
            {
                handle = _next++;
            }
            _values.Add(handle, default(T));
            return handle;
        }

        public bool ContainsHandle(int handle)
        {
            return _values.ContainsKey(handle);
        }

        /// <summary>Frees a handle of the table; throws KeyNotFoundException for any other.</summary>
        public void Free(int handle)
        {
            if (!_values.Remove(handle))
                throw new KeyNotFoundException("Handle " + handle + " is not in the table.");
            _freed.Add(handle);
        }

        public bool TryGetValue(int handle, out T value)
        {
            return _values.TryGetValue(handle, out value);
        }

        /// <summary>The value under a handle of the table; throws KeyNotFoundException for any other.</summary>
        public T this[int handle]
        {
            get { return _values[handle]; }
            set
            {
                if (!_values.ContainsKey(handle))
                    throw new KeyNotFoundException("Handle " + handle + " is not in the table.");
                _values[handle] = value;
            }
        }
    }
}
