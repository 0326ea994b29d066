namespace RalriFen
{
    using System;

    /// <summary>
    /// Factory so callers can write DataEventArgs.Create(value) and let the compiler infer T
    /// instead of spelling out DataEventArgs&lt;T&gt;.
    /// </summary>
    public static class DataEventArgs
    {
        /// <summary>
        /// Create typed EventArgs containing data.
        /// </summary>
        /// <typeparam name="T">The type of the data.</typeparam>
        /// <param name="data">The data to store.</param>
        /// <returns>DataEventArgs containing the data.</returns>
        public static DataEventArgs<T> Create<T>(T data)
        {
            return new DataEventArgs<T>(data);
        }
    }

    /// <summary>
    /// Class for an EventArgs containing strongly-typed data.
    /// </summary>
    /// <typeparam name="T">The type of the data the event contains.</typeparam>
    public class DataEventArgs<T> : EventArgs
    {
        /// <summary>
        /// Readonly with no setter, so handlers that share one instance cannot change the data seen
        /// by the others.
        /// </summary>
        private readonly T data;

        /// <summary>
        /// Creates a new instance of the DataEventArgs class.
        /// </summary>
        /// <param name="data">The data to store.</param>
        public DataEventArgs(T data)
        {
            this.data = data;
        }

        /// <summary>
        /// Gets the data stored by this instance.
        /// </summary>
        public T Data
        {
            get
            {
                return this.data;
            }
        }
    }
}
