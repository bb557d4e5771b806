/*
 * Stores serialized objects in one file of fixed capacity. The constructor opens a read-write
 * stream and pre-sizes the file to the maximum segment size; writes append at the writer's
 * position, while reads go through separate read-only streams kept under caller-chosen keys.
 * Public operations that touch the streams share one lock, and pending writes are flushed before
 * reads so the separate reader streams see them. Closing the writer truncates the file to what was
 * written, and deleting removes it, after which reads and writes return default or false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Lantedor.Diagnostics.Logging;

namespace Lantedor.IO.SegmentAllocation
{
    public sealed class FileSegment : IComparable<FileSegment>, IDisposable
    {
        public event EventHandler<EventArgs> Deleted;

        /// <summary>
        /// 512 &lt;&lt; 10 is 524,288 bytes, the buffer size of the writer stream.
        /// </summary>
        private const int WriteBufferSize = 512 << 10;
        private readonly object m_lock = new object();
        private readonly string m_friendlyName;
        private readonly ILogger m_logger;
        /// <summary>
        /// Created on first use by the overloads that serialize or deserialize plain objects.
        /// </summary>
        private BinaryFormatter m_binaryFormatter;
        /// <summary>
        /// Kept in step with m_readers: both are created together, and each reader stream gets a
        /// matching BinaryReader under the same key.
        /// </summary>
        private Dictionary<int, BinaryReader> m_binaryReaders;
        private BinaryWriter m_binaryWriter;
        private bool m_isDeleted = false;
        /// <summary>
        /// Set after each write and cleared by FlushWriter, so a read flushes only when a write is
        /// pending.
        /// </summary>
        private bool m_isDirty;
        private bool m_isDisposed;
        private Dictionary<int, FileStream> m_readers;

        public DateTime CreationTime { get; private set; }

        /// <summary>
        /// Equals the maximum size while the pre-sized file is open, drops to the written length
        /// when CloseWriter truncates, and becomes 0 on deletion.
        /// </summary>
        public long CurrentSize { get; private set; }

        public long CurrentWritePosition
        {
            get
            {
                lock (m_lock)
                {
                    if (m_isDeleted || Writer == null)
                    {
                        return -1;
                    }
                    return Writer.Position;
                }
            }
        }

        public string FilePath { get; private set; }

        public int Id { get; private set; }

        public DateTime LastAccessTime { get; private set; }

        public long MaximumSegmentSize { get; private set; }

        private FileStream Writer { get; set; }

        public FileSegment(int id, string filePath, long maxSize, string friendlyName)
        {
            m_friendlyName = friendlyName;
            m_logger = GlobalLogManager.CreateInstanceLogger(this, m_friendlyName);
            Id = id;
            MaximumSegmentSize = maxSize;
            FilePath = filePath;
            CreationTime = DateTime.UtcNow;
            // If opening the file fails, CreateWriter logs the error and leaves Writer null, so
            // writes through the ISerializableToFileSegment overload return false.
            CreateWriter(maxSize);
            CurrentSize = MaximumSegmentSize;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool in_bDisposing)
        {
            if (m_isDisposed)
            {
                return;
            }
            if (in_bDisposing)
            {
                Close();
                m_logger.Dispose();
            }
            m_isDisposed = true;
        }

        public bool CanWriteObjects(ISerializableToFileSegment[] objects, int length)
        {
            lock (m_lock)
            {
                if (m_isDeleted || Writer == null || m_isDisposed)
                {
                    return false;
                }
                var num = 0;
                // Sums the sizes of the first length entries, skipping nulls, and checks that they
                // all fit after the current write position; e.g. position 900, total 200 and
                // maximum 1000 gives false.
                for (var i = 0; i < length; i++)
                {
                    if (objects[i] != null)
                    {
                        num += objects[i].CalculateTotalSize();
                    }
                }
                if (Writer.Position + num > MaximumSegmentSize)
                {
                    return false;
                }
                return true;
            }
        }

        public void Close()
        {
            lock (m_lock)
            {
                // A deleted segment has already been closed, so this returns early.
                if (m_isDeleted)
                {
                    return;
                }
                CloseWriter();
                CloseAllReaders();
            }
        }

        public void CloseAllReaders()
        {
            lock (m_lock)
            {
                if (m_readers == null || m_readers.Count <= 0)
                {
                    return;
                }
                // Binary readers are closed before their underlying streams, and both dictionaries
                // are then emptied so GetReader opens fresh streams for the same keys.
                foreach (var value in m_binaryReaders.Values)
                {
                    value.Close();
                }
                m_binaryReaders.Clear();
                foreach (var value2 in m_readers.Values)
                {
                    value2.Close();
                    value2.Dispose();
                }
                m_readers.Clear();
            }
        }

        public void CloseReader(int key)
        {
            lock (m_lock)
            {
                // An unknown key, or a segment with no readers yet, is ignored.
                if (m_readers != null && m_readers.TryGetValue(key, out var value))
                {
                    if (m_binaryReaders.TryGetValue(key, out var value2))
                    {
                        value2.Close();
                        m_binaryReaders.Remove(key);
                    }
                    value.Close();
                    value.Dispose();
                    m_readers.Remove(key);
                }
            }
        }

        public void CloseWriter()
        {
            lock (m_lock)
            {
                if (Writer != null)
                {
                    FlushWriter();
                    // The file was pre-sized to the maximum, so the unused tail past the write
                    // position is cut off here; e.g. a 1,000-byte segment with 300 bytes written
                    // ends at 300 bytes with CurrentSize 300.
                    if (Writer.CanWrite && Writer.Position != Writer.Length)
                    {
                        Writer.SetLength(Writer.Position);
                        CurrentSize = (int)Writer.Position;
                    }
                    Writer.Close();
                    Writer.Dispose();
                    Writer = null;
                }
                if (m_binaryWriter != null)
                {
                    m_binaryWriter.Close();
                    m_binaryWriter = null;
                }
            }
        }

        public int CompareTo(FileSegment other)
        {
            // Orders by LastAccessTime alone, which only Touch updates; until the first Touch it
            // holds the default DateTime.
            return LastAccessTime.CompareTo(other.LastAccessTime);
        }

        public void Delete()
        {
            // The file is removed before subscribers are notified, so handlers see a segment that
            // is already deleted.
            DeleteWithoutRaisingEvent();
            RaiseDeleted();
        }

        public T DeserializeObject<T>(int key, long position)
        {
            lock (m_lock)
            {
                try
                {
                    if (m_isDeleted)
                    {
                        return default(T);
                    }
                    if (m_binaryFormatter == null)
                    {
                        m_binaryFormatter = new BinaryFormatter();
                    }
                    // Pending writes are pushed to the file first, because the reader is a
                    // separate stream that cannot see the writer's buffer.
                    FlushWriter();
                    var reader = GetReader(key);
                    reader.Position = position;
                    // Any failure, such as a missing file or a bad position, is logged and yields
                    // default(T) instead of throwing.
                    return (T)m_binaryFormatter.Deserialize(reader);
                }
                catch (Exception ex)
                {
                    m_logger.TraceWarning(ex, "An exception occured while trying to deserialize an object.");
                    return default(T);
                }
            }
        }

        public T DeserializeObject<T>(int key, IDeserializerFromFileSegment<T> deserializer, long position)
        {
            try
            {
                lock (m_lock)
                {
                    if (m_isDeleted)
                    {
                        return default(T);
                    }
                    // Getting the reader opens the key's streams on first use, which the
                    // m_binaryReaders lookup below depends on.
                    GetReader(key).Position = position;
                    FlushWriter();
                    return deserializer.Deserialize(m_binaryReaders[key]);
                }
            }
            catch (FileNotFoundException ex)
            {
                m_logger.TraceWarning(ex, $"File segment {FilePath} was not found.");
                Delete();
                return default(T);
            }
            catch (Exception ex)
            {
                m_logger.TraceWarning(ex, "An exception occured while trying to deserialize an object.");
                return default(T);
            }
        }

        /// <summary>
        /// Reads from wherever the key's reader currently stands, so it continues after an earlier
        /// positioned read. The key must already have readers; otherwise the lookup throws and
        /// default(T) is returned.
        /// </summary>
        public T DeserializeObject<T>(int key, IDeserializerFromFileSegment<T> deserializer)
        {
            lock (m_lock)
            {
                try
                {
                    if (m_isDeleted)
                    {
                        return default(T);
                    }
                    FlushWriter();
                    return deserializer.Deserialize(m_binaryReaders[key]);
                }
                catch (Exception ex)
                {
                    m_logger.TraceWarning(ex, "An exception occured while trying to deserialize an object.");
                    return default(T);
                }
            }
        }

        public bool SerializeObject(object objectInstance)
        {
            lock (m_lock)
            {
                if (m_isDeleted)
                {
                    return false;
                }
                // A closed writer is reopened and placed at the file's current length, so objects
                // append after what was written before the close. The length is read first because
                // CreateWriter pre-sizes the file to the maximum again.
                if (Writer == null)
                {
                    var existingLength = File.Exists(FilePath) ? new FileInfo(FilePath).Length : 0L;
                    CreateWriter(MaximumSegmentSize);
                    if (Writer == null)
                    {
                        return false;
                    }
                    Writer.Position = existingLength;
                }
                if (Writer.Position >= MaximumSegmentSize)
                {
                    return false;
                }
                if (m_binaryFormatter == null)
                {
                    m_binaryFormatter = new BinaryFormatter();
                }
                m_binaryFormatter.Serialize(Writer, objectInstance);
                m_isDirty = true;
                return true;
            }
        }

        public bool SerializeObject(ISerializableToFileSegment serializableObject)
        {
            lock (m_lock)
            {
                // Unlike the object overload, this one does not reopen a closed writer and just
                // returns false.
                if (m_isDeleted || Writer == null || !Writer.CanWrite)
                {
                    return false;
                }
                // The object's full size must fit below the maximum before any byte is written, so
                // a refused object leaves the file untouched.
                if (Writer.Position + serializableObject.CalculateTotalSize() > MaximumSegmentSize)
                {
                    return false;
                }
                try
                {
                    serializableObject.Serialize(m_binaryWriter);
                    m_isDirty = true;
                }
                catch (IOException ex)
                {
                    m_logger.TraceWarning(ex, "An exception occured writing the data, Details: {0}", ex.Message);
                    return false;
                }
                return true;
            }
        }

        public void Touch()
        {
            LastAccessTime = DateTime.UtcNow;
        }

        internal void DeleteWithoutRaisingEvent()
        {
            lock (m_lock)
            {
                // Size is zeroed and the streams closed before the delete, since the open writer
                // and readers share the file without delete access.
                CurrentSize = 0L;
                Close();
                try
                {
                    if (File.Exists(FilePath))
                    {
                        File.Delete(FilePath);
                    }
                }
                catch (IOException ex)
                {
                    // An IOException during deletion is rethrown wrapped, and the segment is then
                    // left unmarked as deleted.
                    throw new Exception("Could not delete the temporary file created for rtp frames buffering.", ex);
                }
                m_isDeleted = true;
            }
        }

        [DebugMethod]
        internal string ShowFileSegmentsStatus()
        {
            var stringBuilder = new StringBuilder();
            lock (m_lock)
            {
                stringBuilder.AppendLine("-----------------------------------------------------");
                stringBuilder.AppendFormat("FileSegment status for: {0}\r\n", m_friendlyName);
                stringBuilder.AppendLine("-----------------------------------------------------");
                stringBuilder.AppendFormat("Writer opened: {0}\r\n", Writer != null);
                stringBuilder.AppendFormat("Binary writer opened: {0}\r\n", m_binaryWriter != null);
                stringBuilder.AppendFormat("Readers count: {0}\r\n", m_readers == null ? "0" : m_readers.Count.ToString());
                stringBuilder.AppendFormat("IsDirty: {0}\r\n", m_isDirty);
                stringBuilder.AppendFormat("IsDeleted: {0}\r\n", m_isDeleted);
            }
            return stringBuilder.ToString();
        }

        private void CreateWriter(long lMaxSize)
        {
            try
            {
                // Opens or creates the file for read and write with ReadWrite sharing, so reader
                // streams can open it alongside. It is then extended or cut to lMaxSize, and an
                // existing file's bytes below that size are kept.
                Writer = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, WriteBufferSize);
                m_binaryWriter = new BinaryWriter(Writer);
                Writer.SetLength(lMaxSize);
            }
            catch (Exception ex)
            {
                m_logger.TraceError(ex, "Could not create the read and write streams to a specified segment of the current disk buffer.");
            }
        }

        private void FlushWriter()
        {
            if (m_isDirty && Writer != null)
            {
                Writer.Flush();
                m_isDirty = false;
            }
        }

        private FileStream GetReader(int key)
        {
            if (m_isDeleted)
            {
                return null;
            }
            if (m_readers == null)
            {
                m_readers = new Dictionary<int, FileStream>();
                m_binaryReaders = new Dictionary<int, BinaryReader>();
            }
            if (!m_readers.ContainsKey(key))
            {
                // FileMode.Open throws FileNotFoundException when the file is gone, which the
                // positioned deserializer overload turns into a self-delete.
                m_readers.Add(key, new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                m_binaryReaders.Add(key, new BinaryReader(m_readers[key]));
            }
            return m_readers[key];
        }

        private void RaiseDeleted()
        {
            // The handler is copied to a local first, so an unsubscribe on another thread cannot
            // null it between the check and the call.
            EventHandler<EventArgs> deleted = this.Deleted;
            if (deleted != null)
            {
                deleted(this, EventArgs.Empty);
            }
        }
    }
}
