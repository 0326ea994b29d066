/*
 * Empty exception type; the protected constructor lets the [Serializable] type be rebuilt from
 * serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace CrtImplementationDetails
{
    [Serializable]
    internal class OpenMPWithMultipleAppdomainsException : Exception
    {
        public OpenMPWithMultipleAppdomainsException()
        {
        }

        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
