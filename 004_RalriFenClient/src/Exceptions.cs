using System;
using RalriFen.Client.Advanced;

namespace RalriFen.Client
{
    /// <summary>
    /// The base of the exceptions the library throws and the server sends back by name. A server
    /// exception is built from its message, then reads what else the server sent after it.
    /// </summary>
    public class RalriFenException : Exception
    {
        public RalriFenException() { }

        public RalriFenException(string message) : base(message) { }

        public RalriFenException(string message, Exception innerException) : base(message, innerException) { }

        internal virtual void InitProperties(ScxComReader reader) { }
    }

    /// <summary>The link to the server failed or the server's reply could not be understood.</summary>
    public class CommunicationsException : RalriFenException
    {
        public CommunicationsException(string message) : base(message) { }

        public CommunicationsException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>No object with the id exists.</summary>
    public class InvalidObjectException : RalriFenException
    {
        public InvalidObjectException(string message) : base(message) { }

        public InvalidObjectException(string message, ObjectId objectId) : base(message)
        {
            ObjectId = objectId;
        }

        public ObjectId ObjectId { get; private set; }

        internal override void InitProperties(ScxComReader reader)
        {
            ObjectId = (ObjectId)reader.ReadInt32();
        }
    }

    /// <summary>The server refused to send the updates asked for.</summary>
    public class AdviseException : RalriFenException
    {
        public AdviseException(string message) : base(message) { }
    }

    /// <summary>No area of interest with the id exists.</summary>
    public class InvalidAreaException : RalriFenException
    {
        public InvalidAreaException(string message) : base(message) { }

        public InvalidAreaException(string message, AreaOfInterestId areaId) : base(message)
        {
            AreaId = areaId;
        }

        public AreaOfInterestId AreaId { get; private set; }

        internal override void InitProperties(ScxComReader reader)
        {
            AreaId = (AreaOfInterestId)reader.ReadInt32();
        }
    }

    /// <summary>An aggregate of an object was used in a way its state does not allow.</summary>
    public class AggregateException : RalriFenException
    {
        public AggregateException(string message) : base(message) { }

        public AggregateException(string message, ObjectId objectId, string objectName, string aggregateName) : base(message)
        {
            ObjectId = objectId;
            ObjectName = objectName;
            AggregateName = aggregateName;
        }

        public ObjectId ObjectId { get; private set; }

        public string ObjectName { get; private set; }

        public string AggregateName { get; private set; }
    }
}

namespace RalriFen.Client.Advanced
{
    /// <summary>The request needs a secure session.</summary>
    public class SecureSessionRequiredException : RalriFenException
    {
        public SecureSessionRequiredException(string message) : base(message) { }
    }

    /// <summary>The object the request names does not exist.</summary>
    public class ObjectNotFoundException : RalriFenException
    {
        public ObjectNotFoundException(string message) : base(message) { }
    }

    /// <summary>The property cannot be set.</summary>
    public class PropertyNotSettableException : RalriFenException
    {
        public PropertyNotSettableException(string message) : base(message) { }
    }

    /// <summary>The method does not exist on the object.</summary>
    public class MethodNotFoundException : RalriFenException
    {
        public MethodNotFoundException(string message) : base(message) { }
    }

    /// <summary>The user name or the password is wrong.</summary>
    public class InvalidPasswordException : RalriFenException
    {
        public InvalidPasswordException(string message) : base(message) { }
    }
}
