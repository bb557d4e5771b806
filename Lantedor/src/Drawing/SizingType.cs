/*
 * Three sizing modes: fixed size, stretch or tile; FixedSize is the default.
 */
namespace Lantedor.Drawing
{
	public enum SizingType
	{
		FixedSize,
		Stretch,
		Tile
	}
}
