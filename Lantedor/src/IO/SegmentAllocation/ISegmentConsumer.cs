/*
 * Describes a consumer of file segments to the allocator. The consumer reports whether a given
 * segment may be physically deleted even while it still holds a reference to it, and its deletion
 * priority relative to other consumers, lowest first. It also reports whether it has been
 * disposed, a friendly name, and the directory location of its segments.
 */
namespace Lantedor.IO.SegmentAllocation
{
	/// <summary>
	/// Interface for the consumers of file segments. Used by ConcurrentSegmentAllocator to retreive metadata about the client.
	/// </summary>
	public interface ISegmentConsumer
    {
		/// <summary>
		/// Determines whether a client segment is physically deletable. When a client is at the end of its file
		/// it will ask for the last used segment. This method is used to know that that segment is safe to delete,
		/// even though the client still holds a reference to it.
		/// </summary>
		/// <param name="segment">Segment to check.</param>
		/// <returns>True if the segment is valid to delete, false otherwise</returns>
		bool IsDeletableSegment(FileSegment segment);

		/// <summary>
		/// Relative deletion priority. Lower numbers will be deleted first.
		/// </summary>
		int SegmentDeletionPriority { get; }

		/// <summary>
		/// Threadsafe flag signifying that this object has been disposed.
		/// </summary>
		bool IsDisposed { get; }

		string FriendlyName { get; }

        string SegmentsDirectoryLocation { get; }
	}
}
