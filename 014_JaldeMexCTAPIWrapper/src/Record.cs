using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.CTAPIWrapper
{
    /// <summary>
    /// A record from a table.
    /// </summary>
    public class Record
    {
        /// <summary>
        /// The list is stored as given, not copied, so later changes by the caller show through
        /// Columns.
        /// </summary>
        public Record(List<string> columns)
        {
            // A null list is accepted and exposed as null.
            this.Columns = columns;
        }

        /// <summary>
        /// All the columns that have been searched for.
        /// </summary>
        public List<string> Columns { get; private set; }
    }
}
