using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;


namespace Lantedor
{
    /// <summary>
    /// Represents async error.
    /// </summary>
    /// <remarks>Acts a strongly typed wrapper for exception raised asynchronously.</remarks>
    [Serializable]
    public class AsyncException : RethrowableException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncException"/> class.
        /// </summary>
        public AsyncException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public AsyncException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncException"/> class.
        /// </summary>
        /// <param name="innerException">The inner exception.</param>
        public AsyncException(Exception innerException)
            : base("Asynchronous exception occured, check the inner exception.", innerException) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public AsyncException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncException"/> class.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        protected AsyncException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Clones this object instance.
        /// </summary>
        /// <returns></returns>
        protected override RethrowableException Clone()
        {
            return new AsyncException(Message, InnerException);
        }

        /// <summary>
        /// Throws the specified exception in synchronous thread and rethrow the exception.
        /// </summary>
        /// <param name="ex">The exception to rethrow</param>
        public static void Throw(Exception ex)
        {
            IRethrowable rex = ex as IRethrowable;
            if (rex != null) rex.Rethrow();
            throw new AsyncException(ex);
        }
    }
}
