/*
 * Keeps log entries in one binary file made of a fixed header (a version byte, an Int32 record
 * count, a source-count byte and a 32768-byte source segment) followed by records that store their
 * size both before and after their payload, so the file can be walked forward from the header or
 * backward from its end. PreparePersistence, or the constructor that takes a file name, picks,
 * repairs or creates the file, and SetupFileStream then opens one stream shared by a reader and a
 * writer. Because both share one position, every operation seeks to the offset it needs while
 * holding m_lock. A non-null m_initializationException marks the store as unusable, and most
 * operations then return without effect. Insert appends records and rotates once the count reaches
 * MaxDatabaseLogCapacity, and CleanUp rotates away entries older than a date. Rotation copies the
 * header and the surviving newest records into a new randomly named file, which replaces the
 * current one.
 */
namespace Lantedor.LicensePlateManagement.Logger
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Encapsulates all interactions with the logger persistence.
    /// </summary>
    public class Persistence : IDisposable
    {
        /// <summary>
        /// Serializes use of the shared stream, reader, writer and counters. Monitor locks are
        /// reentrant, so ResetPersistence can call DeletePersistence and PreparePersistence, which
        /// take the same lock again.
        /// </summary>
        private readonly object m_lock = new object();

        /// <summary>
        /// Written as the first byte of every file this class creates. Files whose first byte
        /// differs are rejected by CheckDatabaseVersion and CheckIntegrity and deleted by
        /// PreparePersistence.
        /// </summary>
        private const int ExpectedDatabaseSchemaVersion = 1;

        /// <summary>
        /// Maximum number of log entries a persistence file can hold before rotating.
        /// </summary>
        public static int MaxDatabaseLogCapacity = 50000;

        /// <summary>
        /// Number of log entries to remove from the maximum log entries count when rotating the log file.
        /// db-max = db-max - hysteresis when maxDatabaseCapacity is reached
        /// </summary>
        public static int Hysteresis = 10000;

        private bool m_disposed;
        /// <summary>
        /// Null means ready. It starts non-null so every operation does nothing until
        /// SetupFileStream clears it. Failures in Insert, CleanUp and PreparePersistence store
        /// their exception here, which disables the store until PreparePersistence succeeds.
        /// </summary>
        private Exception m_initializationException = new InvalidOperationException("The logger is not yet initialized");
        /// <summary>
        /// Cached copy of the header's record count. SetupFileStream, Insert and RotateFile refresh
        /// it from the file.
        /// </summary>
        private int m_entryCount;

        private string m_logDir;
        private string m_filename;
        /// <summary>
        /// The reader and writer below wrap this same stream, so a seek by one moves the other too.
        /// </summary>
        private FileStream m_fileStream;
        private BinaryReader m_reader;
        private BinaryWriter m_writer;

        private const string LogFileExtension = ".lf";
        private const string LogFileSearchPattern = "*" + LogFileExtension;
        /// <summary>
        /// The header is 1 + 4 + 1 + SourceSegmentSize = 32774 bytes. That sum is used throughout
        /// as the offset of the first record.
        /// </summary>
        private const int SourceSegmentSize = 32768;

        #region Properties

        public string LogDir
        {
            get
            {
                // Falls back to the application base directory when no directory was set.
                return m_logDir ?? AppDomain.CurrentDomain.BaseDirectory;
            }
            set
            {
                // Directory creation failures are ignored and the value is still stored. A
                // directory that doesn't exist then makes PreparePersistence fail, and that
                // failure is captured there.
                if (value != null && !Directory.Exists(value))
                {
                    try
                    {
                        Directory.CreateDirectory(value);
                    }
                    catch
                    {
                    }
                }
                m_logDir = value;
            }
        }

        public string FilePath
        {
            get
            {
                // Path.Combine returns m_filename unchanged when it is rooted, as it is after
                // PreparePersistence or RotateFile, which store full paths.
                return Path.Combine(LogDir, m_filename);
            }
        }

        #endregion

        #region Constructor

        /// <param name="filename">Persistence file path</param>
        /// <param name="createFile">
        /// <para>False to verify the integrity of the specified file.</para>
        /// <para>True to create a new persistence file.</para>
        /// </param>
        public Persistence(string filename, bool createFile)
        {
            // A null or empty name leaves the object uninitialized, so its operations do nothing
            // until PreparePersistence is called.
            if (!string.IsNullOrEmpty(filename))
            {
                m_filename = filename;

                if (createFile)
                {
                    // Creates or overwrites the file with an empty header. Existing content beyond
                    // the header is cut off by SetLength.
                    CreateDatabaseFile(m_filename);
                }
                else if (!CheckDatabaseVersion(m_filename) || !CheckIntegrity(m_filename))
                {
                    throw new FileLoadException("Persistence is corrupted");
                }
                // Opens the shared stream and clears m_initializationException, which makes the
                // instance usable.
                SetupFileStream();
            }
        }

        /// <param name="logDir">Directory to store log files into</param>
        public Persistence(string logDir)
        {
            // Assigns the field directly, so the setter's directory creation doesn't run.
            // PreparePersistence must be called before the instance is usable.
            m_logDir = logDir;
        }
        #endregion
        #region IDisposable Members

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            // Disposing explicitly closes the stream. The finalizer path passes false and leaves
            // the stream alone.
            Dispose(true);
        }

        ~Persistence()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    // Only the explicit Dispose path closes the stream; the finalizer skips it.
                    CloseStream();
                }
                m_disposed = true;
            }
        }

        private void CloseStream()
        {
            if (m_fileStream != null)
            {
                // Closing the stream first means the later Close calls on the reader and writer
                // act on an already closed stream. Setting each field to null makes a repeated
                // call skip them.
                m_fileStream.Close();
                m_fileStream.Dispose();
                m_fileStream = null;
            }

            if (m_reader != null)
            {
                m_reader.Close();
                m_reader = null;
            }

            if (m_writer != null)
            {
                m_writer.Close();
                m_writer = null;
            }
        }

        #endregion

        #region Miscellaneous
        /// <summary>
        /// Removes the entries of the database that are older than the specified date.
        /// </summary>
        public void CleanUp(DateTime dateTime)
        {
            lock (m_lock)
            {
                // This check and every other step below run under the lock.
                if (m_initializationException != null)
                {
                    return;
                }
                // Counts the leading run of records older than dateTime, reading forward from the
                // first record.
                int oldLogCount = GetOlderLogCount(dateTime, m_reader);

                try
                {
                    // A count of zero makes RotateFile do nothing, so the current file is kept.
                    RotateFile(oldLogCount);
                }
                catch (Exception exception)
                {
                    // Any failure disables the store, and the exception is still rethrown to the
                    // caller.
                    m_initializationException = exception;
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the space consumed by the persistence
        /// </summary>
        public long GetSpaceTaken()
        {
            try
            {
                // Relative names resolve against the process's current directory. Any failure,
                // including a null file name, yields -1.
                var fileInfo = new System.IO.FileInfo(m_filename);
                return fileInfo.Length;
            }
            catch (Exception)
            {
            }
            return -1;
        }

        /// <summary>
        /// Deletes the existing persistence and prepares a new persistence without changing the log drive/directory.
        /// </summary>
        public void ResetPersistence()
        {
            lock (m_lock)
            {
                // Only closes and deletes the file when the store is initialized.
                // PreparePersistence then always rebuilds from whatever .lf files remain in
                // LogDir.
                DeletePersistence();
                // Fire Up new persistence
                PreparePersistence();
            }
        }

        /// <summary>
        /// Deletes all the entries of the database.
        /// </summary>
        /// <returns>The number of bytes removed</returns>
        public ulong DeleteAllEntries()
        {
            lock (m_lock)
            {
                if (m_initializationException != null)
                {
                    return 0;
                }
                // Zeroes the header count and truncates to the header length. The source segment
                // is kept, and the return value is the number of record bytes removed.
                var recordCount = DeleteAllEntries(m_writer);
                m_entryCount = 0;
                return recordCount;
            }
        }

        /// <summary>
        /// Gets all the sources logged in this persistence.
        /// </summary>
        public IEnumerable<Source> GetSources()
        {
            lock (m_lock)
            {
                if (m_initializationException != null)
                {
                    // Returns an empty list when uninitialized rather than touching the closed
                    // stream.
                    return new List<Source>();
                }

                // SelectSources is lazy, so the sequence is read into a list here while the lock
                // is held.
                return SelectSources(m_reader).ToList();
            }
        }

        /// <summary>
        /// Inserts a log entry into the persistence
        /// </summary>
        /// <param name="entry">Log entry that needs to be inserted</param>
        public void Insert(LogEntry entry)
        {
            lock (m_lock)
            {
                if (m_initializationException != null)
                {
                    return;
                }
                try
                {
                    // Example: with 50000 entries, MaxDatabaseLogCapacity 50000 and Hysteresis
                    // 10000, the oldest 10000 are dropped and the new entry becomes number 40001.
                    // A Hysteresis of 0 or less gives a count of 0 or less here, and RotateFile
                    // then does nothing.
                    if (m_entryCount >= MaxDatabaseLogCapacity)
                    {
                        int oldLogCount = (m_entryCount - MaxDatabaseLogCapacity + Hysteresis);
                        RotateFile(oldLogCount);
                    }
                    // The private Insert returns the header count after incrementing it, which
                    // keeps m_entryCount equal to the file.
                    m_entryCount = Insert(entry, m_writer, m_reader);
                    // Actually writes to disk. May cause performance problems.
                    // Side effect: data is not lost in case of an abrupt service shutdown 
                    m_writer.Flush();
                }
                catch (Exception exception)
                {
                    m_initializationException = exception;
                    throw;
                }
            }
        }

        /// <summary>
        /// Processes all file with extension ".lf" to create the persistence.
        /// </summary>
        public void PreparePersistence()
        {
            lock (m_lock)
            {
                // Marks the store uninitialized first, so it stays disabled if any step below
                // throws.
                m_initializationException = new InvalidOperationException("The logger is not yet initialized");
                m_entryCount = 0;
                CloseStream();

                try
                {

                    // Cleared so a failure below leaves no stale file name behind.
                    m_filename = string.Empty;
                    List<FileInfo> germanesLogFiles = new List<FileInfo>();
                    foreach (string logFilePath in Directory.GetFiles(LogDir, LogFileSearchPattern, SearchOption.TopDirectoryOnly))
                    {
                        germanesLogFiles.Add(new FileInfo(logFilePath));
                    }
                    // Newest last-write time first. Ties go to the larger file, so the most recent
                    // usable file is tried first.
                    germanesLogFiles.Sort(SortExistingLogFiles);

                    FileInfo bestCandidate = null;
                    foreach (FileInfo logFileInfo in germanesLogFiles)
                    {
                        // Once a candidate is chosen, every later, older file is deleted. Files
                        // with the wrong version are deleted whatever their position in the list.
                        if (bestCandidate != null || !CheckDatabaseVersion(logFileInfo.FullName))
                        {
                            // Delete obsolete file
                            try
                            {
                                logFileInfo.Delete();
                            }
                            catch
                            {
                                // Let the log file be in case the failure is circonstancial, like not enough hard drive space
                            }
                            continue;
                        }
                        // A file with the right version that fails the integrity check is neither
                        // chosen nor deleted. CheckIntegrity may also have truncated it as a
                        // repair.
                        if (CheckIntegrity(logFileInfo.FullName))
                        {
                            bestCandidate = logFileInfo;
                        }
                    }

                    // Create new persistence file
                    if (bestCandidate == null)
                    {
                        // Reached when no .lf file was usable, including when the directory has
                        // none. A new randomly named file is created.
                        bestCandidate = CreateDatabaseFile(GetNewFileName());
                    }

                    m_filename = bestCandidate.FullName;
                    SetupFileStream();
                }
                catch (Exception exception)
                {
                    // The exception is stored rather than rethrown. Callers see it later through
                    // Select's single Emergency entry.
                    m_initializationException = exception;
                    return;
                }
            }
        }

        /// <summary>
        /// Finds log entries inside the persistence based on a specific search criteria
        /// </summary>
        /// <param name="searchCriteria">Search criteria</param>
        /// <returns>Collection of LogEntry</returns>
        public IEnumerable<LogEntry> Select(SearchCriteria searchCriteria)
        {
            lock (m_lock)
            {
                if (m_initializationException != null)
                {
                    // This is an iterator, so the lock is taken at the first MoveNext and held
                    // until enumeration ends or the enumerator is disposed.
                    yield return new LogEntry { Timestamp = DateTime.Now, Severity = SeverityLevels.Emergency, Message = "The logger cannot log message anymore. Correct the underlying situation and then restart the service.", Exception = m_initializationException, ExceptionText = m_initializationException.Message };
                    yield break;
                }

                // Yields entries newest first from the shared reader, while the lock is still
                // held.
                foreach (LogEntry entry in Select(m_reader, searchCriteria))
                {
                    yield return entry;
                }
            }
        }

        /// <summary>
        /// Updates collection of log sources.
        /// </summary>
        /// <param name="sources">Updated collection.</param>
        public void UpdateSources(IEnumerable<Source> sources)
        {
            lock (m_lock)
            {
                if (m_initializationException != null)
                {
                    return;
                }
                // Rewrites the source segment from its start, so the new collection replaces the
                // stored one.
                InsertSources(sources, m_writer);
            }
        }

        /// <summary>
        /// Deletes the persistence
        /// </summary>
        internal void DeletePersistence()
        {
            lock (m_lock)
            {
                // Does nothing when uninitialized. The fields are not set to null here;
                // PreparePersistence's CloseStream does that afterwards.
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
                    if (File.Exists(m_filename))
                    {
                        File.Delete(m_filename);
                    }
                }
            }
        }


        #endregion

        #region Private methods
        /// <summary>
        /// Walks the records backward from the end of the file, so entries come newest first.
        /// </summary>
        private static IEnumerable<LogEntry> Select(BinaryReader reader, SearchCriteria searchCriteria)
        {
            if (reader == null)
            {
                yield break;
            }

            int matchCount = 0;
            // Reading the count also moves the shared position to offset 5, so the seek below is
            // required.
            int entryCount = ExtractRecordCount(reader);
            if (entryCount > 0)
            {
                // The last 4 bytes of the file hold the trailing size of the newest record, which
                // is where the backward walk starts.
                reader.BaseStream.Seek(-4, SeekOrigin.End);

                for (int i = 0; i < entryCount; i++)
                {
                    // Backward mode leaves the position on the previous record's trailing size,
                    // ready for the next iteration.
                    LogEntry entry = ExtractEntry(reader, false);
                    if (entry.Match(searchCriteria))
                    {
                        matchCount++;
                        yield return entry;
                        // A Top of zero or less means no limit on the number of matches.
                        if (searchCriteria.Top > 0 && searchCriteria.Top == matchCount)
                        {
                            yield break;
                        }
                    }
                    else if (searchCriteria.LowerTimestamp != null)
                    {
                        // Stops at the first non-matching entry older than the lower bound.
                        // Example: with a bound of 10:00 UTC, reaching a non-matching 09:59 entry
                        // ends the search, which treats the older records before it as out of
                        // range.
                        if (searchCriteria.LowerTimestamp.Value.ToUniversalTime() > entry.Timestamp)
                        {
                            yield break;
                        }
                    }
                }
            }
        }

        private void SetupFileStream()
        {
            // FileShare.Read lets other processes read the file while this instance holds it, but
            // not write to it.
            m_fileStream = File.Open(m_filename, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            m_reader = new BinaryReader(m_fileStream);
            m_writer = new BinaryWriter(m_fileStream);
            // Loads the cached count from the header. Clearing the exception last means a failed
            // open leaves the store disabled.
            m_entryCount = ExtractRecordCount(m_reader);
            m_initializationException = null;
        }

        private static int SortExistingLogFiles(FileInfo p1, FileInfo p2)
        {
            // Negated to sort in descending order. Example: a file written at 12:00 sorts before
            // one written at 11:00, and on equal times a 40 KB file sorts before a 33 KB one.
            int comparison = -p1.LastWriteTime.CompareTo(p2.LastWriteTime);
            if (comparison != 0)
            {
                return comparison;
            }
            return -p1.Length.CompareTo(p2.Length);
        }

        /// <summary>
        /// Performs checks on a persistence file to see if it is readable and if it is optimal to keep as the default logger.
        /// </summary>
        /// <returns>false if the file is not readable or has corrupted records.</returns>
        private static bool CheckIntegrity(string logFilePath)
        {
            try
            {
                // Checking the integrity
                FileStream germanesFileStream = File.Open(logFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                // Disposing the reader also closes germanesFileStream, so the file is released
                // before the caller opens it again.
                using (var germanesFileReader = new BinaryReader(germanesFileStream))
                {
                    if (germanesFileReader.ReadByte() != ExpectedDatabaseSchemaVersion)
                    {
                        return false;
                    }
                    // A negative count marks the file unusable. A count that is too high is
                    // corrected below.
                    int recordCount = germanesFileReader.ReadInt32();
                    if (recordCount < 0)
                    {
                        return false;
                    }

                    // Raises exceptions if the sources are corrupted.
                    SelectSources(germanesFileReader).Count();

                    // Repairs the file in place, so a passing check can still have changed the
                    // count and the length.
                    AdjustFileLength(germanesFileReader);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads all log records and adjust the file length to the last record's end.
        /// </summary>
        private static void AdjustFileLength(BinaryReader reader)
        {
            const int headerLength = 1 + 4 + 1 + SourceSegmentSize;
            int count = 0;
            long pos = -1;
            try
            {
                int entryCount = ExtractRecordCount(reader);
                if (entryCount > 0)
                {
                    reader.BaseStream.Seek(headerLength, SeekOrigin.Begin);

                    for (int i = 0; i < entryCount; i++)
                    {
                        // throws IOException if not enough data
                        ExtractEntry(reader, true);
                        // pos records the end of the last complete record, including its trailing
                        // size.
                        count++;

                        // Does not throws IOException if more data than expected
                        pos = reader.BaseStream.Position;
                    }
                }
            }
            catch
            {
                // Get enough data to fill the last record, expected:
                // Not enough data to hold "count" records
            }
            finally
            {
                // No record could be read, so the file is reset to an empty store that keeps its
                // header.
                if (pos == -1)
                {
                    count = 0;
                    pos = headerLength;
                }
            }

            // under reported count replacement
            var writer = new BinaryWriter(reader.BaseStream);
            // Example: the header says 5 but the third record is cut off. count becomes 2, and the
            // file is truncated just after the second record. Bytes beyond the last counted record
            // are removed too.
            writer.BaseStream.Seek(1, SeekOrigin.Begin);
            writer.Write(count);

            // Adjust the length with the exact record ends
            reader.BaseStream.SetLength(pos);
        }

        private static int ExtractRecordCount(BinaryReader reader)
        {
            // Leaves the shared position at offset 5, so every caller must seek again before
            // reading records.
            reader.BaseStream.Seek(1, SeekOrigin.Begin);
            return reader.ReadInt32();
        }

        /// <summary>
        /// Performs a simple check on a persistence file e.g. to see if it was created with a supported protocol version.
        /// </summary>
        private static bool CheckDatabaseVersion(string filePath)
        {
            try
            {
                // Check for simple file incompatibilities
                using (Stream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // ReadByte returns -1 on an empty file, which never matches, so empty files
                    // are rejected.
                    int version = stream.ReadByte();
                    return (version == ExpectedDatabaseSchemaVersion);
                }
            }
            catch
            {
                return false;
            }
        }

        private static FileInfo CreateDatabaseFile(string fileName)
        {
            try
            {
                // Header setup: Version, record counter, source segments
                using (Stream stream = File.OpenWrite(fileName))
                {
                    using (var writer = new BinaryWriter(stream))
                    {
                        // Writes version 1, a record count of 0 and a source count of 0, so the
                        // zero-filled source segment is never read.
                        writer.Write((byte)ExpectedDatabaseSchemaVersion);
                        writer.Write((int)0);
                        writer.Write((byte)0);

                        // Force the file to fit the fixed portion of the header
                        stream.SetLength(1 + 4 + 1 + SourceSegmentSize);
                    }
                }
            }
            catch (Exception)
            {
                // A partly written file is removed before the exception is passed on.
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
                throw;
            }

            // Returned so PreparePersistence can take FullName from it.
            return new FileInfo(fileName);
        }

        private static ulong DeleteAllEntries(BinaryWriter writer)
        {
            if (writer == null)
            {
                return 0;
            }

            long oldLength = writer.BaseStream.Length;
            writer.BaseStream.Seek(1, SeekOrigin.Begin);
            writer.Write((Int32)0);
            // Truncating to the header length removes every record and keeps the version and the
            // source segment.
            writer.BaseStream.SetLength(1 + 4 + 1 + SourceSegmentSize);

            // Example: a 33774-byte file returns 1000, the number of record bytes removed.
            return (ulong)Math.Max(0, oldLength - (1 + 4 + 1 + SourceSegmentSize));
        }

        private static int GetOlderLogCount(DateTime threshold, BinaryReader sourceReader)
        {
            int count = 0;
            int recordCount = ExtractRecordCount(sourceReader);
            // Reads forward from the first record, the oldest in insertion order.
            sourceReader.BaseStream.Seek(1 + 4 + 1 + SourceSegmentSize, SeekOrigin.Begin);
            threshold = threshold.ToUniversalTime();
            for (int iRecord = 0; iRecord < recordCount; iRecord++)
            {
                DateTime dateTimeAtRecord = ExtractTimestamp(sourceReader);
                // Only the leading run of older records is counted. An old record that comes after
                // a newer one is not included, so the result never exceeds the record count.
                if (dateTimeAtRecord >= threshold)
                {
                    break;
                }
                count++;
            }
            return count;
        }

        private static void TransferNewestEntries(int obsoleteCount, BinaryReader sourceReader, BinaryWriter targetWriter)
        {
            // Both streams start at offset 0 so the header can be copied byte for byte.
            sourceReader.BaseStream.Seek(0, SeekOrigin.Begin);
            targetWriter.BaseStream.Seek(0, SeekOrigin.Begin);

            // Transfering the header
            byte[] buffer = new byte[(1 + 4 + 1 + SourceSegmentSize)];
            sourceReader.BaseStream.Read(buffer, 0, buffer.Length);
            // The copied header still holds the source's record count, which is overwritten at the
            // end. Truncating the target removes any bytes an existing file may have had.
            targetWriter.BaseStream.Write(buffer, 0, buffer.Length);

            // Making sure the target is truncated
            targetWriter.BaseStream.SetLength(targetWriter.BaseStream.Position);

            // Set the record count
            int recordCount = ExtractRecordCount(sourceReader);
            // Example: 50000 records with 10000 obsolete leaves 40000 in the new file.
            int expectedRemainingRecords = recordCount - obsoleteCount;

            sourceReader.BaseStream.Seek(1 + 4 + 1 + SourceSegmentSize, SeekOrigin.Begin);
            targetWriter.BaseStream.Seek(1 + 4 + 1 + SourceSegmentSize, SeekOrigin.Begin);

            // Inject records
            for (int i = 0; i < recordCount; i++)
            {
                // The leading size covers the payload plus the 4-byte trailing size, so seeking or
                // copying that many bytes lands on the next record's leading size.
                int entrySize = sourceReader.ReadInt32();
                if (i < obsoleteCount)
                {
                    // Skip entry, discard
                    sourceReader.BaseStream.Seek(entrySize, SeekOrigin.Current);
                    continue;
                }
                // Copy entry
                targetWriter.Write(entrySize);
                // The trailing size is copied together with the payload.
                buffer = new Byte[entrySize];
                sourceReader.BaseStream.Read(buffer, 0, buffer.Length);
                targetWriter.BaseStream.Write(buffer, 0, buffer.Length);
            }

            // Update the entry count
            targetWriter.BaseStream.Seek(1, SeekOrigin.Begin);
            // Written last, after every record is in place.
            targetWriter.Write(expectedRemainingRecords);
        }

        private static DateTime ExtractTimestamp(BinaryReader reader)
        {
            // Example: a leading size of 20 means 16 payload bytes plus a 4-byte trailer. After
            // the 8-byte ticks, seeking 12 lands on the next record's leading size.
            int entryLength = reader.ReadInt32();
            DateTime value = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
            reader.BaseStream.Seek(entryLength - sizeof(Int64), SeekOrigin.Current);
            return value;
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

            // Records are always appended after the last record.
            writer.BaseStream.Seek(0, SeekOrigin.End);

            // Record up to date space checking
            using (MemoryStream recordMemoryStream = new MemoryStream())
            {
                using (BinaryWriter recordWriter = new BinaryWriter(recordMemoryStream))
                {
                    // Reserve space for record size
                    recordWriter.Write((int)0);
                    // Always 4. The payload size is measured from here.
                    long recordSizeOffset = recordWriter.BaseStream.Position;

                    // The timestamp is stored as UTC ticks and read back with DateTimeKind.Utc.
                    // The Source is cut to 100 characters.
                    recordWriter.Write(entry.Timestamp.ToUniversalTime().Ticks);
                    recordWriter.Write((byte)entry.Severity);
                    recordWriter.Write(entry.LogType);
                    recordWriter.Write(Truncate(entry.Source ?? string.Empty, 100));
                    recordWriter.Write(Truncate(entry.Message ?? string.Empty, Int32.MaxValue));
                    recordWriter.Write(Truncate(entry.ExceptionText ?? string.Empty, Int32.MaxValue));

                    // Record length offset at the start of the record
                    int recordSize = (int)(recordWriter.BaseStream.Position - recordSizeOffset) + 4;
                    recordWriter.Write(recordSize);

                    // Goes back to offset 0 to fill the reserved leading size with the same value
                    // as the trailing size.
                    recordWriter.BaseStream.Seek(recordSizeOffset - 4, SeekOrigin.Begin);
                    recordWriter.Write(recordSize);

                    // The whole record is built in memory first and written at the end of the file
                    // in one call.
                    writer.Write(recordMemoryStream.ToArray());
                }
            }
            // Reading the count moves the shared position to offset 5, which is why the writer
            // seeks to offset 1 again.
            int recordCount = ExtractRecordCount(reader);

            // Update the entry count
            writer.Seek(1, SeekOrigin.Begin);
            writer.Write(++recordCount);
            writer.Flush();
            return recordCount;
        }

        private static void InsertSources(IEnumerable<Source> sources, BinaryWriter writer)
        {
            if (writer == null)
            {
                return;
            }

            int count = 0;
            int size = 0;

            // Offset 6 is the start of the source segment, right after the source-count byte.
            writer.BaseStream.Seek(1 + 4 + 1, SeekOrigin.Begin);

            foreach (Source source in sources)
            {
                // Each source is budgeted at its encoded name size plus prefix and ticks against
                // the 32768-byte segment.
                int frameSize = System.Text.Encoding.UTF8.GetByteCount(source.Name) + 5 + 8; // UTF-8 bytes, up to 5 prefix bytes, 8 tick bytes
                // The count is stored in one byte, so at most 255 sources are kept. Sources beyond
                // either limit are dropped silently.
                if (size + frameSize > SourceSegmentSize || count >= 255)
                {
                    break;
                }

                size += frameSize;
                count += 1;

                // BinaryWriter writes the name with a length prefix followed by the 8-byte
                // ExpiresOn ticks. SelectSources reads them in the same order.
                writer.Write(source.Name);
                writer.Write(source.ExpiresOn.Ticks);
            }

            // Write count 
            writer.BaseStream.Seek(1 + 4, SeekOrigin.Begin);
            // Bytes left over from a longer earlier list stay in the segment but are never read,
            // because only this count is used.
            writer.Write((Byte)count);
        }

        private static IEnumerable<Source> SelectSources(BinaryReader reader)
        {
            // 1 byte version, 4 bytes record count, 1 byte source count, X bytes 
            if (reader == null)
            {
                yield break;
            }
            reader.BaseStream.Seek(1 + 4, SeekOrigin.Begin);

            // Parsing must start at the front
            int sourceCount = reader.BaseStream.ReadByte();
            // ReadByte returns -1 at end of stream, which makes the loop run zero times.
            for (int i = 0; i < sourceCount; i++)
            {
                // ExpiresOn comes back with DateTimeKind.Utc whatever kind it had when written.
                yield return new Source
                {
                    Name = reader.ReadString(),
                    ExpiresOn = new DateTime(reader.ReadInt64(), DateTimeKind.Utc),
                };
            }
        }

        public static string Truncate(string source, int length)
        {
            // Null and empty strings are returned unchanged.
            if (string.IsNullOrEmpty(source))
            {
                return source;
            }

            // Cuts by UTF-16 character count. Example: Truncate("abcdef", 3) returns "abc". A
            // limit of Int32.MaxValue never cuts.
            if (source.Length > length)
            {
                source = source.Substring(0, length);
            }

            return source;
        }

        private static LogEntry ExtractEntry(BinaryReader reader, bool readingForward)
        {
            // Going forward this is the leading size. Going backward it is the previous record's
            // trailing size, and the position then sits at the record's end.
            int recordSize = reader.ReadInt32();
            if (recordSize < 0)
            {
                throw new InvalidDataException("Log entry claimed to have a length of " + recordSize + " bytes.");
            }
            LogEntry entry;
            try
            {
                if (!readingForward)
                {
                    // Moves back by payload plus trailer to reach the start of the payload.
                    reader.BaseStream.Seek(-recordSize, SeekOrigin.Current);
                }
                entry = new LogEntry()
                {
                    Timestamp = new DateTime(reader.ReadInt64(), DateTimeKind.Utc),
                    Severity = (SeverityLevels)reader.ReadByte(),
                    LogType = reader.ReadInt32(),
                    Source = reader.ReadString(),
                    Message = reader.ReadString(),
                    ExceptionText = reader.ReadString(),
                };

                if (!readingForward)
                {
                    // From the trailing size, moving back by size + 4 reaches the previous
                    // record's trailing size. Example: with size 20, the position moves 24 bytes
                    // back.
                    reader.BaseStream.Seek(-recordSize - 4, SeekOrigin.Current);
                }
                else
                {
                    // Going forward, the trailing size is skipped without being checked.
                    reader.BaseStream.Seek(4, SeekOrigin.Current);
                }
            }
            catch (Exception exception)
            {
                // Every read failure is wrapped in the same exception type.
                throw new InvalidDataException("Error reading log entry.", exception);
            }

            return entry;
        }

        private string GetNewFileName()
        {
            // Random names let a new file sit next to the current one during rotation.
            return Path.Combine(LogDir, Path.GetRandomFileName() + LogFileExtension);
        }

        private void RotateFile(int obsoleteEntryCount)
        {
            // A count of zero or less leaves the current file untouched.
            if (obsoleteEntryCount > 0)
            {
                string newFileName = GetNewFileName();
                // Opened with the same sharing as SetupFileStream. It becomes the shared stream
                // after the swap below.
                FileStream targetStream = File.Open(newFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                BinaryWriter targetWriter = new BinaryWriter(targetStream);
                BinaryReader targetReader = new BinaryReader(targetStream);

                try
                {
                    TransferNewestEntries(obsoleteEntryCount, m_reader, targetWriter);

                    // delete the file.
                    CloseStream();
                    // The old file is deleted only after the newest entries are fully copied and its
                    // stream is closed.
                    File.Delete(m_filename);
                }
                catch
                {
                    targetStream.Dispose();
                    File.Delete(newFileName);
                    throw;
                }

                // Update internal state
                m_filename = newFileName;
                m_fileStream = targetStream;
                m_reader = targetReader;
                m_writer = targetWriter;
                // The count is reloaded from the new file's header, which TransferNewestEntries
                // has just rewritten.
                m_entryCount = ExtractRecordCount(m_reader);
            }
        }

        #endregion
    }
}
