/*
 * Pixel layouts a frame may carry: Mono8, RawBayer8844 or Nv12.
 */
namespace EvoInterfaceControl
{
    public enum PixelFormatEnum
    {
        Mono8,
        RawBayer8844,
        Nv12
    }
}
