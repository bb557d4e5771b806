namespace QualaZo.Common.Utilities
{
	public interface ISimpleImage
	{
		/// <summary>
		/// Gets the width of the image.
		/// </summary>
		int Width { get; }

		/// <summary>
		/// Gets the height of the image.
		/// </summary>
		int Height { get; }

		/// <summary>
		/// Gets the stride of the image.
		/// </summary>
		int Stride { get; }

		/// <summary>
		/// Gets the image data.
		/// </summary>
		byte[] Data { get; }

		/// <summary>
		/// Gets the image name.
		/// </summary>
		string Name { get; }
	}
}
