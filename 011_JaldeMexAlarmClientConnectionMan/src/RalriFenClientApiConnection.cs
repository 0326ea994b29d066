/*
 * Wraps one RalriFen client connection so callers can connect, log on and then act on server
 * objects by id or tag, getting a boolean or default value back instead of an exception. Each
 * server operation first checks that the connection is both connected and logged on, so the
 * expected call order is Connect, LogOn, the operations, LogOff, Disconnect and finally Dispose.
 * The static helper runs that sequence around a caller-supplied action. Expected client and
 * argument exceptions are logged and turned into false, while other exception types propagate.
 * Archive and Mount read and write object properties through two private helpers with the same
 * logging, and a small abstract base for releasable objects sits in the same namespace.
 */
using RalriFen.Client.Simple;
using Torleren.Platform.Logging;
using JaldeMex.Alarm.Client.Model.Interfaces;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CSAdvanced = RalriFen.Client.Advanced;
using CSC = RalriFen.Client;
using CSSimple = RalriFen.Client.Simple;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// Wrapper around RalriFenClientApi to abstract from tags to ObjectIds
    /// </summary>
    public class RalriFenClientApiConnection : IRalriFenClientApiConnection, IDisposable
    {
        #region Public

        /// <summary>
        /// Each instance creates and owns one client connection under a fixed name, and Dispose
        /// releases it.
        /// </summary>
        public RalriFenClientApiConnection()
        {
            _connection = new CSSimple.Connection("RalriFenClientApiConnection");
        }

        public bool AddComment(string recordId, string comment)
        {
            // ack stays false unless the journal call returns without throwing, so false covers
            // not logged on, no journal aggregate and a logged client error alike.
            var ack = false;
            // Every operation uses this guard: when not connected or not logged on, the method
            // returns its default at once without contacting the server.
            if (_connection.IsConnected && _connection.IsLoggedOn)
            {
                try
                {
                    var arguments = new object[] { recordId, comment };

                    // The event journal is reached as the "EventJournal" aggregate of the object
                    // with id 0, the same lookup AddEvent uses; a null result skips the call and
                    // leaves the result false.
                    var eventJournal = _connection.GetObject(0).Aggregates["EventJournal"];
                    if (eventJournal != null)
                    {
                        // Arguments go positionally as record id then comment text, so their order
                        // must match what the server method expects.
                        eventJournal.InvokeMethod("AddComment", arguments);
                        ack = true;
                    }
                }
                catch (Exception e)
                {
                    // Only these exception types count as expected failures: they are logged at
                    // Information level and the method returns false, while anything else is
                    // rethrown with a bare throw so the original stack trace survives. The other
                    // operations repeat this filter with small differences in the listed types.
                    if (e is InvalidOperationException ||
                        e is ArgumentNullException ||
                        e is ArgumentException ||
                        e is NotSupportedException ||
                        e is CSC.RalriFenException)
                    {
                        Logger.Write("Exception", "An error occurred using the .NetApi Client in AddComment: {0}",
                            0, TraceEventType.Information, "ConnectionManager", e.ToString());
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            return ack;
        }

        public bool Acknowledge(int objectId)
        {
            var ack = false;
            if (_connection.IsConnected && _connection.IsLoggedOn)
            {
                try
                {
                    // GetObject takes the numeric id here; when it yields null no method is
                    // invoked and false is returned.
                    var obj = _connection.GetObject(objectId);
                    if (obj != null)
                    {
                        // Invokes the server method "Accept" with no arguments; true only means
                        // the call returned without an exception.
                        obj.InvokeMethod("Accept");
                        ack = true;
                    }
                }
                catch (Exception e)
                {
                    if (e is InvalidOperationException ||
                        e is ArgumentNullException ||
                        e is ArgumentException ||
                        e is NotSupportedException ||
                        e is CSC.RalriFenException)
                    {
                        Logger.Write("Exception",
                            "An error occurred using the .NetApi Client in Acknowledge: {0} trying to acknowledge {1}",
                            0, TraceEventType.Information, "ConnectionManager", e.ToString(), objectId);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            return ack;
        }

        public int GetUserLocale()
        {
            var result = 0;
            if (_connection.IsConnected && _connection.IsLoggedOn)
            {
                try
                {
                    // Locale is read from the object of the currently logged-on user, found
                    // through the connection's user object id.
                    var loggedOnUserObjectId = _connection.UserObjectId;
                    var obj = _connection.GetObject(loggedOnUserObjectId);
                    if (obj != null)
                    {
                        // The value is unboxed as uint before the conversion to int, so it must be
                        // boxed as exactly uint; any other boxed type raises InvalidCastException,
                        // which is not in the filter below and therefore propagates. When not
                        // logged on or the user object is missing, 0 is returned.
                        result = (int)(uint)obj.GetProperty("Locale");
                    }
                }
                catch (Exception e)
                {
                    if (e is InvalidOperationException ||
                        e is ArgumentNullException ||
                        e is ArgumentException ||
                        e is NotSupportedException ||
                        e is CSC.RalriFenException)
                    {
                        Logger.Write("Exception", "An error occurred using the .NetApi Client in GetUserLocale: {0}",
                            0, TraceEventType.Information, "ConnectionManager", e.ToString()); 
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            return result;
        }


        public bool SetUserLocale(int localeId)
        {
            var set = false;
            if (_connection.IsConnected && _connection.IsLoggedOn)
            {
                try
                {
                    var loggedOnUserObjectId = _connection.UserObjectId;
                    // The same user-object lookup as GetUserLocale, so the locale is changed for
                    // the logged-on user only.
                    var obj = _connection.GetObject(loggedOnUserObjectId);
                    if (obj != null)
                    {
                        // Writes through SetProperties with parallel name and value arrays of one
                        // entry each; the int localeId goes as is and bypasses the private setter,
                        // so no writability check is made first.
                        obj.SetProperties(new String[] { "Locale" }, new Object[] { localeId });
                        set = true;
                    }
                }
                catch (Exception e)
                {
                    if (e is InvalidOperationException ||
                        e is ArgumentNullException ||
                        e is ArgumentException ||
                        e is NotSupportedException ||
                        e is CSC.RalriFenException)
                    {
                        Logger.Write("Exception",
                            "An error occurred using the .NetApi Client in SetUserLocale: {0} trying to set the locale id {1}",
                            0, TraceEventType.Information, "ConnectionManager", e.ToString(), localeId);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            return set;
        }

        public bool Archive(string objectId)
        {
            var ack = false;
            if (_connection.IsConnected && _connection.IsLoggedOn)
            {
                try
                {
                    var obj = _connection.GetObject(objectId);
                    // InService must read back as a boolean true; a null from the getter after a
                    // logged failure, or a non-boolean value, makes the as-cast yield null, and
                    // the object is left untouched with false returned.
                    var inService = obj != null && (GetRalriFenDBObjectProperty(obj, "InService") as bool?) == true;
                    if (obj != null)
                    {
                        if (inService)
                        {
                            var currentPath = (string)GetRalriFenDBObjectProperty(obj, "Path") ?? string.Empty;
                            var date = DateTime.Now;
                            // The last eight characters of the path are replaced by today's local
                            // date as yyyyMMdd, and en-US fixes Gregorian digits whatever the
                            // current culture. Example: a 12-character path "VOL_ABCDEFGH" keeps
                            // "VOL_" and gains eight date digits, whatever the dropped characters
                            // were. A path shorter than eight characters, including the empty one
                            // from a null Path, makes Substring throw ArgumentOutOfRangeException,
                            // which the ArgumentException filter logs before false is returned.
                            currentPath = currentPath.Substring(0, currentPath.Length - 8) +
                                          date.ToString("yyyyMMdd", CultureInfo.GetCultureInfo("en-US"));
                            // The new path must be written successfully before Archive is invoked;
                            // a non-writable or failing Path write skips the archive and returns
                            // false.
                            if (SetRalriFenDBObjectProperty(obj, "Path", currentPath))
                            {
                                obj.InvokeMethod("Archive");
                                ack = true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    if (e is InvalidOperationException ||
                        e is ArgumentNullException ||
                        e is ArgumentException ||
                        e is NotSupportedException ||
                        e is CSC.RalriFenException)
                    {
                        Logger.Write("Exception",
                            "An error occurred using the .NetApi Client in Archiving: {0} trying to archive {1}",
                            0, TraceEventType.Information, "ConnectionManager", e.ToString(), objectId);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            return ack;
        }

        public bool Mount(string objectId, string volumePath)
        {
            var ack = false;
            if (_connection.IsConnected && _connection.IsLoggedOn)
            {
                try
                {
                    // The id is passed as a string here, unlike Acknowledge, which uses an int.
                    var vol = _connection.GetObject(objectId);
                    if(vol == null)
                    {
                        // attempt to create volume. if path is invalid this or set in volume will throw error
                        vol = _connection.CreateObject("CHisArchive", 0, objectId);
                    }
                    // Path is set before InService, and the && chain stops at the first failed
                    // write, so a volume whose path cannot be set is never put in service or
                    // mounted. Both writes go through the helper, which returns false for
                    // non-writable properties rather than throwing.
                    if (vol != null && SetRalriFenDBObjectProperty(vol, "Path", volumePath) &&
                        SetRalriFenDBObjectProperty(vol, "InService", true))
                    {
                        vol.InvokeMethod("Mount");
                        ack = true;
                    }
                }
                catch (Exception e)
                {
                    if (e is InvalidOperationException ||
                        e is ArgumentNullException ||
                        e is ArgumentException ||
                        e is NotSupportedException ||
                        e is CSC.RalriFenException)
                    {
                        Logger.Write("Exception",
                            "An error occurred using the .NetApi Client in Mount: {0} trying to mount {1}",
                            0, TraceEventType.Information, "ConnectionManager", e.ToString(), objectId);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            return ack;
        }

        public bool Dismount(string objectId)
        {
            var ack = false;
            if (_connection.IsConnected && _connection.IsLoggedOn)
            {
                try
                {
                    // Only invokes the server method on an existing object; unlike Mount it
                    // changes neither Path nor InService, and a missing object returns false.
                    var vol = _connection.GetObject(objectId);
                    if (vol != null)
                    {
                        vol.InvokeMethod("dismount");
                        ack = true;
                    }
                }
                catch (Exception e)
                {
                    if (e is InvalidOperationException ||
                        e is ArgumentNullException ||
                        e is ArgumentException ||
                        e is NotSupportedException ||
                        e is CSC.RalriFenException)
                    {
                        Logger.Write("Exception",
                            "An error occurred using the .NetApi Client in Dismount: {0} trying to dismount {1}",
                            0, TraceEventType.Information, "ConnectionManager", e.ToString(), objectId);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            return ack;
        }

        public bool AddEvent(DateTimeOffset time, string message, string tag)
        {
            var ack = false;
            if (_connection.IsConnected && _connection.IsLoggedOn)
            {
                try
                {
                    // Same journal lookup as AddComment; a record is only loaded once an object id
                    // has been resolved.
                    var eventJournal = _connection.GetObject(0).Aggregates["EventJournal"];
                    if (eventJournal != null)
                    {
                        // -1 marks "no object found", so an unknown tag yields false without
                        // writing a record.
                        int objectId = -1;
                        if (String.IsNullOrEmpty(tag))
                        {
                            // A null or empty tag attributes the event to the logged-on user's
                            // object instead of a tagged object.
                            objectId = (int)_connection.UserObjectId;
                        }
                        else
                        {
                            // A non-empty tag is resolved through the server's FindObject; a null
                            // result leaves the -1 marker in place.
                            var result = _connection.Server.FindObject(tag);
                            if (result != null)
                            {
                                objectId = (int)result.Id;
                            }
                        }
                        // The argument array below is positional with thirteen entries whose order
                        // must match LoadRecord, as the slot comments show; the timestamp fills
                        // both Timestamp and OldTimestamp, the event type is always "Action", and
                        // source and sub-source come from the client library's event record enums.
                        if (objectId != -1)
                        {
                            // The network address is the first IPv4 address of the local host, its
                            // four bytes read as a uint in machine byte order, so on a
                            // little-endian machine the first octet lands in the lowest byte. With
                            // no IPv4 address FirstOrDefault gives null, IPAddress.Parse throws
                            // ArgumentNullException, and the method logs and returns false.
                            var arguments = new object[] 
                            { 
                                time, // Timestamp
                                "Action", // EventType
                                objectId, // ObjId
                                (int)CSC.Advanced.EventRecordSources.System, // Source
                                (int)CSC.Advanced.EventRecordSubSources.SourceAlarmsClient, // SubSource
                                0, // ClassId
                                message, // Message
                                _connection.UserName, // User
                                0, // CommandId
                                0, // OldValue
                                time, // OldTimestamp
                                BitConverter.ToUInt32(
                                    IPAddress.Parse(
                                        Dns.GetHostEntry(Dns.GetHostName()).AddressList
                                            .Where(addr => addr.AddressFamily == AddressFamily.InterNetwork)
                                            .Select(addr => addr.ToString()).FirstOrDefault()).GetAddressBytes(), 0), // NetAddr
                                UInt32.MaxValue // NetDevId
                            };

                            // true means only that LoadRecord returned without throwing.
                            eventJournal.InvokeMethod("LoadRecord", arguments);
                            ack = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    if (e is InvalidOperationException ||
                        e is ArgumentNullException ||
                        e is ArgumentException ||
                        e is NotSupportedException ||
                        e is CSC.RalriFenException)
                    {
                        Logger.Write("Exception", "An error occurred using the .NetApi Client in AddEvent: {0}",
                            0, TraceEventType.Information, "ConnectionManager", e.ToString());
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            return ack;
        }

        public bool Connect(CSC.ServerNode serverNode)
        {
            var success = false;
            // Connecting while already connected does nothing and returns false, so false alone
            // does not mean the server could not be reached.
            if (!_connection.IsConnected)
            {
                try
                {
                    _connection.Connect(serverNode);
                    success = true;
                }
                catch (Exception e)
                {
                    // ObjectDisposedException is in this list, so a Connect after Dispose is
                    // logged and returns false instead of being thrown.
                    if (e is ObjectDisposedException ||
                        e is ArgumentNullException ||
                        e is NotSupportedException ||
                        e is CSC.RalriFenException)
                    {
                        Logger.Write("Exception", "An error occurred using the .NetApi Client in Connect: {0}",
                            0, TraceEventType.Information, "ConnectionManager", e.ToString());
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            return success;
        }

        public void Disconnect()
        {
            // Does nothing when not connected and reports no result either way; listed errors are
            // logged and others rethrown.
            if (_connection.IsConnected)
            {
                try
                {
                    _connection.Disconnect();
                }
                catch (Exception e)
                {
                    if (e is ObjectDisposedException ||
                        e is ArgumentNullException ||
                        e is NotSupportedException ||
                        e is CSC.RalriFenException)
                    {
                        Logger.Write("Exception", "An error occurred using the .NetApi Client in Disconnect: {0}",
                            0, TraceEventType.Information, "ConnectionManager", e.ToString());
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        public bool LogOff()
        {
            bool success = false;
            // Both flags must hold; logging off when not connected or not logged on returns false.
            if (_connection.IsConnected)
            {
                if (_connection.IsLoggedOn)
                {
                    try
                    {
                        _connection.LogOff();
                        success = true;
                        Logger.Write(string.Format("User logged off from server"), 0, TraceEventType.Verbose, "ConnectionManager");
                    }
                    catch (Exception e)
                    {
                        // Unlike the other operations this catch has no rethrow: exception types
                        // outside the list are swallowed without logging and false is returned.
                        if (e is InvalidOperationException ||
                            e is NotSupportedException ||
                            e is CSC.RalriFenException)
                        {
                            Logger.Write("Exception", "An error occurred using the .NetApi Client in LogOff: {0}",
                                0, TraceEventType.Information, "ConnectionManager", e.ToString());
                        }
                    }
                }
            }

            return success;
        }

        public bool LogOn(string userName, string password)
        {
            var success = false;
            // Logging on needs a connection and no current session, so a second LogOn returns
            // false and keeps the existing session; log off first to switch users.
            if (_connection.IsConnected && !_connection.IsLoggedOn)
            {
                try
                {
                    _connection.LogOn(userName, password);
                    success = true;
                    // The success message includes the user name but not the password.
                    Logger.Write(String.Format("User {0} logged on to server", userName), 0, TraceEventType.Verbose, "ConnectionManager");
                }
                catch (Exception e)
                {
                    if (e is ArgumentException ||
                        e is InvalidOperationException ||
                        e is NotSupportedException ||
                        e is CSC.RalriFenException)
                    {
                        Logger.Write("Exception", "An error occurred using the .NetApi Client in LogOn: {0}",
                            0, TraceEventType.Information, "ConnectionManager", e.ToString());
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            return success;
        }

        public bool DeleteSummaryRecord(long summaryId)
        {
            var ack = false;
            if (_connection.IsConnected && _connection.IsLoggedOn)
            {
                try
                {
                    // The first CDataTable object that GetObjects returns for "DTAlarmSummary" is
                    // used; if none is returned, First throws InvalidOperationException, which is
                    // logged and yields false, so the null check below only covers a null element.
                    var obj = _connection.GetObjects("CDataTable", "DTAlarmSummary")
                        .First();
                    if (obj != null)
                    {
                        var arguments = new object[] 
                        { summaryId };
                        // The summary id is the single DeleteRecord argument; true only means the
                        // call returned without an exception.
                        obj.InvokeMethod("DeleteRecord", arguments);
                        ack = true;
                    }
                }
                catch (Exception e)
                {
                    if (e is ArgumentException ||
                        e is InvalidOperationException ||
                        e is NotSupportedException ||
                        e is CSC.RalriFenException)
                    {
                        Logger.Write("Exception", "An error occurred using the .NetApi Client in DeleteSummaryRecord: {0}",
                            0, TraceEventType.Information, "ConnectionManager", e.ToString());
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            return ack;
        }

        /// <summary>
        /// Simply does a scope to connect, logon, execute given action and logoff in one call
        /// </summary>
        public static bool ConnectLogonExecuteAndLogoff(Action<RalriFenClientApiConnection> action, CSC.ServerNode serverNode, string userName, string password)
        {
            // success reflects only whether a RalriFenException escaped: it becomes true even when
            // Connect or LogOn returned false and the action never ran.
            var success = false;
            try
            {
                // The using block disposes the connection on every path, including when the action
                // throws.
                using (var connection = new RalriFenClientApiConnection())
                {
                    if (connection.Connect(serverNode))
                    {
                        if (connection.LogOn(userName, password))
                        {
                            // The action runs only after a successful logon; if it throws, LogOff
                            // and Disconnect are skipped and only Dispose runs, and the exception
                            // propagates unless it is a RalriFenException, which is logged at
                            // Error level with the server node and user name.
                            action(connection);
                            connection.LogOff();
                        }
                        // Disconnect runs after any successful Connect, whether or not logon
                        // succeeded.
                        connection.Disconnect();
                    }
                }
                success = true;
            }
            catch (CSC.RalriFenException cse)
            {
                Logger.Write("Exception", "An error occurred using the .NetApi Client {0}.{1}: {2}",
                        0, TraceEventType.Error, "ConnectionManager", serverNode, userName, cse.ToString());
            }
            return success;
        }

        #endregion

        #region Private

        /// <summary>
        /// Sets a ralrifen db object property and return true if success
        /// </summary>
        private bool SetRalriFenDBObjectProperty(CSSimple.DBObject dbObject, string propertyName, object propertyValue)
        {
            var success = false;
            try
            {
                // A property that is not writable returns false without logging or attempting the
                // write; Archive and Mount treat that like a failed write.
                if (dbObject.IsPropertyWritable(propertyName))
                {
                    dbObject.SetProperty(propertyName, propertyValue);
                    success = true;
                }
            }
            catch (Exception e)
            {
                if (e is ArgumentException ||
                e is InvalidOperationException ||
                e is NotSupportedException ||
                e is CSC.RalriFenException)
                {
                    // The log entry names the object, the property and the attempted value through
                    // its ToString.
                    Logger.Write("Exception", "An error occurred using the .NetApi Client in set \"{0}.{1}\" = \"{2}\": {3}",
                        0, TraceEventType.Information, "ConnectionManager", dbObject.Name, propertyName, propertyValue.ToString(), e.ToString());
                }
                else
                {
                    throw;
                }
            }
            return success;
        }

        /// <summary>
        /// Gets a property of the given ralrifen db object
        /// </summary>
        /// <returns>property value or null</returns>
        private object GetRalriFenDBObjectProperty(CSSimple.DBObject dbObject, string propertyName)
        {
            object propertyValue = null;
            try
            {
                // On a listed failure the result stays null, so callers cannot tell a failed read
                // from a property whose value is null.
                propertyValue = dbObject.GetProperty(propertyName);
            }
            catch (Exception e)
            {
                if (e is ArgumentException ||
                e is InvalidOperationException ||
                e is NotSupportedException ||
                e is CSC.RalriFenException)
                {
                    Logger.Write("Exception", "An error occurred using the .NetApi Client in get \"{0}.{1}\" : {2}",
                        0, TraceEventType.Information, "ConnectionManager", dbObject.Name, propertyName, e.ToString());
                }
                else
                {
                    throw;
                }
            }
            return propertyValue;
        }

        #endregion

        #region Member Declarations

        /// <summary>
        /// The one connection shared by every method; its IsConnected and IsLoggedOn flags gate
        /// each operation.
        /// </summary>
        CSSimple.Connection _connection;

        #endregion


        /// <summary>
        /// Disposes the owned connection directly, without calling LogOff or Disconnect first.
        /// </summary>
        public void Dispose()
        {
            _connection.Dispose();
        }
    }

    /// <summary>
    /// Abstract base for IReleasable objects: it records at construction whether the instance is
    /// valid and leaves Release, which returns a task, to derived classes.
    /// </summary>
    public abstract class BaseReleasable : IReleasable
    {
        /// <summary>
        /// Set by the constructor; as a protected field, derived classes can read or change it.
        /// </summary>
        protected bool _isValid;

        public abstract Torleren.Platform.Tasks.ITask Release();

        public BaseReleasable(bool isValid)
        {
            _isValid = isValid;
        }
    }
}
