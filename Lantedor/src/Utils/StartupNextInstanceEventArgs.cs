/*
 * Types for a single-instance application. The event data is carried to the running instance when
 * the application is launched again, and the exception signals that a new launch could not connect
 * to the running instance. Both are plain data holders with no behaviour of their own.
 */
using System;
using System.ServiceModel;

namespace Lantedor.Utils
{
    /// <summary>
    /// Start up's next instance argument class that will contains data about the newly starting application
    /// </summary>
    public class StartupNextInstanceEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the StartupNextInstanceEventArgs class.
        /// </summary>
        /// <param name="bringToForeground"> Flag indicating whether application starting up must looking stealing focus</param>
        /// <param name="commandLine"> Argument line provided to the new instance of this application</param>
        public StartupNextInstanceEventArgs(bool bringToForeground, string commandLine)
        {
            BringToForeground = bringToForeground;
            CommandLine = commandLine;
        }

        /// <summary>
        /// Private setters fix both values once the constructor has run.
        /// </summary>
        public bool BringToForeground { get; private set; }
        /// <summary>
        /// Stored exactly as given, so it may be null or empty.
        /// </summary>
        public string CommandLine { get; private set; }
    }

    /// <summary>
    /// Exception having to do with a single instance applciation
    /// </summary>
    [Serializable]
    public class CannotStartSingleInstanceException : Exception
    {
        /// <summary>
        /// Supplies a default message. The class is marked serializable and has a protected
        /// deserialization constructor so it can cross serialization boundaries; it adds no fields,
        /// so the base class restores all state.
        /// </summary>
        public CannotStartSingleInstanceException()
            : base("Cannot connect to the original single-instance application")
        {
        }

        /// <summary>
        /// Initializes a new instance of the CannotStartSingleInstanceException class.
        /// </summary>
        /// <param name="message">Diagnostic message indicating the cause of this exception</param>
        public CannotStartSingleInstanceException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the CannotStartSingleInstanceException class.
        /// </summary>
        /// <param name="info">A System.Runtime.Serialization.SerializationInfo containing contextual information about the source or destination.</param>
        /// <param name="context">An object that describes the source or destination of the serialized stream specified by info.</param>
        protected CannotStartSingleInstanceException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Keeps the underlying cause as InnerException.
        /// </summary>
        public CannotStartSingleInstanceException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
