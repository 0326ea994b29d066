namespace RalriFen.Client.Simple
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Represents a collection of database objects.
    /// </summary>
    public sealed class DBObjectCollection : ReadOnlyCollection<DBObject>
    {
        /// <summary>
        /// Wraps the given list without copying it; only this assembly can construct one.
        /// </summary>
        internal DBObjectCollection(IList<DBObject> list)
          : base(list)
        {
        }
    }
}
