/*
 * Numbers match PlateReaderServicePixelAverageType, so casting between them keeps the meaning.
 */
namespace QualaZo.Common.Objects.PlateReader.Interface
{
	public enum PixelAverageType
	{
		Image = 0,
		Plate = 1
	}
}
