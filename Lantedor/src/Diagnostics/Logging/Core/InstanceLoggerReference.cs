/*
 * Holds an instance logger weakly, so the reference does not keep it alive, together with its key
 * and name.
 */
using System;

namespace Lantedor.Diagnostics.Logging.Core
{
    public class InstanceLoggerReference
    {
        private readonly WeakReference m_weakReference;

        public WeakKey WeakKey { get; private set; }
        public string LoggerName { get; private set; }


        public bool IsAlive
        {
            get { return m_weakReference.IsAlive; }
        }

        public InstanceLogger Logger
        {
            get { return m_weakReference.Target as InstanceLogger; }
        }

        public InstanceLoggerReference(WeakKey key, InstanceLogger logger)
        {
            WeakKey = key;
            m_weakReference = new WeakReference(logger);
            // The name is copied now so it stays readable after the logger is collected and Logger
            // returns null.
            LoggerName = logger.Name;
        }
    }
}
