/*
 * Keeps one registry of DeadCodeLogger objects per application domain, stored in the domain's data
 * slot so that every caller of Instance shares it. Keys are lowercased names with spaces turned
 * into underscores. The first CreateLogger call for a name adds the logger, raises
 * NewLoggerAttached and subscribes to its TraceReceived, so its messages are forwarded through
 * NewTraceReceived. Later calls for the same name only attach another object. ReleaseLogger
 * unsubscribes, disposes and removes the logger once RemoveObject reports true. Every access to
 * the dictionary locks on the dictionary itself.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Remoting;
using System.Text;
using System.Text.RegularExpressions;

namespace Lantedor.Diagnostics.DeadCodeDebug
{
    [Serializable]
    public sealed class LoggerCollection : MarshalByRefObject, ILoggerCollection, IDisposable
    {
        /// <summary>
        /// Key under which the shared instance is stored with AppDomain.SetData.
        /// </summary>
        private const string AppDomainLoggerCollectionName = "TLoggerCollection";
        private static readonly object s_aInstanceLock = new object();
        public const string AppDomainIDebuggerName = "IDebuggerName";

        private readonly ListDictionary m_aLogger;
        private bool m_fDisposed = false;

        /// <summary>
        /// Created on first access and then kept in the domain data, so every later call in the
        /// same domain returns the same object.
        /// </summary>
        public static LoggerCollection Instance
        {
            get
            {
                lock (s_aInstanceLock)
                {
                    LoggerCollection aTracers = AppDomain.CurrentDomain.GetData(AppDomainLoggerCollectionName) as LoggerCollection;
                    if (aTracers == null)
                    {
                        aTracers = new LoggerCollection();
                        AppDomain.CurrentDomain.SetData(AppDomainLoggerCollectionName, aTracers);
                    }
                    return aTracers;
                }
            }
        }

        public event EventHandler<LoggerAttachedEventArgs> NewLoggerAttached;
        public event LoggerEventHandler NewTraceReceived;

        /// <summary>
        /// Private, so Instance is the only way to obtain the collection.
        /// </summary>
        private LoggerCollection()
        {
            m_aLogger = new ListDictionary();
        }

        public void Dispose()
        {
            if (!m_fDisposed)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        ~LoggerCollection()
        {
            Dispose(false);
        }

        /// <summary>
        /// fDisposing is true only when called from Dispose, so only that path disconnects the
        /// object from remoting. Both paths dispose every logger and empty the dictionary, so later
        /// lookups find nothing.
        /// </summary>
        private void Dispose(bool fDisposing)
        {
            if (fDisposing)
            {
                RemotingServices.Disconnect(this);
            }

            DeadCodeLogger aTracer;

            foreach (DictionaryEntry aEntry in m_aLogger)
            {
                aTracer = (DeadCodeLogger)aEntry.Value;
                aTracer.Dispose();
            }

            m_aLogger.Clear();

            m_fDisposed = true;
        }

        #region Implementation of ILoggerCollection
        public override object InitializeLifetimeService()
        {
            // lease has infinite lifetime
            return null;
        }

        /// <summary>
        /// A null name is treated as empty. Keys are compared ignoring case and spaces are
        /// converted as in CreateLogger, so "my logger" matches the key "my_logger".
        /// </summary>
        public bool Contains(string sLoggerName)
        {
            sLoggerName = (sLoggerName ?? string.Empty).Replace(' ', '_');
            lock (m_aLogger)
            {
                foreach (DictionaryEntry de in m_aLogger)
                {
                    if (string.Compare((string)de.Key, sLoggerName, true) == 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Formats a logger's name according to the root logger's name.
        /// </summary>
        /// <param name="szUniqueName"> Name for the child logger.</param>
        /// <param name="rootDeadCodeLogger">Root logger.</param>
        /// <returns>The correctly formatted logger name.</returns>        
        public static string FormatLoggerName(string szUniqueName, IDeadCodeLogger rootDeadCodeLogger)
        {
            // Only spaces are replaced and case is kept; for example "Data Layer" under a root
            // named "app" becomes "app_Data_Layer".
            string szLoggerName = szUniqueName.Replace(' ', '_');
            if (rootDeadCodeLogger != null)
                szLoggerName = rootDeadCodeLogger.LoggerName + "_" + szLoggerName;
            return szLoggerName;
        }

        [Obsolete("Use Lantedor.Diagnostics.Logging instead")]
        public DeadCodeLogger CreateLogger(string szUniqueName,
            object objThis)
        {
            return CreateLogger(szUniqueName, objThis, null);
        }

        [Obsolete("Use Lantedor.Diagnostics.Logging instead")]
        public DeadCodeLogger CreateLogger( string szUniqueName,
                                            object objThis, IDeadCodeLogger rootDeadCodeLogger)
        {
            DeadCodeLogger aLogger;

            lock(m_aLogger)
            {

                // For example "My Form" becomes the key "my_form". The root logger goes to the
                // constructor but does not change the key.
                string szLoggerName = szUniqueName.ToLower().Replace(' ', '_');

                aLogger = (DeadCodeLogger)m_aLogger[szLoggerName];
                if (aLogger == null)
                {
                    aLogger = new DeadCodeLogger(szLoggerName, rootDeadCodeLogger);
                    m_aLogger.Add(szLoggerName, aLogger);
                    aLogger.AddObject(objThis);

                    // Raised while the lock is held and before the trace subscription, so handlers
                    // run with the registry locked.
                    if (NewLoggerAttached != null)
                    {
                        NewLoggerAttached(this, new LoggerAttachedEventArgs(aLogger));
                    }

                    // Routes this logger's messages to OnNewTrace, which re-raises them as
                    // NewTraceReceived.
                    aLogger.TraceReceived += new LoggerEventHandler(OnNewTrace);
                }
                else
                    aLogger.AddObject(objThis);
            }
            return  aLogger;
        }

        public DeadCodeLogger GetLogger(string szUniqueName)
        {
            DeadCodeLogger aLogger;
            lock (m_aLogger)
            {
                // Same normalization as CreateLogger; returns null when no key matches.
                aLogger = (DeadCodeLogger)m_aLogger[szUniqueName.ToLower().Replace(' ', '_')];
            }
            return aLogger;
        }

        public List<DeadCodeLogger> GetLoggers(string szRegExName)
        {
            List<DeadCodeLogger> result = new List<DeadCodeLogger>();
            // An exact name wins over pattern matching: "net" returns only the logger "net" even
            // if "network" also exists.
            DeadCodeLogger singleResult = GetLogger(szRegExName);

            if (singleResult != null)
            {
                result.Add(singleResult);
                return result;
            }

            lock (m_aLogger)
            {
                Regex regex;
                try
                {
                    // An invalid pattern yields an empty list instead of an exception. The pattern
                    // is case sensitive and runs against lowercase keys.
                    regex = new Regex(szRegExName);
                }
                catch (ArgumentException)
                {
                    return result;
                }

                foreach (DictionaryEntry de in m_aLogger)
                {
                    var match = regex.Match((string)de.Key);
                    if (match != null && match.Success)
                        result.Add((DeadCodeLogger)de.Value);
                }
            }
            return result;
        }

        [Obsolete("Use Lantedor.Diagnostics.Logging instead")]
        public void ReleaseLogger(string szUniqueName, object objThis)
        {
            lock(m_aLogger)
            {
                // Same normalization as CreateLogger, so the same szUniqueName finds the same
                // entry.
                string szLoggerName = szUniqueName.ToLower().Replace(' ', '_');

                DeadCodeLogger aLogger = (DeadCodeLogger)m_aLogger[szLoggerName];
                if (aLogger != null)
                {
                    // While RemoveObject returns false the logger stays registered and subscribed
                    // for its other objects.
                    if (aLogger.RemoveObject(objThis))
                    {
                        // A new delegate with the same target and method removes the earlier
                        // subscription, because delegates are compared by target and method.
                        aLogger.TraceReceived -= new LoggerEventHandler(OnNewTrace);
                        aLogger.Dispose();

                        m_aLogger.Remove(szLoggerName);
                    }
                }
            }
        }

        public string GetAvailableDebugMethods()
        {
            StringBuilder szMethods = new StringBuilder();

            lock (m_aLogger)
            {
                DeadCodeLogger aLogger;
                foreach (DictionaryEntry aEntry in m_aLogger)
                {
                    aLogger = (DeadCodeLogger)aEntry.Value;

                    // Loggers without invokable methods are left out; each block is the key, a
                    // colon and a line break, followed by the methods and a line break.
                    string szLoggerMethods = aLogger.ListInvokableMethods();
                    if (!string.IsNullOrEmpty(szLoggerMethods))
                        szMethods.AppendFormat("{0}:\r\n{1}\r\n", aEntry.Key, szLoggerMethods);
                }
            }

            return szMethods.ToString();
        }

        public string GetAvailableLoggers()
        {
            var szLoggers = new StringBuilder();

            lock (m_aLogger)
            {
                foreach (DictionaryEntry aEntry in m_aLogger)
                {
                    // One name per line, in the dictionary's enumeration order.
                    szLoggers.AppendFormat("{0}\r\n", aEntry.Key);
                }
            }

            return szLoggers.ToString();
        }

        #endregion

        /// <summary>
        /// Only szUniqueName is normalized; the root's LoggerName is prefixed unchanged, so root
        /// "App" and child "Grid View" give "App_grid_view".
        /// </summary>
        string GetLoggerNameWithRoot(string szUniqueName, IDeadCodeLogger rootDeadCodeLogger)
        {
            string szLoggerName;
            if (rootDeadCodeLogger == null)
            {
                szLoggerName = szUniqueName.ToLower().Replace(' ', '_');
            }
            else
            {
                szLoggerName = rootDeadCodeLogger.LoggerName + "_" + szUniqueName.ToLower().Replace(' ', '_');
            }
            return szLoggerName;
        }

        private void OnNewTrace(string szMsg)
        {
            // When nothing is subscribed, the message is dropped.
            if (NewTraceReceived != null)
            {
                NewTraceReceived(szMsg);
            }
        }

        /// <summary>
        /// Reading Instance forces the shared collection to be created in the current domain.
        /// </summary>
        public static void Initialize ()
        {
            LoggerCollection aTracerCollection = Instance;
        }

        /// <summary>
        /// Returns the live dictionary, so changes made through it alter the registry, and it is
        /// the same object the methods above lock on.
        /// </summary>
        public ListDictionary Loggers
        {
            get { return m_aLogger; }
        }
    }

}
