/*
 * The logger of a class. Under it hang the loggers of its nested classes (child loggers), of the
 * classes derived from it when linked (derived loggers) and of its live instances. Its debug
 * methods are the static methods of the class marked [DebugMethod]; methods also marked
 * [UserCommand] are registered with the LogManager as user commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Lantedor.Diagnostics.Logging.Core
{
    public class ClassLogger : StaticLogger, IDebuggableLogger
    {
        private readonly object m_lock = new object();
        private readonly List<Logger> m_derivedLoggers = new List<Logger>();
        private readonly Dictionary<WeakKey, InstanceLoggerReference> m_instanceLoggers = new Dictionary<WeakKey, InstanceLoggerReference>();
        private int m_lastInstanceId;

        public Type ClassType { get; private set; }

        public ClassLogger BaseLogger { get; private set; }

        public List<Logger> DerivedLoggers
        {
            get
            {
                lock (m_lock)
                {
                    return new List<Logger>(m_derivedLoggers);
                }
            }
        }

        public List<InstanceLogger> InstanceLoggers
        {
            get
            {
                lock (m_lock)
                {
                    return m_instanceLoggers.Values.Select(reference => reference.Logger).Where(logger => logger != null).ToList();
                }
            }
        }

        internal ClassLogger(LogManager logManager, string fullName, string name, Type classType)
            : base(logManager, fullName, name)
        {
            ClassType = classType;
            RegisterCommands(logManager, classType, fullName);
        }

        public int GetNewInstanceId()
        {
            return Interlocked.Increment(ref m_lastInstanceId);
        }

        internal void AddInstanceLogger(InstanceLogger logger)
        {
            using (HandlersLock.ReadLock())
            {
                lock (m_lock)
                {
                    foreach (var dead in m_instanceLoggers.Where(pair => !pair.Value.IsAlive || !pair.Key.IsAlive).Select(pair => pair.Key).ToList())
                    {
                        m_instanceLoggers.Remove(dead);
                    }

                    var key = new WeakKey(logger.Instance);
                    m_instanceLoggers[key] = new InstanceLoggerReference(key, logger);
                }

                SetParentLogger(logger);
            }
        }

        internal void RemoveInstanceLogger(InstanceLogger logger)
        {
            lock (m_lock)
            {
                foreach (var key in m_instanceLoggers.Where(pair => pair.Value.Logger == logger || pair.Value.Logger == null).Select(pair => pair.Key).ToList())
                {
                    m_instanceLoggers.Remove(key);
                }
            }
        }

        public InstanceLogger GetInstanceLogger(object instance)
        {
            lock (m_lock)
            {
                InstanceLoggerReference reference;
                return m_instanceLoggers.TryGetValue(new WeakKey(instance), out reference) ? reference.Logger : null;
            }
        }

        public InstanceLogger GetInstanceLogger(string loggerName)
        {
            lock (m_lock)
            {
                var reference = m_instanceLoggers.Values.FirstOrDefault(item => item.IsAlive && item.LoggerName == loggerName);
                return reference != null ? reference.Logger : null;
            }
        }

        internal void AddDerivedLogger(ClassLogger logger)
        {
            using (HandlersLock.ReadLock())
            {
                lock (m_lock)
                {
                    m_derivedLoggers.Add(logger);
                }

                logger.BaseLogger = this;
                SetParentLogger(logger);
            }
        }

        protected override IEnumerable<Logger> GetSubLoggers()
        {
            var subLoggers = new List<Logger>(ChildLoggers);
            subLoggers.AddRange(DerivedLoggers);
            subLoggers.AddRange(InstanceLoggers);
            return subLoggers;
        }

        public List<CommandMethodInfo> GetDebugMethods(bool secureContext, string loggerName)
        {
            return CommandMethodInfo.GetDebugMethods(ClassType, BindingFlags.Static, secureContext, loggerName);
        }

        public string InvokeDebugMethod(string debugMethodName, params object[] args)
        {
            return InvokeDebugMethod(debugMethodName, false, args);
        }

        public string InvokeDebugMethod(string debugMethodName, bool secureContext, params object[] args)
        {
            return CommandMethodInfo.Invoke(ClassType, null, BindingFlags.Static, debugMethodName, secureContext, args);
        }

        private static void RegisterCommands(LogManager logManager, Type classType, string loggerName)
        {
            foreach (var method in CommandMethodInfo.GetDebugMethods(classType, BindingFlags.Static | BindingFlags.Instance, true, loggerName))
            {
                var userCommand = (UserCommandAttribute)Attribute.GetCustomAttribute(method.Method, typeof(UserCommandAttribute));
                if (userCommand != null)
                {
                    logManager.AddUserCommand(new UserCommandInfo(userCommand.Category, new List<CommandMethodInfo> { method }));
                }
                else if (method.Method.IsStatic)
                {
                    logManager.AddDebugCommand(method);
                }
            }
        }
    }
}
