/*
 * Hands out loggers for namespaces, classes and object instances, and keeps them in one tree with
 * a "root" namespace logger at the top. Static loggers (namespace and class) live in one
 * dictionary keyed by full name and guarded by a reader/writer lock; each lookup first tries a
 * read lock and only creates a logger under the write lock. A new logger is linked to its parent
 * outside the lock, by calling the getters again, and only then is StaticLoggerAdded raised.
 * Instance loggers hang under their class logger, and user and debug commands are kept in two
 * dictionaries that are locked on themselves.
 */
namespace Lantedor.Diagnostics.Logging.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Lantedor.Diagnostics.Logging.Targets.Core;

    /// <summary>
    /// The LogManager class is the main component of the logging module.
    /// </summary>
    public class LogManager
    {
        #region Singleton

        /// <summary>
        /// Gets the LogManager singleton.
        /// </summary>
        public static LogManager Instance
        {
            // s_instance is set by its static field initializer, which C# runs before the static
            // constructor body, so the singleton exists before the log targets are loaded.
            get { return LogManager.s_instance; }
        }
        #endregion

        static LogManager()
        {
            try
            {
                // Any exception from loading log targets is swallowed, so that a failed load does
                // not make the type initializer throw and leave LogManager unusable.
                LogTargetLoader.Instance.Load();
            }
            catch (Exception) { }
        }

        #region Events
        /// <summary>
        /// Event raised when a new logger is created.
        /// </summary>
        public event EventHandler<LoggerAddedEventArgs> StaticLoggerAdded;
      
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the LogManager class.
        /// </summary>
        public LogManager()
        {
            // The root logger is stored under the key "root", which is where every parent-name
            // chain ends, so the recursive parent lookups always stop here.
            m_rootLogger = new NamespaceLogger(this, "root", "root");
            m_loggersLock = new ReaderWriterLockSlim();

            m_staticLoggers = new Dictionary<string, StaticLogger>();
            m_staticLoggers.Add("root", m_rootLogger);

            m_userCommands = new Dictionary<string, UserCommandInfo>();
            m_debugCommands = new Dictionary<string, CommandMethodInfo>();
        }

        #endregion

        /// <summary>
        /// Gets or the creates a logger object that represents a namespace.
        /// </summary>
        /// <param name="namespaceName">A namespace or any value that is not a valid class type.</param>
        /// <returns>Returns the requested logger.</returns>
        /// <remarks>
        /// The specified namespace should be in the dotted form of Company.Product.
        /// exemple : Lantedor.Diagnostics.LogManager
        /// </remarks>
        public ILogger GetNamespaceLogger(string namespaceName)
        {
            if (string.IsNullOrEmpty(namespaceName))
            {
                throw new ArgumentException("The value must not be empty or null.", "namespaceName");
            }

            //
            // Lookup for existing logger.
            //
            StaticLogger logger;
            bool isNewLogger = false;
            string parentLoggerName = null;
            // Fast path: most calls find an existing logger under the shared read lock and never
            // take the write lock.
            using (m_loggersLock.ReadLock())
            {
                m_staticLoggers.TryGetValue(namespaceName, out logger);
            }
            if (logger == null)
            {
                //
                // Create and add the new logger in the dictionary with the write lock.
                //
                using (m_loggersLock.WriteLock())
                {
                    // Checked again under the write lock because another thread may have created
                    // the same logger between releasing the read lock and taking this one; in that
                    // case isNewLogger stays false and no duplicate is added or announced.
                    if (!m_staticLoggers.TryGetValue(namespaceName, out logger))
                    {
                        isNewLogger = true;
                        var loggerNameChunks = namespaceName.Split('.');
                        // The short name is the last dotted segment, e.g.
                        // "Lantedor.Diagnostics.Logging" gives "Logging".
                        var shortName = loggerNameChunks[loggerNameChunks.Length - 1];
                        logger = new NamespaceLogger(this, namespaceName, shortName);
                        m_staticLoggers.Add(namespaceName, logger);
                        if (loggerNameChunks.Length > 1)
                        {
                            //
                            // Get Parent logger name.
                            //
                            parentLoggerName = string.Join(".".ToString(),
                                loggerNameChunks, 0, loggerNameChunks.Length - 1);
                        }
                        else
                        {
                            parentLoggerName = "root";
                        }
                    }
                }
            }

            // parentLoggerName is only set when this call created the logger, so an existing
            // logger is never re-attached. The recursive call happens after the write lock scope
            // has ended and creates any missing ancestors the same way, down to "root".
            if (parentLoggerName != null)
            {
                var parentLogger = (NamespaceLogger)GetNamespaceLogger(parentLoggerName);
                parentLogger.AddChildLogger(logger);
            }

            if (isNewLogger)
            {
                // Raised only after the logger is linked to its parent, so handlers see it already
                // in the tree.
                StaticLoggerAdded.RaiseWithExceptionHandling(this, new LoggerAddedEventArgs(logger));
            }

            return logger;
        }

        /// <summary>
        /// Gets or the creates a logger object that represents a Class.
        /// </summary>
        /// <param name="classType">The type of the class represented by the requested Logger.</param>
        /// <returns>Returns the requested logger.</returns>
        public ILogger GetClassLogger(Type classType)
        {
            if (classType == null)
            {
                // A null type throws NullReferenceException naming the parameter, not
                // ArgumentNullException.
                throw new NullReferenceException("classType");
            }

            StaticLogger logger;
            bool isNewLogger = false;
            // The dictionary key comes from ClassLoggerNameAttribute.GetLoggerName, so a class
            // logger and a namespace logger share one name space of keys.
            string loggerName = ClassLoggerNameAttribute.GetLoggerName(classType);

            //
            // Lookup for existing logger.
            //
            using (m_loggersLock.ReadLock())
            {
                m_staticLoggers.TryGetValue(loggerName, out logger);
            }
            if (logger == null)
            {
                //
                // Create and add the new logger in the dictionary with the write lock.
                //
                using (m_loggersLock.WriteLock())
                {
                    if (!m_staticLoggers.TryGetValue(loggerName, out logger))
                    {
                        isNewLogger = true;
                        var loggerNameChunks = loggerName.Split('.');
                        var shortName = loggerNameChunks[loggerNameChunks.Length - 1];
                        logger = new ClassLogger(this, loggerName, shortName, classType);
                        m_staticLoggers.Add(loggerName, logger);
                    }
                }
            }

            // The parent and base links are made only by the call that created the logger, and
            // outside the lock, because they call back into the getters.
            if (isNewLogger)
            {
                // A nested type is placed under the logger of its declaring type, which is created
                // first if needed.
                if (classType.DeclaringType != null)
                {
                    //
                    // Nested class declaration.
                    //
                    var parentLogger = (ClassLogger)GetClassLogger(classType.DeclaringType);
                    parentLogger.AddChildLogger(logger);
                }
                else
                {
                    var lastDotIndex = loggerName.LastIndexOf('.');
                    // For a top-level type the namespace part of the logger name becomes the
                    // parent, e.g. "Lantedor.Cameras.Grabber" gets "Lantedor.Cameras"; a name
                    // without a dot gets "root".
                    var parentLoggerName = lastDotIndex == -1 ? "root" : loggerName.Remove(lastDotIndex, loggerName.Length - lastDotIndex);
                    var parentLogger = (NamespaceLogger)GetNamespaceLogger(parentLoggerName);
                    parentLogger.AddChildLogger(logger);
                }

                // The class logger is also registered as a derived logger of its base class logger
                // when the base type carries LinkDerivedLoggerAttribute or this type carries
                // LinkBaseLoggerAttribute, with inherited attributes counted in both checks.
                if (classType.BaseType != null &&
                    (classType.BaseType.IsDefined(typeof(LinkDerivedLoggerAttribute), true) ||
                    classType.IsDefined(typeof(LinkBaseLoggerAttribute), true)))
                {
                    // Link the base class logger to the current logger as a derived logger.
                    var parentLogger = (ClassLogger)GetClassLogger(classType.BaseType);
                    parentLogger.AddDerivedLogger((ClassLogger)logger);
                }

                StaticLoggerAdded.RaiseWithExceptionHandling(this, new LoggerAddedEventArgs(logger));
            }

            return logger;
        }

        /// <summary>
        /// Creates a logger object that uses the instance name and type as the logger name.
        /// </summary>
        /// <param name="instance">The instance object for which to create the logger.</param>
        /// <returns></returns>
        public IInstanceLogger CreateInstanceLogger(object instance)
        {
            return this.CreateInstanceLogger(instance, null);
        }

        /// <summary>
        /// Creates a logger object that uses the instance friendly name for logging.
        /// If the instance doesn't have a name, a unique number will be used as a mecanism to differenciate it from another logger instance.
        /// </summary>
        /// <param name="instance">The instance object for which to create the logger.</param>
        /// <param name="friendlyName">An optional friendly name to identify the logger instance.</param>
        /// <returns></returns>
        public IInstanceLogger CreateInstanceLogger(object instance, string friendlyName)
        {
            if (instance == null)
            {
                throw new NullReferenceException("instance");
            }

            Type t = instance.GetType();
            // The class logger is fetched or created first; it supplies the instance number and
            // keeps the new instance logger.
            var classLogger = (ClassLogger)GetClassLogger(t);

            string fullName;
            if (string.IsNullOrEmpty(friendlyName))
            {
                // Without a friendly name the number alone is used: a class logger named
                // "Lantedor.Cameras.Grabber" and an id of 3 give "Lantedor.Cameras.Grabber#3".
                friendlyName = classLogger.GetNewInstanceId().ToString();
                fullName = classLogger.FullName + "#" + friendlyName;
            }
            else
            {
                // The number is appended even to a given friendly name, so "Front" with id 3
                // becomes "Front_3" and the full name "Lantedor.Cameras.Grabber#Front_3"; two
                // instances given the same friendly name still get different names.
                friendlyName = friendlyName + "_" + classLogger.GetNewInstanceId();
                fullName = classLogger.FullName + "#" + friendlyName;
            }

            var logger = new InstanceLogger(this, fullName, friendlyName, instance);
            try
            {
                classLogger.AddInstanceLogger(logger);
            }
            catch
            {
                // If registration with the class logger fails, the new logger is disposed before
                // the exception is rethrown, so no unregistered logger is returned.
                logger.Dispose();
                throw;
            }
            return logger;
        }

        /// <summary>
        /// Get the existing instance logger for the given instance.
        /// </summary>
        /// <param name="instance">The instance of the object for which to get the logger.</param>
        /// <returns>Instance logger if such exist otherwise it returns null.</returns>
        public InstanceLogger GetExistingInstanceLogger(object instance)
        {
            if (instance == null)
            {
                throw new NullReferenceException("instance");
            }

            Type t = instance.GetType();
            // This also creates the class logger if none exists yet; only the instance lookup can
            // come back empty.
            var classLogger = (ClassLogger)GetClassLogger(t);
            return classLogger.GetInstanceLogger(instance);
        }

        /// <summary>
        /// Returns a logger with an existing name.
        /// </summary>
        /// <param name="loggerName">A logger name.</param>
        /// <returns>Returns the logger.</returns>
        public StaticLogger GetExistingStaticLogger(string loggerName)
        {
            StaticLogger logger;
            using (m_loggersLock.ReadLock())
            {
                // Returns null when no logger has that name; it never creates one.
                this.m_staticLoggers.TryGetValue(loggerName, out logger);
            }
            return logger;
        }

        /// <summary>
        /// Gets the list of user commands (command to output message in the log).
        /// </summary>
        /// <param name="secureContext">A flag that specifies if the caller code requires access to secured commmands.</param>
        /// <returns>The list of user commands</returns>
        public List<UserCommandInfo> GetUserCommands(bool secureContext)
        {
            // The lock keeps AddUserCommand from changing the dictionary while it is enumerated.
            lock (m_userCommands)
            {
                if (secureContext == true)
                {
                    // A secure caller gets the stored UserCommandInfo objects themselves, in a new
                    // list.
                    return m_userCommands.Values.ToList();
                }
                else
                {
                    //
                    // Return only non-secured commands.
                    //
                    List<UserCommandInfo> commandList = new List<UserCommandInfo>();
                    foreach (var info in m_userCommands.Values)
                    {
                        List<CommandMethodInfo> nonSecuredCommands =
                            info.Methods.Where(item => item.IsSecured == false).ToList();

                        if (nonSecuredCommands.Count > 0)
                        {
                            // A non-secure caller gets new UserCommandInfo objects holding only
                            // the non-secured methods; a command whose methods are all secured is
                            // left out.
                            commandList.Add(new UserCommandInfo(info.Name, nonSecuredCommands));
                        }
                    }

                    return commandList;
                }
            }
        }

        /// <summary>
        /// Gets the list of debug commands (command like Trace(), Debug(), Warning() etc).
        /// </summary>
        /// <param name="secureContext">A flag that specifies if the caller code requires access to secured commands.</param>
        /// <returns>The list of debug commands</returns>
        public List<CommandMethodInfo> GetDebugCommands(bool secureContext)
        {
            lock (m_debugCommands)
            {
                if (secureContext == true)
                {
                    // As with user commands, a secure caller gets every entry and others get only
                    // those with IsSecured false.
                    return m_debugCommands.Values.ToList();
                }
                else
                {
                    //
                    // Return only non-secured commands.
                    //
                    List<CommandMethodInfo> commandList = new List<CommandMethodInfo>();
                    foreach (var info in m_debugCommands.Values)
                    {
                        if (!info.IsSecured)
                        {
                            commandList.Add(info);
                        }
                    }

                    return commandList;
                }
            }
        }

        internal List<StaticLogger> GetExistingStaticLoggersFromRegex(string logicalName, Regex regex)
        {
            List<StaticLogger> loggers = new List<StaticLogger>();

            using (m_loggersLock.ReadLock())
            {
                // Every static logger whose full name matches the regex is collected under the
                // read lock into a new list.
                foreach (string fullname in m_staticLoggers.Keys)
                {
                    if (regex.IsMatch(fullname))
                    {
                        loggers.Add(m_staticLoggers[fullname]);
                    }
                }
            }

            return loggers;
        }

        internal void AddUserCommand(UserCommandInfo info)
        {
            lock (m_userCommands)
            {
                UserCommandInfo existingInfo;
                // A command name seen before keeps its first UserCommandInfo, and the new methods
                // are appended to its method list.
                if (m_userCommands.TryGetValue(info.Name, out existingInfo))
                {
                    existingInfo.Methods.AddRange(info.Methods);
                }
                else
                {
                    m_userCommands.Add(info.Name, info);
                }
            }
        }

        internal void AddDebugCommand(CommandMethodInfo info)
        {
            lock (m_debugCommands)
            {
                // Debug commands are keyed by method name, and the first registration under a name
                // wins; later ones are ignored.
                if (!m_debugCommands.ContainsKey(info.MethodName))
                {
                    m_debugCommands.Add(info.MethodName, info);
                }
            }
        }

        private static readonly LogManager s_instance = new LogManager();
        private readonly NamespaceLogger m_rootLogger; // Root logger
        /// <summary>
        /// Guards m_staticLoggers; the command dictionaries are guarded by locking on the
        /// dictionaries themselves.
        /// </summary>
        private readonly ReaderWriterLockSlim m_loggersLock;
        private readonly Dictionary<string, StaticLogger> m_staticLoggers;
        private readonly Dictionary<string, UserCommandInfo> m_userCommands;
        private readonly Dictionary<string, CommandMethodInfo> m_debugCommands;
    }
}
