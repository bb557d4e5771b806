/*
 * Converts GDI+ images to WPF BitmapSource objects for display. The Image overload passes Bitmaps
 * on to the Bitmap overload, which goes through a GDI bitmap handle and frees it afterwards. Both
 * return null instead of throwing.
 */
using Lantedor.Interop.PInvoke;
using System;
using System.Drawing;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Color =  System.Drawing.Color;

namespace Lantedor.Utils
{
    public static class ImageHelper
    {
        /// <summary>
        /// Transforms an image to a bitmap source for being displayed 
        /// </summary>
        /// <param name="image">The image that need to be transformed</param>
        /// <returns>A bitmap source that can be used in interop WPF if needed</returns>
        public static BitmapSource ToBitmapSource(this System.Drawing.Image image)
        {
            if (image != null)
            {
                // Images that are not Bitmaps, such as metafiles, give null.
                return (image as Bitmap)?.ToBitmapSource();
            }
            return null;
        }

        /// <summary>
        /// Transforms an bitmap to a bitmap source for being displayed 
        /// </summary>
        /// <param name="image">The image that need to be transformed</param>
        /// <returns>A bitmap source that can be used in interop WPF if needed</returns>
        public static BitmapSource ToBitmapSource(this Bitmap image)
        {
            if (image != null)
            {
                // GetHbitmap allocates a GDI object that the garbage collector does not track. The
                // background colour passed is fully transparent black.
                IntPtr hBitmap = image.GetHbitmap(Color.FromArgb(0, 0, 0, 0));
                try
                {
                    BitmapSource bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                        hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
                    // The finally block still runs after this return, so the handle is released on
                    // both success and failure.
                    return bitmapSource;
                }
                catch
                {
                }
                finally
                {
                    // DeleteObject pairs with GetHbitmap; leaving it out would leak one GDI handle
                    // per call.
                    WindowsAPI.DeleteObject(hBitmap);
                }
            }

            return null;
        }


    }
}
