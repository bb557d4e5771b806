/*
 * Output pin state; zero is Unknown, so an unset value never reads as Off.
 */
namespace QualaZo.Common.Objects.PlateReader.Interface
{
	public enum OutputState
	{
		Unknown,
		Off,
		On
	}
}
