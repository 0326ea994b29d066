using System;
using System.IO;

namespace RalriFen.Client.Advanced
{
    /// <summary>
    /// Encapsulates the attributes of a conversion.
    /// </summary>
    public sealed class ConversionDetails
    {
        /// <summary>
        /// Records are filled in only inside the library; Icon is exposed as a MemoryStream that
        /// the record holds.
        /// </summary>
        internal ConversionDetails()
        {
        }

        /// <summary>
        /// Gets the name of the object.
        /// </summary>
        /// <value>A <see cref="String"/> containing a token which can be passed to various methods to identify this
        /// object.</value>
        public string Name { get; internal set; }


        /// <summary>
        /// Gets the display name of the object.
        /// </summary>
        /// <value>A <see cref="String"/> presented to users to when browsing this object.</value>
        /// <remarks>
        /// This value differs from <see cref="Name"/> which is a token identifying the object to RalriFen.  The
        /// <see cref="DisplayName"/> is a separate user-friendly value.
        /// </remarks>
        public string DisplayName { get; internal set; }


        /// <summary>
        /// Gets the full category of this create object method.
        /// </summary>
        /// <value>A <see cref="String"/> presented to users to when browsing this object.</value>
        /// <remarks>
        /// Each category will be joined with a colon character.
        /// </remarks>
        public string Category { get; internal set; }


        /// <summary>
        /// Gets the icons for this conversion.
        /// </summary>
        /// <value>A <see cref="MemoryStream"/> containing the icons for the object type.</value>
        public MemoryStream Icon { get; internal set; }
    }
}
