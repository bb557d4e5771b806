/*
 * Entry point of the library's code into the logging: class and instance loggers of the
 * process-wide LogManager, and a logger that traces nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.Diagnostics.Logging.Core;

namespace Lantedor.Diagnostics.Logging
{
    public static class GlobalLogManager
    {
        private static readonly Lazy<ILogger> s_nullLogger = new Lazy<ILogger>(() => new NullLoggerImpl(LogManager.Instance));

        public static ILogger NullLogger
        {
            get { return s_nullLogger.Value; }
        }

        public static ILogger GetClassLogger(Type classType)
        {
            return LogManager.Instance.GetClassLogger(classType);
        }

        public static ILogger GetNamespaceLogger(string namespaceName)
        {
            return LogManager.Instance.GetNamespaceLogger(namespaceName);
        }

        public static IInstanceLogger CreateInstanceLogger(object instance)
        {
            return LogManager.Instance.CreateInstanceLogger(instance);
        }

        public static IInstanceLogger CreateInstanceLogger(object instance, string friendlyName)
        {
            return LogManager.Instance.CreateInstanceLogger(instance, friendlyName);
        }

        /// <summary>
        /// A logger outside the logger tree: no listener ever reaches it.
        /// </summary>
        private sealed class NullLoggerImpl : Logger
        {
            public NullLoggerImpl(LogManager logManager)
                : base(logManager, "null", "null", new HandlerLock(false))
            {
            }

            protected override IEnumerable<Logger> GetSubLoggers()
            {
                return Enumerable.Empty<Logger>();
            }
        }
    }

    /// <summary>
    /// Gives a class logger another name than the class's full name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, Inherited = false)]
    public sealed class ClassLoggerNameAttribute : Attribute
    {
        public string Name { get; private set; }

        public ClassLoggerNameAttribute(string name)
        {
            Name = name;
        }

        public static string GetLoggerName(Type classType)
        {
            var attribute = (ClassLoggerNameAttribute)GetCustomAttribute(classType, typeof(ClassLoggerNameAttribute), false);
            if (attribute != null && !string.IsNullOrEmpty(attribute.Name))
            {
                return attribute.Name;
            }

            var type = classType.IsGenericType && !classType.IsGenericTypeDefinition ? classType.GetGenericTypeDefinition() : classType;
            return (type.FullName ?? type.Name).Replace('+', '.');
        }
    }

    /// <summary>
    /// On a base class: the loggers of its derived classes are linked under its logger.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class LinkDerivedLoggerAttribute : Attribute
    {
    }

    /// <summary>
    /// On a derived class: its logger is linked under the logger of its base class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class LinkBaseLoggerAttribute : Attribute
    {
    }
}
