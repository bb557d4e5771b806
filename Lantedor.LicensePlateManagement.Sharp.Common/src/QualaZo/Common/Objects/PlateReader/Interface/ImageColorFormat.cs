/*
 * Pixel layout of an IRawImage; NONE is zero, the default.
 */
namespace QualaZo.Common.Objects.PlateReader.Interface
{
	public enum ImageColorFormat
	{
		NONE,
		RGB,
		NV12,
        GreyScale
	}
}
