using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Lantedor.Diagnostics.Logging.Core
{
    /// <summary>
    /// Base class for loggers that host child loggers.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly",
        Justification = "Collection and log devices are user defined; therefore this comment does not apply.")]
    public abstract class StaticLogger : Logger
    {
        private readonly object m_lock = new object();
        private List<Logger> m_childLoggers;

        /// <summary>
        /// Gets the child loggers.
        /// </summary>
        /// <value>
        /// The child loggers.
        /// </value>
        public List<Logger> ChildLoggers 
        { 
            get
            {
                lock (m_lock)
                {
                    EnsureChildLoggerCreated();
                    return new List<Logger>(m_childLoggers);
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StaticLogger" /> class.
        /// </summary>
        /// <param name="logManager">The <see cref="LogManager" /> instance used to route
        /// the logger.</param>
        /// <param name="fullName">Full name of the logger.</param>
        /// <param name="name">Name of the logger.</param>
        protected StaticLogger(LogManager logManager, string fullName, string name)
            : base(logManager, fullName, name, new HandlerLock(false))
        {
        }

        /// <summary>
        /// Gets the child loggers.
        /// </summary>
        /// <returns>Returns an empty list for a leaf logger.</returns>
        protected override IEnumerable<Logger> GetSubLoggers()
        {
            return ChildLoggers;
        }

        internal void AddChildLogger(Logger logger)
        {
            using (HandlersLock.ReadLock())
            {
                lock (m_lock)
                {
                    EnsureChildLoggerCreated();
                    m_childLoggers.Add(logger);
                }
                SetParentLogger(logger);
            }
        }

        /// <summary>
        /// Make sure the m_childLoggers is always initialized before being used.
        /// </summary>
        private void EnsureChildLoggerCreated() 
        {
            if (m_childLoggers == null) 
            { 
                m_childLoggers = new List<Logger>(); 
            } 
        }

        /// <summary>
        ///  Nothing more to dispose.
        /// </summary>
        protected override void OnDispose()
        {
            //We don't need to dispose anything in the StaticLogger. We need to keep
            //the base classes (ClassLogger and NamespaceLogger) from disposing anything when calling Dispose.
        }
    }
}
