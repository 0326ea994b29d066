/*
 * Exception with no members of its own beyond a default constructor and the serialization
 * constructor, which restores its state from SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

namespace CrtImplementationDetails
{
    [System.Serializable]
    internal class OpenMPWithMultipleAppdomainsException : Exception
    {
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public OpenMPWithMultipleAppdomainsException()
        {
        }
    }
}
