/*
 * An exception that can be thrown again on another thread: Rethrow throws a copy made by the
 * subclass (Clone), so the original keeps its own stack. CloneOrWrap gives such a copy, or wraps
 * any other exception in an AsyncException. The remote stack trace is the stack of the side the
 * exception came from, when it crossed a serialization boundary.
 */
using System;
using System.Runtime.Serialization;
using Lantedor.Serialization;

namespace Lantedor
{
    public interface IRethrowable
    {
        void Rethrow();
    }

    [Serializable]
    public abstract class RethrowableException : Exception, IRethrowable
    {
        private const string RemoteStackTraceKey = "RethrowableException.RemoteStackTrace";

        protected RethrowableException()
        {
        }

        protected RethrowableException(string message)
            : base(message)
        {
        }

        protected RethrowableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected RethrowableException(string message, Exception innerException, string remoteStackTrace)
            : base(message, innerException)
        {
            RemoteStackTrace = remoteStackTrace;
        }

        protected RethrowableException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            RemoteStackTrace = info.GetString(RemoteStackTraceKey);
        }

        public string RemoteStackTrace { get; private set; }

        public override string StackTrace
        {
            get
            {
                return string.IsNullOrEmpty(RemoteStackTrace)
                    ? base.StackTrace
                    : RemoteStackTrace + Environment.NewLine + "--- End of remote stack trace ---" + Environment.NewLine + base.StackTrace;
            }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(RemoteStackTraceKey, RemoteStackTrace);
        }

        protected abstract RethrowableException Clone();

        public void Rethrow()
        {
            throw Clone();
        }

        public static Exception CloneOrWrap(Exception exception)
        {
            var rethrowable = exception as RethrowableException;
            return rethrowable != null ? rethrowable.Clone() : new AsyncException(exception);
        }

        [DataContract]
        public abstract class RethrowableExceptionSurrogate : ExceptionSurrogate
        {
            [DataMember]
            public string RemoteStackTrace { get; set; }

            protected RethrowableExceptionSurrogate(RethrowableException ex)
                : base(ex)
            {
                RemoteStackTrace = ex.StackTrace;
            }

            protected RethrowableExceptionSurrogate(SerializationConstructor sc)
            {
            }
        }
    }
}
