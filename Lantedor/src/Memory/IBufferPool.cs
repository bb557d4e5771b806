/*
 * Contracts of the buffer pools: a pool hands out reference-counted IBuffer objects and takes
 * them back when their last reference is released; an allocator builds the pool's new buffers.
 */
namespace Lantedor.Memory
{
    public interface IBufferPool
    {
        IBuffer GetBuffer(int size, string owner);
        IBuffer GetBuffer(int size, string owner, bool approx);

        /// <summary>
        /// Takes back a buffer whose reference count reached zero; false when the pool refuses it
        /// (disposed pool, wrong size), and the buffer then trashes itself.
        /// </summary>
        bool ReleaseBuffer(IBuffer buffer);

        void ChangeBufferOwner(IBuffer buffer, string newOwner);
        void CleanUnusedBuffers(bool cleanAllBuffers);
    }

    public interface IBufferAllocator
    {
        IBuffer Alloc(long uniqueId, int size);
    }

    public interface IUnmanagedBuffer
    {
        int Length { get; }
        System.IntPtr Offset { get; }
        void Free();
    }

    public interface ISocketAsyncEventArgsBufferPool
    {
        void ReturnBuffer(SocketAsyncEventArgsBuffer buffer);
    }
}
