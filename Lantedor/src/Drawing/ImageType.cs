/*
 * Image formats; Unknown is first, so default(ImageType) is Unknown.
 */
using System.Drawing.Imaging;

namespace Lantedor.Drawing
{
    public enum ImageType
    {
        Unknown,
        Jpeg,
        Bmp,
        Gif,
        Png
    }
}
