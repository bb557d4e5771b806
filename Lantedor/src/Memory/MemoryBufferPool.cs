using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;

using Lantedor.Diagnostics.Logging;


namespace Lantedor.Memory
{
    /// <summary>
    /// This class represent a pool of (byte-like) buffers that reduces the
    /// memory pressure of all network related objects.
    /// Ex: Take a Memory pool object and ask for a buffer of 512 bytes, from now on,
    /// you can access your buffer via Data property and DataSize property to access
    /// the number so bytes that actually were saved into the buffer.
    /// We are using this buffer for a receive from operation on a socket
    /// to easy up the peak in memory allocations that occurs when we receive a 10K
    /// bytes raw frame. At this point you can do manipulation on your data via the 
    /// this[] array indexer. Once you are done with your buffer, please do a Release()
    /// operation to recycle the buffer and let other thread use it.
    /// The pool also has a cleanup mechanism for dead buffers. If buffers are not used
    /// for a certain time, they will be trashed by the pool.
    /// - The interesting part:
    /// We are enumerating a list of stacks and pick the first buffer available. a List
    /// maintains (almost) always sorted items making a two-way enumeration a simple operation.
    /// </summary>
    public class MemoryBufferPool : IBufferPool, IDisposable
    {
        #region Constant(s)

        private const string MemBufferPoolUsrCommand = "Memory buffer pool";
        private const int MillisecondsToKeepUnusedBuffers = 10000;

        #endregion

        #region Nested class(es)

        /// <summary>
        /// Build instances of MemoryBuffer
        /// </summary>
        internal class MemoryBufferAllocator  : IBufferAllocator
        {
            private readonly IBufferPool m_memoryBufferPool;

            /// <summary>
            /// Initializes a new instance of the <see cref="MemoryBufferAllocator"/> class.
            /// </summary>
            /// <param name="memoryBufferPool">The reference counted memory buffer pool.</param>
            public MemoryBufferAllocator(IBufferPool memoryBufferPool)
            {
                m_memoryBufferPool = memoryBufferPool;
            }

            #region Implementation of IBufferAllocator

            public IBuffer Alloc(long uniqueId, int size)
            {
                return new MemoryBuffer(m_memoryBufferPool, uniqueId, size);
            }

            #endregion
        }
        #endregion

        #region Member(s)

        private readonly object m_availableBuffersLock = new object();
       
        private readonly SortedList<int, Stack<MemoryBuffer>> m_availableBuffers;
        private IBufferAllocator m_allocator;

        private bool m_isDisposed;
        private bool m_detectingUnreleasedBuffers;

        // This is for debug only.
        private readonly Dictionary<long, WeakReference> m_usedMemoryBuffers;
        private readonly Dictionary<long, string> m_bufferOwners;
        #endregion

        #region Public properties

        /// <summary>
        /// Gets the total number of buffer that are allocated
        /// </summary>
        /// <value>The allocated buffers count</value>
        public int AllocatedBuffers { get; private set; }

        /// <summary>
        /// Sets the allocator.
        /// </summary>
        /// <value>The allocator.</value>
        public IBufferAllocator Allocator
        {
            set { m_allocator = value; }
        }

        /// <summary>
        /// Gets the total number of buffers available in this pool
        /// </summary>
        /// <value>Number of available buffers</value>
        public int AvailableBuffers
        {
            get
            {
                var counter = 0;
                lock (m_availableBuffersLock)
                {
                    foreach (var pair in m_availableBuffers)
                    {
                        counter += pair.Value.Count;
                    }
                }
                return counter;
            }
        }

        /// <summary>
        /// Gets or sets the name of the buffer pool
        /// </summary>
        /// <value>The buffer pool name</value>
        public string Name { get; private set; }

        /// <summary>
        /// Gets or sets the unused buffer timeout.
        /// </summary>
        /// <value>The unused buffer timeout.</value>
        public TimeSpan UnusedBufferTimeout { get; set; }

        /// <summary>
        /// Gets the total number of buffers in use (dumb computation allocated - available).
        /// A buffer in use is a buffer with a positive ref count.
        /// </summary>
        /// <value>Number of buffer in used</value>
        public int UsedBuffers
        {
            get
            {
                return (AllocatedBuffers - AvailableBuffers);
            }
        }

        #endregion

        #region Debug only properties

        private long IdAssignCount { get; set; }
        private ILogger Logger { get; set; }

        #endregion

        #region Constructor(s)

