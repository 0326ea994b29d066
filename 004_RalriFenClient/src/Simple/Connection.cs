using System;
using System.Collections.Generic;
using RalriFen.Client.Advanced;

namespace RalriFen.Client.Simple
{
    /// <summary>
    /// Represents a connection to a SCADA server.
    /// </summary>
    /// <remarks>
    /// A single <see cref="Connection"/> object is used to manage the
    /// connection to a server. A <see cref="Connection"/> object can
    /// later be associated with another server using the <see cref="Connect"/>
    /// method.
    /// </remarks>
    public sealed class Connection : IDisposable
    {
        /// <summary>
        /// Occurs when an object that is currently being monitored is modified.
        /// </summary>
        /// <remarks>
        /// You must call the <see cref="RegisterForObjectUpdates"/> method
        /// before you receive updates to any objects through this event.
        /// </remarks>
        public event EventHandler<ObjectUpdateEventArgs> ObjectUpdated;

        private readonly string clientName;
        private IServer server;
        private SeverityCollection severities;
        /// <summary>
        /// Cached objects are keyed by the integer form of their ID. Each ID maps to a list because
        /// every lookup builds a new DBObject, so several live wrappers can share one ID and all of
        /// them must receive property updates.
        /// </summary>
        private readonly Dictionary<int, List<WeakReference>> objectCache = new Dictionary<int, List<WeakReference>>();
        /// <summary>
        /// Class definitions are held weakly, so a definition nobody else references can be
        /// collected and is then fetched again on the next request.
        /// </summary>
        private readonly Dictionary<string, WeakReference> classCache = new Dictionary<string, WeakReference>();
        /// <summary>
        /// Guards objectCache only, because property updates can arrive on a different thread than
        /// the calls that add wrappers. classCache and severities are not covered by this lock.
        /// </summary>
        private readonly object lockObject = new object();
        /// <summary>
        /// Once set, both Connect overloads throw. Every other member checks server instead, so
        /// after Dispose they report not connected rather than disposed.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Initializes a new instance of the Connection class.
        /// </summary>
        /// <param name="clientName">The user-defined client name.</param>
        public Connection(string clientName)
        {
            // A null or empty client name is rejected here, so every later Connect can pass
            // clientName straight to the node without checking it again.
            if (clientName == null)
            {
                throw new ArgumentNullException("clientName");
            }

            if (clientName.Length == 0)
            {
                throw new ArgumentException(ExceptionMessages.Argument_ValueCannotBeEmpty, "clientName");
            }

            this.clientName = clientName;
        }

        /// <summary>
        /// Gets the client name used when logging to a server.
        /// </summary>
        /// <value>The client name.</value>
        public string ClientName
        {
            get { return clientName; }
        }

        /// <summary>
        /// Gets a value indicating whether the connection is currently established.
        /// </summary>
        /// <value>True if the connection is currently established; otherwise false.</value>
        public bool IsConnected
        {
            // Connected means only that a server object is held. Nothing here checks whether the
            // link underneath is still alive.
            get { return server != null; }
        }

        /// <summary>
        /// Gets the server object.
        /// </summary>
        /// <value>The IServer object representing the user's connection to the server.</value>
        public IServer Server
        {
            get { return server; }
        }

        /// <summary>
        /// Gets a value indicating whether the current user is logged on.
        /// </summary>
        /// <value>True if the current user is logged on; otherwise false.</value>
        public bool IsLoggedOn
        {
            // Checks server first, so this returns false rather than throwing when there is no
            // connection.
            get { return server != null && server.IsLoggedOn; }
        }

        /// <summary>
        /// Gets the user name associated with the current user.
        /// </summary>
        /// <value>The user name of the current user or an empty string if the user is not logged on.</value>
        public string UserName
        {
            get
            {
                if (server == null)
                {
                    return string.Empty;
                }

                return server.UserName;
            }
        }

