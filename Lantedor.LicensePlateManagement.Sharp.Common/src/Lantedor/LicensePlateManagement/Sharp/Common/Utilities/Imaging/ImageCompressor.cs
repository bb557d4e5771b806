using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using QualaZo.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging
{
    /// <summary>
    /// Compresses an uncompressed image in place (RGB or grey scale pixels) to the given format.
    /// </summary>
    public class ImageCompressor : IImageCompressor
    {
        public void Compress(RawImage rawImage, ImageFormat imageFormat)
        {
            if (rawImage.IsCompressed)
            {
                return;
            }

            bool rgb = rawImage.ColorFormat == ImageColorFormat.RGB;
            using (var bitmap = new Bitmap(rawImage.Width, rawImage.Height, PixelFormat.Format24bppRgb))
            {
                var bits = bitmap.LockBits(new Rectangle(0, 0, rawImage.Width, rawImage.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                var row = new byte[bits.Stride];
                for (int y = 0; y < rawImage.Height; y++)
                {
                    for (int x = 0; x < rawImage.Width; x++)
                    {
                        for (int c = 0; c < 3; c++)
                        {
                            row[x * 3 + c] = rgb ? rawImage.Data[y * rawImage.Width * 3 + x * 3 + c] : rawImage.Data[y * rawImage.Width + x];
                        }
                    }

                    Marshal.Copy(row, 0, bits.Scan0 + y * bits.Stride, row.Length);
                }

                bitmap.UnlockBits(bits);
                using (var stream = new MemoryStream())
                {
                    bitmap.Save(stream, imageFormat);
                    rawImage.Data = stream.ToArray();
                }
            }

            rawImage.Size = rawImage.Data.Length;
            rawImage.IsCompressed = true;
        }

        /// <summary>
        /// Decodes compressed image bytes to 24 bit RGB pixels (grey scale when every pixel is grey).
        /// </summary>
        public static RawImage Uncompress(byte[] data, out ImageFormat imageFormat)
        {
            using (var stream = new MemoryStream(data))
            using (var bitmap = new Bitmap(stream))
            {
                imageFormat = bitmap.RawFormat;
                var bits = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                var pixels = new byte[bitmap.Width * bitmap.Height * 3];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(bits.Scan0 + y * bits.Stride, pixels, y * bitmap.Width * 3, bitmap.Width * 3);
                }

                bitmap.UnlockBits(bits);
                bool grey = true;
                for (int i = 0; grey && i < pixels.Length; i += 3)
                {
                    grey = pixels[i] == pixels[i + 1] && pixels[i] == pixels[i + 2];
                }

                if (!grey)
                {
                    return new RawImage(bitmap.Width, bitmap.Height, ImageColorFormat.RGB, pixels, false, new ImageStamp(DateTime.Now));
                }

                var greyPixels = new byte[bitmap.Width * bitmap.Height];
                for (int i = 0; i < greyPixels.Length; i++)
                {
                    greyPixels[i] = pixels[i * 3];
                }

                return new RawImage(bitmap.Width, bitmap.Height, ImageColorFormat.GreyScale, greyPixels, false, new ImageStamp(DateTime.Now));
            }
        }

        public void Dispose()
        {
        }
    }
}
