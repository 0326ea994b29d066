using System;

namespace RalriFen.Client
{
    /// <summary>
    /// Represents a single entry in an <see cref="AccessControlList"/>.
    /// </summary>
    public sealed class AccessControlEntry
    {
        /// <summary>
        /// This is a <c>well-known</c> user name which matches anyone with a valid account on the system.
        /// </summary>
        public const string Everyone = "Everyone";

        /// <summary>
        /// This is a <c>well-known</c> user name which matches any user which has logged in but has not provided
        /// explicit account credentials.  In Internet Explorer terms, this is an 'Anonymous' account.
        /// </summary>
        public const string Guest = "Guest";

        /// <summary>
        /// This is a <c>well-known</c> user name which matches any user which has logged in but has not provided
        /// explicit account credentials.  In Internet Explorer terms, this is an 'Anonymous' account.
        /// </summary>
        /// <remarks>
        /// This is deprecated in favour of the <see cref="Guest"/> entry which has a more descriptive name.
        /// </remarks>
        public const string Web = "Web";

        /// <summary>
        /// The user name is also the key under which the entry is stored in an AccessControlList,
        /// so it is fixed for the life of the entry.
        /// </summary>
        private readonly string userName;
        private readonly ObjectPermissionSet permissions;

        /// <summary>
        /// Initializes a new instance of the <see cref="AccessControlEntry"/> class which refers to a particular user
        /// or group and which has the specified set of <see cref="Permissions"/>.
        /// </summary>
        /// <param name="userName">The user name of the user or group to which this entry refers.</param>
        /// <param name="permissions">The set of permissions assigned to the <paramref name="userName"/>.</param>
        public AccessControlEntry(string userName, ObjectPermissions permissions)
        {
            // Only a null name is rejected; an empty user name is accepted and becomes an ordinary
            // dictionary key.
            if (userName == null)
            {
                throw new ArgumentNullException("userName");
            }

            this.userName = userName;
            // The permissions are wrapped in a new set per entry, so entries never share a set
            // object.
            this.permissions = new ObjectPermissionSet(permissions);
        }


        /// <summary>
        /// Gets the user name of the user or group to which this entry refers.
        /// </summary>
        /// <value>An <see cref="String"/> value containing the user name.</value>
        public string UserName
        {
            get { return userName; }
        }


        /// <summary>
        /// Gets the set of access permissions assigned to the <see cref="UserName"/>.
        /// </summary>
        /// <value>An <see cref="ObjectPermissionSet"/> containing each of the permissions assigned to the user.</value>
        public ObjectPermissionSet Permissions
        {
            get { return permissions; }
        }
    }
}
