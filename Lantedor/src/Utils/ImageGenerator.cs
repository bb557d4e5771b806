using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;

namespace Lantedor.Utils
{
    /// <summary>
    /// An static class to help generating images.
    /// </summary>
    public static class ImageGenerator
    {
        /// <summary>
        /// Generated a random image with the specified parameters
        /// </summary>
        /// <param name="width">The width of the image</param>
        /// <param name="height">The height of the image</param>
        /// <param name="pixelFormat">The pixel format of the image</param>
        /// <returns>The generated image</returns>
        public static Bitmap GenerateRandomImage(int width, int height, PixelFormat pixelFormat)
        {
            var bitmap = new Bitmap(width, height, pixelFormat);
            var rect = new Rectangle(0, 0, width, height);
            System.Drawing.Imaging.BitmapData bmpData = bitmap.LockBits(rect, ImageLockMode.WriteOnly, bitmap.PixelFormat);
            IntPtr ptr = bmpData.Scan0;
            var bytes = bmpData.Stride * bitmap.Height;

            var rgbaValues = GenerateRandomBytes(bytes);

            Marshal.Copy(rgbaValues, 0, ptr, bytes);
            bitmap.UnlockBits(bmpData);
            return bitmap;
        }

        /// <summary>
        /// Generates a random image generated with the specified parameters
        /// </summary>
        /// <param name="width">The width of the image</param>
        /// <param name="height">The height of the image</param>
        /// <param name="pixelFormat">The pixel format of the image</param>
        /// <returns>The generated image</returns>
        public static BitmapSource GenerateRandomImage(int width, int height, System.Windows.Media.PixelFormat pixelFormat)
        {
            var drawingPixelFormat = Utilities.ConvertPixelFormat(pixelFormat);
            BitmapSource bitmap = null;
            var bmp = GenerateRandomImage(width, height, drawingPixelFormat);
            if (bmp != null)
            {
                bitmap = ImageHelper.ToBitmapSource(bmp);
                bmp.Dispose();
            }

            return bitmap;
        }

        /// <summary>
        /// Generates an array of the specified size of random bytes.
        /// </summary>
        /// <param name="length">The size of the returned array</param>
        /// <returns>The generated random byte array</returns>
        private static byte[] GenerateRandomBytes(int length)
        {
            byte[] rgbaValues;
            if (length >= 1)
            {
                rgbaValues = new byte[length];
            }
            else
            {
                rgbaValues = new byte[1];
            }
            using (var provider = new RNGCryptoServiceProvider())
            {
                provider.GetBytes(rgbaValues);
            }
            return rgbaValues;
        }
    }
}