        /// <summary>
        /// Gets the object ID of the current user.
        /// </summary>
        /// <value>The object ID of the current user or <see cref="ObjectId.Null"/> if the user is not logged on.</value>
        public ObjectId UserObjectId
        {
            get
            {
                if (server == null)
                {
                    return ObjectId.Null;
                }

                return server.UserObjectId;
            }
        }

        /// <summary>
        /// Establishes a connection to the specified host.
        /// </summary>
        /// <param name="hostName">The name of the host to which you want to connect.</param>
        /// <remarks>This method connects to the default service on the given host.</remarks>
        public void Connect(string hostName)
        {
            if (disposed)
            {
                // This check comes first so that a disposed instance throws before it disconnects
                // or opens anything.
                throw new ObjectDisposedException(null);
            }

            // Connect(ServerNode) also disconnects. Calling it here as well has no further effect,
            // because the second call finds server already null.
            Disconnect();

            // Always uses a Standard connection on port 5481. To reach any other port or
            // connection type, call the ServerNode overload.
            Connect(new ServerNode(ConnectionType.Standard, hostName, 5481));
        }

        /// <summary>
        /// Establishes a connection to the specified service.
        /// </summary>
        /// <param name="node">The node to which you want to connect.</param>
        public void Connect(ServerNode node)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(null);
            }

            if (node == null)
            {
                throw new ArgumentNullException("node");
            }

            // Drops any earlier server and clears the caches before the new server is assigned.
            // Otherwise wrappers and class definitions from the old server would keep receiving
            // data from the new one.
            Disconnect();

