using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using QualaZo.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging
{
    /// <summary>
    /// Turns a bitmap into the uncompressed pixels the cameras give: grey scale (8 bits) or NV12
    /// (a full Y plane followed by interleaved U and V at half the width and height).
    /// </summary>
    public static class ImageConverter
    {
        public static IImage ConvertBitmapToGrayScale(Bitmap bitmap)
        {
            var rgb = GetRgb(bitmap);
            int width = bitmap.Width, height = bitmap.Height;
            var grey = new byte[width * height];
            for (int i = 0; i < grey.Length; i++)
            {
                grey[i] = Luma(rgb, i * 3);
            }

            return new RawImage(width, height, ImageColorFormat.GreyScale, grey, false, new ImageStamp(DateTime.Now));
        }

        public static IImage ConvertBitmapToNV12(Bitmap bitmap)
        {
            var rgb = GetRgb(bitmap);
            int width = bitmap.Width & ~1, height = bitmap.Height & ~1;
            var nv12 = new byte[width * height * 3 / 2];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    nv12[y * width + x] = Luma(rgb, (y * bitmap.Width + x) * 3);
                }
            }

            int uvStart = width * height;
            for (int y = 0; y < height / 2; y++)
            {
                for (int x = 0; x < width / 2; x++)
                {
                    int i = ((2 * y) * bitmap.Width + 2 * x) * 3;
                    double b = rgb[i], g = rgb[i + 1], r = rgb[i + 2];
                    nv12[uvStart + y * width + 2 * x] = Clamp(128 - 0.168736 * r - 0.331264 * g + 0.5 * b);
                    nv12[uvStart + y * width + 2 * x + 1] = Clamp(128 + 0.5 * r - 0.418688 * g - 0.081312 * b);
                }
            }

            return new RawImage(width, height, ImageColorFormat.NV12, nv12, false, new ImageStamp(DateTime.Now)) { BitPerPixel = 8, Stride = width };
        }

        // The pixels as B, G, R bytes, three per pixel, line after line.
        private static byte[] GetRgb(Bitmap bitmap)
        {
            var bits = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            var pixels = new byte[bitmap.Width * bitmap.Height * 3];
            for (int y = 0; y < bitmap.Height; y++)
            {
                Marshal.Copy(bits.Scan0 + y * bits.Stride, pixels, y * bitmap.Width * 3, bitmap.Width * 3);
            }

            bitmap.UnlockBits(bits);
            return pixels;
        }

        private static byte Luma(byte[] bgr, int i)
        {
            return Clamp(0.114 * bgr[i] + 0.587 * bgr[i + 1] + 0.299 * bgr[i + 2]);
        }

        private static byte Clamp(double value)
        {
            return (byte)Math.Max(0, Math.Min(255, Math.Round(value)));
        }
    }
}