        /// <summary>
        /// Constructs a new instance of the refcounted memory buffer pool
        /// </summary>
        /// <param name="name">The buffer pool name</param>
        public MemoryBufferPool(String name)
        {
            Name = name;
            AllocatedBuffers = 0;
            m_usedMemoryBuffers = new Dictionary<long, WeakReference>();
            m_availableBuffers = new SortedList<int, Stack<MemoryBuffer>>();
            m_bufferOwners = new Dictionary<long, string>();
            Allocator = new MemoryBufferAllocator(this);
            UnusedBufferTimeout = TimeSpan.FromMilliseconds(MillisecondsToKeepUnusedBuffers);
            Logger = GlobalLogManager.CreateInstanceLogger(this);
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            if (m_isDisposed)
            {
                return;
            }

            Logger.Dispose();
            lock (m_availableBuffersLock)
            {
                foreach (var buffer in m_availableBuffers.Values
                    .SelectMany(stack => stack))
                {
                    buffer.Trash();
                }

                m_availableBuffers.Clear();
                lock (m_usedMemoryBuffers)
                {
                    m_usedMemoryBuffers.Clear();
                }

                lock (m_bufferOwners)
                {
                    m_bufferOwners.Clear();
                }

                m_isDisposed = true;
            }
        }

        #endregion

        #region IBufferPool Members

        /// <summary>
        /// Changes the buffer owner.
        /// This function is not implemented in order to avoid having the overhead of using DebugMethod all the time.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="newOwner">The new owner.</param>
        public void ChangeBufferOwner(IBuffer buffer, string newOwner)
        {
        }

        /// <summary>
        /// To be used internally within the DLL.
        /// </summary>
        /// <param name="cleanAllBuffers">if set to <c>true</c> clean all buffers.</param>
        [UserCommand(MemBufferPoolUsrCommand)]
        [DebugMethod]
        public void CleanUnusedBuffers(bool cleanAllBuffers)
        {
            Logger.Info?.Trace(nameof(CleanUnusedBuffers));

            var bufferToRemove = new List<MemoryBuffer>();
            lock (m_availableBuffersLock)
            {
                foreach (var bufferSize in m_availableBuffers.Keys)
                {
                    Stack<MemoryBuffer> stack;
                    m_availableBuffers.TryGetValue(bufferSize, out stack);

                    if (stack == null)
                    {
                        continue;
                    }

                    if (cleanAllBuffers)
                    {
                        AllocatedBuffers -= stack.Count;
                        while (stack.Count > 0)
                        {
                            MemoryBuffer buffer = stack.Pop();
                            buffer.Trash();
                        }
                    }
                    else
                    {
                        // Store and re-insert in LI (Last In First Out) order
                        var tempStack = new Stack<MemoryBuffer>();

                        // Iterate the buffer and look for the one with non-positive ref counts
                        while (stack.Count > 0)
                        {
                            MemoryBuffer buffer = stack.Pop();
                            var notToTouch = buffer.ReferenceCount > 0;

                            if (notToTouch
                                || (DateTime.UtcNow - buffer.LastUsed) < UnusedBufferTimeout)
                            {
                                tempStack.Push(buffer);
                                continue;
                            }

                            AllocatedBuffers--;
                            buffer.Trash();
                        }

                        // Set the available buffers back in the pool
                        while (tempStack.Count > 0)
                        {
                            MemoryBuffer buffer = tempStack.Pop();
                            stack.Push(buffer);
                        }
                    }
                    bufferToRemove.Clear();
                }

                //Now clean the list that are not alive anymore...(which the consumer did not release...)

                //this part is really slow. It should be done only on Debug, but
                //we should be sure not to throw an exception in Release (i.e. if streaming.dll and
                //mpeg4streaming.dll has been compiled in Debug)

                var deadKeys = new List<long>();
                lock (m_usedMemoryBuffers)
                {
                    deadKeys.AddRange(
                        from pair in m_usedMemoryBuffers
                        where !pair.Value.IsAlive
                        select pair.Key);

                    foreach (var key in deadKeys)
                    {
                        m_usedMemoryBuffers.Remove(key);
                    }
                }
            }
        }

        public void CleanUnusedBuffers()
        {
            CleanUnusedBuffers(false);
        }


        /// <summary>
        /// Gets the size of the buffer.
        /// </summary>
        /// <param name="size">The size.</param>
        /// <param name="owner">The owner.</param>
        /// <returns>A buffer with the requested size or larger with ref count set to 1</returns>
        public IBuffer GetBuffer(int size, string owner)
        {
            return GetBuffer(size, owner, true);
        }

