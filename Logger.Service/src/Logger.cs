/*
 * Keeps a table of log sources keyed by lowercased name and mirrors it to the persistence store.
 * Incoming entries are filtered by severity and source state, then stored, pushed to LogHub
 * clients and, when enabled, forwarded to syslog. Queries run on a background delegate invocation:
 * BeginSelect and EndSelect form the callback pair, and SelectAsync turns them into a Task. The
 * source table is guarded by m_sourcesSyncRoot, and each change is followed by SaveSettings, which
 * writes a snapshot to persistence.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace Lantedor.LicensePlateManagement.Logger
{
    /// <summary>
    /// With a single instance and multiple concurrency, WCF sends every call to this one object
    /// from several threads at once, which is why the source table and exports are protected by
    /// locks.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = false)]
    public sealed class Logger : ILogger, IDisposable
    {
        /// <summary>
        /// Expiry given to sources that are active with no time limit; MinimumDateTimeValue is the
        /// expiry given to sources registered as inactive.
        /// </summary>
        private static readonly DateTime MaximumDateTimeValue = new DateTime(9999, 12, 30, 0, 0, 0, DateTimeKind.Utc);

        private static readonly DateTime MinimumDateTimeValue = new DateTime(2, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly IPersistence m_persistence;

        /// <summary>
        /// Serializes ExportToFile so two exports never delete and rewrite the same file at the
        /// same time.
        /// </summary>
        private readonly object m_exportSyncRoot = new object();

        /// <summary>
        /// Keys are lowercased names, so lookups ignore case, while each Source keeps the caller's
        /// original spelling in Name.
        /// </summary>
        private readonly Dictionary<string, Source> m_sources = new Dictionary<string, Source>();

        private readonly object m_sourcesSyncRoot = new object();

        /// <summary>
        /// Makes sure only the first syslog failure after a configuration is written to
        /// persistence; ConfigureLogger clears it.
        /// </summary>
        private bool m_syslogClientErrorLogged;

        private SyslogConfiguration m_syslogConfiguration;

        private bool m_disposed;

        /// <summary>
        /// The syslog client used to send data to remote log server(s).
        /// </summary>
        private readonly SyslogClient m_syslogClient;

        public IPersistence Persistence
        {
            get
            {
                return m_persistence;
            }
        }

        public Logger(string logDir)
        {
            m_persistence = new Persistence(logDir);
            // Sources are loaded only after m_persistence is assigned, because SelectSources reads
            // from it.
            SelectSources();
            this.m_syslogClient = new SyslogClient(new SyslogMessageSenderFactory());
            SyslogConfiguration configuration = null;
            try
            {
                configuration = SyslogConfiguration.Load();
            }
            catch
            {
                // A configuration that fails to load disables syslog instead of failing
                // construction.
                configuration = new SyslogConfiguration { IsEnabled = false };
            }
            // ConfigureLogger catches its own failures and records them as error entries, so
            // construction completes even if syslog cannot connect.
            this.ConfigureLogger(configuration);
        }

        public Logger(IPersistence persistence)
        {
            this.m_persistence = persistence;
            this.SelectSources();
            this.m_syslogClient = new SyslogClient(new SyslogMessageSenderFactory());
            SyslogConfiguration config = null;
            try
            {
                config = SyslogConfiguration.Load();
            }
            catch
            {
                config = new SyslogConfiguration { IsEnabled = false };
            }
            this.ConfigureLogger(config);
        }

        public void Dispose()
        {
            // Repeated calls do nothing once the persistence store and syslog client have been
            // disposed.
            if (this.m_disposed)
            {
                return;
            }

            this.m_persistence.Dispose();
            this.m_syslogClient.Dispose();
            this.m_disposed = true;
        }

        #region Public methods

        #region Logs Manipulation

        public IAsyncResult BeginSelect(SearchCriteria searchCriteria, AsyncCallback callback, object asyncState)
        {
            var result = new SelectAsyncResult(callback, asyncState);
            // The query runs inside this delegate, which BeginInvoke starts off the caller's
            // thread; the result object is returned at once and filled in later.
            Action task = new Action(() =>
            {
                try
                {
                    var logs = new List<LogEntry>(this.m_persistence.Select(searchCriteria));

                    var distinctComparer = new MessageTextComparer();
                    // With Distinct set, entries with identical Message text are merged into one
                    // using MessageTextComparer. For example, messages "A", "B", "A" give two
                    // entries.
                    result.Logs = searchCriteria.Distinct ? new List<LogEntry>(logs.Distinct(distinctComparer)) : logs;
                }
                catch (InvalidDataException)
                {
                    // Unreadable stored data resets the store; no exception is recorded for the
                    // caller in this case.
                    this.m_persistence.ResetPersistence();
                }
                catch (Exception ex)
                {
                    result.Exception = ex;
                }
                finally
                {
                    // Completion is marked on every path before the callback runs, because
                    // SelectAsync calls EndSelect from inside that callback.
                    result.IsCompleted = true;

                    if (callback != null)
                    {
                        callback(result);
                    }
                }
            });

            // Async call.
            task.BeginInvoke(null, null);
            return result;
        }

        public ulong DeleteAllRecords()
        {
            return  m_persistence.DeleteAllEntries();
        }

        public Collection<LogEntry> EndSelect(IAsyncResult result)
        {
            // Blocks until the query finishes. The result is then disposed, and a stored exception
            // is rethrown on the caller's thread.
            result.AsyncWaitHandle.WaitOne();
            var res = result as SelectAsyncResult;

            if (res != null)
            {
                using (res)
                {
                    if (res.Exception != null)
                    {
                        throw res.Exception;
                    }

                    return new Collection<LogEntry>(res.Logs.ToList());
                }
            }

            // A result object not created by BeginSelect yields an empty collection instead of an
            // error.
            return new Collection<LogEntry>();
        }

        public void ExportToFile(SearchCriteria searchCriteria, string filePath)
        {
            lock (this.m_exportSyncRoot)
            {
                // The export always replaces an existing file instead of appending to it.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                using (StreamWriter sw = File.CreateText(filePath))
                {
                    using (var xtw = new XmlTextWriterFormattedNoDeclaration(sw))
                    {
                        xtw.WriteStartElement("LogEntries");

                        var serializer = new XmlSerializer(typeof(LogEntry));
                        var ns = new XmlSerializerNamespaces();
                        // Registering an empty prefix for the empty namespace stops XmlSerializer
                        // from adding xsi and xsd namespace declarations to each entry element.
                        ns.Add(string.Empty, string.Empty);
                        try
                        {
                            foreach (var entry in m_persistence.Select(searchCriteria))
                            {
                                serializer.Serialize(xtw, entry, ns);
                            }
                        }
                        catch (InvalidDataException)
                        {
                            // When stored data is unreadable, the store is reset, and the file is
                            // still closed with a valid LogEntries root holding the entries
                            // written so far.
                            this.m_persistence.ResetPersistence();
                        }

                        xtw.WriteEndElement();
                    }
                }
            }
        }
        #endregion Logs Manipulation

        #region Sources Manipulation

        public Collection<Source> GetSources()
        {
            var collection = new Collection<Source>();
            lock (this.m_sourcesSyncRoot)
            {
                foreach (var source in this.m_sources.Values)
                {
                    // Clones are returned so callers can never change the shared table outside the
                    // lock.
                    collection.Add(source.Clone());
                }
            }

            return collection;
        }

        /// <summary>
        /// The order is: drop entries with no message, apply the source filter, persist, broadcast
        /// to hub clients, then forward to syslog. A failed syslog send triggers a reconnect, which
        /// only helps later entries.
        /// </summary>
        public void InsertLog(LogEntry entry)
        {
            if (string.IsNullOrEmpty(entry.Message))
            {
                return;
            }

            if (!ShouldBeLogged(entry)) return;

            this.m_persistence.Insert(entry);
            LogHub.Send(entry);
            if (!this.SendToSyslog(entry))
            {
                this.ConnectToSyslog();
            }
        }

        /// <summary>
        /// Returns true when syslog is disabled or the send succeeded, and false only when sending
        /// threw.
        /// </summary>
        private bool SendToSyslog(LogEntry entry)
        {
            try
            {
                if (this.m_syslogConfiguration.IsEnabled)
                {
                    this.m_syslogClient.Send(entry);
                }

                return true;
            }
            catch (Exception ex)
            {
                if (!this.m_syslogClientErrorLogged)
                {
                    this.m_syslogClientErrorLogged = true;
                    this.m_persistence.Insert(new LogEntry(SeverityLevels.Error, "Logger", string.Format("Error while sending message to syslog. {0}.", ex.Message)));
                }

                return false;
            }
        }

        private void ConnectToSyslog()
        {
            try
            {
                this.m_syslogClient.Connect();
            }
            catch (Exception e)
            {
                if (!this.m_syslogClientErrorLogged)
                {
                    this.m_syslogClientErrorLogged = true;
                    this.m_persistence.Insert(new LogEntry(SeverityLevels.Error, "Logger", e.Message));
                }
            }
        }

        /// <summary>
        /// Checks if a log entry should be logged, according to its status and its severity.
        /// Note: Warnings and errors are always logged.
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        private bool ShouldBeLogged(LogEntry entry)
        {
            // Severity is treated as flags: any entry with the Warning or Error bits set is kept
            // whatever its source's state is.
            if ((entry.Severity & SeverityLevels.Warning) == SeverityLevels.Warning
                || (entry.Severity & SeverityLevels.Error) == SeverityLevels.Error)
            {
                return true;
            }

            // Unknown sources are registered here, using the entry's EnableSourceOnRegistration
            // value as their initial state.
            return IsSourceActive(entry.Source, registerIfMissing: true, enableOnRegistration: entry.EnableSourceOnRegistration);
        }

        public bool IsSourceActive(string sourceName)
        {
            return IsSourceActive(sourceName, registerIfMissing: false, enableOnRegistration: false);
        }

        public void RegisterSource(string sourceName)
        {
            RegisterSourceIfNecessary(sourceName, true);
        }

        public void RegisterSourceIfNecessary(string sourceName, bool isActive)
        {
            // A null name is rejected, but an empty name is accepted here even though UpdateSource
            // and UnregisterSource reject it.
            if (sourceName == null)
            {
                throw new ArgumentNullException("sourceName");
            }

            lock (this.m_sourcesSyncRoot)
            {
                string normalized = sourceName.ToLower();
                // An existing source, matched regardless of case, keeps its current state and
                // nothing is saved.
                if (this.m_sources.ContainsKey(normalized))
                {
                    return;
                }

                this.m_sources.Add(normalized, new Source
                {
                    Name = sourceName,
                    ExpiresOn = isActive ? MaximumDateTimeValue : MinimumDateTimeValue
                });
            }

            // Called outside the lock because SaveSettings takes the lock itself to snapshot the
            // table.
            SaveSettings();
        }

        public void Reset()
        {
            lock (this.m_sourcesSyncRoot)
            {
                // Only the in-memory table is cleared here; SaveSettings is not called, so stored
                // sources are handled only through ResetPersistence.
                this.m_sources.Clear();
            }

            Persistence.ResetPersistence();
        }

        public bool ConfigureLogger(SyslogConfiguration config)
        {
            try
            {
                // Clearing the flag lets the first failure under the new configuration be logged
                // again.
                this.m_syslogClientErrorLogged = false;
                // The new configuration is kept even if Configure or Connect throws below, so its
                // IsEnabled value still decides whether SendToSyslog tries to send.
                this.m_syslogConfiguration = config;

                if (config.IsEnabled)
                {
                    this.m_syslogClient.Configure(config);
                    this.m_syslogClient.Connect();
                }

                return true;
            }
            catch (Exception ex)
            {
                this.m_persistence.Insert(new LogEntry(SeverityLevels.Error, "Logger", ("Can't apply/persist Syslog configuration" + ex.Message)));
                return false;
            }
        }

        public void UnregisterSource(string sourceName)
        {
            if (string.IsNullOrEmpty(sourceName))
            {
                throw new ArgumentNullException("sourceName");
            }

            lock (this.m_sourcesSyncRoot)
            {
                string normalized = sourceName.ToLower();
                if (!this.m_sources.ContainsKey(normalized))
                {
                    return;
                }

                this.m_sources.Remove(normalized);
            }

            this.SaveSettings();
        }

        public void UpdateSource(string sourceName, TimeSpan activeTimeSpan)
        {
            if (string.IsNullOrEmpty(sourceName))
            {
                throw new ArgumentNullException("sourceName");
            }

            lock (this.m_sourcesSyncRoot)
            {
                string normalized = sourceName.ToLower();
                if(this.m_sources.ContainsKey(normalized))
                {
                    this.m_sources.Remove(normalized);
                }

                // Both extreme spans are mapped to fixed dates because adding TimeSpan.MaxValue to
                // the current time would throw. Any other span counts from now: 10 minutes at
                // 12:00 UTC expires at 12:10 UTC, and TimeSpan.Zero expires immediately.
                var cutOff = (activeTimeSpan == TimeSpan.MaxValue) ? MaximumDateTimeValue :
                    (activeTimeSpan == TimeSpan.MinValue) ? MinimumDateTimeValue : DateTime.UtcNow + activeTimeSpan;
                // The entry is removed and re-added, so the Name stored is the caller's latest
                // spelling.
                this.m_sources.Add(normalized, new Source
                {
                    Name = sourceName,
                    ExpiresOn = cutOff
                });
            }

            this.SaveSettings();
        }

        public long GetSpaceTaken()
        {
            return this.m_persistence.GetSpaceTaken();
        }

        public async Task<Collection<LogEntry>> SelectAsync(SearchCriteria searchCriteria)
        {
            var tcs = new TaskCompletionSource<Collection<LogEntry>>();
            // The callback runs on the background worker. Its result, cancellation or exception is
            // copied into the task that the caller awaits.
            this.BeginSelect(searchCriteria, iar =>
            {
                try
                {
                    tcs.TrySetResult(this.EndSelect(iar));
                }
                catch (OperationCanceledException)
                {
                    tcs.TrySetCanceled();
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }, null);

            return await tcs.Task;
        }

        public void DeleteRecords()
        {
            m_persistence.DeleteAllEntries();
        }
        #endregion
        #endregion

        #region Private methods
        /// <summary>
        /// The lookup happens under the lock but registration happens after it is released. If two
        /// threads race on a new source, RegisterSourceIfNecessary ignores the second one. The
        /// returned value then reflects this caller's requested state, not necessarily the stored
        /// one.
        /// </summary>
        private bool IsSourceActive(string sourceName, bool registerIfMissing, bool enableOnRegistration)
        {
            if (string.IsNullOrEmpty(sourceName))
            {
                throw new ArgumentNullException("sourceName");
            }

            string normalized = sourceName.ToLower();
            lock (this.m_sourcesSyncRoot)
            {
                Source source;
                if (this.m_sources.TryGetValue(normalized, out source))
                {
                    return source.IsActive;
                }
            }

            if (!registerIfMissing)
            {
                return false;
            }

            RegisterSourceIfNecessary(sourceName, enableOnRegistration);

            return enableOnRegistration;
        }

        private void SaveSettings()
        {
            IEnumerable<Source> sources;
            lock (this.m_sourcesSyncRoot)
            {
                // A copy is taken under the lock so the persistence write below can run without
                // holding it.
                sources = new List<Source>(this.m_sources.Values);
            }

            this.m_persistence.UpdateSources(sources);
        }

        private void SelectSources()
        {
            lock (this.m_sourcesSyncRoot)
            {
                m_sources.Clear();
                foreach (Source source in this.m_persistence.GetSources())
                {
                    string normalized = source.Name.ToLower();
                    // If stored sources differ only by case, the first one read is kept and later
                    // ones are skipped.
                    if (!this.m_sources.ContainsKey(normalized))
                    {
                        this.m_sources.Add(normalized, source);
                    }
                }
            }
        }

        #endregion Private methods

        /// <summary>
        /// Indents child elements by two spaces. WriteStartDocument is overridden to do nothing, so
        /// no XML declaration is written.
        /// </summary>
        class XmlTextWriterFormattedNoDeclaration : XmlTextWriter
        {
            // Constructor.
            public XmlTextWriterFormattedNoDeclaration(TextWriter w) : base(w)
            {
                Formatting = Formatting.Indented;
                Indentation = 2;
            }

            public override void WriteStartDocument()
            {
                //Do nothing
            }
        }
    }

    // Implements IEqualityComparer
    class MessageTextComparer : IEqualityComparer<LogEntry>
    {

        /// <summary>
        /// Entries are equal when their Message text matches, and GetHashCode hashes the same field
        /// to stay consistent with this.
        /// </summary>
        public bool Equals(LogEntry x, LogEntry y)
        {
            return x.Message == y.Message;
        }

        // If Equals() returns true for a pair of objects 
        // then GetHashCode() must return the same value for these objects.

        public int GetHashCode(LogEntry obj)
        {
            // Get hash code for the message field.
            return obj.Message.GetHashCode();
        }
    }
}
