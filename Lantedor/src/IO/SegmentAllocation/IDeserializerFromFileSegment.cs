using System.IO;
using System.Linq;

namespace Lantedor.IO.SegmentAllocation
{
	/// <summary>
    /// Enables deserializing an object from a file segment.
    /// </summary>
    /// <typeparam name="T">The type of object</typeparam>
    public interface IDeserializerFromFileSegment<T>
	{
		/// <summary>
		/// Deserializes the object.
		/// </summary>
	    /// <param name="reader">A BinaryReader pointing to the position that we want to deserialize the object from.</param>
        /// <returns>The deserialized object</returns>
		T Deserialize(BinaryReader reader);
	}
}