        /// <summary>
        /// Gets the size of the buffer.
        /// </summary>
        /// <param name="size">The size.</param>
        /// <param name="owner">The owner.</param>
        /// <param name="approx">if set to true get approximate size.</param>
        /// <returns>
        /// A buffer with the requested size or larger with ref count set to 1
        /// </returns>
        public IBuffer GetBuffer(int size, string owner, bool approx)
        {
            Stack<MemoryBuffer> stack = null;
            MemoryBuffer memoryBuffer = null;
            int bufferSize = size;

            lock (m_availableBuffersLock)
            {
                if (!approx)
                {
                    m_availableBuffers.TryGetValue(size, out stack);

                    // We have no buffer of the requested size in the pool :(
                    if (stack == null)
                    {
                        // allocate a new stack, not forgetting to add it to the map
                        stack = new Stack<MemoryBuffer>();
                        m_availableBuffers[size] = stack;
                    }
                }
                else
                {
                    for (int i = 0; i < m_availableBuffers.Count; ++i)
                    {
                        int currentKey = m_availableBuffers.Keys[i];
                        if (currentKey >= size)
                        {
                            //Don't let doubling of size
                            if((currentKey>size*2)) break;
                            stack = m_availableBuffers.Values[i];
                            bufferSize = currentKey;
                            break;
                        }
                    }

                    // We have no buffer of the requested size in the pool :(
                    if (stack == null)
                    {
                        // Found no buffer large enough... alloc the exact size once (non-approximated)
                        return GetBuffer(size, owner, false);
                    }
                }

                if (stack.Count > 0)
                    memoryBuffer = stack.Pop();

                lock (m_usedMemoryBuffers)
                {
                    if (memoryBuffer == null)
                    {
                        // We're unable to find any buffer of this size, have to create one
                        try
                        {
                            memoryBuffer = (MemoryBuffer)m_allocator.Alloc(IdAssignCount, bufferSize);
                            memoryBuffer.AttachBufferToPool();
                            if (m_detectingUnreleasedBuffers)
                            {
                                m_usedMemoryBuffers.Add(IdAssignCount, new WeakReference(memoryBuffer));
                            }
                        }
                        finally
                        {
                            IdAssignCount++;
                            // You can only count once
                            ++AllocatedBuffers;
                        }
                    }
                    else
                    {
                        if (m_detectingUnreleasedBuffers)
                        {
                            WeakReference reference;

                            if (!m_usedMemoryBuffers.TryGetValue(memoryBuffer.UniqueId, out reference))
                            {
                                m_usedMemoryBuffers.Add(memoryBuffer.UniqueId, new WeakReference(memoryBuffer));
                            }
                            else
                            {
                                Logger.Assert(reference.Target == memoryBuffer, "Two different IBuffer have been assigned the same UniqueId, Tell JDOE about this please.");
                            }
                        }
                    }

                    memoryBuffer.AddRef();
                    memoryBuffer.Owner = owner;
                    memoryBuffer.DataSize = size;
                    memoryBuffer.DataOffset = 0;

                    var refCount = memoryBuffer.ReferenceCount;

                    return memoryBuffer;
                }
            }
        }

        /// <summary>
        /// Releases the buffer and put it back to the pool.
        /// </summary>
        /// <param name="b">To be release.</param>
        public bool ReleaseBuffer(IBuffer b)
        {
            lock (m_availableBuffersLock)
            {
                if (m_isDisposed)
                {
                    // This means that someone hold a buffer after the dispose happened!
                    // Trash the buffer then so we can notice the leak...
                    return false;
                }

                var memoryBuffer = (MemoryBuffer)b;
                var availableBufferStack = m_availableBuffers[memoryBuffer.AllocatedSize];
                memoryBuffer.LastUsed = DateTime.UtcNow;
                availableBufferStack.Push(memoryBuffer);
                lock (m_usedMemoryBuffers)
                {
                    m_usedMemoryBuffers.Remove(memoryBuffer.UniqueId);
                }
                memoryBuffer.AttachBufferToPool();
            }
            return true;
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return String.Format("AllocatedBuffers : {0}, AvailableBuffers : {1}, UsedBuffers : {2}",
                AllocatedBuffers, AvailableBuffers, UsedBuffers);
        }

        #endregion
        #region Debug Methods

