/*
 * Exception that BinarySerializer raises when serialization or deserialization fails. It has a
 * data-contract surrogate so the exception can itself be serialized. The surrogate keeps only the
 * message and the inner exception, and the inner exception comes back as a RemoteException because
 * ExceptionSurrogate converts it.
 */
namespace Lantedor.Serialization
{
    using System;
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using Reflection;

    [Serializable]
    [SerializerSurrogate(typeof(SerializationFailedExceptionSurrogate))]
    public class SerializationFailedException : Exception
    {
        /// <summary>
        /// The message is fixed, so the actual cause is found only in innerException.
        /// </summary>
        public SerializationFailedException(Exception innerException)
            : base("Serialization failed, check the inner exception.", innerException)
        {
        }

        public SerializationFailedException(string message) : base(message)
        {
        }

        public SerializationFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected SerializationFailedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        [DataContract]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public class SerializationFailedExceptionSurrogate : ExceptionSurrogate
        {
            [SurrogateConstructor]
            public SerializationFailedExceptionSurrogate(SerializationFailedException ex) : base(ex)
            {
            }

            /// <summary>
            /// Does not forward sc. The parameterless base constructor leaves Message and
            /// InnerException unset.
            /// </summary>
            [EditorBrowsable(EditorBrowsableState.Never)]
            public SerializationFailedExceptionSurrogate(SerializationConstructor sc)
            {
            }

            /// <summary>
            /// Rebuilds the exception from the stored message and inner exception. The stack trace
            /// and the concrete inner exception type are not restored.
            /// </summary>
            [SurrogeeBuilder]
            public SerializationFailedException BuildException()
            {
                return new SerializationFailedException(Message, InnerException);
            }
        }
    }
}
