using System;

namespace RalriFen.Client.Advanced
{
    /// <summary>
    /// Encapsulates the attributes of an area of interest.
    /// </summary>
    [Serializable]
    public sealed class AreaDetails
    {
        /// <summary>
        /// Only the library creates these records; Id, ParentId and names are set through internal
        /// setters.
        /// </summary>
        internal AreaDetails()
        {
        }

        /// <summary>
        /// Gets the identifier of the object.
        /// </summary>
        /// <value>An <see cref="AreaOfInterestId"/> identifying this object.</value>
        public AreaOfInterestId Id { get; internal set; }



        /// <summary>
        /// Gets the user friendly name of the object.
        /// </summary>
        /// <value>A <see cref="String"/> describing the object.</value>
        public string Name { get; internal set; }


        /// <summary>
        /// Gets the identifier of the object's parent.
        /// </summary>
        /// <value>An <see cref="AreaOfInterestId"/> identifying the parent of this object.</value>
        public AreaOfInterestId ParentId { get; internal set; }


        /// <summary>
        /// Gets the user friendly full name of the object.
        /// </summary>
        /// <value>A <see cref="String"/> describing the object.</value>
        public string FullName { get; internal set; }

        /// <summary>
        /// Generates a new full name value by replacing a parent's 'old' name at the start of this object's full name with a new value.
        /// </summary>
        /// <param name="oldParentName">The old full name of an object's parent.</param>
        /// <param name="newParentName">The new full name of an object's parent.</param>
        public void UpdateFullName(string oldParentName, string newParentName)
        {
            if (oldParentName == null)
            {
                throw new ArgumentNullException("oldParentName");
            }
            if (newParentName == null)
            {
                throw new ArgumentNullException("newParentName");
            }
            // Empty names are rejected because an empty old name would match the prefix "." and
            // change the wrong part of the name.
            if (oldParentName.Length == 0)
            {
                throw new ArgumentException(ExceptionMessages.Argument_ValueCannotBeEmpty, "oldParentName");
            }
            if (newParentName.Length == 0)
            {
                throw new ArgumentException(ExceptionMessages.Argument_ValueCannotBeEmpty, "newParentName");
            }
            // The old name must be followed by a dot, so "Plant" matches "Plant.Pump" but not
            // "Plant2.Pump". The ordinal compare makes the match case-sensitive.
            if (!FullName.StartsWith(oldParentName + ".", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(ExceptionMessages.Argument_OldParentNameDoesNotMatch);
            }
            // The text after the old prefix, dot included, is kept. Example: FullName
            // "Site.A.Pump", old "Site.A", new "Site.B" gives "Site.B.Pump".
            FullName = newParentName + FullName.Substring(oldParentName.Length);
        }
    }
}