        /// <summary>
        /// Shows information about the state of the buffer pool.
        /// </summary>
        [UserCommand(MemBufferPoolUsrCommand)]
        [DebugMethod]
        internal void ShowStatus()
        {
            DebugMethodContext.Output.AppendLine("------------------------------------------------------------------------");
            DebugMethodContext.Output.AppendFormat(" {0} : Overall status\r\n", Name);
            DebugMethodContext.Output.AppendLine("------------------------------------------------------------------------");
            DebugMethodContext.Output.AppendLine(ToString());
            var bufferEntryString = new StringBuilder();

            lock (m_availableBuffersLock)
            {
                lock (m_usedMemoryBuffers)
                {
                    bufferEntryString.AppendLine("------------------------------------------------------------------------");
                    bufferEntryString.AppendLine("Size       | Count      | Total size");
                    bufferEntryString.AppendLine("------------------------------------------------------------------------");

                    foreach (var bucket in m_availableBuffers)
                    {
                        bufferEntryString.AppendFormat("{0,10} | {1,10} | {2,10:0.0} Kb\r\n", bucket.Key, bucket.Value.Count, (Convert.ToDouble(bucket.Key * bucket.Value.Count) / 1024.0));
                    }

                    bufferEntryString.AppendLine("------------------------------------------------------------------------");
                    bufferEntryString.AppendFormat("Total allocated: {0:0.0} Kb\r\n", m_availableBuffers.Sum(x => (Convert.ToDouble(x.Key * x.Value.Count) / 1024.0)));
                    bufferEntryString.AppendLine("------------------------------------------------------------------------");

                }
            }
            DebugMethodContext.Output.AppendLine(bufferEntryString.ToString());
        }

        /// <summary>
        /// Toggle the state of the unreleased buffer detection mechanism
        /// </summary>
        [UserCommand(MemBufferPoolUsrCommand)]
        [DebugMethod(DisplayName = "Toggle on/off unreleased buffer detection", Description = "Turn on or off memory buffer leak detection.")]
        internal void ToggleUnreleasedBufferDetection()
        {
            m_detectingUnreleasedBuffers = !m_detectingUnreleasedBuffers;
            DebugMethodContext.Output.AppendLine("Unreleased buffer detection {0}", m_detectingUnreleasedBuffers ? "started" : "stopped");
        }

        /// <summary>
        /// Shows the unreleased buffers.
        /// </summary>
        [UserCommand(MemBufferPoolUsrCommand)]
        [DebugMethod(DisplayName = "ShowUnreleasedBuffers", Description = "Shows the memory buffer that have not been released in the last 5 seconds.")]
        internal void ShowUnreleasedBuffers()
        {
            lock (m_usedMemoryBuffers)
            {
                int totalLeakOfBufferInByte = 0;
                DebugMethodContext.Output.AppendLine("------------------------------------------------------------------------");
                DebugMethodContext.Output.AppendFormat(" {0} : Unused Buffer Info. Unreleased buffer detection is {1}\r\n", Name, m_detectingUnreleasedBuffers ? "activated" : "deactivated.");
                DebugMethodContext.Output.AppendLine("------------------------------------------------------------------------");
                DebugMethodContext.Output.AppendLine(" UniqueId  Owner                       RefCount   Size    LastUsed");

                foreach (var pair in m_usedMemoryBuffers)
                {
                    var uniqueId = pair.Key;
                    if (pair.Value.Target == null) continue;
                    var buffer = (IBuffer)pair.Value.Target;
                    if (buffer.ReferenceCount == 0) continue;
                    if ((DateTime.UtcNow - buffer.LastUsed).TotalSeconds < 2) continue;
                    string lastUsedAsString = buffer.LastUsed.ToLongTimeString();
                    DebugMethodContext.Output.AppendFormat(" {0,2}. {1,-25} | {2,-8} | {3,-7} | {4}\r\n", uniqueId, buffer.Owner, buffer.ReferenceCount, buffer.AllocatedSize, lastUsedAsString);
                    totalLeakOfBufferInByte += buffer.AllocatedSize;
                }

                DebugMethodContext.Output.AppendLine("------------------------------------------------------------------------");
                DebugMethodContext.Output.AppendFormat(" Leak total = {0} bytes\r\n", totalLeakOfBufferInByte);
                DebugMethodContext.Output.AppendLine("------------------------------------------------------------------------");
            }
        }

