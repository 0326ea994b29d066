namespace RalriFen.Client.Simple
{
    using System;
    using System.Globalization;
    using System.IO;
    using RalriFen.Client.Advanced;

    /// <summary>
    /// Represents a database object.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Id = {Id}, Name = {FullName}")]
    public sealed class DBObject
    {
        /// <summary>
        /// Each instance wraps a snapshot of the object's details taken when it was created or last
        /// refreshed. Id, Name, FullName, IsGroup and CheckPermissions read that snapshot.
        /// Property, method and hierarchy calls go to the server on every use and throw
        /// InvalidOperationException when the connection has no server.
        /// </summary>
        private readonly Connection connection;
        /// <summary>
        /// Replaced as a whole by InitDetails, never changed in place.
        /// </summary>
        private ObjectDetails details;

        // cached member variables
        private DBObject parent;
        /// <summary>
        /// Rebuilt from the snapshot by InitDetails. A collection fetched earlier keeps describing
        /// the old snapshot after Refresh, Rename, MoveTo or Convert.
        /// </summary>
        private AggregateDictionary aggregates;
        private AlarmConditionDictionary alarmConditions;
        /// <summary>
        /// Filled on first access by InternalGetObject and cleared by InitDetails, so these always
        /// follow the ids of the current snapshot.
        /// </summary>
        private DBObject template;
        private DBObject instance;
        private DBObject templateObject;

        /// <summary>
        /// Only the connection creates these. The details must be non-null with non-null Aggregates
        /// and AlarmConditions, because InitDetails reads them straight away.
        /// </summary>
        internal DBObject(Connection connection, ObjectDetails details)
        {
            this.connection = connection;

            // grab the stuff from the details that we know when we create the object
            InitDetails(details);
        }

        /// <summary>
        /// Indicates that a property registered for online updates has been updated.
        /// </summary>
        public event EventHandler<PropertyUpdateEventArgs> PropertyUpdated;

        /// <summary>
        /// Gets a value that uniquely identifies the object. 
        /// </summary>
        public ObjectId Id
        {
            get
            {
                return this.details.Id;
            }
        }

        /// <summary>
        /// Gets a value that specifies the parent of the object.
        /// </summary>
        public DBObject Parent
        {
            get
            {
                // Gives null when the parent id is ObjectId.Null. An id the connection cannot
                // resolve throws InvalidObjectException.
                return this.InternalGetObject(this.details.ParentId, ref this.parent);
            }
        }

        /// <summary>
        /// Gets a value that specifies the name of the object.
        /// </summary>
        public string Name
        {
            get
            {
                return this.details.Name;
            }
        }

        /// <summary>
        /// Gets a value that specifies the full name of the object.
        /// </summary>
        public string FullName
        {
            get
            {
                return this.details.FullName;
            }
        }

        /// <summary>
        /// Gets a value that specifies the class of the object.
        /// </summary>
        public ClassDefinition ClassDefinition
        {
            get
            {
                // Looked up through the connection by class name on every access; nothing is
                // cached here.
                return this.connection.GetClass(this.details.ClassName);
            }
        }

        /// <summary>
        /// Gets or sets a value that specifies the notes associated with the object.
        /// </summary>
        public string Notes
        {
            get
            {
                // Stored in the "NoteText" property, so each read or write of Notes is a server
                // round trip and needs a connection.
                return (string)this.GetProperty("NoteText");
            }

            set
            {
                this.SetProperty("NoteText", value);
            }
        }

        /// <summary>
        /// Gets a collection of all of the aggregates associated with the object.  Aggregates are read-only.
        /// </summary>
        public AggregateDictionary Aggregates
        {
            get
            {
                return this.aggregates;
            }
        }

        /// <summary>
        /// Gets a collection of all of the alarm conditions associated with the object.  Alarm conditions are
        /// read-only.
        /// </summary>
        public AlarmConditionDictionary AlarmConditions
        {
            get
            {
                return this.alarmConditions;
            }
        }

        /// <summary>
        /// Gets a reference to the template object used to create the object.
        /// </summary>
        public DBObject Template
        {
            get
            {
                // Same rules as Parent: null when there is no template id, and
                // InvalidObjectException when the id cannot be resolved.
                return this.InternalGetObject(this.details.TemplateId, ref this.template);
            }
        }

        /// <summary>
        /// Gets a reference to the instance object created from the object.
        /// </summary>
        public DBObject Instance
        {
            get
            {
                // Same rules as Parent and Template.
                return this.InternalGetObject(this.details.InstanceId, ref this.instance);
            }
        }

        /// <summary>
        /// Gets a reference to the template object for the database object.
        /// </summary>
        public DBObject TemplateObject
        {
            get
            {
                if (this.templateObject != null)
                {
                    return this.templateObject;
                }

                if (this.connection.Server == null)
                {
                    throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
                }

                // Unlike Template, this asks the server instead of resolving an id from the
                // snapshot. A missing template object gives null instead of an exception.
                ObjectDetails objectDetails = this.connection.Server.GetTemplateObject(this.Id);

                if (objectDetails == null)
                {
                    return null;
                }

                return this.connection.CreateDBObject(objectDetails);
            }
        }

        /// <summary>
        /// Gets a value that indicates whether this is a group object.
        /// </summary>
        public bool IsGroup
        {
            get
            {
                return this.details.IsGroup;
            }
        }

        /// <summary>
        /// Gets a the value associated with the specified property name.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                // Indexer reads and writes go straight to the server; values are not cached on
                // this object.
                return this.GetProperty(propertyName);
            }

            set
            {
                this.SetProperty(propertyName, value);
            }
        }

        /// <summary>
        /// Updates the properties of the object.
        /// </summary>
        public void Refresh()
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            ObjectDetails objectDetails = this.connection.Server.LookupObject(this.Id);

            // The snapshot is replaced only after the server confirms the object still exists. If
            // it is gone, the old details stay in place and InvalidObjectException is thrown.
            if (objectDetails == null)
            {
                throw new InvalidObjectException(
                    string.Format(
                        CultureInfo.CurrentUICulture,
                        ExceptionMessages.InvalidObject_UnknownObjectId,
                        this.Id),
                    this.Id);
            }

            // Also rebuilds aggregates and alarm conditions and drops the cached related objects.
            this.InitDetails(objectDetails);
        }

        /// <summary>
        /// Returns the value associated with the specified property.
        /// </summary>
        /// <param name="propertyName">
        /// The name of the property that is queried.
        /// </param>
        /// <returns>
        /// The value of the property.
        /// </returns>
        public object GetProperty(string propertyName)
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            return this.connection.Server.GetProperty(this.Id, propertyName);
        }

        /// <summary>
        /// Sets the value of the specified property.
        /// </summary>
        /// <param name="propertyName">
        /// The name of the property that is queried.
        /// </param>
        /// <param name="value">
        /// The value that is written to the property.
        /// </param>
        public void SetProperty(string propertyName, object value)
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            this.connection.Server.SetProperty(this.Id, propertyName, value);
        }

        /// <summary>
        /// Sets the value associated with the specified collection of properties.
        /// </summary>
        /// <param name="propertyNames">
        /// An Array of property names for which to set values.
        /// </param>
        /// <param name="values">
        /// An Array containing the values.
        /// </param>
        public void SetProperties(string[] propertyNames, object[] values)
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            // Both arrays are passed on as given; matching names to values by index is left to the
            // server call.
            this.connection.Server.SetProperties(this.Id, propertyNames, values);
        }

        /// <summary>
        /// Invokes a method defined on the current object.
        /// </summary>
        /// <param name="methodName">
        /// The name of the method to invoke.
        /// </param>
        /// <param name="arguments">
        /// An <see cref="object"/> array containing the method arguments.
        /// </param>
        /// <returns>
        /// The result of the method invocation.
        /// </returns>
        public object InvokeMethod(string methodName, params object[] arguments)
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            return ((IObjectConfiguration)this.connection.Server).InvokeMethod(this.Id, methodName, arguments);
        }

        /// <summary>
        /// Returns a value that indicates whether the property can be written.
        /// </summary>
        /// <param name="propertyName">
        /// The name of the property.
        /// </param>
        /// <returns>
        /// true, if the property can be written; otherwise false.
        /// </returns>
        public bool IsPropertyWritable(string propertyName)
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            // Asks the server about this particular object, whereas PropertyDefinition.IsWritable
            // is fixed per class.
            return this.connection.Server.IsPropertyWritable(this.Id, propertyName);
        }

        /// <summary>
        /// Determines whether the user has the specified permissions over the object.
        /// </summary>
        /// <param name="permissions">
        /// The permissions that are being queried.
        /// </param>
        /// <returns>
        /// true if the user had the specified permissions over the object; otherwise false.
        /// </returns>
        public bool CheckPermissions(ObjectPermissions permissions)
        {
            // Uses the rights captured in the snapshot, with no server call, and every requested
            // bit must be present. Example: rights Browse|Control (0x11) checked against
            // Browse|Notes (0x101) gives 0x01, which is not 0x101, so the result is false.
            // Checking None always returns true.
            return (this.details.AccessRights & permissions) == permissions;
        }

        /// <summary>
        /// Finds the child of the object with the specified name.
        /// </summary>
        /// <param name="objectName">
        /// The name of the object that to find.
        /// </param>
        /// <returns>
        /// A <see cref="DBObject"/> instance for the object; <b>null</b> if no matching object was found.
        /// </returns>
        public DBObject GetChild(string objectName)
        {
            if (objectName == null)
            {
                throw new ArgumentNullException("objectName");
            }

            // The root object (Id is ObjectId.Null) finds children by their bare name. Any other
            // object appends the name to its FullName, so "Site" and "Pump" give "Site.Pump".
            if (this.Id == ObjectId.Null)
            {
                return this.connection.GetObject(objectName);
            }
            else
            {
                return this.connection.GetObject(this.FullName + "." + objectName);
            }
        }

        /// <summary>
        /// Gets all child objects of the object.
        /// </summary>
        /// <param name="className">
        /// A class name constraint on the result set. May be <see cref="string.Empty"/> or <c>null</c> to indicate no
        /// constraint.
        /// </param>
        /// <param name="objectNamePattern">
        /// A name wildcard pattern constraint on the result set. May be <see cref="string.Empty"/> or <c>null</c> to
        /// indicate no constraint.
        /// </param>
        /// <returns>
        /// An <see cref="DBObjectCollection"/> containing the matching <see cref="DBObject"/>s.
        /// </returns>
        public DBObjectCollection GetChildren(string className, string objectNamePattern)
        {
            // true limits the search to direct children; GetDescendants passes false to cover the
            // whole subtree.
            return this.connection.InternalGetObjects(className, objectNamePattern, this.Id, true);
        }

        /// <summary>
        /// Gets all child and descendant objects of the object.
        /// </summary>
        /// <param name="className">
        /// A class name constraint on the result set. May be <see cref="string.Empty"/> or <c>null</c> to indicate no
        /// constraint.
        /// </param>
        /// <param name="objectNamePattern">
        /// A name wildcard pattern constraint on the result set. May be <see cref="string.Empty"/> or <c>null</c> to
        /// indicate no constraint.
        /// </param>
        /// <returns>
        /// An <see cref="DBObjectCollection"/> containing the matching <see cref="DBObject"/>s.
        /// </returns>
        public DBObjectCollection GetDescendants(string className, string objectNamePattern)
        {
            return this.connection.InternalGetObjects(className, objectNamePattern, this.Id, false);
        }

        /// <summary>
        /// Creates an object as a child of this object.
        /// </summary>
        /// <param name="className">
        /// The class name of the new object.
        /// </param>
        /// <param name="objectName">
        /// The intended name of the new object.
        /// </param>
        /// <returns>
        /// A <see cref="DBObject"/> for the created object.
        /// </returns>
        public DBObject CreateObject(string className, string objectName)
        {
            return this.connection.CreateObject(className, this.Id, objectName);
        }

        /// <summary>
        /// Creates an object as a child of this object.
        /// </summary>
        /// <param name="template">
        /// The template object. For Aggregates, specify <c>null</c>
        /// </param>
        /// <param name="instanceName">
        /// The intended name of the new object.
        /// </param>
        /// <returns>
        /// A <see cref="DBObject"/> for the created object.
        /// </returns>
        public DBObject CreateInstance(DBObject template, string instanceName)
        {
            if (template == null)
            {
                throw new ArgumentNullException("template");
            }

            return this.connection.CreateInstance(template.Id, this.Id, instanceName);
        }

        /// <summary>
        /// Deletes the object.
        /// </summary>
        /// <param name="forceDeletion">
        /// Specify <c>true</c> if forceful deletion is required; specify <c>false</c> for tentative deletion, i.e.
        /// the object will only be deleted if permitted by the server.
        /// </param>
        public void Delete(bool forceDeletion)
        {
            // The connection check happens inside the connection call. This instance keeps its old
            // snapshot afterwards.
            this.connection.DeleteObject(this.Id, forceDeletion);
        }

        /// <summary>
        /// Renames the object.
        /// </summary>
        /// <param name="objectName">
        /// The new name of the object.
        /// </param>
        public void Rename(string objectName)
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            // The server returns the renamed object's details. Adopting them makes Name and
            // FullName follow the change.
            InitDetails(this.connection.Server.RenameObject(this.Id, objectName));
        }

        /// <summary>
        /// Moves the object under a new parent.
        /// </summary>
        /// <param name="parent">
        /// The new parent
        /// </param>
        public void MoveTo(DBObject parent)
        {
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }

            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            Warning[] warnings;
            // Adopting the returned details brings in the new ParentId, and the cached Parent is
            // cleared so it resolves to the new parent on next access. Server warnings are not
            // passed on.
            this.InitDetails(this.connection.Server.MoveObject(this.Id, parent.Id, out warnings));
        }

        /// <summary>
        /// Copies the object under a new parent.
        /// </summary>
        /// <param name="parent">
        /// The new parent
        /// </param>
        /// <param name="objectName">
        /// The name of the new object.
        /// </param>
        /// <returns>
        /// A <see cref="DBObject"/> for the new object.
        /// </returns>
        public DBObject CopyTo(DBObject parent, string objectName)
        {
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }

            // The copy is a separate object; this instance and its snapshot stay unchanged.
            return this.connection.CopyObject(this.Id, parent.Id, objectName);
        }

        /// <summary>
        /// Converts the object to another class.
        /// </summary>
        /// <param name="className">
        /// The target class of the conversion.
        /// </param>
        public void Convert(string className)
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            Warning[] warnings;
            // A converted object can have a different class, aggregates and alarm conditions, so
            // the returned details are adopted in full.
            this.InitDetails(this.connection.Server.ConvertObject(this.Id, className, out warnings));
        }

        /// <summary>
        /// Returns the property overrides associated with the object.
        /// </summary>
        /// <returns>
        /// A <see cref="PropertyOverrideCollection"/> containing the property overrides.
        /// </returns>
        public PropertyOverrideCollection GetPropertyOverrides()
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            return this.connection.Server.GetPropertyOverrides(this.Id);
        }

        /// <summary>
        /// Sets the property overrides for the object.
        /// </summary>
        /// <param name="propertyOverrides">
        /// A <see cref="PropertyOverrideCollection"/> containing the new property overrides.
        /// </param>
        public void SetPropertyOverrides(PropertyOverrideCollection propertyOverrides)
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            this.connection.Server.SetPropertyOverrides(this.Id, propertyOverrides);
        }

        /// <summary>
        /// Returns the object's access control list.
        /// </summary>
        /// <returns>
        /// An <see cref="AccessControlList"/> for the object.
        /// </returns>
        public AccessControlList GetSecurity()
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            return this.connection.Server.GetSecurity(this.Id);
        }

        /// <summary>
        /// Sets the object's access control list.
        /// </summary>
        /// <param name="security">
        /// An <see cref="AccessControlList"/> to apply.
        /// </param>
        /// <param name="removeSecurityFromDescendants">
        /// Specify <c>true</c> to remove custom security configuration from descendant objects; <c>false</c> to leave
        /// descendant objects unchanged.
        /// </param>
        public void SetSecurity(AccessControlList security, bool removeSecurityFromDescendants)
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            Warning[] warnings;
            this.connection.Server.SetSecurity(this.Id, security, removeSecurityFromDescendants, out warnings);
        }

        /// <summary>
        /// Import the configuration in the specified stream to the object.
        /// </summary>
        /// <param name="stream">
        /// The stream from which to import the configuration.
        /// </param>
        /// <returns>
        /// A <see cref="DBObject"/> to the imported object.
        /// </returns>
        public DBObject ImportConfiguration(Stream stream)
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            Warning[] warnings;
            // Options are always ImportOptions.None. The result wraps the details the server
            // reports for the imported object, not for this object.
            return this.connection.CreateDBObject(
                ((IObjectHierarchy)this.connection.Server).ImportConfiguration(this.Id, stream, ImportOptions.None, out warnings));
        }

        /// <summary>
        /// Exports the object  configuration to the specified stream.
        /// </summary>
        /// <param name="stream">
        /// The stream to which to export the configuration.
        /// </param>
        public void ExportConfiguration(Stream stream)
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            Warning[] warnings;
            ((IObjectHierarchy)this.connection.Server).ExportConfiguration(this.Id, stream, out warnings);
        }

        /// <summary>
        /// Gets the references to this object from other objects on the server.
        /// </summary>
        /// <returns>
        /// A <see cref="DBObjectCollection"/> containing the referencing objects.
        /// </returns>
        public DBObjectCollection GetReferencesTo()
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            ObjectDetails[] detailsArray = this.connection.Server.GetReferencesTo(this.Id);

            // Gives one DBObject per returned entry, in the server's order. An empty result gives
            // an empty collection.
            DBObject[] objects = new DBObject[detailsArray.Length];

            for (int i = 0; i < detailsArray.Length; i++)
            {
                objects[i] = this.connection.CreateDBObject(detailsArray[i]);
            }

            return new DBObjectCollection(objects);
        }

        /// <summary>
        /// Gets the references from this object to other objects on the server.
        /// </summary>
        /// <returns>
        /// A <see cref="DBObjectCollection"/> containing the referenced objects.
        /// </returns>
        public DBObjectCollection GetReferencesFrom()
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            ObjectDetails[] detailsArray = this.connection.Server.GetReferencesFrom(this.Id);

            // Same conversion as in GetReferencesTo.
            DBObject[] objects = new DBObject[detailsArray.Length];

            for (int i = 0; i < detailsArray.Length; i++)
            {
                objects[i] = this.connection.CreateDBObject(detailsArray[i]);
            }

            return new DBObjectCollection(objects);
        }

        /// <summary>
        /// Gets the alarms that are currently active on the object.
        /// </summary>
        /// <returns>
        /// A <see cref="AlarmDetailsCollection"/> containing the <see cref="AlarmDetails"/>.
        /// </returns>
        public AlarmDetailsCollection GetAlarms()
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            return new AlarmDetailsCollection(this.connection.Server.GetAlarms(this.Id));
        }

        /// <summary>
        /// Gets the events associated with the object in a specific range of dates and times.
        /// </summary>
        /// <param name="rangeStart">
        /// The start of the range.
        /// </param>
        /// <param name="rangeEnd">
        /// The end of the range.
        /// </param>
        /// <returns>
        /// A <see cref="EventDetailsCollection"/> containing the <see cref="EventDetails"/>.
        /// </returns>
        public EventDetailsCollection GetEvents(DateTimeOffset rangeStart, DateTimeOffset rangeEnd)
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            // Equal start and end are accepted; only an end before the start is rejected. The
            // connection check runs first, so a disconnected call throws InvalidOperationException
            // whatever the range.
            if (rangeEnd < rangeStart)
            {
                throw new ArgumentException(ExceptionMessages.Argument_RangeEndIsBeforeRangeStart, "rangeEnd");
            }

            return new EventDetailsCollection(this.connection.Server.GetEvents(this.Id, rangeStart, rangeEnd));
        }

        /// <summary>
        /// Registers the object for online updates to the specified properties.
        /// </summary>
        /// <param name="propertyNames">
        /// An array containing the property names to register for.
        /// </param>
        public void RegisterForPropertyUpdates(params string[] propertyNames)
        {
            // Updates for the named properties are reported through PropertyUpdated.
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            ((IObjectConfiguration)this.connection.Server).AdvisePropertyUpdates(this.Id, propertyNames);
        }

        /// <summary>
        /// Unregisters the object for online property updates.
        /// </summary>
        public void UnregisterPropertyUpdates()
        {
            if (this.connection.Server == null)
            {
                throw new InvalidOperationException(ExceptionMessages.InvalidOperation_NotConnected);
            }

            // Takes only the object id, so all property registrations for this object are removed
            // together.
            this.connection.Server.UnadvisePropertyUpdates(this.Id);
        }

        internal void OnPropertyUpdated(PropertyUpdateEventArgs e)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot cause a NullReferenceException.
            EventHandler<PropertyUpdateEventArgs> eh = this.PropertyUpdated;
            if (eh != null)
            {
                eh(this, e);
            }
        }

        // called when the object is created, or refreshed (having just created a new Details instance)
        private void InitDetails(ObjectDetails details)
        {
            // Must be assigned first, because the loops below read the new snapshot through
            // this.details. The cached related objects are dropped at the end so that Parent,
            // Template and Instance resolve from the new ids, for example after MoveTo.
            this.details = details;

            // create the aggregate stuff
            Aggregate[] aggregateArray = new Aggregate[this.details.Aggregates.Count];
            // Each aggregate gets this object as its owner. An empty list gives an empty
            // dictionary, never null.
            for (int i = 0; i < aggregateArray.Length; i++)
            {
                aggregateArray[i] = new Aggregate(this.connection, this.details.Aggregates[i], this);
            }

            this.aggregates = new AggregateDictionary(aggregateArray);

            // and the alarm condition stuff
            AlarmCondition[] aleartConditionArray = new AlarmCondition[this.details.AlarmConditions.Count];
            // Alarm conditions are rebuilt the same way as aggregates, with this object as owner.
            for (int i = 0; i < aleartConditionArray.Length; i++)
            {
                aleartConditionArray[i] = new AlarmCondition(
                    this.connection, this.details.AlarmConditions[i], this, null);
            }

            this.alarmConditions = new AlarmConditionDictionary(aleartConditionArray);

            // delete memoized stuff
            this.parent = this.template = this.instance = this.templateObject = null;
        }

        // a utility method to get a DBObject for a specific ObjectId
        private DBObject InternalGetObject(ObjectId id, ref DBObject obj)
        {
            // return the memoized value, if there is one
            if (obj != null)
            {
                // The ref parameter writes straight into the caller's cache field, so each related
                // object is looked up at most once per snapshot.
                return obj;
            }

            // if there is no id then there is no object
            if (id == ObjectId.Null)
            {
                // Null is returned but not cached; a missing id is cheap to check again.
                return null;
            }

            // get the object
            obj = this.connection.GetObject(id);

            // if we don't get an object, then we don't know about that object Id and should throw an exception
            if (obj == null)
            {
                // The failed lookup left the cache field null, so the next access asks the
                // connection again.
                throw new InvalidObjectException(
                    string.Format(
                        CultureInfo.CurrentUICulture,
                        ExceptionMessages.InvalidObject_UnknownObjectId,
                        id),
                    id);
            }

            return obj;
        }
    }
}
