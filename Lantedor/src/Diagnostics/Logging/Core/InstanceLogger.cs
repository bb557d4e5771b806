/*
 * The logger of one object instance; it hangs under its class logger and keeps a weak reference
 * to the instance. Its debug methods are the instance methods of the class marked [DebugMethod].
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lantedor.Diagnostics.Logging.Core
{
    public class InstanceLogger : Logger, IInstanceLogger, IDebuggableLogger
    {
        private readonly WeakReference m_instance;

        public object Instance
        {
            get { return m_instance.Target; }
        }

        internal InstanceLogger(LogManager logManager, string fullName, string name, object instance)
            : base(logManager, fullName, name, new HandlerLock(false))
        {
            m_instance = new WeakReference(instance);
        }

        protected override IEnumerable<Logger> GetSubLoggers()
        {
            return Enumerable.Empty<Logger>();
        }

        public List<CommandMethodInfo> GetDebugMethods(bool secureContext, string loggerName)
        {
            var instance = Instance;
            if (instance == null)
            {
                return new List<CommandMethodInfo>();
            }

            return CommandMethodInfo.GetDebugMethods(instance.GetType(), BindingFlags.Instance, secureContext, loggerName);
        }

        public string InvokeDebugMethod(string debugMethodName, params object[] args)
        {
            return InvokeDebugMethod(debugMethodName, false, args);
        }

        public string InvokeDebugMethod(string debugMethodName, bool secureContext, params object[] args)
        {
            var instance = Instance;
            if (instance == null)
            {
                return string.Empty;
            }

            return CommandMethodInfo.Invoke(instance.GetType(), instance, BindingFlags.Instance, debugMethodName, secureContext, args);
        }

        protected override void OnDispose()
        {
            var classLogger = ParentLogger as ClassLogger;
            if (classLogger != null)
            {
                classLogger.RemoveInstanceLogger(this);
            }

            base.OnDispose();
        }
    }
}
