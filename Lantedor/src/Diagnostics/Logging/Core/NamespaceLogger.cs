namespace Lantedor.Diagnostics.Logging.Core
{
    /// <summary>
    /// A namespace logger is a type of <see cref="StaticLogger" /> that is used to log namespaces. 
    /// </summary>
    /// <seealso cref="StaticLogger" />
    public class NamespaceLogger : StaticLogger
    {
        internal NamespaceLogger(LogManager logManager, string fullName, string name) 
            : base(logManager, fullName, name)
        {
        }
    }
}
