using System;
using System.Runtime.Serialization;

namespace Talrelor.Lib.Database
{
    /// <summary>
    /// Base exception class for MassLynx database exceptions
    /// </summary>
    [global::System.Serializable]
    public class SelralinDbException : ApplicationException
    {
        /// <summary>
        /// Gets or sets additional text about this exception.  This text will usually
        /// help locate or fix the actual error.
        /// </summary>
        /// <value>
        /// The additional text.
        /// </value>
        public string AdditionalText { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinDbException"/> class.
        /// </summary>
        public SelralinDbException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinDbException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public SelralinDbException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinDbException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="additionalText">The additional text.</param>
        public SelralinDbException(string message, string additionalText) : base(message)
        {
            AdditionalText = additionalText;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinDbException"/> class.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        protected SelralinDbException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            if (info != null)
            {
                AdditionalText = info.GetString("AdditionalText");
            }
        }

        /// <summary>
        /// When overridden in a derived class, sets the <see cref="T:System.Runtime.Serialization.SerializationInfo"/> with information about the exception.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            if (info != null)
            {
                info.AddValue("AdditionalText", AdditionalText);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinDbException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. If the innerException parameter is not null, the current exception is raised in a catch block that handles the inner exception.</param>
        public SelralinDbException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinDbException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="additionalText">The additional text.</param>
        /// <param name="innerException">The inner exception.</param>
        public SelralinDbException(string message, string additionalText, Exception innerException) : base(message, innerException)
        {
            AdditionalText = additionalText;
        }
    }

    /// <summary>
    /// Command Canceled Exception
    /// </summary>
    [global::System.Serializable]
    public class SelralinCommandCanceledException : SelralinDbException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinCommandCanceledException"/> class.
        /// </summary>
        public SelralinCommandCanceledException()
            : base()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinCommandCanceledException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public SelralinCommandCanceledException(string message)
            : base(message)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinCommandCanceledException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="additionalText">The additional text.</param>
        public SelralinCommandCanceledException(string message, string additionalText)
            : base(message)
        {
            AdditionalText = additionalText;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinCommandCanceledException"/> class.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        protected SelralinCommandCanceledException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinCommandCanceledException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public SelralinCommandCanceledException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinCommandCanceledException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="additionalText">The additional text.</param>
        /// <param name="innerException">The inner exception.</param>
        public SelralinCommandCanceledException(string message, string additionalText, Exception innerException)
            : base(message, innerException)
        {
            AdditionalText = additionalText;
        }
    }

    /// <summary>
    /// Concurrency (data modified by another user) Exception
    /// </summary>
    [global::System.Serializable]
    public class SelralinConcurrencyException : SelralinDbException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinConcurrencyException"/> class.
        /// </summary>
        public SelralinConcurrencyException()
            : base()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinConcurrencyException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public SelralinConcurrencyException(string message)
            : base(message)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinConcurrencyException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="additionalText">The additional text.</param>
        public SelralinConcurrencyException(string message, string additionalText)
            : base(message)
        {
            AdditionalText = additionalText;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinConcurrencyException"/> class.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        protected SelralinConcurrencyException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinConcurrencyException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public SelralinConcurrencyException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinConcurrencyException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="additionalText">The additional text.</param>
        /// <param name="innerException">The inner exception.</param>
        public SelralinConcurrencyException(string message, string additionalText, Exception innerException)
            : base(message, innerException)
        {
            AdditionalText = additionalText;
        }
    }

    /// <summary>
    /// Database duplicate savepoint Exception
    /// </summary>
    [global::System.Serializable]
    public class SelralinDbDuplicateSavepoint : SelralinDbException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinDbDuplicateSavepoint"/> class.
        /// </summary>
        public SelralinDbDuplicateSavepoint()
            : base()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinDbDuplicateSavepoint"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public SelralinDbDuplicateSavepoint(string message)
            : base(message)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinDbDuplicateSavepoint"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="additionalText">The additional text.</param>
        public SelralinDbDuplicateSavepoint(string message, string additionalText)
            : base(message)
        {
            AdditionalText = additionalText;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinDbDuplicateSavepoint"/> class.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        protected SelralinDbDuplicateSavepoint(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinDbDuplicateSavepoint"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public SelralinDbDuplicateSavepoint(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinDbDuplicateSavepoint"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="additionalText">The additional text.</param>
        /// <param name="innerException">The inner exception.</param>
        public SelralinDbDuplicateSavepoint(string message, string additionalText, Exception innerException)
            : base(message, innerException)
        {
            AdditionalText = additionalText;
        }
    }

    /// <summary>
    /// Database invalid operation Exception
    /// </summary>
	[global::System.Serializable]
    public class SelralinDbInvalidOperationException : SelralinDbException
	{
        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinDbInvalidOperationException"/> class.
        /// </summary>
        public SelralinDbInvalidOperationException()
            : base()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinDbInvalidOperationException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public SelralinDbInvalidOperationException(string message)
            : base(message)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinDbInvalidOperationException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="additionalText">The additional text.</param>
        public SelralinDbInvalidOperationException(string message, string additionalText)
            : base(message)
        {
            AdditionalText = additionalText;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinDbInvalidOperationException"/> class.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        protected SelralinDbInvalidOperationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinDbInvalidOperationException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public SelralinDbInvalidOperationException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinDbInvalidOperationException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="additionalText">The additional text.</param>
        /// <param name="innerException">The inner exception.</param>
        public SelralinDbInvalidOperationException(string message, string additionalText, Exception innerException)
            : base(message, innerException)
        {
            AdditionalText = additionalText;
        }
    }

    /// <summary>
    /// Database InUse (being used by another user/thread) Exception 
    /// </summary>
    [global::System.Serializable]
    public class SelralinInUseException : SelralinDbException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinInUseException"/> class.
        /// </summary>
        public SelralinInUseException()
            : base()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinInUseException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public SelralinInUseException(string message)
            : base(message)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinInUseException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="additionalText">The additional text.</param>
        public SelralinInUseException(string message, string additionalText)
            : base(message)
        {
            AdditionalText = additionalText;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinInUseException"/> class.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        protected SelralinInUseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinInUseException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public SelralinInUseException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinInUseException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="additionalText">The additional text.</param>
        /// <param name="innerException">The inner exception.</param>
        public SelralinInUseException(string message, string additionalText, Exception innerException)
            : base(message, innerException)
        {
            AdditionalText = additionalText;
        }
    }

    /// <summary>
    /// Database not found Exception
    /// </summary>
    [global::System.Serializable]
    public class SelralinNotFoundException : SelralinDbException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinNotFoundException"/> class.
        /// </summary>
        public SelralinNotFoundException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinNotFoundException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public SelralinNotFoundException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinNotFoundException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="additionalText">The additional text.</param>
        public SelralinNotFoundException(string message, string additionalText) : base(message)
        {
            AdditionalText = additionalText;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinNotFoundException"/> class.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        protected SelralinNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinNotFoundException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public SelralinNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinNotFoundException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="additionalText">The additional text.</param>
        /// <param name="innerException">The inner exception.</param>
        public SelralinNotFoundException(string message, string additionalText, Exception innerException)
            : base(message, innerException)
        {
            AdditionalText = additionalText;
        }
    }

    /// <summary>
    /// NullArgument Exception
    /// </summary>
    [global::System.Serializable]
    public class SelralinNullArgumentException : SelralinDbException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinNullArgumentException"/> class.
        /// </summary>
        public SelralinNullArgumentException() : base() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinNullArgumentException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public SelralinNullArgumentException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinNullArgumentException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="additionalText">The additional text.</param>
        public SelralinNullArgumentException(string message, string additionalText) : base(message)
        {
            AdditionalText = additionalText;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinNullArgumentException"/> class.
        /// </summary>
        /// <param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext"/> that contains contextual information about the source or destination.</param>
        protected SelralinNullArgumentException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinNullArgumentException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public SelralinNullArgumentException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SelralinNullArgumentException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="additionalText">The additional text.</param>
        /// <param name="innerException">The inner exception.</param>
        public SelralinNullArgumentException(string message, string additionalText, Exception innerException)
            : base(message, innerException)
        {
            AdditionalText = additionalText;
        }
    }
}
