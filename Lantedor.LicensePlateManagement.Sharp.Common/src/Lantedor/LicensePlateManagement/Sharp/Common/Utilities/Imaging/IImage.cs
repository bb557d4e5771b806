/*
 * Read-only view of an image buffer: dimensions, bits per pixel, row stride, total size, a colour
 * flag and the raw bytes.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging
{
    public interface IImage
    {
        int Width { get; }

        int Height { get; }

        int BitPerPixel { get; }

        int Stride { get; }

        int Size { get; }

        bool IsColour { get; }

        byte[] Data { get; }
    }
}
