using System.IO;

namespace Lantedor.IO.SegmentAllocation
{
	/// <summary>
    /// Marks an object as serializable to a <see cref="SegmentedFile"/>
    /// </summary>
	public interface ISerializableToFileSegment
    {
	    /// <summary>
		/// Calculates the total size of the object. Does not accept sub elements that are variable length.
		/// </summary>
		/// <returns>The total size of the object</returns>
	    int CalculateTotalSize();

		/// <summary>
		/// Serializes the object
		/// </summary>
	    /// <param name="writer">A BinaryWriter to write to. It must be positioned in a free spot in the file that can hold the object.</param>
		void Serialize(BinaryWriter writer);
	}
}
