/*
 * Positions 0 to 3 of the number, channel, height and width dimensions, in the order IBlob.Offset
 * takes them.
 */
namespace DeepLearningInterop
{
	public static class ShapeIndex
	{

		public const int Number = 0;

		public const int Channel = 1;


		public const int Height = 2;

		public const int Width = 3;

	}//class ShapeIndex

}
