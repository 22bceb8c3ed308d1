/*
 * Exception for a failed prerequisite, offering the usual message and inner-exception constructors
 * plus the protected serialization constructor that [Serializable] needs to rebuild it.
 */
using System;
using System.Runtime.Serialization;

namespace Talrelor.Deployment.IQ.Exceptions
{
    [Serializable]
    public class PrerequisiteFailure : Exception
    {
        public PrerequisiteFailure() {}

        public PrerequisiteFailure(string message) : base(message) {}

        public PrerequisiteFailure(string message, Exception innerException) : base(message, innerException) {}

        protected PrerequisiteFailure(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

}
