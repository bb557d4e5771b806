namespace Lantedor.Diagnostics.Logging.Core
{
    public class LoggerConstants
    {
        /// <summary>
        /// Root name for all namespace style logical names.
        /// </summary>
        public const string RootLoggerName = "root";

        /// <summary>
        /// Namespace separator ('.')
        /// </summary>
        public const char NamespaceSeparator = '.';

        /// <summary>
        /// Instance logger separator is used to create instance loggers when a logical logger name is attached to an instance. ('#')
        /// </summary>
        public const char InstanceSeparator = '#';

        /// <summary>
        /// Inheritance marker used to separate inheritance style levels ('&gt;')
        /// </summary>
        public const char InheritanceSeparator = '>';

        /// <summary>
        /// Reverse inheritance marker used to separate inheritance style levels ('&lt;')
        /// </summary>
        public const char ReverseInheritanceSeparator = '<';

        /// <summary>
        /// Block character for partial blocking ('|')
        /// </summary>
        public const char GenericSeparator = '|';

        /// <summary>
        /// Wild card token ('*')
        /// </summary>
        public const char WildCardToken = '*';
    }
}
