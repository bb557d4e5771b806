/*
 * Runtime check that logs a warning when a type marked as excluded from backward-compatibility
 * checking is still being analyzed. All work goes through the single static Current instance, and
 * EnableAnalyzer must be set to true before any check does anything. Each type's verdict is
 * computed once from its attributes and cached, and types in the ignore list are skipped before
 * the cache is consulted. Two reader-writer locks protect the ignore set and the cache separately.
 * Both public static methods are [Conditional("DEBUG")], so their calls vanish from builds without
 * that symbol.
 */
namespace Lantedor.Serialization
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using Diagnostics.Logging;
    using Lantedor.Diagnostics;

    public sealed class XmlBackwardRunTimeAnalyzer : IDisposable
    {
        /// <summary>
        /// Public setter but private getter: callers can switch the analyzer on or off, but only
        /// this class reads the flag.
        /// </summary>
        public bool EnableAnalyzer { private get; set; }
        private readonly ReaderWriterLockSlim m_cacheProtector = new ReaderWriterLockSlim();
        private readonly ReaderWriterLockSlim m_ignoreListProtector = new ReaderWriterLockSlim();
        /// <summary>
        /// Types explicitly exempted through IgnoreBackwardIncoherence. Guarded by
        /// m_ignoreListProtector.
        /// </summary>
        private readonly HashSet<Type> m_ignoreList = new HashSet<Type>();
        /// <summary>
        /// Verdict per type, true when no disqualifying attribute was found. Guarded by
        /// m_cacheProtector, and the shown code only ever adds to it.
        /// </summary>
        private readonly IDictionary<Type, bool> m_typeCache = new Dictionary<Type, bool>();

        private XmlBackwardRunTimeAnalyzer()
        {
            m_instanceLogger = GlobalLogManager.CreateInstanceLogger(this);
            EnableAnalyzer = false;
        }

        /// <summary>
        /// The private constructor plus this field make Current the only instance. It is created
        /// disabled.
        /// </summary>
        public static readonly XmlBackwardRunTimeAnalyzer Current = new XmlBackwardRunTimeAnalyzer();
        private readonly ILogger m_instanceLogger;
        private const string NotSupportedMessage = "The type {0} has attribute : {1} {2} but it is still used in the directory. Add it to the ignore list you really know why it is decorated with this attribute.";
        private bool m_disposed;

        public void Dispose()
        {
            // Repeat calls return here. Each resource is disposed in its own try block so one
            // failure does not stop the others.
            if (m_disposed)
            {
                return;
            }

            try
            {
                m_instanceLogger.Dispose();
            }
            catch
            {
                // ignored
            }
            try
            {
                m_ignoreListProtector.Dispose();
            }
            catch
            {
                // ignored
            }
            try
            {
                m_cacheProtector.Dispose();
            }
            catch
            {
                // ignored
            }
            // Set only after all three disposals. Because Current is static, once it is disposed,
            // every later non-null call made while the analyzer is enabled throws
            // ObjectDisposedException.
            m_disposed = true;
        }

        [Conditional("DEBUG")]
        public static void AnalyzeForBackwardIncoherence(Type typeToAnalyze)
        {
            // The order matters. The null check runs even when the analyzer is disabled, while the
            // disposed check runs only when it is enabled, so a disabled analyzer can still be
            // called after Dispose.
            if (typeToAnalyze == null)
            {
                throw new ArgumentNullException("typeToAnalyze");
            }

            if (!Current.EnableAnalyzer)
            {
                return;
            }

            if (Current.m_disposed)
            {
                throw new ObjectDisposedException(typeof(XmlBackwardRunTimeAnalyzer).Name);
            }


            // The ignore list is checked first: an exempt type returns without logging, even if
            // the cache holds a failing verdict for it.
            using (Current.m_ignoreListProtector.ReadLock())
            {
                if (Current.m_ignoreList.Contains(typeToAnalyze))
                {
                    return;
                }
            }
            bool ok;
            using (Current.m_cacheProtector.ReadLock())
            {
                // On a cache hit, a failing verdict is logged again on every call, not just the
                // first time.
                if (Current.m_typeCache.TryGetValue(typeToAnalyze, out ok))
                {
                    if (ok == false)
                    {
                        Current.m_instanceLogger.TraceWarning(string.Format(NotSupportedMessage, typeToAnalyze.FullName, typeof(XmlBackwardCompatibilityCheckAttribute).Name, typeof(BackwardCompatibilityIgnoreAttribute).Name));
                    }
                    return;
                }
            }

            // Preload to list for better performance when the type is not in cache
            var list = typeToAnalyze.GetCustomAttributes(true).Where((att) => att is XmlBackwardCompatibilityCheckAttribute || att is BackwardCompatibilityIgnoreAttribute).ToList();
            // Inherited attributes count. The first disqualifying attribute, ToCheck false or
            // Ignore true, ends the scan. Example: [XmlBackwardCompatibilityCheck(false)] gives ok
            // = false, while [BackwardCompatibilityIgnore(false)] alone leaves ok true. Unlike
            // BackwardCompatibilityIgnoreAttribute.IsIgnored, this scan does not look at
            // assembly-level attributes.
            ok = true;
            foreach (var att in list)
            {
                var attCheckBackCompat = att as XmlBackwardCompatibilityCheckAttribute;
                if (attCheckBackCompat != null && attCheckBackCompat.ToCheck == false)
                {
                    ok = false;
                    break;
                }
                var attIgnoreBackCompat = att as BackwardCompatibilityIgnoreAttribute;
                if (attIgnoreBackCompat != null && attIgnoreBackCompat.Ignore == true)
                {
                    ok = false;
                    break;
                }
            }
            // The verdict was computed without a lock, so another thread may have cached it in the
            // meantime. The upgradeable lock re-checks before adding, because Dictionary.Add
            // throws on a duplicate key. If another thread got there first, this call returns
            // without logging.
            using (Current.m_cacheProtector.UpgradeableReadLock())
            {
                if (Current.m_typeCache.ContainsKey(typeToAnalyze))
                {
                    return;
                }
                using (Current.m_cacheProtector.WriteLock())
                {
                    Current.m_typeCache.Add(typeToAnalyze, ok);
                }
                // Logged while still holding the upgradeable lock, after the write lock has been
                // released.
                if (ok == false)
                {
                    Current.m_instanceLogger.TraceWarning(string.Format(NotSupportedMessage, typeToAnalyze.FullName, typeof(XmlBackwardCompatibilityCheckAttribute).Name, typeof(BackwardCompatibilityIgnoreAttribute).Name));
                }
            }
        }

        /// <summary>
        /// Also compiled only in DEBUG builds. Adds the types under the write lock, and the HashSet
        /// absorbs duplicates. It does not check EnableAnalyzer, so exemptions can be registered
        /// before the analyzer is switched on.
        /// </summary>
        [Conditional("DEBUG")]
        public static void IgnoreBackwardIncoherence(IEnumerable<Type> typesToExclude)
        {
            using (Current.m_ignoreListProtector.WriteLock())
            {
                typesToExclude.ForEach(t => { Current.m_ignoreList.Add(t); });
            }
        }
    }
}
