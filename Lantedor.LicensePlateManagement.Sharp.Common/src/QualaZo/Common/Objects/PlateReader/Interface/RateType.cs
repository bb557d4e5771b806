/*
 * Values 0 to 2 match PlateReaderServiceRateType, so an integer cast keeps the meaning.
 */
namespace QualaZo.Common.Objects.PlateReader.Interface
{
	public enum RateType
	{
		Attempted = 0,
		Frame = 1,
		Read = 2
	}
}
