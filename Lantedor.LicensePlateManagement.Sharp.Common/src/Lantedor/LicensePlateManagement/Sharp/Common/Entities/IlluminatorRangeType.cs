/*
 * Unspecified is 0, then StandardRange is 1 and LongRange is 2.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
	public enum IlluminatorRangeType
	{
		Unspecified = 0,
		StandardRange,
		LongRange
	}
}
