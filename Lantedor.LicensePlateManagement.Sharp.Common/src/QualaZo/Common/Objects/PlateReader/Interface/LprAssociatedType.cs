/*
 * Selects the context or tire camera, in the same order as PlateReaderServiceLprAssociatedType.
 */
namespace QualaZo.Common.Objects.PlateReader.Interface
{
	public enum LprAssociatedType
	{
		Context,
		Tire
	}
}