            // If node.Connect throws, server stays null after the Disconnect above, and the
            // instance is left cleanly disconnected.
            this.server = node.Connect(clientName);
            // These handlers are attached to each new server. The Dispose call in Disconnect is
            // the only thing that ends updates from an old server, because the handlers are never
            // detached.
            this.server.ObjectUpdated += new EventHandler<ObjectUpdateEventArgs>(OnObjectUpdated);
            this.server.PropertyUpdated += new EventHandler<PropertyUpdateEventArgs>(OnPropertyUpdated);
        }

        /// <summary>
        /// Closes any established connection to a host and frees up any associated resources.
        /// </summary>
        public void Disconnect()
        {
            if (server == null)
            {
                // Calling this when already disconnected does nothing, so Connect can call it
                // without checking first.
                return;
            }
            else
            {
                server.Dispose();
                server = null;

                // objectCache is locked because OnPropertyUpdated reads it from server update
                // callbacks. classCache is cleared without the lock.
                lock (lockObject)
                {
                    objectCache.Clear();
                }

                classCache.Clear();

                // Severities are dropped so the next GetSeverities call fetches them from
                // whichever server is connected next.
                severities = null;
            }
        }

        /// <summary>
        /// Disconnects from the server.
        /// </summary>
        public void Dispose()
        {
            // The Dispose below releases the server but does not clear the caches, which
            // Disconnect does.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Logs on to the server with the specified credentials.
        /// </summary>
        /// <param name="userName">The user name to use during the logon. This user name must exist as a user in the server database.</param>
        /// <param name="password">The password to use for the specified user.</param>
        /// <remarks>Normally you must log on before performing any useful operation.</remarks>
        public void LogOn(string userName, string password)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            server.LogOn(userName, password);
        }

        /// <summary>
        /// Logs off from the server.
        /// </summary>
        public void LogOff()
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            server.LogOff();
        }

        /// <summary>
        /// Gets the object that has the specified object ID.
        /// </summary>
        /// <param name="objectId">The ID of the object.</param>
        /// <returns>A <see cref="DBObject"/> representing the database object, or null if the specified object does not exist.</returns>
        public DBObject GetObject(ObjectId objectId)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            // A missing object comes back as null rather than as an exception. The name overload
            // below behaves the same way.
            ObjectDetails details = server.LookupObject(objectId);
            if (details == null)
            {
                return null;
            }

            return CreateDBObject(details);
        }

        /// <summary>
        /// Gets the object that has the specified full name.
        /// </summary>
        /// <param name="objectName">The full name of the object.</param>
        /// <returns>A <see cref="DBObject"/> representing the database object, or null if the specified object does not exist.</returns>
        public DBObject GetObject(string objectName)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            ObjectDetails details = server.FindObject(objectName);
            if (details == null)
            {
                return null;
            }

            return CreateDBObject(details);
        }

        /// <summary>
        /// Gets a collection of all the objects that match the specified search criteria.
        /// </summary>
        /// <param name="className">The class name to search for, or an empty string to search for all classes.</param>
        /// <param name="objectNamePattern">The name pattern to match. If this value is an empty string then all objects are returned.</param>
        /// <returns>The collection of found objects.</returns>
        public DBObjectCollection GetObjects(string className, string objectNamePattern)
        {
            return InternalGetObjects(className, objectNamePattern, ObjectId.Null, false);
        }

        /// <summary>
        /// Creates a new object of the specified class.
        /// </summary>
        /// <param name="className">The name of the class that you want to create.</param>
        /// <param name="parentId">The parent object ID.</param>
        /// <param name="objectName">The name of the object to be created.</param>
        /// <returns>A <see cref="DBObject"/> that represents the new database object.</returns>
        public DBObject CreateObject(string className, ObjectId parentId, string objectName)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            // Each create, copy or lookup returns a fresh wrapper that is registered for updates.
            // No existing wrapper for the same ID is reused.
            return CreateDBObject(server.CreateObject(className, parentId, objectName));
        }

        /// <summary>
        /// Creates a new object that is an instance of the specified template.
        /// </summary>
        /// <param name="templateId">The ID of the template from which the new object is to be created.</param>
        /// <param name="parentId">The parent object ID.</param>
        /// <param name="instanceName">The name of the instance to be created.</param>
        /// <returns>A <see cref="DBObject"/> that represents the new database object.</returns>
        public DBObject CreateInstance(ObjectId templateId, ObjectId parentId, string instanceName)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            return CreateDBObject(server.CreateInstance(templateId, parentId, instanceName));
        }

        /// <summary>
        /// Deletes an existing database object.
        /// </summary>
        /// <param name="objectId">The ID of the object you want to delete.</param>
        /// <param name="forceDeletion">True if you want to force the deletion of the object; False if you want undeletable objects to cause the server to return a SDBERR_APP_PROTECTED_CANT_DELETE database error.</param>
        public void DeleteObject(ObjectId objectId, bool forceDeletion)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            // Warnings from the server are received and then discarded. The same applies to move,
            // copy and convert.
            RalriFen.Client.Advanced.Warning[] warnings;
            server.DeleteObject(objectId, forceDeletion, out warnings);
        }

        /// <summary>
        /// Renames an existing object.
        /// </summary>
        /// <param name="objectId">The ID of the object you want to rename.</param>
        /// <param name="objectName">The new name for the object.</param>
        public void RenameObject(ObjectId objectId, string objectName)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            server.RenameObject(objectId, objectName);
        }

        /// <summary>
        /// Moves an existing object so the parent is the specified object.
        /// </summary>
        /// <param name="objectId">The ID of the object you want to move.</param>
        /// <param name="parentId">The parent object ID that you want to be the new parent.</param>
        /// <remarks>Instead of using this function to move a template or instance so that it becomes the parent of another, call <see cref="ConvertInstance"/>.</remarks>
        public void MoveObject(ObjectId objectId, ObjectId parentId)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            RalriFen.Client.Advanced.Warning[] warnings;
            server.MoveObject(objectId, parentId, out warnings);
        }

        /// <summary>
        /// Copies an existing database object.
        /// </summary>
        /// <param name="objectId">The ID of the object to be copied.</param>
        /// <param name="parentId">The parent object ID.</param>
        /// <param name="objectName">The name of the object to be created.</param>
        /// <returns>A <see cref="DBObject"/> representing the database object created by the copy operation.</returns>
        public DBObject CopyObject(ObjectId objectId, ObjectId parentId, string objectName)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            RalriFen.Client.Advanced.Warning[] warnings;
            return CreateDBObject(server.CopyObject(objectId, parentId, objectName, out warnings));
        }

        /// <summary>
        /// Changes the class of an existing database object.
        /// </summary>
        /// <param name="objectId">The ID of the object to convert.</param>
        /// <param name="className">The name of the new class.</param>
        /// <remarks>An object can only be converted to an independent object, which is a template, actual, or schedule.</remarks>
        public void ConvertObject(ObjectId objectId, string className)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            RalriFen.Client.Advanced.Warning[] warnings;
            server.ConvertObject(objectId, className, out warnings);
        }

        /// <summary>
        /// Converts an existing instance object to reference a different template.
        /// </summary>
        /// <param name="instanceId">The instance ID of the object to convert.</param>
        /// <param name="templateId">The ID of the new template for the object.</param>
        /// <param name="forceConversion">Whether the conversion should be forced.</param>
        /// <remarks>If forceConversion is False and the object has properties or objects overrides then the function returns a <see cref="SeverityCode.Warning"/> to indicate that the conversion might result in loss of data. The caller can then call this method again setting forceConversion to True to force the conversion.</remarks>
        public void ConvertInstance(ObjectId instanceId, ObjectId templateId, bool forceConversion)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            RalriFen.Client.Advanced.Warning[] warnings;
            server.ConvertInstance(instanceId, templateId, forceConversion, out warnings);
        }

        /// <summary>
        /// Changes the password for a user.
        /// </summary>
        /// <param name="objectId">The ID of the user object to be changed.</param>
        /// <param name="oldPassword">The original password.</param>
        /// <param name="newPassword">The new Password.</param>
        public void ChangeUserPassword(ObjectId objectId, string oldPassword, string newPassword)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            server.ChangePassword(objectId, oldPassword, newPassword, ChangePasswordOptions.None);
        }

        /// <summary>
        /// Changes the PIN for a user.
        /// </summary>
        /// <param name="objectId">The ID of the user object to be changed.</param>
        /// <param name="oldPin">The old PIN.</param>
        /// <param name="newPin">The new PIN.</param>
        public void ChangeUserVoicemailPin(ObjectId objectId, string oldPin, string newPin)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            server.ChangeVoicemailPin(objectId, oldPin, newPin);
        }

        /// <summary>
        /// Gets the definitions for the specified classes.
        /// </summary>
        /// <param name="classNames">The names of the classes you want to get definitions for.</param>
        /// <returns>A collection of <see cref="ClassDefinition"/> objects.</returns>
        public ClassDefinitionCollection GetClasses(params string[] classNames)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            if (classNames == null)
            {
                throw new ArgumentNullException("classNames");
            }

            // Rejects a null element in the array before any cache lookup, because a null
            // dictionary key would throw ArgumentNullException from inside InternalGetClasses.
            if (Array.IndexOf(classNames, null) != -1)
            {
                throw new ArgumentNullException("classNames", ExceptionMessages.ArgumentNull_ArrayElementCannotBeNull);
            }

            return InternalGetClasses(classNames);
        }

        /// <summary>
        /// Gets the definition for the specified class.
        /// </summary>
        /// <param name="className">The class name you want to get definitions for.</param>
        /// <returns>A <see cref="ClassDefinition"/> object representing the class.</returns>
        public ClassDefinition GetClass(string className)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            if (className == null)
            {
                throw new ArgumentNullException("className");
            }

            // Check whether we already have this class definition
            WeakReference reference;
            ClassDefinition cd;
            if (classCache.TryGetValue(className, out reference))
            {
                cd = (ClassDefinition)reference.Target;
                if (cd != null)
                {
                    return cd;
                }
            }

            cd = new ClassDefinition(this, server.GetClass(className));
            // The key is the name the server returns, not the name requested. A lookup under a
            // different spelling or casing misses the cache every time but still works.
            classCache[cd.Name] = new WeakReference(cd);

            return cd;
        }

        /// <summary>
        /// Gets the information about all the available severities supported by the server.
        /// </summary>
        /// <returns>A collection of <see cref="Severity"/> objects.</returns>
        public SeverityCollection GetSeverities()
        {
            // The cached collection is returned even after the connection has dropped, because
            // this check comes before the connection check. Disconnect clears the cache to null.
            if (severities != null)
            {
                return severities;
            }

            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            severities = new SeverityCollection(server.GetSeverities());
            return severities;
        }

        /// <summary>
        /// Registers interest to receive updates to objects of the specified class.
        /// </summary>
        /// <param name="classNames">The names of the classes you want to monitor, or an empty array to monitor all classes.</param>
        public void RegisterForObjectUpdates(params string[] classNames)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }
            ((IObjectHierarchy)server).AdviseObjectUpdates(true, classNames);
        }

        /// <summary>
        /// Unregisters interest to receive updates to objects of the specified class.
        /// </summary>
        public void UnregisterObjectUpdates()
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            server.UnadviseObjectUpdates();
        }

        /// <summary>
        /// Gets the area of interest that has the specified ID.
        /// </summary>
        /// <param name="areaId">The ID of the area of interest.</param>
        /// <returns>An <see cref="AreaOfInterest"/> representing the area of interest, or null if it does not exist.</returns>
        public AreaOfInterest GetArea(AreaOfInterestId areaId)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            RalriFen.Client.Advanced.AreaDetails details = server.LookupArea(areaId);
            if (details == null)
            {
                return null;
            }

            // Areas are not cached or registered for updates. Each call builds a new
            // AreaOfInterest.
            return new AreaOfInterest(this, details);
        }

        /// <summary>
        /// Gets the area of interest that has the specified name.
        /// </summary>
        /// <param name="areaName">The full name of the area of interest.</param>
        /// <returns>An <see cref="AreaOfInterest"/> representing the area of interest, or null if it does not exist.</returns>
        public AreaOfInterest GetArea(string areaName)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            RalriFen.Client.Advanced.AreaDetails details = server.FindArea(areaName);
            if (details == null)
            {
                return null;
            }

            return new AreaOfInterest(this, details);
        }

        /// <summary>
        /// Gets a collection of areas of interest matching the specified pattern.
        /// </summary>
        /// <param name="areaNamePattern">The area of interest name pattern to match. If this value is an empty string then all areas of interest are returned.</param>
        /// <returns>The collection of found areas of interest.</returns>
        public AreaOfInterestCollection GetAreas(string areaNamePattern)
        {
            return InternalGetAreas(areaNamePattern, AreaOfInterestId.Null, false);
        }

        /// <summary>
        /// Creates a new area of interest.
        /// </summary>
        /// <param name="parentId">The parent object ID.</param>
        /// <param name="areaName">The name of the area of interest to be created.</param>
        /// <returns>An <see cref="AreaOfInterest"/> that represents the new area of interest.</returns>
        public AreaOfInterest CreateArea(AreaOfInterestId parentId, string areaName)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            return new AreaOfInterest(this, server.CreateArea(parentId, areaName));
        }

        /// <summary>
        /// Deletes an existing area of interest.
        /// </summary>
        /// <param name="areaId">The ID of the area of interest to be deleted.</param>
        /// <param name="forceDeletion">True if you want to force the deletion of the area of interest; False if you want undeletable areas of interest to cause the server to return a SDBERR_APP_PROTECTED_CANT_DELETE error.</param>
        public void DeleteArea(AreaOfInterestId areaId, bool forceDeletion)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            RalriFen.Client.Advanced.Warning[] warnings;
            server.DeleteArea(areaId, forceDeletion, out warnings);
        }

        /// <summary>
        /// Renames an existing area of interest.
        /// </summary>
        /// <param name="areaId">The ID of the area of interest to rename.</param>
        /// <param name="areaName">The new name for the area of interest.</param>
        public void RenameArea(AreaOfInterestId areaId, string areaName)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            server.RenameArea(areaId, areaName);
        }

        /// <summary>
        /// Moves an existing area of interest so the parent is the specified area of interest.
        /// </summary>
        /// <param name="areaId">The ID of the area of interest to move.</param>
        /// <param name="parentId">The parent object ID to be the new parent.</param>
        public void MoveArea(AreaOfInterestId areaId, AreaOfInterestId parentId)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            server.MoveArea(areaId, parentId);
        }

        /// <summary>
        /// Copies an existing area of interest.
        /// </summary>
        /// <param name="areaId">The ID of the area of interest to be copied.</param>
        /// <param name="parentId">The parent object ID.</param>
        /// <param name="areaName">The name of the new area of interest to be created.</param>
        /// <returns>An <see cref="AreaOfInterest"/> representing the area of interest created by the copy operation.</returns>
        public AreaOfInterest CopyArea(AreaOfInterestId areaId, AreaOfInterestId parentId, string areaName)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            return new AreaOfInterest(this, server.CopyArea(areaId, parentId, areaName));
        }

        #region ** internal methods **

        #region * internalCreateDBObject method *

        /// <summary>
        /// Creates a live DBObject from ObjectDetails returned by the server.
        /// </summary>
        /// <param name="details">The ObjectDetails returned by the server.</param>
        /// <returns>A live DBObject.</returns>
        internal DBObject CreateDBObject(ObjectDetails details)
        {
            // Every wrapper is added under lock, because OnPropertyUpdated may read the cache at
            // the same moment from another thread.
            DBObject dbo = new DBObject(this, details);

            lock (lockObject)
            {
                List<WeakReference> references;
                // An ID seen for the first time gets a new list. Later wrappers for the same ID
                // are added to that list, never replacing earlier ones.
                if (!objectCache.TryGetValue((int)dbo.Id, out references))
                {
                    references = new List<WeakReference>();
                    objectCache.Add((int)dbo.Id, references);
                }

                // Held weakly so the cache does not keep wrappers alive. Entries for collected
                // wrappers stay in the list until Disconnect clears the cache.
                references.Add(new WeakReference(dbo));
            }

            return dbo;
        }

        #endregion

        #region * internalGetClasses method *

        internal ClassDefinitionCollection InternalGetClasses(IList<string> classNames)
        {
            // The result keeps the caller's order. Cached hits fill their slots directly, and
            // fetched definitions are written back through requestIndexes.
            ClassDefinition[] definitions = new ClassDefinition[classNames.Count];

            List<string> requestNames = new List<string>();
            List<int> requestIndexes = new List<int>();

            // Check whether we already have these class definitions
            for (int i = 0; i < classNames.Count; i++)
            {
                WeakReference reference;
                ClassDefinition cd;

                // A name passed twice that is not cached is requested from the server twice. Both
                // results land in their own slots.
                if (classCache.TryGetValue(classNames[i], out reference))
                {
                    cd = (ClassDefinition)reference.Target;
                    if (cd != null)
                    {
                        definitions[i] = cd;
                        continue;
                    }
                }

                requestNames.Add(classNames[i]);
                requestIndexes.Add(i);
            }

            // If we need to fetch some more class definitions
            if (requestNames.Count != 0)
            {
                // Assumes the server returns one definition per requested name, in the same order.
                // For example, if names 0 and 2 were cached and names 1 and 3 were not, classes[0]
                // fills slot 1 and classes[1] fills slot 3.
                ClassMetadata[] classes = ((IDatabaseMetadata)server).GetClasses(requestNames.ToArray());

                for (int i = 0; i < requestNames.Count; i++)
                {
                    ClassDefinition cd = new ClassDefinition(this, classes[i]);
                    // Like GetClass, this stores under the server's name, which overwrites any
                    // earlier weak entry for that name.
                    classCache[cd.Name] = new WeakReference(cd);
                    definitions[requestIndexes[i]] = cd;
                }
            }

            return new ClassDefinitionCollection(definitions);
        }

        #endregion

        #region * internalGetObjects method *

        /// <summary>
        /// Searches for DBObjects matching given criteria.
        /// </summary>
        /// <param name="className">
        /// Class name to search.
        /// If it's null or empty then all possible class names will be considered in the search.
        /// </param>
        /// <param name="objectNamePattern">
        /// Object name to search.
        /// If it's null or empty then all objects will be considered in the search.
        /// </param>
        /// <param name="parentId">
        /// Will restrict results to objects which have another object referenced as their parent.
        /// If it's 0 then parent id will be ignored in the search.
        /// </param>
        /// <param name="childrenOnly">
        /// Specifies whether to search for only objects directly owned by the object specified by parent id.
        /// </param>
        /// <returns>DBObjectCollection containing all objects found.</returns>
        internal DBObjectCollection InternalGetObjects(string className, string objectNamePattern, ObjectId parentId, bool childrenOnly)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            // Each result goes through CreateDBObject, so every object found is registered for
            // property updates.
            ObjectDetails[] results = server.ListObjects(className, objectNamePattern, parentId, childrenOnly);

            DBObject[] list = new DBObject[results.Length];
            for (int i = 0; i < results.Length; i++)
            {
                list[i] = CreateDBObject(results[i]);
            }

            return new DBObjectCollection(list);
        }

        #endregion

        #region * internalGetAreaOfInterests method *

        /// <summary>
        /// Gets areas of interest.
        /// </summary>
        /// <param name="areaNamePattern">
        /// Area name to search.
        /// If it's null or empty then all areas of interest will be considered in the search.
        /// </param>
        /// <param name="parentId">
        /// Will restrict results to objects which have another object referenced as their parent.
        /// If it's 0 then parent id will be ignored in the search.
        /// </param>
        /// <param name="childrenOnly">
        /// Specifies whether to search for only areas of interest directly owned by the object specified by parent id.
        /// </param>
        /// <returns>AreaOfInterestCollection containing all objects found.</returns>
        internal AreaOfInterestCollection InternalGetAreas(string areaNamePattern, AreaOfInterestId parentId, bool childrenOnly)
        {
            if (server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            AreaDetails[] results = server.ListAreas(areaNamePattern, parentId, childrenOnly);

            AreaOfInterest[] list = new AreaOfInterest[results.Length];
            for (int i = 0; i < results.Length; i++)
            {
                list[i] = new AreaOfInterest(this, results[i]);
            }

            return new AreaOfInterestCollection(list);
        }

        #endregion

        #endregion

        #region ** event handling methods **

        private void OnObjectUpdated(object sender, ObjectUpdateEventArgs e)
        {
            // The handler is copied to a local so a subscriber that unsubscribes on another thread
            // between the null check and the call cannot cause a NullReferenceException. The
            // event's sender is this Connection, not the server.
            EventHandler<ObjectUpdateEventArgs> handler = ObjectUpdated;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void OnPropertyUpdated(object sender, PropertyUpdateEventArgs e)
        {
            List<WeakReference> p;
            lock (lockObject)
            {
                // Updates for IDs that never had a wrapper are ignored.
                if (!objectCache.TryGetValue((int)e.ObjectId, out p))
                {
                    return;
                }

                // The list is copied under lock and each wrapper is notified outside it. That
                // keeps user code out of the lock and lets CreateDBObject add to the original list
                // while the loop runs.
                p = new List<WeakReference>(p);
            }

            foreach (WeakReference reference in p)
            {
                DBObject dbo = (DBObject)reference.Target;
                // Wrappers that have been collected are skipped.
                if (dbo != null)
                {
                    dbo.OnPropertyUpdated(e);
                }
            }
        }

        #endregion

        #region ** private methods **

        /// <summary>
        /// A finalizer is never declared, so the only caller is Dispose(), which always passes
        /// true. Unlike Disconnect, the caches and severities are left in place.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (server != null)
                {
                    server.Dispose();
                    server = null;
                }

                disposed = true;
            }
        }

        #endregion
    }
}
