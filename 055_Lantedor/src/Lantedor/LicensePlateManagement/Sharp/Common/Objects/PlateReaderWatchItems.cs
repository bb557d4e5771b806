/*
 * What to send with a plate event, with explicit values 0 to 2.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects
{
	public enum PlateReaderWatchItems
	{
		PlateEvent = 0,

		ContextImageWithPlateEvent = 1,

		PlateImageWithPlateEvent = 2
	}
}
