/*
 * Keeps application log entries in one binary file that starts with a 32774-byte header, holding
 * the version, record count and source filter records, followed by entries that are appended at
 * the end, each framed by a length, delimiters and a repeated length. An instance is opened either
 * from an explicit file name or by scanning a directory. In directory mode it picks, migrates,
 * checks and repairs the newest usable file. Both paths end in SetupFileStream, which opens one
 * FileStream shared by a reader and a writer and clears m_initializationException. Public instance
 * methods take m_lock and do nothing (or return an error entry) while that exception is set, and a
 * failure inside Insert or CleanUp stores its exception there, which disables later calls.
 * Rotation copies the newest entries into a new, randomly named file and swaps the streams, while
 * searches walk entries backward from the end by using each entry's trailing length.
 */
namespace Lantedor.LicensePlateManagement.Logger
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// LogFile supports the following file format:
    /// ------------------- Global header ----------------------------
    /// Version : 1 byte
    /// RecordCount : 4 bytes  -- number of records present in this file. (max value 2 147 483 647).
    /// ------------------- Source Record ----------------------------
    /// <para>FilterRecordCount: 1 byte - Source count present in this file. The max value is 255</para>
    /// Source 1 Identifier : Variable length-prefixed string
    /// Source 1 Expiration : 8 bytes
    /// Source 1 Level : 4 bytes
    /// Source 2 Identifier : Variable length-prefixed string
    /// Source 2 Expiration : 8 bytes
    /// Source 2 Level : 4 bytes
    /// ....
    /// ----------------------- Log Record ---------------------------
    /// Length(File Format version >=2) :  4 bytes - The length of the log entry following this field, including both delimiters and the trailing length.
    /// <para>Record Start Delimiter : 4 bytes (Default : 0x04,0x03,0x02,0x01)</para>
    /// Timestamp : 8 bytes
    /// Severity : 1 byte
    /// Log type : 4 bytes
    /// Log source : Variable length-prefixed string (100 characters MaxLength)
    /// Log message : Variable length-prefixed string (1000 characters MaxLength)
    /// Exception text : Variable length-prefixed string (4000 characters MaxLength)
    /// <para>Record End Delimiter : 4 bytes (Default : 0x01,0x02,0x03,0x04)</para>
    /// Length(File Format version >=2) : 4 bytes - Same value as the leading length.
    /// </summary>
    public class Persistence : IPersistence
    {
        #region Constants

        /// <summary>
        /// Only files whose first byte equals this value are opened directly; any other version
        /// goes through Migrate, which converts only version 1.
        /// </summary>
        private const int ExpectedDatabaseSchemaVersion = 2;
        private const string LogFileExtension = ".lf";
        /// <summary>
        /// PreparePersistence scans only the top level of LogDir with this pattern, so files in
        /// subfolders are never picked up.
        /// </summary>
        private const string LogFileSearchPattern = "*.lf";

        #endregion

        #region Static fields

        /// <summary>
        /// The end pattern is the start pattern in reverse order, so a reader can tell which
        /// boundary of an entry it has landed on.
        /// </summary>
        private static readonly byte[] EntryEndDelimiter = { 0x01, 0x02, 0x03, 0x04 };
        private static readonly byte[] EntryStartDelimiter = { 0x04, 0x03, 0x02, 0x01 };
        /// <summary>
        /// The header area is this segment plus 6 bytes (1 version byte, 4 record count bytes, 1
        /// source count byte), so 32768 + 6 = 32774 is the offset of the first log entry used
        /// throughout.
        /// </summary>
        private const int SourceSegmentSize = 1 << 15;   // 1 << 15 = 32 ko

        /// <summary>
        /// When the log capacity is reached, this number of additional older logs is removed as well. By default, 10,000 logs.
        /// </summary>
        public static int Hysteresis = 10000;

        /// <summary>
        /// When logging, the log file will remove older entries when the MaxDatabaseLogCapacity has been reached.
        /// By default, files can contain up to 100,000 logs.
        /// </summary>
        public static int MaxDatabaseLogCapacity = 100000;

        #endregion

        #region Fields

        /// <summary>
        /// Makes Dispose idempotent, so a second call or the finalizer after Dispose does not close
        /// the streams again.
        /// </summary>
        private bool m_disposed;
        /// <summary>
        /// Cached copy of the header record count that Insert compares against
        /// MaxDatabaseLogCapacity; SetupFileStream, RotateFile, DeleteAllEntries and Insert keep it
        /// in step with the file.
        /// </summary>
        private int m_entryCount;
        /// <summary>
        /// A non-null value marks the instance as unusable. It starts as "not yet initialized", so
        /// an instance built with an empty file name stays disabled, and SetupFileStream is the
        /// only place that clears it.
        /// </summary>
        private Exception m_initializationException = new InvalidOperationException("The logger is not yet initialized");
        /// <summary>
        /// Serializes every use of the shared stream, because m_reader and m_writer move the same
        /// position and one thread's seek would corrupt another's read or write.
        /// </summary>
        private readonly object m_lock = new object();
        /// <summary>
        /// Holds a full path in directory mode and the caller's string in file-name mode; FilePath
        /// combines it with LogDir, and Path.Combine returns it unchanged when it is rooted.
        /// </summary>
        private string m_filename;
        /// <summary>
        /// Shared by m_reader and m_writer, so every operation seeks explicitly before reading or
        /// writing instead of trusting the current position.
        /// </summary>
        private FileStream m_fileStream;
        private string m_logDir;
        private BinaryReader m_reader;
        private BinaryWriter m_writer;
        #endregion

        #region Properties

        /// <summary>
        /// The fully qualified path of the database file.
        /// </summary>
        public string FilePath => Path.Combine(LogDir, m_filename);

        /// <summary>
        /// Source will be logged into log file with specific log directory
        /// </summary>
        public string LogDir
        {
            // A null value falls back to the application base directory, so the directory scan and
            // GetNewFileName always get a directory to work in.
            get => m_logDir ?? AppDomain.CurrentDomain.BaseDirectory;

            set
            {
                // Only a non-null directory that does not exist is created; setting null just
                // restores the default.
                if (value != null && !Directory.Exists(value))
                {
                    // A creation failure is swallowed and the value is still stored, so the error
                    // surfaces later when files are opened in that directory.
                    try
                    {
                        Directory.CreateDirectory(value);
                    }
                    catch
                    {
                        // we don't know what to do here.
                    }
                }
                m_logDir = value;
            }
        }

        #endregion
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="Persistence"/> class.
        /// </summary>
        /// <param name="filename">The fully qualified filename of the log file to use.</param>
        /// <param name="createFile">Force the creation of the log file, overriding its existence.</param>
        /// <remarks>When <paramref name="createFile"/> is <b>false</b> and <i>filename</i> does not exists, a new log file is initiated (without warning).</remarks>
        public Persistence(string filename, bool createFile)
        {
            // With a null or empty file name nothing is opened, and m_initializationException
            // keeps its initial value, so every later operation returns early.
            if (!string.IsNullOrEmpty(filename))
            {
                m_filename = filename;

                if (createFile || !File.Exists(m_filename))
                {
                    // CreateDatabaseFile rewrites the 6-byte header and sets the length to 32774,
                    // so any entries in an existing file are discarded.
                    CreateDatabaseFile(m_filename);
                }
                else
                {
                    // An unreadable file or one whose version is not 2 goes to Migrate. For a
                    // version other than 1, Migrate returns "", the original file is kept and
                    // CheckIntegrity then rejects it.
                    if (!CheckDatabaseVersion(m_filename))
                    {
                        var newFileName = Migrate(filename);
                        // After a version 1 conversion the old file is deleted and the instance
                        // switches to the new randomly named file.
                        if (newFileName != "")
                        {
                            File.Delete(m_filename);
                            m_filename = newFileName;
                        }
                    }

                    // CheckIntegrity also trims trailing corrupt bytes and rewrites the record
                    // count in place, so it has to finish and release its handle before
                    // SetupFileStream opens the file for good.
                    if (!CheckIntegrity(m_filename))
                    {
                        throw new FileLoadException("Persistence is corrupted");
                    }
                }

                SetupFileStream();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Persistence"/> class.
        /// </summary>
        /// <param name="logDir">The directory containing the log file to use.</param>
        public Persistence(string logDir)
        {
            m_logDir = logDir;
            // Directory mode: PreparePersistence chooses or creates the file and records any
            // failure instead of throwing.
            PreparePersistence();
        }
        #endregion

        #region Methods [Public]

        #region IDisposable Members

        /// <summary>
        /// Dispose all objects referenced by this class.
        /// </summary>
        public void Dispose()
        {
            // Finalization is suppressed first because Dispose(true) releases everything the
            // finalizer would otherwise handle.
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        /// <summary>
        /// Dispose all objects referenced by this class.
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                // Streams are closed only on an explicit Dispose; the finalizer path does not
                // touch other managed objects.
                if (disposing)
                {
                    // Dispose managed resources.
                    CloseStream();
                }

                // Note disposing has been done.
                m_disposed = true;
            }
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~Persistence()
        {
            Dispose(false);
        }
        #endregion

        /// <summary>
        /// Return a list of sources contained in a log file.
        /// </summary>
        /// <param name="filename">The log filename.</param>
        /// <returns>The list of sources present in this log file (never returns null).</returns>
        public static Source[] GetSources(string filename)
        {
            // Opens read-only and allows other handles to read, write and delete, so this can run
            // while an instance holds the file open for writing with FileShare.Read.
            using (var fileStream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
            {
                using (var reader = new BinaryReader(fileStream))
                {
                    // ToArray forces the lazy iterator while the stream is still open; returning
                    // the bare sequence would read from a disposed stream.
                    return SelectSourcesV2(reader).ToArray();
                }
            }
        }

        /// <summary>
        /// Return the log entries in a given file, from the provided offset.
        /// </summary>
        /// <param name="filename">The name of the log file.</param>
        /// <param name="offset">
        /// The offset where reading log entries should start. This offset will be modified to reflect the byte position
        /// after the last log entry read to the culled log entries, allowing the device discovery communication channel
        /// to incrementally read log entries from a log file.
        /// This parameter must be positive.
        /// The offset is relative to the beginning of the log file.
        /// </param>
        public static IEnumerable<LogEntry> ReadEntries(string filename, ref long offset)
        {
            try
            {
                using (var fileStream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
                using (var reader = new BinaryReader(fileStream))
                {
                    // The version byte at offset 0 decides which entry layout follows.
                    reader.BaseStream.Seek(0, SeekOrigin.Begin);
                    var version = reader.ReadByte();

                    switch (version)
                    {
                        case 1:
                            // Both readers build complete lists before returning, so the using
                            // blocks can dispose the stream safely afterwards.
                            return ReadEntriesV1(reader, ref offset);
                        case 2:
                            return ReadEntriesV2(reader, ref offset);
                        default:
                            // This exception is caught below like any other and rewrapped, so
                            // callers always receive a FileLoadException carrying the inner
                            // message.
                            throw new FileLoadException($@"The file ""{filename}"" is a encoded with an unsupported version({version}).");
                    }
                }
            }
            catch (Exception exception)
            {
                throw new FileLoadException($"Cannot open file \"{filename}\".\n{exception.Message}", "Cannot open file");
            }
        }

        /// <summary>
        /// Return the log entries in a given file, from the provided offset.
        /// </summary>
        /// <param name="reader">the binary reader</param>
        /// <param name="offset">
        /// The offset where reading log entries should start. This offset will be modified to reflect the byte position
        /// after the last log entry read to the culled log entries, allowing the device discovery communication channel
        /// to incrementally read log entries from a log file.
        /// This parameter must be positive.
        /// The offset is relative to the beginning of the log file.
        /// </param>
        public static IEnumerable<LogEntry> ReadEntriesV1(BinaryReader reader, ref long offset)
        {
            var result = new List<LogEntry>();

            // The record count sits at bytes 1 to 4, right after the version byte.
            reader.BaseStream.Seek(1, SeekOrigin.Begin);
            int count = reader.ReadInt32();
            if (count > 0)
            {
                // An offset of 0 means start at the first entry: the first count entries are read
                // without a catch, so a corrupt one throws. Any bytes left after them are then
                // read by the loop below.
                if (offset == 0)
                {
                    reader.BaseStream.Seek(32774, SeekOrigin.Begin);

                    for (int i = 0; i < count; i++)
                    {
                        LogEntry entry = ExtractEntryV1(reader);
                        result.Add(entry);
                    }
                }
                else
                {
                    // A nonzero offset resumes at that byte position, normally the value returned
                    // by a previous call.
                    reader.BaseStream.Seek(offset, SeekOrigin.Begin);
                }

                // A parse failure is swallowed and the loop tests the position again.
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    try
                    {
                        LogEntry entry = ExtractEntryV1(reader);
                        result.Add(entry);
                    }
                    catch
                    {
                        // Leave this exception be swallowed.
                    }
                }
                // Storing the end position lets the next call read only bytes appended since this
                // one.
                offset = reader.BaseStream.Position;
            }
            else
            {
                // An empty file resets the offset, so the next call starts from the beginning.
                offset = 0;
            }

            return result;
        }

        /// <summary>
        /// Return a string with it's length equal to <paramref name="length" />.
        /// </summary>
        /// <param name="source">The string to truncate.</param>
        /// <param name="length">The string length.</param>
        /// <returns>the resized string.</returns>
        public static string Truncate(string source, int length)
        {
            // Null and empty strings are returned as they are; Insert applies ?? to each string
            // before calling this.
            if (string.IsNullOrEmpty(source))
            {
                return source;
            }

            // Truncates by characters, not encoded bytes; for example "abcdef" with length 4
            // becomes "abcd", but its UTF-8 size written by BinaryWriter can exceed 4 bytes.
            if (source.Length > length)
            {
                source = source.Substring(0, length);
            }

            return source;
        }

        /// <summary>
        /// Rotate log file to maintain not more than one entry per month and one entry per day during past year and delete older logs.
        /// The new log file will remove older entries upon adding new entries and keep the log count under <see cref="Persistence.MaxDatabaseLogCapacity"/>.
        /// </summary>
        /// <param name="dateTime">
        /// The reference to use for calculating the date limit keeping the logs up to a month and removing <see cref="Persistence.Hysteresis" /> new logs if reached.
        /// This parameter excludes logs older then <paramref name="dateTime" />.
        /// </param>
        public void CleanUp(DateTime dateTime)
        {
            lock (m_lock)
            {
                // Force clean up only when the persistence has been initialized.
                if (m_initializationException != null)
                {
                    // Nothing is culled while the instance is disabled, because the reader may be
                    // missing or unusable.
                    return;
                }

                // Counts only the leading run of entries older than dateTime and stops at the
                // first newer one, so an older entry after a newer one is kept.
                var obsoleteEntryCount = GetOlderLogCount(dateTime, m_reader);

                try
                {
                    // A count of zero leaves the file untouched; otherwise a new file holding only
                    // the remaining entries replaces the current one.
                    RotateFile(obsoleteEntryCount);
                }
                catch (Exception exception)
                {
                    // A failed rotation disables the instance, so later writes stop until the
                    // persistence is prepared again.
                    m_initializationException = exception;
                    throw;
                }
            }
        }

        /// <summary>
        /// Delete all entries in the database.
        /// </summary>
        /// <returns>The remaining freed space.</returns>
        public ulong DeleteAllEntries()
        {
            lock (m_lock)
            {
                if (m_initializationException != null)
                {
                    return 0;
                }

                // Truncates back to the header and returns the bytes removed; for example a
                // 40000-byte file gives 40000 - 32774 = 7226.
                var freeSpace = DeleteAllEntries(m_writer);
                // Keeps the cached count equal to the zero just written to the header, so the
                // capacity check in Insert starts over.
                m_entryCount = 0;
                return freeSpace;
            }
        }

        /// <summary>
        /// Return the list of sources and their filter levels.
        /// The list contains the sources which have never (by default) be subscribed as well as the ones who were subscribed by the user (and never unsubscribed).
        /// </summary>
        /// <returns>The list of sources present in this log file (never returns <c>null</c>).</returns>
        public IEnumerable<Source> GetSources()
        {
            lock (m_lock)
            {
                if (m_initializationException != null)
                {
                    return new List<Source>();
                }

                // The sources are read here, while the lock is held, by seeking m_reader to
                // byte 5.
                return SelectSourcesV2(m_reader).ToArray();
            }
        }

        /// <summary>
        /// Return the taken space.
        /// </summary>
        /// <returns>The space taken on disk in bytes.</returns>
        public long GetSpaceTaken()
        {
            try
            {
                // Uses m_filename directly, which is a full path in directory mode and is resolved
                // against the current directory when a relative name was given.
                var info = new FileInfo(m_filename);
                return info.Length;
            }
            catch (Exception)
            {
                // The parser stays alive even if we cannot get the length.
            }

            // -1 signals that the length could not be read, as opposed to a real size of zero.
            return -1;
        }

        /// <summary>
        /// Insert one <see cref="LogEntry" /> in the log file.
        /// </summary>
        /// <param name="entry">The <see cref="LogEntry" /> to insert.</param>
        public void Insert(LogEntry entry)
        {
            lock (m_lock)
            {
                // Force logging only when the persistence has been initialized.
                if (m_initializationException != null)
                {
                    return;
                }

                try
                {
                    // Capacity is checked before writing, so the file can reach
                    // MaxDatabaseLogCapacity entries before the next insert rotates it.
                    if (m_entryCount >= MaxDatabaseLogCapacity)
                    {
                        // For example, with 100000 entries, a capacity of 100000 and Hysteresis
                        // 10000, 100000 - 100000 + 10000 = 10000 oldest entries are dropped, and
                        // after this insert the file holds 90001.
                        var obsoleteEntryCount = m_entryCount - MaxDatabaseLogCapacity + Hysteresis;

                        RotateFile(obsoleteEntryCount);
                    }

                    // The returned value is the new header count, so the cache always follows the
                    // file rather than being incremented separately.
                    m_entryCount = Insert(entry, m_writer, m_reader);
                    // Flushing after each entry puts it on disk before the lock is released, where
                    // readers using their own handles can see it.
                    m_writer.Flush();
                }
                catch (Exception exception)
                {
                    // Any write failure disables the instance and is rethrown; later Inserts
                    // return silently until ResetPersistence succeeds.
                    m_initializationException = exception;
                    throw;
                }
            }
        }

        /// <summary>
        /// Deletes and creates a database.
        /// </summary>
        public void ResetPersistence()
        {
            lock (m_lock)
            {
                // DeletePersistence closes and deletes the current file only when the instance is
                // initialized; PreparePersistence then rescans LogDir and creates a new file if
                // nothing usable is left.
                DeletePersistence();
                PreparePersistence();
            }
        }

        /// <summary>
        /// Select the log entries matching criteria in the log file.
        /// </summary>
        /// <param name="searchCriteria">The search criteria.</param>
        /// <returns>The selected log entries (never returns <c>null</c>).</returns>
        public IEnumerable<LogEntry> Select(SearchCriteria searchCriteria)
        {
            // Because this is an iterator, the lock is taken on the first MoveNext and held across
            // yields until enumeration ends or the enumerator is disposed, which blocks other
            // callers meanwhile.
            lock (m_lock)
            {
                if (m_initializationException != null)
                {
                    // A disabled instance reports its stored exception as one synthetic error
                    // entry instead of throwing, so log viewers can show why logging stopped.
                    yield return new LogEntry()
                    {
                        Timestamp = DateTime.Now,
                        Severity = SeverityLevels.Error,
                        Message = "The logger cannot log message anymore. Correct the underlying situation and then restart the service.",
                        Exception = m_initializationException,
                        ExceptionText = m_initializationException.Message
                    };

                    yield break;
                }

                // Entries arrive newest first because the static Select reads the file backward
                // from its end.
                foreach (var entry in Select(m_reader, searchCriteria))
                {
                    yield return entry;
                }
            }
        }

        /// <summary>
        /// Update the list of sources. Sources that expire are removed from the list.
        /// </summary>
        /// <param name="sources">The sources to update.</param>
        public void UpdateSources(IEnumerable<Source> sources)
        {
            lock (m_lock)
            {
                // Force logging only when the persistence has been initialized.
                if (m_initializationException != null)
                {
                    return;
                }

                // InsertSources writes the given sequence as it is, within the segment size and
                // count limits, replacing the stored list.
                InsertSources(sources, m_writer);
            }
        }

        internal void DeletePersistence()
        {
            lock (m_lock)
            {
                // Only an initialized instance has a file of its own to delete; otherwise the
                // method does nothing.
                if (m_initializationException == null)
                {
                    if (m_fileStream != null)
                    {
                        m_fileStream.Close();
                    }

                    if (m_reader != null)
                    {
                        m_reader.Close();
                    }

                    if (m_writer != null)
                    {
                        m_writer.Close();
                    }

                    // The streams are closed before deleting, because the instance's own
                    // FileStream handle would otherwise block deletion.
                    if (File.Exists(m_filename))
                    {
                        File.Delete(m_filename);
                    }
                }
            }
        }

        #endregion

        #region Methods [Private]

        /// <summary>
        /// Repairs a version 2 file in place: it walks the entries forward, moves the valid data
        /// that follows each corrupt region down, truncates after the last good entry and rewrites
        /// the header count to the number of entries parsed.
        /// </summary>
        private static void AdjustFileLength(BinaryReader reader)
        {
            var recordCount = 0;
            var isCorrupted = false;
            // -1 is the sentinel for "no entry parsed yet", which the finally block turns into an
            // empty log.
            long? lastCleanPosition = -1;

            try
            {
                int count = ExtractRecordCount(reader);
                // A header count of zero skips the scan entirely, so the finally block truncates
                // everything after the header.
                if (count > 0)
                {
                    reader.BaseStream.Seek(32774, SeekOrigin.Begin);

                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        try
                        {
                            // A forward read checks both delimiters and leaves the position at the
                            // next entry's leading length.
                            ExtractEntryV2(reader, true);
                            recordCount++;
                            lastCleanPosition = reader.BaseStream.Position;
                        }
                        catch
                        {
                            isCorrupted = true;
                            // RecoverNextEntry finds the next position where a complete entry
                            // validates, shifts the rest of the file down to lastCleanPosition (or
                            // the first entry position when none parsed yet) and seeks there, so
                            // this loop re-reads from the clean point.
                            reader = RecoverNextEntry(reader, lastCleanPosition == -1 ? 32774 : lastCleanPosition);
                        }
                    }
                }
            }
            finally
            {
                // If nothing parsed, the file is treated as empty: count 0 and length 32774.
                if (lastCleanPosition == -1)
                {
                    recordCount = 0;
                    lastCleanPosition = 32774;
                }
            }

            // Disposing this writer also closes reader's stream, so nothing may use reader after
            // this block.
            using (var writer = new BinaryWriter(reader.BaseStream))
            {
                writer.BaseStream.Seek(1, SeekOrigin.Begin);
                writer.Write(recordCount);

                // Cuts off any partial or unrecoverable bytes after the last entry that parsed.
                reader.BaseStream.SetLength((long)lastCleanPosition);

                if (isCorrupted)
                {
                    // Insert appends the notice and increments the count just written, so the
                    // final header count includes it.
                    Insert(new LogEntry(SeverityLevels.Information, "PlateReader", "Some corruption has been detected in this log file. Some logs may have been lost"), writer, reader);
                }
            }
        }

        private static bool CheckDatabaseVersion(string filePath)
        {
            try
            {
                using (var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // ReadByte returns -1 on an empty file, which never equals 2, so an empty file
                    // counts as the wrong version.
                    var version = fileStream.ReadByte();
                    return version == ExpectedDatabaseSchemaVersion;
                }
            }
            catch
            {
                // Any failure to open is reported as a version mismatch, which callers handle by
                // trying Migrate.
                return false;
            }
        }

        private static bool CheckIntegrity(string logFilePath)
        {
            try
            {
                // ReadWrite access is required because AdjustFileLength may rewrite and truncate
                // the file; FileShare.Read makes the open fail while another handle writes to it.
                using (var reader = new BinaryReader(File.Open(logFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)))
                {
                    var version = reader.ReadByte();
                    // Only version 2 files are checked; callers migrate version 1 files before
                    // calling this.
                    if (version != 2)
                    {
                        return false;
                    }

                    // A negative count cannot come from Insert, so it is treated as corruption.
                    var count = reader.ReadInt32();
                    if (count < 0)
                    {
                        return false;
                    }

                    // Move up to the record position
                    SelectSourcesV2(reader).Count();

                    // This check also repairs: it may truncate the file and rewrite its count and
                    // append a notice entry.
                    AdjustFileLength(reader);
                }
            }
            catch
            {
                // Any exception, including one raised while repairing, means the file is not used.
                return false;
            }

            return true;
        }

        private static FileInfo CreateDatabaseFile(string fileName)
        {
            try
            {
                // File.OpenWrite does not truncate an existing file; SetLength below does that.
                using (var fileStream = File.OpenWrite(fileName))
                {
                    using (var writer = new BinaryWriter(fileStream))
                    {
                        // The 6 header bytes: version, a zero record count and a zero source
                        // count.
                        writer.Write((byte)ExpectedDatabaseSchemaVersion); // version
                        writer.Write(0);// Record count
                        writer.Write((byte)0);// Filter record count
                        // Sets the file length to the header size, so the file is created with its
                        // header zone zero-filled and any existing entries are removed.
                        fileStream.SetLength(32774);
                    }
                }
            }
            catch (Exception)
            {
                // A partly written file is removed so a later scan does not pick it up, then the
                // error is rethrown.
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
                throw;
            }

            return new FileInfo(fileName);
        }

        private static ulong DeleteAllEntries(BinaryWriter writer)
        {
            // A null writer means no file is open, so no space is freed.
            if (writer == null)
            {
                return 0;
            }

            var currentLength = writer.BaseStream.Length;
            writer.BaseStream.Seek(1, SeekOrigin.Begin);
            // The count is zeroed before truncating; source records live inside the header zone
            // and survive.
            writer.Write(0);
            writer.BaseStream.SetLength(32774L);
            // Math.Max keeps the result non-negative before the cast to ulong.
            return (ulong)Math.Max(0, currentLength - 32774);
        }

        private static LogEntry ExtractEntryV1(BinaryReader reader)
        {
            // In version 1 the length is checked only for its sign; the fields themselves are read
            // in sequence.
            var totalLength = reader.ReadInt32();
            if (totalLength < 0)
            {
                throw new InvalidDataException("Log entry claimed to have a length of " + totalLength + " bytes.");
            }

            LogEntry entry;
            try
            {
                entry = new LogEntry()
                {
                    Timestamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc),
                    Severity = (SeverityLevels)reader.ReadByte(),
                    LogType = reader.ReadInt32(),
                    Source = reader.ReadString(),
                    Message = reader.ReadString(),
                    ExceptionText = reader.ReadString()
                };

                // Skips the 4 bytes that follow the fields in a version 1 entry, leaving the
                // reader at the next entry.
                reader.BaseStream.Seek(4, SeekOrigin.Current);
            }
            catch (Exception exception)
            {
                // Wrapping gives callers a single exception type for truncated or malformed
                // entries.
                throw new InvalidDataException("Error reading log entry.", exception);
            }

            return entry;
        }

        private static LogEntry ExtractEntryV2(BinaryReader reader, bool readingForward)
        {
            // Forward reads see the leading length; backward reads start at the trailing copy.
            // Both equal the byte count from the start delimiter to the end of the trailing
            // length.
            var totalLength = reader.ReadInt32();
            if (totalLength < 0)
            {
                throw new InvalidDataException("Log entry claimed to have a length of " + totalLength + " bytes.");
            }

            // If we are going through the log file in reverse, move back.
            if (!readingForward)
            {
                // Move backward like: [length][[start][start]][date][data][end]
                reader.BaseStream.Seek(-8, SeekOrigin.Current);
            }

            // In a backward read the 4 bytes read here, after the -8 seek, are the end delimiter
            // of the entry, not its start delimiter.
            var delimiter = reader.ReadBytes(EntryStartDelimiter.Length);

            if (readingForward)
            {
                // First delimiter should be the start.
                if (!EntryStartDelimiter.SequenceEqual(delimiter))
                {
                    throw new InvalidDataException("Could not read the start delimiter");
                }
            }
            else
            {
                // Returns to the end of the entry, so that subtracting totalLength lands exactly
                // on the start delimiter.
                reader.BaseStream.Seek(4, SeekOrigin.Current);

                // First delimiter should be the end.
                if (!EntryEndDelimiter.SequenceEqual(delimiter))
                {
                    throw new InvalidDataException("Could not read the end delimiter");
                }
            }

            LogEntry entry;
            try
            {
                if (!readingForward)
                {       // Move backward like: [delim][[start][start]][date][data][end]
                    // For example, with 60 bytes of fields totalLength is 4 + 60 + 4 + 4 = 72, and
                    // the end of the entry minus 72 is the first byte of the start delimiter.
                    reader.BaseStream.Seek(-totalLength, SeekOrigin.Current);     // Move backward total length of the entry ... We are now at the start delimiter.

                    // First delimiter should be the start.
                    var secondDelimiter = reader.ReadBytes(EntryEndDelimiter.Length);
                    if (!EntryStartDelimiter.SequenceEqual(secondDelimiter))
                    {
                        throw new InvalidDataException("Could not read the start delimiter");
                    }

                    // Move backward like: [delim][[length][start]][date][data][end]
                    // We are now at the beginning of the entry.
                }
                // Fields must be read in the same order Insert writes them: ticks, severity byte,
                // log type, source, message, exception text.
                entry = new LogEntry()
                {
                    Timestamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc),
                    Severity = (SeverityLevels)reader.ReadByte(),
                    LogType = reader.ReadInt32(),
                    Source = reader.ReadString(),
                    Message = reader.ReadString(),
                    ExceptionText = reader.ReadString()
                };

                if (readingForward)
                {   // Move forward like: [date][data][end][delim]
                    // A missing end delimiter means the strings consumed a wrong number of bytes,
                    // so the entry is rejected.
                    delimiter = reader.ReadBytes(EntryEndDelimiter.Length);
                    if (!EntryEndDelimiter.SequenceEqual(delimiter))
                    {
                        throw new InvalidDataException("Could not read the end delimiter");
                    }
                }

                if (!readingForward)
                {
                    // From the end delimiter, going back totalLength bytes lands 8 bytes before
                    // the start delimiter, on the previous entry's trailing length, so the next
                    // backward call can chain.
                    reader.BaseStream.Seek(-totalLength, SeekOrigin.Current);
                }
                else
                {
                    // We should now be at [length][delim][[data][end][delim]
                    reader.BaseStream.Seek(4, SeekOrigin.Current);
                    // [length][delim][data][end][[length]]
                }
            }
            catch (Exception exception)
            {
                // I/O and format errors alike become InvalidDataException, which the recovery and
                // read loops catch.
                throw new InvalidDataException("Error reading log entry.", exception);
            }

            return entry;
        }

        private static int ExtractRecordCount(BinaryReader reader)
        {
            // Leaves the reader at byte 5, the source count, which SelectSourcesV1 and
            // SelectSourcesV2 rely on by seeking there themselves.
            reader.BaseStream.Seek(1, SeekOrigin.Begin);
            return reader.ReadInt32();
        }

        /// <summary>
        /// Extract the timestamp of a given log entry.
        /// Moves the target stream to the next log entry.
        /// This method assumes the file stream is in position to start reading the log entries.
        /// </summary>
        /// <param name="reader">the binary reader</param>
        /// <returns>The timestamp of the log entry (also in UTC).</returns>
        private static DateTime ExtractTimestamp(BinaryReader reader)
        {
            var totalLength = reader.ReadInt32();
            // Skips the start delimiter without checking it, so this scan assumes a file already
            // checked by CheckIntegrity.
            reader.BaseStream.Seek(EntryStartDelimiter.Length, SeekOrigin.Current);
            var timestamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);

            // After 4 delimiter bytes and 8 tick bytes, totalLength - 12 bytes remain; for example
            // 72 - 12 = 60 skips to the next entry's leading length.
            reader.BaseStream.Seek(totalLength - 8 - EntryStartDelimiter.Length, SeekOrigin.Current);

            return timestamp;
        }

        /// <summary>
        /// Extract the count of log entries that are older then the given threshold.
        /// </summary>
        /// <param name="threshold">The threshold to use.</param>
        /// <param name="sourceReader">The source log entries to rotate.</param>
        /// <returns>The count of log entries before the threshold.</returns>
        private static int GetOlderLogCount(DateTime threshold, BinaryReader sourceReader)
        {
            var obsoleteEntryCount = 0;

            var recordCount = ExtractRecordCount(sourceReader);

            // Starts at the first entry, independently of wherever the shared stream was left.
            sourceReader.BaseStream.Seek(32774, SeekOrigin.Begin);

            // Stored timestamps are UTC ticks, so the threshold is converted first;
            // ToUniversalTime treats an Unspecified value as local time.
            threshold = threshold.ToUniversalTime();

            for (var i = 0; i < recordCount; i++)
            {
                var timestamp = ExtractTimestamp(sourceReader);
                if (timestamp >= threshold)
                {
                    // Stops at the first entry not older than the threshold, so the result counts
                    // only a prefix of the file.
                    break;
                }

                ++obsoleteEntryCount;
            }

            return obsoleteEntryCount;
        }

        private static int Insert(LogEntry entry, BinaryWriter writer, BinaryReader reader)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            // Entries are only ever appended, which keeps the file in insertion order for backward
            // reads and prefix culling.
            writer.BaseStream.Seek(0L, SeekOrigin.End);
            // The entry is built in memory first so both length fields can be patched and the
            // record written in a single Write call.
            using (var stream = new MemoryStream())
            {
                using (var entryWriter = new BinaryWriter(stream))
                {
                    // Placeholder for the leading length, which is patched once the full size is
                    // known.
                    entryWriter.Write(0);
                    var startEntry = entryWriter.BaseStream.Position;
                    entryWriter.Write(EntryStartDelimiter);
                    entryWriter.Write(entry.Timestamp.ToUniversalTime().Ticks);
                    entryWriter.Write((byte)entry.Severity);
                    entryWriter.Write(entry.LogType);
                    entryWriter.Write(Truncate(entry.Source ?? string.Empty, 100));
                    entryWriter.Write(Truncate(entry.Message ?? string.Empty, 1000));
                    entryWriter.Write(Truncate(entry.ExceptionText ?? string.Empty, 4000));
                    entryWriter.Write(EntryEndDelimiter);
                    // Counts from the start delimiter to the end of the trailing length: Position
                    // - startEntry covers the delimiters and fields, and + 4 adds the trailing
                    // length itself.
                    var totalLength = (int)(entryWriter.BaseStream.Position - startEntry) + 4;
                    entryWriter.Write(totalLength);
                    // startEntry - 4 is offset 0 of the buffer, where the placeholder sits.
                    entryWriter.BaseStream.Seek(startEntry - 4, SeekOrigin.Begin);
                    entryWriter.Write(totalLength);

                    writer.Write(stream.ToArray());
                }
            }

            // Reads the current count from the same file through the reader, so the header stays
            // the single source of truth even when the caller's cache is stale.
            var index = ExtractRecordCount(reader);
            writer.Seek(1, SeekOrigin.Begin);
            // The incremented count is written back to bytes 1 to 4 and returned, so the caller
            // gets the new total.
            writer.Write(++index);
            writer.Flush();

            return index;
        }

        private static void InsertSources(IEnumerable<Source> sources, BinaryWriter writer)
        {
            // With no open writer there is nowhere to store sources, so the call is ignored.
            if (writer == null)
            {
                return;
            }

            var recordCount = 0;
            var recordLength = 0;
            // Source records start at byte 6, after the version, record count and source count
            // bytes.
            writer.BaseStream.Seek(6L, SeekOrigin.Begin);

            foreach (var source in sources)
            {
                // Each source is charged the bytes it takes on disk against SourceSegmentSize:
                // the length prefix and UTF-8 name, plus 8 expiration and 4 level bytes.
                var nameLength = Encoding.UTF8.GetByteCount(source.Name);
                var prefixLength = nameLength < 0x80 ? 1 : nameLength < 0x4000 ? 2 : nameLength < 0x200000 ? 3 : nameLength < 0x10000000 ? 4 : 5;
                var sourceLength = prefixLength + nameLength + 12;
                // The loop stops at the first source that would exceed the budget or the count
                // limit; that source and all later ones are not written.
                if (recordLength + sourceLength > SourceSegmentSize || recordCount >= 255)
                {
                    break;
                }

                recordLength += sourceLength;
                ++recordCount;

                writer.Write(source.Name);
                writer.Write(source.ExpiresOn.Ticks);
                writer.Write((int)source.Level);
            }

            // The count is written after the records so it reflects how many the loop actually
            // wrote; bytes left from an earlier, longer list are never read because the count
            // bounds them.
            writer.BaseStream.Seek(5L, SeekOrigin.Begin);
            writer.Write((byte)recordCount);
        }

        private static bool MigrateEntryV1ToV2(BinaryReader reader, BinaryWriter writer)
        {
            try
            {
                // This just migrate v1 log to v2
                LogEntry entry = ExtractEntryV1(reader);
                // Insert needs a reader on the target stream to read and update the new file's
                // header count.
                var rederForWriter = new BinaryReader(writer.BaseStream);
                Insert(entry, writer, rederForWriter);
            }
            catch (Exception)
            {
                // A false result stops the migration loop at the first unreadable version 1 entry.
                return false;
            }

            return true;
        }

        private static void MigrateSourcesV1ToV2(BinaryReader reader, BinaryWriter writer)
        {
            // Version 1 source records carry no level, so migrated sources keep whatever Level
            // Source has when SelectSourcesV1 leaves it unset.
            var sources = SelectSourcesV1(reader);
            InsertSources(sources, writer);
        }

        private static bool MigrateV1ToV2(BinaryReader reader, string newFileName)
        {
            try
            {
                CreateDatabaseFile(newFileName);

                using (var writer = new BinaryWriter(File.Open(newFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)))
                {
                    writer.BaseStream.Seek(0, SeekOrigin.Begin);
                    // Marks the target as version 2 before any records are copied.
                    writer.Write((byte)2);
                    MigrateSourcesV1ToV2(reader, writer);

                    // Both files put their first entry at 32774, so both streams are positioned
                    // there before copying.
                    reader.BaseStream.Seek(32774, SeekOrigin.Begin);
                    writer.BaseStream.Seek(32774, SeekOrigin.Begin);

                    // Copies until the source ends or an entry fails to parse; entries after the
                    // first bad one are not carried over.
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        if (!MigrateEntryV1ToV2(reader, writer))
                        {
                            break;
                        }
                    }
                    writer.Flush();
                }
            }
            catch (Exception)
            {
                // Any failure is reported as false instead of thrown.
                return false;
            }

            return true;
        }

        private static IEnumerable<LogEntry> ReadEntriesV2(BinaryReader reader, ref long offset)
        {
            var result = new List<LogEntry>();

            var count = ExtractRecordCount(reader);
            // A zero or negative offset starts at the first entry; a positive offset resumes where
            // an earlier call stopped.
            var currentPosition = offset > 0 ? offset : 32774;

            // An empty file returns no entries and leaves the offset unchanged.
            if (count <= 0)
            {
                return result;
            }
            reader.BaseStream.Seek(currentPosition, SeekOrigin.Begin);
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                try
                {
                    result.Add(ExtractEntryV2(reader, true));
                    // The offset moves only after a whole entry has been parsed, so it always
                    // points at the first entry not yet returned.
                    offset = reader.BaseStream.Position;
                }
                catch
                {
                    // Reading stops at the first unparsable entry, for example one still being
                    // written, and the next call retries it from the saved offset.
                    break;
                }
            }

            return result;
        }

        private static BinaryReader RecoverNextEntry(BinaryReader reader, long? validationPosition)
        {
            var originalValidationPosition = validationPosition;
            // Tries every byte position after the last clean one until an entry validates fully:
            // length, both delimiters and matching trailing length.
            for (validationPosition++; validationPosition <= reader.BaseStream.Length; validationPosition++)
            {
                reader.BaseStream.Seek((long)validationPosition, SeekOrigin.Begin);
                if (ValidateEntry(reader))    // This will end the first loop.
                {
                    reader.BaseStream.Seek((long)validationPosition, SeekOrigin.Begin);

                    var newPosition = originalValidationPosition;
                    var readerPosition = validationPosition;
                    // This writer is never disposed, because disposing it would close the shared
                    // stream the caller is still reading.
                    var transferWriter = new BinaryWriter(reader.BaseStream);

                    while (readerPosition < reader.BaseStream.Length)
                    {
                        int length;
                        // Data is moved in chunks of at most 1000 bytes, going forward; this is
                        // safe because the destination is always before the source.
                        if (reader.BaseStream.Length - readerPosition > 1000)
                        {
                            length = 1000;
                        }
                        else
                        {
                            length = (int)(reader.BaseStream.Length - readerPosition);
                        }

                        reader.BaseStream.Seek((long)readerPosition, SeekOrigin.Begin);
                        var data = reader.ReadBytes(length);
                        transferWriter.BaseStream.Seek((long)newPosition, SeekOrigin.Begin);
                        transferWriter.Write(data, 0, length);

                        newPosition += length;
                        readerPosition += length;
                    }

                    transferWriter.Flush();
                    // For example, with a clean position of 40000, a valid entry at 40050 and a
                    // length of 41000, the last 950 bytes move to 40000 and the file becomes 40950
                    // bytes long.
                    reader.BaseStream.SetLength((long)newPosition);

                    // We are back
                    reader.BaseStream.Seek((long)originalValidationPosition, SeekOrigin.Begin);
                    return reader;
                }
            }

            // If no later position validates, no data is moved.
            return reader;
        }

        private static IEnumerable<LogEntry> Select(BinaryReader reader, SearchCriteria searchCriteria)
        {
            // A missing reader yields nothing rather than throwing.
            if (reader == null)
            {
                yield break;
            }

            var count = 0;
            var entryCount = ExtractRecordCount(reader);
            if (entryCount > 0)
            {
                // The last 4 bytes of the file are the newest entry's trailing length, where the
                // backward walk begins.
                reader.BaseStream.Seek(-4, SeekOrigin.End);
                // Exactly entryCount entries are visited, because the backward read from the first
                // entry lands inside the header.
                for (var i = 0; i < entryCount; ++i)
                {
                    LogEntry entry = ExtractEntryV2(reader, false);

                    if (entry.Match(searchCriteria))
                    {
                        yield return entry;

                        // A Top of zero or less means no limit; with Top 3 the search ends right
                        // after the third match.
                        if (searchCriteria.Top > 0 && searchCriteria.Top == ++count)
                        {
                            yield break;
                        }
                    }
                    else if (searchCriteria.LowerTimestamp != null)
                    {
                        if (searchCriteria.LowerTimestamp.Value.ToUniversalTime() > entry.Timestamp)
                        {
                            yield break;
                        }
                    }
                }
            }
        }

        private static IEnumerable<Source> SelectSourcesV1(BinaryReader reader)
        {
            if (reader == null)
            {
                yield break;
            }

            // Byte 5 holds the source count; ReadByte returns -1 at end of stream, which makes the
            // loop run zero times.
            reader.BaseStream.Seek(5, SeekOrigin.Begin);
            var sourceCount = reader.BaseStream.ReadByte();
            for (var i = 0; i < sourceCount; ++i)
            {
                yield return new Source()
                {
                    Name = reader.ReadString(),
                    ExpiresOn = new DateTime(reader.ReadInt64(), DateTimeKind.Utc)
                };
            }
        }

        /// <summary>
        /// This iterator is lazy and reads from the reader's current position, so every source must
        /// be consumed to reach the position after the source records.
        /// </summary>
        private static IEnumerable<Source> SelectSourcesV2(BinaryReader reader)
        {
            if (reader == null)
            {
                yield break;
            }

            // Version 2 source records are name, expiration ticks and a 4-byte level, read in that
            // order.
            reader.BaseStream.Seek(5, SeekOrigin.Begin);
            var sourceCount = reader.BaseStream.ReadByte();
            for (var i = 0; i < sourceCount; ++i)
            {
                yield return new Source()
                {
                    Name = reader.ReadString(),
                    ExpiresOn = new DateTime(reader.ReadInt64(), DateTimeKind.Utc),
                    Level = (SeverityLevels)reader.ReadInt32()
                };
            }
        }

        /// <summary>
        /// Negated comparisons sort the newest write time first and break ties with the larger file
        /// first, so PreparePersistence examines the most recent log first.
        /// </summary>
        private static int SortExistingLogFiles(FileInfo p1, FileInfo p2)
        {
            // Compare file LastWriteTime.
            int comparison = -p1.LastWriteTime.CompareTo(p2.LastWriteTime);
            if (comparison != 0)
            {
                return comparison;
            }

            // Compare number of entries.
            return -p1.Length.CompareTo(p2.Length);
        }

        /// <summary>
        /// Create a new log file containing only the newest log entries.
        /// </summary>
        /// <param name="obsoleteCount">The number of logs that are become obsolete, that should not be included in the new log file.</param>
        /// <param name="sourceReader">The source log entries.</param>
        /// <param name="targetWriter">The target log entries.</param>
        private static void TransferNewestEntries(int obsoleteCount, BinaryReader sourceReader, BinaryWriter targetWriter)
        {
            sourceReader.BaseStream.Seek(0, SeekOrigin.Begin);

            targetWriter.BaseStream.Seek(0, SeekOrigin.Begin);

            // Transfer filter source segment in its entirety.
            var buffer = new byte[32774];
            // The header zone, including the record count and source records, is copied as it is;
            // the count is corrected at the end.
            sourceReader.BaseStream.Read(buffer, 0, buffer.Length);
            targetWriter.BaseStream.Write(buffer, 0, buffer.Length);
            // Truncates the target to the header in case it already held data from an earlier file
            // with the same name.
            targetWriter.BaseStream.SetLength(targetWriter.BaseStream.Position);     // Resize the file

            var totalRecords = ExtractRecordCount(sourceReader);
            // For example, 100000 records with 10000 obsolete leaves 90000 in the new file.
            var targetRecords = totalRecords - obsoleteCount;

            // Move source stream to the log entry segment.
            sourceReader.BaseStream.Seek(32774, SeekOrigin.Begin);

            // Move target stream to the beginning of the log segment.
            targetWriter.BaseStream.Seek(32774, SeekOrigin.Begin);

            for (var i = 0; i < totalRecords; ++i)
            {
                // The leading length equals the number of bytes that follow it for this entry, so
                // reading or skipping that many lands on the next entry.
                var entryLength = sourceReader.ReadInt32();

                if (i < obsoleteCount)
                {
                    // Obsolete entries are the oldest ones at the front of the file and are
                    // skipped without parsing.
                    sourceReader.BaseStream.Seek(entryLength, SeekOrigin.Current);
                    continue;
                }

                // The length is rewritten separately because it was already consumed from the
                // source.
                targetWriter.Write(entryLength);
                var data = new byte[entryLength];
                sourceReader.BaseStream.Read(data, 0, data.Length);
                targetWriter.BaseStream.Write(data, 0, data.Length);
            }

            targetWriter.BaseStream.Seek(1, SeekOrigin.Begin);
            // Writes the reduced count into the copied header.
            targetWriter.Write(targetRecords);
        }

        private static bool ValidateEntry(BinaryReader reader)
        {
            try
            {
                var currentPosition = reader.BaseStream.Position;
                var entryLength = reader.ReadInt32();
                if (entryLength < 0)
                {
                    return false;
                }

                var startDelimiter = reader.ReadBytes(EntryStartDelimiter.Length);
                if (!startDelimiter.SequenceEqual(EntryStartDelimiter))
                {
                    return false;
                }

                // currentPosition + 4 + entryLength is the end of the entry, and 8 bytes back from
                // that is the end delimiter.
                var endEntryPosition = currentPosition + entryLength - EntryEndDelimiter.Length;
                reader.BaseStream.Seek(endEntryPosition, SeekOrigin.Begin);

                var endDelimiter = reader.ReadBytes(EntryEndDelimiter.Length);
                if (!endDelimiter.SequenceEqual(EntryEndDelimiter))
                {
                    return false;
                }

                var entryTotalength = reader.ReadInt32();

                // A matching trailing length confirms the frame without parsing any of the fields.
                return entryLength == entryTotalength;
            }
            catch (Exception)
            {
                // Reading past the end, or seeking to a negative position, counts as an invalid
                // entry.
                return false;
            }
        }

        private void CloseStream()
        {
            if (m_fileStream != null)
            {
                // All three objects share one stream, so closing them one after another closes it
                // more than once, which FileStream tolerates.
                m_fileStream.Close();
                m_fileStream.Dispose();
                m_fileStream = null;
            }

            if (m_reader != null)
            {
                m_reader.Close();
                // Nulling the fields lets later code test them to see whether a file is open.
                m_reader = null;
            }

            if (m_writer != null)
            {
                m_writer.Close();
                m_writer = null;
            }
        }

        private string GetNewFileName()
        {
            // The random name plus the .lf extension still matches LogFileSearchPattern, so the
            // next scan finds rotated and migrated files.
            return Path.Combine(LogDir, Path.GetRandomFileName() + LogFileExtension);
        }

        private string Migrate(string fileFullName)
        {
            // ReadWrite access with FileShare.Read fails while another handle is writing, which
            // callers catch or see as an exception.
            using (var reader = new BinaryReader(File.Open(fileFullName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)))
            {
                var version = reader.ReadByte();
                if (version == 1)
                {
                    // LogDir is never null because of its getter, but it can be empty if m_logDir
                    // was set to ""; then the source file's own folder is used.
                    var logdir = LogDir != "" ? LogDir : Directory.GetParent(fileFullName).FullName;
                    var newFileName = Path.Combine(logdir, Path.GetRandomFileName() + LogFileExtension);

                    CreateDatabaseFile(newFileName);
                    if (!MigrateV1ToV2(reader, newFileName))
                    {
                        File.Delete(newFileName);
                        throw new InvalidDataException("The log file could not be converted.");
                    }
                    return newFileName;
                }
            }

            // "" tells callers that no conversion happened, meaning the file was not version 1.
            return "";
        }

        private void PreparePersistence()
        {
            lock (m_lock)
            {
                // The instance is disabled first, so a failure anywhere below leaves it disabled
                // with the real exception stored.
                m_initializationException = new InvalidOperationException("The logger is not yet initialized");
                m_entryCount = 0;
                // Streams from a previous file are released before the scan, because their handle
                // would block deletion or repair.
                CloseStream();

                try
                {
                    m_filename = string.Empty;
                    var files = new List<FileInfo>();
                    foreach (var filename in Directory.GetFiles(LogDir, LogFileSearchPattern, SearchOption.TopDirectoryOnly))
                    {
                        files.Add(new FileInfo(filename));
                    }

                    // Sorting newest first means the first version 2 file that passes
                    // CheckIntegrity becomes the log to use.
                    files.Sort(SortExistingLogFiles);

                    FileInfo goodFile = null;
                    foreach (var file in files)
                    {
                        // Once a good file is chosen, every later file goes through Migrate, as
                        // does any earlier file whose version is not 2: a file that is not version
                        // 1 yields "" and is deleted, while a version 1 file is converted and kept
                        // only if the copy passes CheckIntegrity.
                        if (goodFile != null || !CheckDatabaseVersion(file.FullName))
                        {
                            try
                            {
                                var newFileName = Migrate(file.FullName);

                                if (newFileName != "")
                                {
                                    if (CheckIntegrity(newFileName))
                                    {
                                        goodFile = goodFile ?? new FileInfo(newFileName);
                                        file.Delete();
                                    }
                                    else
                                    {
                                        File.Delete(newFileName);
                                    }
                                }
                                else
                                {
                                    file.Delete();
                                }

                                continue;
                            }
                            catch
                            {
                                // A file that fails to migrate is skipped, so one bad file does
                                // not stop the scan.
                                continue;
                            }
                        }

                        // Reached only for version 2 files while no good file has been chosen; the
                        // check also repairs the file in place.
                        if (CheckIntegrity(file.FullName))
                        {
                            goodFile = file;
                        }
                    }

                    if (goodFile is null)
                    {
                        // With no usable file left, a new empty file is created under a random
                        // name.
                        goodFile = CreateDatabaseFile(GetNewFileName());
                    }

                    m_filename = goodFile.FullName;

                    // Opening the stream is the last step; only then is the initialization error
                    // cleared.
                    SetupFileStream();
                }
                catch (Exception exception)
                {
                    // The exception is stored instead of thrown, so the constructor and
                    // ResetPersistence return and the cause is reported later through Select.
                    m_initializationException = exception;
                }
            }
        }

        private void RotateFile(int obsoleteEntryCount)
        {
            // If at least one log entry need to be culled ...
            if (obsoleteEntryCount > 0)
            {
                var futureLogFileName = GetNewFileName();
                // The new file is created under a fresh random name, so the current file stays
                // intact until the copy finishes.
                var futureFileStream = File.Open(futureLogFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                var futureWriter = new BinaryWriter(futureFileStream);
                var futureReader = new BinaryReader(futureFileStream);

                try
                {
                    // Reads through the current m_reader, so it must run before CloseStream releases
                    // it.
                    TransferNewestEntries(obsoleteEntryCount, m_reader, futureWriter);

                    CloseStream();
                    // The old file is removed only after its newest entries have been copied.
                    File.Delete(m_filename);
                }
                catch
                {
                    futureFileStream.Dispose();
                    File.Delete(futureLogFileName);
                    throw;
                }

                m_filename = futureLogFileName;
                m_fileStream = futureFileStream;
                m_reader = futureReader;
                // The new file's stream, reader and writer become the instance's shared objects;
                // no reopen is needed.
                m_writer = futureWriter;

                // Refreshes the cache from the new header, so the next capacity check uses the
                // reduced count.
                m_entryCount = ExtractRecordCount(m_reader);
            }
        }

        private void SetupFileStream()
        {
            // FileShare.Read lets other handles read the log, such as the static GetSources and
            // ReadEntries, which request only read access, but no other handle may write to it.
            m_fileStream = File.Open(m_filename, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            m_reader = new BinaryReader(m_fileStream);
            m_writer = new BinaryWriter(m_fileStream);

            m_entryCount = ExtractRecordCount(m_reader);
            // Clearing the error last means any exception while opening or reading the count
            // leaves the instance disabled.
            m_initializationException = null;
        }
        #endregion
    }
}
