using System;
using System.Runtime.Serialization;

namespace Lantedor.Concurrency
{
    /// <summary>
    /// Represents an error that occurs when a callflow is aborted.
    /// </summary>
    [Serializable]
    public class CallFlowAbortException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CallFlowAbortException"/> class.
        /// </summary>
        public CallFlowAbortException() : base("The call flow has been aborted.")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CallFlowAbortException"/> class with serialized data.
        /// </summary>
        /// <param name="info">The SerializationInfo that holds the serialized object data about the exception.</param>
        /// <param name="context">The StreamingContext that contains contextual information about the source or destination.</param>
        protected CallFlowAbortException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
