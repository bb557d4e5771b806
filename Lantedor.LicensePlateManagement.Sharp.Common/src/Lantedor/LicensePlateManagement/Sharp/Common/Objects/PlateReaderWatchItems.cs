/*
 * What an external system watches: plate events and their images (0 to 2), MMR and status.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects
{
	public enum PlateReaderWatchItems
	{
		PlateEvent = 0,

		ContextImageWithPlateEvent = 1,

		PlateImageWithPlateEvent = 2,

		Mmr = 3,

		Status = 4
	}
}
