/*
 * Declares four serializable exception types deriving from ApplicationException that carry no data
 * beyond what the base exception stores, so callers can only tell them apart by type in catch
 * clauses. Each offers the empty, message, serialization and message-plus-inner-exception
 * constructors, and each of these passes straight to the base class.
 */
using System;

namespace Talrelor.Lib
{
    [Serializable]
    public class CorInvalidTimeZoneException : ApplicationException
    {
        public CorInvalidTimeZoneException() { }
        public CorInvalidTimeZoneException(string message) : base(message) { }
        /// <summary>
        /// Deserialization constructor; since no fields are added, the base class restores all
        /// state from info.
        /// </summary>
        public CorInvalidTimeZoneException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
        public CorInvalidTimeZoneException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Same shape as the previous type; catch it by type to separate this failure from the others.
    /// </summary>
    [Serializable]
    public class CorDescriptorNameNotFound : ApplicationException
    {
        public CorDescriptorNameNotFound() { }
        public CorDescriptorNameNotFound(string message) : base(message) { }
        public CorDescriptorNameNotFound(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
        public CorDescriptorNameNotFound(string message, Exception innerException) : base(message, innerException) { }
    }

    [Serializable]
    public class CorIncompatibleResourceException : ApplicationException
    {
        public CorIncompatibleResourceException() { }
        public CorIncompatibleResourceException(string message) : base(message) { }
        /// <summary>
        /// As with the other serialization constructors, deserializing this [Serializable]
        /// exception needs this constructor.
        /// </summary>
        public CorIncompatibleResourceException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
        public CorIncompatibleResourceException(string message, Exception innerException) : base(message, innerException) { }
    }

    [Serializable]
    public class CorResAssemblyNotFoundException : ApplicationException
    {
        public CorResAssemblyNotFoundException() { }
        public CorResAssemblyNotFoundException(string message) : base(message) { }
        public CorResAssemblyNotFoundException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
        public CorResAssemblyNotFoundException(string message, Exception innerException) : base(message, innerException) { }
    }
}
