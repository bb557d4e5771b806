/*
 * Outcome reported by IPlateReader.GetAssociatedImage; Reliable is member zero and so the default.
 */
namespace QualaZo.Common.Objects.PlateReader.Interface
{
	public enum ImageAssociationQuality
	{
		Reliable,
		IndexStampMismatch,
		TimeStampMismatch,
		AssociationError,
		NotSupported,
		NotRequested,
		ExactTimeStamp,
		NotExactIndexStamp,
		EmptyCtx,
		AfterCtx,
		Error,
		VeryGood,
		NotGoodAsLastTime,
		Estimated,
		Unknown
	}
}