        /// <summary>
        /// Shows the buffers that are currently being reference in the system.
        /// </summary>
        [UserCommand(MemBufferPoolUsrCommand)]
        [DebugMethod(DisplayName = "ShowUsedBuffers", Description = "Shows the memory buffer currently referenced in the system.")]
        internal void ShowUsedBuffers()
        {
            lock (m_usedMemoryBuffers)
            {
                DebugMethodContext.Output.AppendLine("------------------------------------------------------------------------");
                DebugMethodContext.Output.AppendFormat(" {0} : Info. Unreleased buffer detection is {1}\r\n", Name, m_detectingUnreleasedBuffers ? "activated" : "deactivated.");
                DebugMethodContext.Output.AppendLine("------------------------------------------------------------------------");
                DebugMethodContext.Output.AppendLine(" UniqueId  Owner                       RefCount   Size    LastUsed");
                foreach (var pair in m_usedMemoryBuffers)
                {
                    var uniqueId = pair.Key;
                    if (pair.Value.Target == null) continue;
                    var buffer = (IBuffer)pair.Value.Target;

                    var lastUsedAsString = string.Empty;
                    var mbuffer = buffer as MemoryBuffer;
                    if (mbuffer != null)
                        lastUsedAsString = mbuffer.LastUsed.ToLongTimeString();

                    DebugMethodContext.Output.AppendFormat(" {0,2}. {1,-25} | {2,-8} | {3,-7} | {4}\r\n", uniqueId, buffer.Owner, buffer.ReferenceCount, buffer.AllocatedSize, lastUsedAsString);
                }
                DebugMethodContext.Output.AppendLine("------------------------------------------------------------------------");
            }
        }

        /// <summary>
        /// To be called when a new buffer is allocated
        /// </summary>
        /// <param name="id">The id of the buffer</param>
        /// <param name="owner">The owner of the buffer</param>
        [Conditional("DEBUG")]
        private void AssociateOwnerToId(long id, string owner)
        {
            lock (m_bufferOwners)
            {
                try
                {
                    if (m_bufferOwners.ContainsKey(id))
                    {
                        m_bufferOwners[id] = owner;
                    }
                    else
                    {
                        m_bufferOwners.Add(id, owner);
                    }
                }
                catch (Exception ex)
                {
                    Logger.TraceWarning(ex, "An exception occured while calling AssociateOwnerToId (DebugMethod)");
                }
            }
        }

        /// <summary>
        /// To be called when a buffer is given to a new owner
        /// </summary>
        /// <param name="id">The id of the buffer</param>
        /// <param name="newOwner">The new owner</param>
        [Conditional("DEBUG")]
        private void ChangeBufferOwner(long id, string newOwner)
        {
            lock (m_bufferOwners)
            {
                try
                {
                    if (m_bufferOwners.ContainsKey(id))
                    {
                        m_bufferOwners[id] = newOwner;
                    }
                }
                catch (Exception ex)
                {
                    Logger.TraceWarning(ex, "An exception occured while calling ChangeBufferOwner (DebugMethod)");
                }
            }
        }

        /// <summary>
        /// To be called when a buffer refCount reaches 0 (meaning that is will be collected by the garbage collector)
        /// </summary>
        /// <param name="buffer">The buffer</param>
        [Conditional("DEBUG")]
        private void DeassociateIdFromOwner(IBuffer buffer)
        {
            lock (m_bufferOwners)
            {
                try
                {
                    m_bufferOwners.Remove(buffer.UniqueId);
                }
                catch (Exception ex)
                {
                    Logger.TraceWarning(ex, "An exception occured while calling DeassociateIdFromOwner (DebugMethod)");
                }
            }
        }

        /// <summary>
        /// To be called when a buffer leak is detected
        /// </summary>
        /// <param name="toRemove">The overall list of buffers to delete</param>
        [Conditional("DEBUG")]
        private void ShowLeakingOwners(IEnumerable<long> toRemove)
        {
            lock (m_bufferOwners)
            {
                try
                {
                    var uniqueOwnerlist = new List<string>();
                    var buffersCorrected = new Dictionary<string, int>();
                    foreach (var id in toRemove)
                    {
                        var currentOwner = m_bufferOwners[id];
                        if (!uniqueOwnerlist.Contains(currentOwner))
                        {
                            uniqueOwnerlist.Add(currentOwner);
                            buffersCorrected.Add(currentOwner, 0);
                        }
                        buffersCorrected[currentOwner]++;
                        m_bufferOwners.Remove(id);
                    }

                    var message = new StringBuilder();
                    message.AppendLine("A buffer leak has been detected and corrected:");
                    foreach (var owner in uniqueOwnerlist)
                    {
                        message.Append(buffersCorrected[owner]);
                        message.Append(" buffers leak corrected in \"");
                        message.Append(owner);
                        message.AppendLine("\"");
                    }

                    if (uniqueOwnerlist.Count > 0)
                    {
                        Logger.TraceWarning(message.ToString());
                    }
                }
                catch (Exception ex)
                {
                    Logger.TraceWarning(ex, "An exception occured while calling ShowLeakingOwners (DebugMethod)");
                }
            }
        }
        #endregion
    }

}
