/*
 * Stands in for an exception of any type after it has crossed a serialization boundary. It keeps
 * the message, the stack trace text and a TypeDefinition of the original type, and it turns the
 * inner exception chain into RemoteException instances too. ToRemoteException is the entry point
 * for wrapping. The nested surrogate, named by SerializerSurrogate, holds the data for
 * serialization, and its BuildException turns that data back into a RemoteException.
 */
namespace Lantedor.Serialization
{
    using System;
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using Diagnostics;
    using Lantedor.Reflection;

    [Serializable]
    [SerializerSurrogate(typeof(RemoteExceptionSurrogate))]
    public class RemoteException : RethrowableException
    {
        public TypeDefinition OriginalExceptionType { get; private set; }

        /// <summary>
        /// Recurses through ToRemoteException for the inner exception, so a chain A -&gt; B becomes
        /// RemoteException(A) -&gt; RemoteException(B). The original stack trace is passed along as
        /// text.
        /// </summary>
        protected RemoteException(Exception originalException)
            : base(originalException.Message, ToRemoteException(originalException.InnerException), originalException.StackTrace)
        {
            OriginalExceptionType = originalException.GetType();
        }

        protected RemoteException(string message, Exception innerException, string remoteStackTrace, TypeDefinition originalExceptionType)
            : base(message, innerException, remoteStackTrace)
        {
            OriginalExceptionType = originalExceptionType;
        }

        /// <summary>
        /// Used by runtime serialization for this [Serializable] type.
        /// </summary>
        protected RemoteException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// The copy passes null for the remote stack trace. It keeps the message, the inner
        /// exception and the original type, but not the trace.
        /// </summary>
        protected override RethrowableException Clone()
        {
            return new RemoteException(Message, InnerException, null, OriginalExceptionType);
        }

        public static RemoteException ToRemoteException(Exception originalException)
        {
            // Null maps to null. An existing RemoteException is returned as the same instance
            // instead of being wrapped twice.
            if (originalException == null)
            {
                return null;
            }
            var remoteException = originalException as RemoteException;
            if (remoteException != null)
            {
                return remoteException;
            }
            return new RemoteException(originalException);
        }

        /// <summary>
        /// Data-contract form of RemoteException. The inherited members supply Message,
        /// InnerException and RemoteStackTrace, and this class adds the original type.
        /// </summary>
        [DataContract]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public class RemoteExceptionSurrogate : RethrowableExceptionSurrogate
        {
            [DataMember]
            public TypeDefinition OriginalExceptionType { get; set; }

            /// <summary>
            /// Marked as the constructor that captures a live RemoteException into the surrogate.
            /// </summary>
            [SurrogateConstructor]
            public RemoteExceptionSurrogate(RemoteException ex)
                : base(ex)
            {
                OriginalExceptionType = ex.OriginalExceptionType;
            }

            /// <summary>
            /// Constructor that takes a SerializationConstructor token, for creating a surrogate
            /// without an exception at hand.
            /// </summary>
            [EditorBrowsable(EditorBrowsableState.Never)]
            public RemoteExceptionSurrogate(SerializationConstructor sc)
                : base(sc)
            {
            }

            /// <summary>
            /// Marked as the builder that turns the surrogate data back into a RemoteException,
            /// carrying the stored stack trace over.
            /// </summary>
            [SurrogeeBuilder]
            public RemoteException BuildException()
            {
                return new RemoteException(Message, InnerException, RemoteStackTrace, OriginalExceptionType);
            }
        }
    }
}
