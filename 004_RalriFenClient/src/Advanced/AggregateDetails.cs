using System;
using System.Collections.ObjectModel;

namespace RalriFen.Client.Advanced
{

    /// <summary>
    /// Encapsulates the attributes of an aggregate.
    /// </summary>
    [Serializable]
    public sealed class AggregateDetails
    {
        /// <summary>
        /// Instances are filled in by the library itself; the internal setters keep callers from
        /// changing them.
        /// </summary>
        internal AggregateDetails()
        {
        }

        /// <summary>
        /// Gets the name of the object.
        /// </summary>
        /// <value>A <see cref="String"/> containing a token which can be passed to various methods to identify this
        /// object.</value>
        public string Name { get; internal set; }


        /// <summary>
        /// Gets the index of the aggregate as passed to the driver.
        /// </summary>
        /// <value>The request index.</value>
        public int Index { get; internal set; }


        /// <summary>
        /// Gets a collection containing the user friendly names of each class of object which can be logged to this aggregate.
        /// </summary>
        /// <value>A <see cref="ReadOnlyCollection{String}"/> containing the object classes.</value>
        public ReadOnlyCollection<string> Classes { get; internal set; }


        /// <summary>
        /// Gets a collection containing the user friendly name of each alarm condition which can be logged to this aggregate.
        /// </summary>
        /// <value>A <see cref="ReadOnlyCollection{String}"/> containing the alarm condition names.</value>
        public ReadOnlyCollection<string> AlarmConditions { get; internal set; }


        /// <summary>
        /// Gets a value which indicates whether this aggregate will be logged to the historic event log.
        /// </summary>
        /// <value><see langword="true"/> if this is an historic aggregate; otherwise <see langword="false"/>.</value>
        public bool IsHistoric
        {
            // A full mask comparison is used so the test stays correct if IsHistoric ever spans
            // several bits.
            get { return (Flags & AggregateFlags.IsHistoric) == AggregateFlags.IsHistoric; }
        }
        
        /// <summary>
        /// Gets the user flags.
        /// </summary>
        /// <value>A <see cref="AggregateFlags"/> value indicating various aspects of the aggregate.</value>
        internal AggregateFlags Flags
        {
            // Flags stay internal; callers see them only through derived properties such as
            // IsHistoric.
            get;
            set;
        }
    }
}
