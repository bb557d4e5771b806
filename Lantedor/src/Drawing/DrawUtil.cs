/*
 * Provides image and geometry helpers for GDI+ (System.Drawing) and WPF imaging. The nested engine
 * shrinks images to a byte budget in two ways. For GDI+ it binary-searches the longest side and
 * measures each candidate with GetImageSize, which encodes through
 * SaveImageAsStandardAndJpegAsMaxQuality. For WPF it refines a pixel-reduction ratio using
 * ComputeSizeOnDisk. Other members tint images through DrawImageWithMask, fit rectangles inside
 * containers, build rounded or capsule paths, derive paths from pixel colors and render button
 * text. The JPEG codec and its quality setting are cached in static fields on the first JPEG save,
 * and several mask methods change and return the caller's own image.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Lantedor.Utils;
using Brush = System.Drawing.Brush;
using Color = System.Drawing.Color;
using Pen = System.Drawing.Pen;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
namespace Lantedor.Drawing
{
	public sealed class DrawUtil
	{
		/// <summary>
		/// Holds two shrinking strategies: a GDI+ one that searches for a pixel size whose encoded
		/// output fits a kilobyte limit, and a WPF one that iterates toward a byte target within 10
		/// percent.
		/// </summary>
		public static class ImageResizerEngine
		{
			/// <summary>
			/// Caps the GDI+ search loop. loopCount starts at 1 and is incremented before the test,
			/// so at most 64 candidate bitmaps are drawn before the current one is returned as is.
			/// </summary>
			private const int MaxLoops = 65;
			/// <summary>
			/// Re-encodes only when the target format's GUID differs from the image's RawFormat. A
			/// Bitmap built in memory has a RawFormat of MemoryBmp, so asking for Png or Jpeg
			/// re-encodes it. When the formats match, the same instance is returned. The
			/// MemoryStream is left open because GDI+ needs the source stream for the lifetime of
			/// an image loaded from it.
			/// </summary>
			private static Image ConvertImageToSpecificType(Image currentImage, ImageFormat format)
			{
				Image image;
				if (format.Guid != currentImage.RawFormat.Guid)
				{
					MemoryStream stream = new MemoryStream();
					DrawUtil.SaveImageAsStandardAndJpegAsMaxQuality(stream, currentImage, format);
					// Rewinds so Image.FromStream decodes from the start of the bytes just
					// written.
					stream.Position = 0;
					image = Image.FromStream(stream);
				}
				else
				{
					image = currentImage;
				}
				return image;
			}
			/// <summary>
			/// Divides the pixel count by reductionRatio while keeping the aspect ratio. Example:
			/// 4000x3000 with ratio 4 gives ratio 1.333 and newWidth = sqrt(12,000,000 / 4 * 1.333)
			/// = 2000, so newHeight = 1500, which is 3,000,000 pixels. Each scale factor is also
			/// multiplied by 96/dpi, and a missing or zero DPI counts as 96, so the factor then
			/// equals the plain pixel ratio.
			/// </summary>
			private static BitmapSource ResizeImage(BitmapSource bitmapSource, double reductionRatio)
			{
				int width = bitmapSource.PixelWidth;
				int height = bitmapSource.PixelHeight;
				double dpiX = bitmapSource.DpiX > 0.0 ? bitmapSource.DpiX : 96.0;
				double dpiY = bitmapSource.DpiY > 0.0 ? bitmapSource.DpiY : 96.0;
				double ratio = (double)width / (double)height;
				int newWidth = (int)Math.Sqrt((double)width * (double)height / reductionRatio * ratio);
				int newHeight = (int)(newWidth / ratio);
				double scaleX = ((double)newWidth / (double)width) * 96.0 / dpiX;
				double scaleY = ((double)newHeight / (double)height) * 96.0 / dpiY;
				return new TransformedBitmap(bitmapSource, new ScaleTransform(scaleX, scaleY));
			}
			/// <summary>
			/// Measures the encoded length by saving the bitmap into memory, either as JPEG at
			/// quality 80 or as PNG. Nothing is written to disk, and the returned value is the byte
			/// count of that encoding.
			/// </summary>
			private static long ComputeSizeOnDisk(BitmapSource bitmap, bool useJpegEncoder)
			{
				Stopwatch stopwatch = new Stopwatch();
				stopwatch.Start();
				double compressionRatio = 0.0;
				try
				{
					BitmapEncoder encoder = null;
					if (useJpegEncoder)
					{
						encoder = new JpegBitmapEncoder();
						((JpegBitmapEncoder)encoder).QualityLevel = 80;
					}
					else
					{
						encoder = new PngBitmapEncoder();
					}
					encoder.Frames.Add(BitmapFrame.Create(bitmap));
					long length;
					using (MemoryStream mem = new MemoryStream())
					{
						encoder.Save(mem);
						length = mem.Length;
					}
					compressionRatio = (double)bitmap.PixelWidth * (double)bitmap.PixelHeight * bitmap.Format.BitsPerPixel / 8.0 / length;
					return length;
				}
				finally
				{
					stopwatch.Stop();
				}
			}
			/// <summary>
			/// Uses the image's own RawFormat as the target format, so the result is encoded the
			/// same way as the input.
			/// </summary>
			public static Image ShrinkImage(Image originalImage, long maxSizeInKilobytes)
			{
				if (originalImage == null)
				{
					throw new ArgumentNullException("originalImage");
				}
				return DrawUtil.ImageResizerEngine.ShrinkImage(originalImage, maxSizeInKilobytes, originalImage.RawFormat);
			}
			/// <summary>
			/// Returns an image whose encoding in imageFormat fits maxSizeInKilobytes, found by a
			/// binary search on the longest side between 0 and its original length. Each candidate
			/// is measured with the same encoder that produces the result, so the measured size
			/// matches the final encoding.
			/// </summary>
			public static Image ShrinkImage(Image originalImage, long maxSizeInKilobytes, ImageFormat imageFormat)
			{
				if (originalImage == null)
				{
					throw new ArgumentNullException("originalImage");
				}
				if (maxSizeInKilobytes <= 0L)
				{
					throw new ArgumentException("Cannot be equal or lower than zero.", "maxSizeInKilobytes");
				}
				// Converts kilobytes to bytes with a factor of 1024. For example, 200 becomes
				// 204,800.
				long maxSizeInBytes = maxSizeInKilobytes * 1024L;
				long imageSize = DrawUtil.GetImageSize(originalImage, imageFormat);
				// When the image already fits, no resizing happens; the image is only converted to
				// the target format, which may return the same instance.
				if (imageSize <= maxSizeInBytes)
				{
					return DrawUtil.ImageResizerEngine.ConvertImageToSpecificType(originalImage, imageFormat);
				}
				Stopwatch stopwatch = new Stopwatch();
				stopwatch.Start();
				int loopCount = 1;
				Image image = null;
				int largestSide = (originalImage.Height > originalImage.Width) ? originalImage.Height : originalImage.Width;
				int upperBound = largestSide;
				int lowerBound = 0;
				double ratio = 0.0;
				Image result;
				try
				{
					while (true)
					{
						// Disposes the previous candidate before building the next one, so only
						// the latest bitmap is alive after each pass.
						if (image != null)
						{
							image.Dispose();
						}
						// Takes the midpoint of the search interval as the new longest side.
						// Example: a 2000x1500 image gives currentSide 1000 on the first pass,
						// ratio 2, and a 1000x750 candidate.
						int currentSide = (upperBound + lowerBound) / 2;
						ratio = largestSide / (double)currentSide;
						int width = (int)(originalImage.Width / ratio);
						int height = (int)(originalImage.Height / ratio);
						image = new Bitmap(width, height);
						((Bitmap)image).SetResolution(originalImage.HorizontalResolution, originalImage.VerticalResolution);
						using (Graphics graphics = Graphics.FromImage(image))
						{
							graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
							graphics.SmoothingMode = SmoothingMode.HighQuality;
							graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
							graphics.CompositingQuality = CompositingQuality.HighQuality;
							graphics.DrawImage(originalImage, 0, 0, width, height);
						}
						imageSize = DrawUtil.GetImageSize(image, imageFormat);
						// Once the bounds differ by one, integer division makes the midpoint equal
						// to lowerBound, the largest side already measured to fit. That candidate
						// is rebuilt and returned without a new size comparison.
						if (currentSide == upperBound || currentSide == lowerBound)
						{
							result = DrawUtil.ImageResizerEngine.ConvertImageToSpecificType(image, imageFormat);
							break;
						}
						loopCount++;
						// When the pass cap is reached, the current candidate is returned whether
						// or not it fits the limit.
						if (loopCount >= MaxLoops)
						{
							result = DrawUtil.ImageResizerEngine.ConvertImageToSpecificType(image, imageFormat);
							break;
						}
						// A candidate that is too large pulls the upper bound down; one that fits
						// raises the lower bound.
						if (imageSize > maxSizeInBytes)
						{
							upperBound = currentSide;
							continue;
						}
						lowerBound = currentSide;
					}
					// Conversion to a different format yields a new image, so the intermediate
					// bitmap is disposed. When the same instance comes back, it belongs to the
					// caller.
					if (result != image)
					{
						image.Dispose();
					}
				}
				finally
				{
					stopwatch.Stop();
					// Runs a full garbage collection after every call, including calls that end in
					// an exception.
					GC.Collect();
				}
				return result;
			}
			/// <summary>
			/// Resizes only when the image exceeds the maximum in either dimension; otherwise the
			/// same instance is returned. With keepAspectRatio, the scale is the smaller of the two
			/// axis ratios, so a 600x400 image limited to 500x1000 becomes 500x333. The centering
			/// offset from the fit is dropped, because SizeImage uses only the fitted size.
			/// </summary>
			public static Image Shrink(Image originalImage, Size maximalSize, bool keepAspectRatio)
			{
				Guard.ArgumentNotNull(originalImage, "originalImage");
				int width = originalImage.Width;
				int height = originalImage.Height;
				Image image = originalImage;
				if (maximalSize.Width < width || maximalSize.Height < height)
				{
					if (keepAspectRatio)
					{
						image = DrawUtil.SizeImageWithConstantAspectRatio(image, new Size(Convert.ToInt32(maximalSize.Width), Convert.ToInt32(maximalSize.Height)));
					}
					else
					{
						// Without the aspect ratio, each side is clamped on its own to the smaller
						// of the limit and the original value. For example, 800x300 with a 500x500
						// limit becomes 500x300, which is distorted.
						Rectangle rectContainer = new Rectangle(0, 0, Convert.ToInt32((maximalSize.Width < image.Width) ? maximalSize.Width : image.Width), Convert.ToInt32((maximalSize.Height < image.Height) ? maximalSize.Height : image.Height));
						image = DrawUtil.SizeImage(image, rectContainer);
					}
				}
				return image;
			}
			/// <summary>
			/// Defaults to measuring with the PNG encoder.
			/// </summary>
			public static BitmapSource ShrinkImage(BitmapSource bitmapSource, long targetSizeInBytes)
			{
				return DrawUtil.ImageResizerEngine.ShrinkImage(bitmapSource, targetSizeInBytes, false);
			}
			/// <summary>
			/// Shrinks a WPF bitmap toward targetSizeInBytes by repeatedly resizing with
			/// ResizeImage and measuring with ComputeSizeOnDisk. A result counts as acceptable
			/// within 10 percent of the target, above or below, so the output can exceed the target
			/// by up to 10 percent.
			/// </summary>
			public static BitmapSource ShrinkImage(BitmapSource bitmapSource, long targetSizeInBytes, bool useJpegEncoder)
			{
				Stopwatch stopwatch = new Stopwatch();
				stopwatch.Start();
				BitmapSource result;
				try
				{
					Guard.ArgumentNotNull(bitmapSource, "bitmapSource");
					if (targetSizeInBytes <= 0L)
					{
						throw new ArgumentOutOfRangeException(string.Format("targetSizeInBytes must be higher than 0 and is currently {0}", targetSizeInBytes));
					}
					Process currentProcess = Process.GetCurrentProcess();
					long memoryBefore = currentProcess.PrivateMemorySize64;
					// Computes the uncompressed size in long arithmetic so that width times height
					// times bits does not overflow int. For example, 4000x3000 at 32 bpp gives
					// 48,000,000 bytes.
					long rawSize = (long)bitmapSource.PixelWidth * (long)bitmapSource.PixelHeight * (long)bitmapSource.Format.BitsPerPixel / 8L;
					// Uses a third of the raw size as a cheap guess at the encoded size. Only when
					// that guess, less 5 percent, is within the target does the code pay for a
					// real encode. If the real size, less 10 percent, is within the target, the
					// original bitmap is returned unchanged.
					long estimatedSize = (long)(rawSize / 3.0);
					if (estimatedSize - estimatedSize * 0.1 / 2.0 <= targetSizeInBytes)
					{
						estimatedSize = DrawUtil.ImageResizerEngine.ComputeSizeOnDisk(bitmapSource, useJpegEncoder);
						if (estimatedSize - estimatedSize * 0.1 <= targetSizeInBytes)
						{
							result = bitmapSource;
							return result;
						}
					}
					BitmapSource resizedBitmap = null;
					// compressionFactor is the assumed ratio of raw size to encoded size.
					// reductionRatio is then how many times fewer pixels are needed. For example,
					// raw 48,000,000 with target 2,000,000 gives 48,000,000 / 5 / 2,000,000 = 4.8.
					double compressionFactor = 5.0;
					int iteration;
					for (iteration = 0; iteration < 10; iteration++)
					{
						double reductionRatio = rawSize / compressionFactor / targetSizeInBytes;
						resizedBitmap = DrawUtil.ImageResizerEngine.ResizeImage(bitmapSource, reductionRatio);
						estimatedSize = DrawUtil.ImageResizerEngine.ComputeSizeOnDisk(resizedBitmap, useJpegEncoder);
						// This is the relative miss against the target. Any result within 0.1 of
						// the target, in either direction, ends the loop.
						double error = Math.Abs((double)estimatedSize - (double)targetSizeInBytes) / (double)targetSizeInBytes;
						if (error <= 0.1)
						{
							break;
						}
						// Scales the factor by target over actual size. For example, 3,000,000
						// bytes against a 2,000,000 target turns 5 into 3.33, and the next
						// reductionRatio becomes 7.2. After 10 passes, the last attempt is kept
						// whatever its size.
						compressionFactor = compressionFactor * targetSizeInBytes / estimatedSize;
					}
					BitmapSource finalBitmap = null;
					if (resizedBitmap != null)
					{
						double sourceDpiX = (bitmapSource.DpiX > 0.0) ? bitmapSource.DpiX : 96.0;
						double sourceDpiY = (bitmapSource.DpiY > 0.0) ? bitmapSource.DpiY : 96.0;
						// Lowers the DPI in proportion to the pixel-width reduction. For example,
						// 96 DPI going from 4000 to 2000 pixels becomes 48 DPI, which keeps the
						// stated physical width.
						double dpiX = sourceDpiX * ((double)resizedBitmap.PixelWidth / (double)bitmapSource.PixelWidth);
						double dpiY = sourceDpiY * ((double)resizedBitmap.PixelWidth / (double)bitmapSource.PixelWidth);
						int width = resizedBitmap.PixelWidth;
						int height = resizedBitmap.PixelHeight;
						// Rounds each row's bit count up to whole bytes. For example, width 1001
						// at 1 bpp gives (1001 + 7) / 8 = 126, and width 2000 at 32 bpp gives
						// 8000.
						int stride = (width * resizedBitmap.Format.BitsPerPixel + 7) / 8;
						byte[] array = new byte[stride * height];
						resizedBitmap.CopyPixels(array, stride, 0);
						// Copying the pixels into a new BitmapSource turns the TransformedBitmap
						// into a standalone bitmap, so the result no longer depends on the
						// transform chain.
						finalBitmap = BitmapSource.Create(width, height, dpiX, dpiY, resizedBitmap.Format, null, array, stride);
						long length = array.Length;
						stopwatch.Stop();
						Process currentProcess2 = Process.GetCurrentProcess();
						long memoryAfter = currentProcess2.PrivateMemorySize64;
					}
					result = finalBitmap;
				}
				finally
				{
					stopwatch.Stop();
				}
				return result;
			}
		}
		/// <summary>
		/// Holds the JPEG encoder, found lazily on the first JPEG save and reused by every later
		/// call.
		/// </summary>
		private static ImageCodecInfo s_imageCodecInfo = null;
		/// <summary>
		/// Holds the encoder parameters that set JPEG quality 95. It is created once and shared
		/// like the codec field.
		/// </summary>
		private static EncoderParameters s_encoderParameters = null;
		private const double DefaultDpi = 96.0;
		/// <summary>
		/// Decodes the first frame of encoded bytes and scales it to the requested size in
		/// device-independent units, since BitmapFrame.Width and Height are measured in those
		/// units. The stream is left open because, with BitmapCacheOption.None, the frame is
		/// decoded on demand from it.
		/// </summary>
		public static BitmapFrame FastResize(byte[] data, System.Windows.Size size)
		{
			MemoryStream stream = new MemoryStream(data);
			BitmapDecoder bitmapDecoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None);
			BitmapFrame bitmapFrame = bitmapDecoder.Frames[0];
			TransformedBitmap transformedBitmap = new TransformedBitmap(bitmapFrame, new ScaleTransform(size.Width / bitmapFrame.Width, size.Height / bitmapFrame.Height, 0.0, 0.0));
			return BitmapFrame.Create(transformedBitmap);
		}
		/// <summary>
		/// FileMode.Create overwrites any existing file at that path.
		/// </summary>
		public static void SaveImageAsStandardAndJpegAsMaxQuality(string filename, System.Drawing.Image image, ImageFormat imageFormat)
		{
			using (Stream stream = new FileStream(filename, FileMode.Create))
			{
				DrawUtil.SaveImageAsStandardAndJpegAsMaxQuality(stream, image, imageFormat);
			}
		}
		/// <summary>
		/// Saves JPEG through the cached encoder at quality 95. Other formats use plain Image.Save,
		/// with MemoryBmp mapped to Bmp because GDI+ has no encoder for the in-memory format. When
		/// GDI+ raises an ExternalException, the image is copied into a new Bitmap and that copy is
		/// saved instead.
		/// </summary>
		public static void SaveImageAsStandardAndJpegAsMaxQuality(Stream stream, System.Drawing.Image image, ImageFormat imageFormat)
		{
			if (imageFormat.Guid == ImageFormat.Jpeg.Guid)
			{
				if (DrawUtil.s_imageCodecInfo == null)
				{
					// Searches the installed encoders by MIME type. If none matches, the field
					// stays null and the search repeats on the next JPEG save.
					ImageCodecInfo[] imageEncoders = ImageCodecInfo.GetImageEncoders();
					foreach (ImageCodecInfo imageCodecInfo in imageEncoders)
					{
						if (imageCodecInfo.MimeType == "image/jpeg")
						{
							DrawUtil.s_imageCodecInfo = imageCodecInfo;
							break;
						}
					}
				}
				if (DrawUtil.s_encoderParameters == null)
				{
					// The parameterless EncoderParameters constructor creates one slot, which is
					// why the only assignment goes to Param[0].
					DrawUtil.s_encoderParameters = new EncoderParameters();
					DrawUtil.s_encoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 95L);
				}
				try
				{
					image.Save(stream, DrawUtil.s_imageCodecInfo, DrawUtil.s_encoderParameters);
				}
				catch (ExternalException)
				{
					// Retries on a fresh Bitmap copy, which has its own pixel buffer separate from
					// the original image.
					using (Bitmap bitmap = new Bitmap(image))
					{
						bitmap.Save(stream, DrawUtil.s_imageCodecInfo, DrawUtil.s_encoderParameters);
					}
				}
				return;
			}
			try
			{
				image.Save(stream, (imageFormat.Guid == ImageFormat.MemoryBmp.Guid) ? ImageFormat.Bmp : imageFormat);
			}
			catch (ExternalException)
			{
				using (Bitmap convertedBitmap = new Bitmap(image))
				{
					convertedBitmap.Save(stream, imageFormat);
				}
			}
		}
		/// <summary>
		/// Returns a new bitmap and leaves the source untouched. Each output RGB channel is half
		/// the sum of the input R, G and B, clamped by GDI+. For example, pure red (200, 0, 0)
		/// becomes gray 100, and (100, 100, 100) becomes 150. Alpha passes through unchanged.
		/// </summary>
		public static Bitmap ConvertToGrayscale(Bitmap imgSource)
		{
			Bitmap image = new Bitmap(imgSource.Width, imgSource.Height);
			using (Graphics graphics = Graphics.FromImage(image))
			{
				ColorMatrix newColorMatrix = new ColorMatrix(new float[][]
				{
					new float[]
					{
						0.5f,
						0.5f,
						0.5f,
						0f,
						0f
					},
					new float[]
					{
						0.5f,
						0.5f,
						0.5f,
						0f,
						0f
					},
					new float[]
					{
						0.5f,
						0.5f,
						0.5f,
						0f,
						0f
					},
					new float[]
					{
						0f,
						0f,
						0f,
						1f,
						0f,
						0f
					},
					new float[]
					{
						0f,
						0f,
						0f,
						0f,
						1f,
						0f
					},
					new float[]
					{
						0f,
						0f,
						0f,
						0f,
						0f,
						1f
					}
				});
				using (ImageAttributes imageAttributes = new ImageAttributes())
				{
					imageAttributes.SetColorMatrix(newColorMatrix);
					graphics.DrawImage(imgSource, new Rectangle(0, 0, imgSource.Width, imgSource.Height), 0, 0, imgSource.Width, imgSource.Height, GraphicsUnit.Pixel, imageAttributes);
				}
			}
			return image;
		}
		/// <summary>
		/// Darkens the icon by scaling RGB to 0.3 and alpha to 0.7. The brightness of 1 becomes a
		/// zero offset in DrawImageWithMask. The masked copy is drawn over the bitmap's own pixels
		/// with the default source-over compositing, and CreateOwnedIcon then consumes the bitmap.
		/// </summary>
		public static Icon GetDisabledIcon(Icon iconSource)
		{
			Bitmap bitmap = iconSource.ToBitmap();
			using (Graphics graphics = Graphics.FromImage(bitmap))
			{
				DrawUtil.DrawImageWithMask(graphics, bitmap, new Rectangle(Point.Empty, bitmap.Size), 0.3f, 0.3f, 0.3f, 0.7f, 1f);
			}
			return DrawUtil.CreateOwnedIcon(bitmap);
		}
		/// <summary>
		/// Changes the caller's image in place and returns that same instance. The mask is drawn
		/// onto the image it reads, so the masked pixels blend over the existing ones.
		/// </summary>
		public static Image GetDisabledImage(Image imgSource)
		{
			using (Graphics graphics = Graphics.FromImage(imgSource))
			{
				DrawUtil.DrawImageWithMask(graphics, imgSource, new Rectangle(Point.Empty, imgSource.Size), 0.3f, 0.3f, 0.3f, 0.7f, 1f);
			}
			return imgSource;
		}
		/// <summary>
		/// Returns the byte length of the image encoded in the given format, or 0 when the image is
		/// null or its clone is not an Image. It saves through the same routine as the final
		/// output, so the GDI+ shrink loop measures exactly what it will later produce.
		/// </summary>
		public static long GetImageSize(Image image, ImageFormat format)
		{
			long size = 0L;
			if (image != null)
			{
				Image clone = image.Clone() as Image;
				if (clone != null)
				{
					using (MemoryStream memoryStream = new MemoryStream())
					{
						DrawUtil.SaveImageAsStandardAndJpegAsMaxQuality(memoryStream, clone, format);
						size = memoryStream.Length;
					}
					clone.Dispose();
				}
			}
			return size;
		}
		/// <summary>
		/// Keeps red and alpha at full strength and halves green and blue. The brightness of 1
		/// becomes a zero offset.
		/// </summary>
		public static Icon GetOfflineIcon(Icon iconSource)
		{
			Bitmap bitmap = iconSource.ToBitmap();
			using (Graphics graphics = Graphics.FromImage(bitmap))
			{
				DrawUtil.DrawImageWithMask(graphics, bitmap, new Rectangle(Point.Empty, bitmap.Size), 1f, 0.5f, 0.5f, 1f, 1f);
			}
			return DrawUtil.CreateOwnedIcon(bitmap);
		}
		/// <summary>
		/// GetHicon creates a native handle that an icon from Icon.FromHandle does not own. The
		/// clone is the icon that remains after the handle is destroyed. The finally block also
		/// disposes the bitmap passed in, so callers must not use it after this call.
		/// </summary>
		private static Icon CreateOwnedIcon(Bitmap bitmap)
		{
			IntPtr hIcon = bitmap.GetHicon();
			try
			{
				using (Icon icon = Icon.FromHandle(hIcon))
				{
					return (Icon)icon.Clone();
				}
			}
			finally
			{
				DrawUtil.DestroyIcon(hIcon);
				bitmap.Dispose();
			}
		}
		/// <summary>
		/// Frees the native icon handle returned by Bitmap.GetHicon.
		/// </summary>
		[DllImport("user32.dll")]
		private static extern bool DestroyIcon(IntPtr hIcon);
		/// <summary>
		/// Builds a lighter copy for a hover state: the color scale stays at 1 and the offset of
		/// 0.15 adds about 38 to each channel out of 255, so 100 becomes about 138. A null source
		/// returns null.
		/// </summary>
		public static Image GetOverImage(Image imgSource)
		{
			if (imgSource == null)
			{
				return null;
			}
			Image image = new Bitmap(imgSource.Width, imgSource.Height);
			using (Graphics graphics = Graphics.FromImage(image))
			{
				DrawUtil.DrawImageWithMask(graphics, imgSource, new Rectangle(Point.Empty, imgSource.Size), 1f, 1f, 1f, 1f, 0.15f);
			}
			return image;
		}
		/// <summary>
		/// Turns negative widths or heights into positive ones. For example, (10, 10, -4, 6) has X
		/// 10 and Right 6, so it becomes (6, 10, 4, 6).
		/// </summary>
		public static Rectangle NormalizeRectangle(Rectangle rect)
		{
			int left = Math.Min(rect.X, rect.Right);
			int right = Math.Max(rect.X, rect.Right);
			int top = Math.Min(rect.Y, rect.Bottom);
			int bottom = Math.Max(rect.Y, rect.Bottom);
			return new Rectangle(left, top, right - left, bottom - top);
		}
		/// <summary>
		/// Truncates the WPF double sizes to int before fitting, so fractional sizes lose their
		/// fractions.
		/// </summary>
		public static System.Windows.Size SizeRectWithConstantAspectRatio(System.Windows.Size size, System.Windows.Size maxSize)
		{
			Rectangle rectSource = new Rectangle(0, 0, (int)size.Width, (int)size.Height);
			Rectangle rectContainer = new Rectangle(0, 0, (int)maxSize.Width, (int)maxSize.Height);
			Rectangle rectangle = DrawUtil.SizeRectWithConstantAspectRatio(rectSource, rectContainer);
			return new System.Windows.Size(rectangle.Width, rectangle.Height);
		}
		public static Rectangle SizeRectWithConstantAspectRatio(Size sizeSource, Rectangle rectContainer)
		{
			return DrawUtil.SizeRectWithConstantAspectRatio(new Rectangle(Point.Empty, sizeSource), rectContainer);
		}
		public static Rect SizeRectWithConstantAspectRatio(System.Windows.Size sizeSource, Rect rectContainer)
		{
			Rectangle rectSource = new Rectangle(0, 0, (int)sizeSource.Width, (int)sizeSource.Height);
			Rectangle containerRectangle = new Rectangle((int)rectContainer.X, (int)rectContainer.Y, (int)rectContainer.Width, (int)rectContainer.Height);
			Rectangle rectangle = DrawUtil.SizeRectWithConstantAspectRatio(rectSource, containerRectangle);
			return new Rect(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
		}
		/// <summary>
		/// Fits the source's aspect ratio inside the container and centers it along the slack axis;
		/// the source position is ignored. Example: a 400x200 source in a 300x300 container has
		/// ratio 2 against 1, so newHeight is 150 and top is 75, giving (X, Y + 75, 300, 150).
		/// Equal ratios return the container itself.
		/// </summary>
		public static Rectangle SizeRectWithConstantAspectRatio(Rectangle rectSource, Rectangle rectContainer)
		{
			Rectangle result = rectSource;
			float containerHeight = rectContainer.Height;
			float containerWidth = rectContainer.Width;
			float containerRatio = containerWidth / containerHeight;
			float sourceHeight = rectSource.Height;
			float sourceWidth = rectSource.Width;
			float sourceRatio = sourceWidth / sourceHeight;
			if (sourceRatio > containerRatio)
			{
				int newHeight = (int)(containerWidth / sourceWidth * sourceHeight);
				int top = ((int)containerHeight - newHeight) / 2;
				result = new Rectangle(rectContainer.X, rectContainer.Y + top, (int)containerWidth, newHeight);
			}
			else if (sourceRatio < containerRatio)
			{
				int newWidth = (int)(containerHeight / sourceHeight * sourceWidth);
				int left = ((int)containerWidth - newWidth) / 2;
				result = new Rectangle(rectContainer.X + left, rectContainer.Y, newWidth, (int)containerHeight);
			}
			else
			{
				result = rectContainer;
			}
			return result;
		}
		public static Image SizeImageWithConstantAspectRatio(Image imgSource, Size sizeMaximum)
		{
			return DrawUtil.SizeImageWithConstantAspectRatio(imgSource, new Rectangle(Point.Empty, sizeMaximum));
		}
		/// <summary>
		/// A null source returns null. The resized image takes the fitted size, but the centering
		/// offset is lost because SizeImage draws from the origin.
		/// </summary>
		public static Image SizeImageWithConstantAspectRatio(Image imgSource, Rectangle rectContainer)
		{
			if (imgSource == null)
			{
				return null;
			}
			Rectangle rectSource = new Rectangle(0, 0, imgSource.Width, imgSource.Height);
			Rectangle rectangle = DrawUtil.SizeRectWithConstantAspectRatio(rectSource, rectContainer);
			return DrawUtil.SizeImage(imgSource, rectangle);
		}
		/// <summary>
		/// Returns the same instance only when both pixel dimensions are strictly below the
		/// maximum. Otherwise it scales per axis by the fitted size over the original. For example,
		/// 1000x500 into 400x400 fits to 400x200, a scale of 0.4 on both axes.
		/// </summary>
		public static BitmapSource SizeImageWithConstantAspectRatio(BitmapSource image, System.Windows.Size maxSize)
		{
			if (image == null)
			{
				return null;
			}
			double height = image.PixelHeight;
			double width = image.PixelWidth;
			if (maxSize.Height > height && maxSize.Width > width)
			{
				return image;
			}
			Rectangle rectangle = DrawUtil.SizeRectWithConstantAspectRatio(new Size((int)width, (int)height), new Rectangle(0, 0, (int)maxSize.Width, (int)maxSize.Height));
			return new TransformedBitmap(image, new ScaleTransform(rectangle.Width / width, rectangle.Height / height, 0.0, 0.0));
		}
		/// <summary>
		/// Creates a bitmap of the container's size and stretches the whole source into it from the
		/// origin. The container's X and Y are not used.
		/// </summary>
		private static Image SizeImage(Image imgSource, Rectangle rectContainer)
		{
			Image image = new Bitmap(rectContainer.Width, rectContainer.Height);
			using (Graphics graphics = Graphics.FromImage(image))
			{
				graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
				graphics.SmoothingMode = SmoothingMode.AntiAlias;
				graphics.CompositingQuality = CompositingQuality.HighQuality;
				graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
				graphics.DrawImage(imgSource, new Rectangle(Point.Empty, rectContainer.Size));
			}
			return image;
		}
		/// <summary>
		/// Clamps a point into the normalized rectangle. Right and Bottom are exclusive, so the
		/// largest allowed values are Right - 1 and Bottom - 1. For example, with (0, 0, 100, 50)
		/// the point (120, -5) becomes (99, 0).
		/// </summary>
		public static Point EnsurePointIntoRectangle(Point ptSource, Rectangle rectContainer)
		{
			rectContainer = DrawUtil.NormalizeRectangle(rectContainer);
			Point result = ptSource;
			if (ptSource.X < rectContainer.Left)
			{
				result.X = rectContainer.X;
			}
			else if (ptSource.X >= rectContainer.Right)
			{
				result.X = rectContainer.Right - 1;
			}
			if (ptSource.Y < rectContainer.Top)
			{
				result.Y = rectContainer.Top;
			}
			else if (ptSource.Y >= rectContainer.Bottom)
			{
				result.Y = rectContainer.Bottom - 1;
			}
			return result;
		}
		/// <summary>
		/// A radius of zero or less gives a plain rectangle, and a radius of at least half the
		/// shorter side gives a capsule. Otherwise four quarter arcs are added clockwise from the
		/// top-left corner, and GraphicsPath joins them with straight edges. For example, 100x40
		/// with radius 10 uses 20x20 corner squares.
		/// </summary>
		public static GraphicsPath GetRoundedRect(RectangleF rectBase, float fRadius)
		{
			if (fRadius <= 0f)
			{
				GraphicsPath graphicsPath = new GraphicsPath();
				graphicsPath.AddRectangle(rectBase);
				graphicsPath.CloseFigure();
				return graphicsPath;
			}
			if (fRadius >= Math.Min(rectBase.Width, rectBase.Height) / 2.0)
			{
				return DrawUtil.GetCapsule(rectBase);
			}
			float diameter = fRadius * 2f;
			SizeF size = new SizeF(diameter, diameter);
			RectangleF arcRect = new RectangleF(rectBase.Location, size);
			GraphicsPath path = new GraphicsPath();
			path.AddArc(arcRect, 180f, 90f);
			arcRect.X = rectBase.Right - diameter;
			path.AddArc(arcRect, 270f, 90f);
			arcRect.Y = rectBase.Bottom - diameter;
			path.AddArc(arcRect, 0f, 90f);
			arcRect.X = rectBase.Left;
			path.AddArc(arcRect, 90f, 90f);
			path.CloseFigure();
			return path;
		}
		/// <summary>
		/// For a wide rectangle, the diameter is the height, and a left half circle (90° to 270°)
		/// and a right half circle (270° to 90°) are added. A tall rectangle uses top and bottom
		/// half circles instead, and a square becomes a circle. Any exception falls back to an
		/// ellipse, and the figure is closed in every case.
		/// </summary>
		public static GraphicsPath GetCapsule(RectangleF rectBase)
		{
			GraphicsPath graphicsPath = new GraphicsPath();
			try
			{
				if (rectBase.Width > rectBase.Height)
				{
					float diameter = rectBase.Height;
					SizeF size = new SizeF(diameter, diameter);
					RectangleF rect = new RectangleF(rectBase.Location, size);
					graphicsPath.AddArc(rect, 90f, 180f);
					rect.X = rectBase.Right - diameter;
					graphicsPath.AddArc(rect, 270f, 180f);
				}
				else if (rectBase.Width < rectBase.Height)
				{
					float diameter = rectBase.Width;
					SizeF size = new SizeF(diameter, diameter);
					RectangleF rect = new RectangleF(rectBase.Location, size);
					graphicsPath.AddArc(rect, 180f, 180f);
					rect.Y = rectBase.Bottom - diameter;
					graphicsPath.AddArc(rect, 0f, 180f);
				}
				else
				{
					graphicsPath.AddEllipse(rectBase);
				}
			}
			catch (Exception)
			{
				graphicsPath.AddEllipse(rectBase);
			}
			finally
			{
				graphicsPath.CloseFigure();
			}
			return graphicsPath;
		}
		/// <summary>
		/// Returns the first screen whose bounds contain the point, or null when the point lies on
		/// no screen.
		/// </summary>
		public static Screen GetScreen(Point position)
		{
			Screen[] allScreens = Screen.AllScreens;
			for (int i = 0; i < allScreens.Length; i++)
			{
				Screen screen = allScreens[i];
				if (screen.Bounds.Contains(position))
				{
					return screen;
				}
			}
			return null;
		}
		/// <summary>
		/// Maps pixel rectangles to pixel rectangles, so the image is drawn at its pixel size
		/// whatever DPI it stores.
		/// </summary>
		public static void DrawImageUnscaled(Graphics g, Image image, int x, int y)
		{
			g.DrawImage(image, new Rectangle(x, y, image.Width, image.Height), new Rectangle(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);
		}
		/// <summary>
		/// Translates the brush to the corner of destRect so tiles start there rather than at the
		/// Graphics origin. When fScaleY is set, one tile is stretched to the full height and
		/// repeats only horizontally.
		/// </summary>
		public static void DrawImageTiled(Graphics g, Image image, Rectangle destRect, bool fScaleY)
		{
			using (ImageAttributes imageAttributes = new ImageAttributes())
			{
				imageAttributes.SetWrapMode(WrapMode.Tile);
				using (TextureBrush textureBrush = new TextureBrush(image, new Rectangle(0, 0, image.Width, image.Height), imageAttributes))
				{
					textureBrush.TranslateTransform((float)destRect.Left, (float)destRect.Top);
					if (fScaleY)
					{
						textureBrush.ScaleTransform(1f, (float)destRect.Height / (float)image.Height);
					}
					g.FillRectangle(textureBrush, destRect);
				}
			}
		}
		/// <summary>
		/// FixedSize draws unscaled at the rectangle's corner, Stretch fills the rectangle, and
		/// Tile repeats without vertical scaling. Any other value draws nothing.
		/// </summary>
		public static void DrawImage(Graphics graphics, SizingType sizingType, Image bitmap, Rectangle rectangle)
		{
			if (sizingType != SizingType.FixedSize)
			{
				if (sizingType != SizingType.Stretch)
				{
					if (sizingType != SizingType.Tile)
					{
						return;
					}
					DrawUtil.DrawImageTiled(graphics, bitmap, rectangle, false);
				}
				else
				{
					graphics.DrawImage(bitmap, rectangle);
					return;
				}
			}
			else
			{
				DrawUtil.DrawImageUnscaled(graphics, bitmap, rectangle.X, rectangle.Y);
			}
		}
		/// <summary>
		/// Converts each color channel to the range 0 to 1. The brightness comes from
		/// Color.GetBrightness, the HSL lightness. For example, (A 255, R 255, G 128, B 0) gives 1,
		/// about 0.502, 0 and an opacity of 1. White has a lightness of 1, which the next overload
		/// treats as 0.
		/// </summary>
		public static void DrawImageWithMask(Graphics g, Image imgImage, Rectangle rectBounds, Color colorMask)
		{
			float red = Convert.ToSingle((int)colorMask.R) / 255f;
			float green = Convert.ToSingle((int)colorMask.G) / 255f;
			float blue = Convert.ToSingle((int)colorMask.B) / 255f;
			float opacity = Convert.ToSingle((int)colorMask.A) / 255f;
			float brightness = colorMask.GetBrightness();
			DrawUtil.DrawImageWithMask(g, imgImage, rectBounds, red, green, blue, opacity, brightness);
		}
		/// <summary>
		/// The diagonal of the matrix scales R, G, B and alpha, and the last row adds fBrightness
		/// to each RGB channel. A brightness of exactly 1 is turned into 0, which is how callers
		/// that pass 1f ask for no offset. For example, fRed 0.3 maps red 200 to 60. A null image
		/// draws nothing.
		/// </summary>
		public static void DrawImageWithMask(Graphics g, Image imgImage, Rectangle rectBounds, float fRed, float fGreen, float fBlue, float fOpacity, float fBrightness)
		{
			if (imgImage == null)
			{
				return;
			}
			if (fBrightness == 1f)
			{
				fBrightness = 0f;
			}
			float[][] array = new float[][]
			{
				new float[]
				{
					fRed,
					0f,
					0f,
					0f,
					0f
				},
				new float[]
				{
					0f,
					fGreen,
					0f,
					0f,
					0f
				},
				new float[]
				{
					0f,
					0f,
					fBlue,
					0f,
					0f
				},
				new float[]
				{
					0f,
					0f,
					0f,
					fOpacity,
					0f
				},
				new float[]
				{
					fBrightness,
					fBrightness,
					fBrightness,
					0f,
					1f
				}
			};
			ColorMatrix newColorMatrix = new ColorMatrix(array);
			using (ImageAttributes imageAttributes = new ImageAttributes())
			{
				imageAttributes.SetColorMatrix(newColorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Default);
				g.DrawImage(imgImage, rectBounds, 0, 0, imgImage.Width, imgImage.Height, GraphicsUnit.Pixel, imageAttributes);
			}
		}
		/// <summary>
		/// Starts from a transparent canvas and stretches the icon to the requested size.
		/// </summary>
		public static Bitmap IconToBitmap(Icon icon, Size size)
		{
			Bitmap bitmap = new Bitmap(size.Width, size.Height);
			using (Graphics graphics = Graphics.FromImage(bitmap))
			{
				graphics.Clear(Color.Transparent);
				graphics.DrawIcon(icon, new Rectangle(0, 0, size.Width, size.Height));
			}
			return bitmap;
		}
		/// <summary>
		/// Treats the bitmap as a row of equal-width tiles and copies tile nIndex at full height.
		/// For example, width 16 and index 3 copy x = 48 to 63. A null strip or a non-positive
		/// width returns null.
		/// </summary>
		public static Image ExtractImage(Bitmap bmpStrip, int nIndex, int nIndividualImageWidth)
		{
			Bitmap bitmap = null;
			if (bmpStrip != null && nIndividualImageWidth > 0)
			{
				Rectangle rectangle = new Rectangle(nIndex * nIndividualImageWidth, 0, nIndividualImageWidth, bmpStrip.Height);
				bitmap = new Bitmap(rectangle.Width, rectangle.Height);
				using (Graphics graphics = Graphics.FromImage(bitmap))
				{
					graphics.DrawImage(bmpStrip, new Rectangle(0, 0, rectangle.Width, rectangle.Height), rectangle, GraphicsUnit.Pixel);
				}
			}
			return bitmap;
		}
		/// <summary>
		/// Copies rectSource into a bitmap with the same resolution and then scans it. The path
		/// coordinates are relative to the crop's top-left corner, not to the original bitmap.
		/// </summary>
		public static GraphicsPath CalculateGraphicsPath(Bitmap bitmap, Color color, Rectangle rectSource)
		{
			int height = rectSource.Height;
			int width = rectSource.Width;
			Bitmap croppedBitmap = new Bitmap(width, height);
			croppedBitmap.SetResolution(bitmap.HorizontalResolution, bitmap.VerticalResolution);
			using (Graphics graphics = Graphics.FromImage(croppedBitmap))
			{
				Rectangle srcRect = new Rectangle(0, 0, width, height);
				graphics.DrawImage(bitmap, srcRect, rectSource, GraphicsUnit.Pixel);
			}
			GraphicsPath path = DrawUtil.CalculateGraphicsPath(croppedBitmap, color);
			croppedBitmap.Dispose();
			return path;
		}
		/// <summary>
		/// Builds a path from every horizontal run of pixels whose ARGB differs from the key color,
		/// as rectangles one pixel high. For example, a row with the key color at 0 to 2 and 7 and
		/// other colors at 3 to 6 adds (3, i, 4, 1). Setting j to endX, followed by the loop's
		/// increment, skips the key pixel that ended the run.
		/// </summary>
		public static GraphicsPath CalculateGraphicsPath(Bitmap bitmap, Color color)
		{
			GraphicsPath path = new GraphicsPath();
			int startX = 0;
			for (int i = 0; i < bitmap.Height; i++)
			{
				startX = 0;
				for (int j = 0; j < bitmap.Width; j++)
				{
					Color pixel = bitmap.GetPixel(j, i);
					if (pixel.ToArgb() != color.ToArgb())
					{
						startX = j;
						int endX;
						for (endX = startX; endX < bitmap.Width; endX++)
						{
							if (bitmap.GetPixel(endX, i).ToArgb() == color.ToArgb())
							{
								break;
							}
						}
						path.AddRectangle(new Rectangle(startX, i, endX - startX, 1));
						j = endX;
					}
				}
			}
			return path;
		}
		/// <summary>
		/// Subtracts the factor from each channel and stops at 0. The result is always fully
		/// opaque. For example, (100, 20, 200) with a factor of 50 gives (50, 0, 150).
		/// </summary>
		public static Color GetDarker(Color color, byte nFactor)
		{
			return Color.FromArgb(Math.Max((int)color.R - (int)nFactor, 0), Math.Max((int)color.G - (int)nFactor, 0), Math.Max((int)color.B - (int)nFactor, 0));
		}
		/// <summary>
		/// Adds the factor to each channel and stops at 255. The result is always fully opaque.
		/// </summary>
		public static Color GetBrighter(Color color, byte nFactor)
		{
			return Color.FromArgb(Math.Min((int)color.R + (int)nFactor, 255), Math.Min((int)color.G + (int)nFactor, 255), Math.Min((int)color.B + (int)nFactor, 255));
		}
		/// <summary>
		/// Returns a new pen that the caller must dispose.
		/// </summary>
		public static Pen GetBrighterPen(Color color, byte nFactor)
		{
			return new Pen(DrawUtil.GetBrighter(color, nFactor));
		}
		public static Pen GetDarkerPen(Color color, byte nFactor)
		{
			return new Pen(DrawUtil.GetDarker(color, nFactor));
		}
		/// <summary>
		/// Returns a new brush that the caller must dispose.
		/// </summary>
		public static SolidBrush GetBrighterSolidBrush(Color color, byte nFactor)
		{
			return new SolidBrush(DrawUtil.GetBrighter(color, nFactor));
		}
		public static SolidBrush GetDarkerSolidBrush(Color color, byte nFactor)
		{
			return new SolidBrush(DrawUtil.GetDarker(color, nFactor));
		}
		/// <summary>
		/// When UseCompatibleTextRendering is set, text is drawn through GDI+ with a StringFormat;
		/// otherwise GDI TextRenderer draws it with matching flags. System colors use the shared
		/// brushes from SystemBrushes, which must not be disposed, so only a brush created here is
		/// disposed.
		/// </summary>
		public static void DrawButtonBaseText(Graphics graphics, System.Windows.Forms.ButtonBase ctrl, Rectangle rectText, bool fShowCues)
		{
			if (ctrl.UseCompatibleTextRendering)
			{
				using (StringFormat stringFormat = DrawUtil.CreateStringFormat(ctrl, fShowCues))
				{
					// For alignments outside the centered column, the text rectangle moves one
					// pixel left; in every case it widens by one pixel.
					if ((ctrl.TextAlign & (ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter)) == 0)
					{
						rectText.X -= 1;
					}
					rectText.Width++;
					Brush brush;
					if (ctrl.ForeColor.IsSystemColor)
					{
						brush = SystemBrushes.FromSystemColor(ctrl.ForeColor);
					}
					else
					{
						brush = new SolidBrush(ctrl.ForeColor);
					}
					graphics.DrawString(ctrl.Text, ctrl.Font, brush, rectText, stringFormat);
					if (!ctrl.ForeColor.IsSystemColor)
					{
						brush.Dispose();
					}
					return;
				}
			}
			TextFormatFlags flags = DrawUtil.CreateTextFormatFlags(ctrl, fShowCues);
			TextRenderer.DrawText(graphics, ctrl.Text, ctrl.Font, rectText, ctrl.ForeColor, flags);
		}
		/// <summary>
		/// Builds the StringFormat for the GDI+ path. Mnemonics get no prefix when UseMnemonic is
		/// off, shown underlines when cues are requested, and hidden underlines otherwise.
		/// </summary>
		private static StringFormat CreateStringFormat(System.Windows.Forms.ButtonBase ctl, bool fShowCues)
		{
			StringFormat stringFormat = new StringFormat();
			Utilities.ConvertAlignment(ref stringFormat, ctl.TextAlign);
			if (ctl.RightToLeft == RightToLeft.Yes)
			{
				stringFormat.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
			}
			if (ctl.AutoEllipsis)
			{
				stringFormat.Trimming = StringTrimming.EllipsisCharacter;
				stringFormat.FormatFlags |= StringFormatFlags.LineLimit;
			}
			if (!ctl.UseMnemonic)
			{
				stringFormat.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None;
			}
			else if (fShowCues)
			{
				stringFormat.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.Show;
			}
			else
			{
				stringFormat.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.Hide;
			}
			if (ctl.AutoSize)
			{
				stringFormat.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
			}
			return stringFormat;
		}
		/// <summary>
		/// Mirrors the alignment for right-to-left text before mapping it, unlike the GDI+ path,
		/// which only sets a direction flag. The early return with NoPrefix means HidePrefix is
		/// never added when mnemonics are off.
		/// </summary>
		private static TextFormatFlags CreateTextFormatFlags(System.Windows.Forms.ButtonBase ctl, bool fShowCues)
		{
			ContentAlignment contentAlignment = DrawUtil.RtlTranslateContent(ctl, ctl.TextAlign);
			TextFormatFlags textFormatFlags = DrawUtil.TextFormatFlagsForAlignmentGDI(contentAlignment);
			textFormatFlags |= (TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
			if (ctl.AutoEllipsis)
			{
				textFormatFlags |= TextFormatFlags.EndEllipsis;
			}
			if (ctl.RightToLeft == RightToLeft.Yes)
			{
				textFormatFlags |= TextFormatFlags.RightToLeft;
			}
			if (!ctl.UseMnemonic)
			{
				return textFormatFlags | TextFormatFlags.NoPrefix;
			}
			if (!fShowCues)
			{
				textFormatFlags |= TextFormatFlags.HidePrefix;
			}
			return textFormatFlags;
		}
		/// <summary>
		/// Bottom and middle rows add vertical flags and the top row keeps the default. Right and
		/// center columns add horizontal flags and the left column keeps the default.
		/// </summary>
		private static TextFormatFlags TextFormatFlagsForAlignmentGDI(ContentAlignment oCA)
		{
			TextFormatFlags textFormatFlags = TextFormatFlags.Default;
			if ((oCA & (ContentAlignment.BottomLeft | ContentAlignment.BottomCenter | ContentAlignment.BottomRight)) != 0)
			{
				textFormatFlags |= TextFormatFlags.Bottom;
			}
			else if ((oCA & (ContentAlignment.MiddleLeft | ContentAlignment.MiddleCenter | ContentAlignment.MiddleRight)) != 0)
			{
				textFormatFlags |= TextFormatFlags.VerticalCenter;
			}
			if ((oCA & (ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight)) != 0)
			{
				textFormatFlags |= TextFormatFlags.Right;
			}
			else if ((oCA & (ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter)) != 0)
			{
				textFormatFlags |= TextFormatFlags.HorizontalCenter;
			}
			return textFormatFlags;
		}
		/// <summary>
		/// Swaps Left and Right within each row for right-to-left controls and leaves centered
		/// values unchanged. For example, MiddleLeft becomes MiddleRight, and TopCenter stays
		/// TopCenter.
		/// </summary>
		private static ContentAlignment RtlTranslateContent(System.Windows.Forms.ButtonBase ctrl, ContentAlignment oCA)
		{
			if (RightToLeft.Yes != ctrl.RightToLeft)
			{
				return oCA;
			}
			if ((oCA & (ContentAlignment.TopLeft | ContentAlignment.TopCenter | ContentAlignment.TopRight)) != 0)
			{
				if (oCA == ContentAlignment.TopLeft)
				{
					return ContentAlignment.TopRight;
				}
				if (oCA == ContentAlignment.TopRight)
				{
					return ContentAlignment.TopLeft;
				}
			}
			if ((oCA & (ContentAlignment.MiddleLeft | ContentAlignment.MiddleCenter | ContentAlignment.MiddleRight)) != 0)
			{
				if (oCA == ContentAlignment.MiddleLeft)
				{
					return ContentAlignment.MiddleRight;
				}
				if (oCA == ContentAlignment.MiddleRight)
				{
					return ContentAlignment.MiddleLeft;
				}
			}
			if ((oCA & (ContentAlignment.BottomLeft | ContentAlignment.BottomCenter | ContentAlignment.BottomRight)) == 0)
			{
				return oCA;
			}
			if (oCA == ContentAlignment.BottomLeft)
			{
				return ContentAlignment.BottomRight;
			}
			if (oCA != ContentAlignment.BottomRight)
			{
				return oCA;
			}
			return ContentAlignment.BottomLeft;
		}
		/// <summary>
		/// Changes the caller's image in place. Red stays full, green and blue drop to 0.3 and
		/// alpha to 0.7, and the brightness of 1 becomes no offset.
		/// </summary>
		public static Image GetNotRunningImage(Image imgSource)
		{
			using (Graphics graphics = Graphics.FromImage(imgSource))
			{
				DrawUtil.DrawImageWithMask(graphics, imgSource, new Rectangle(Point.Empty, imgSource.Size), 1f, 0.3f, 0.3f, 0.7f, 1f);
			}
			return imgSource;
		}
		/// <summary>
		/// Returns the source untouched when either image is null or the overlay is larger in
		/// either dimension. Otherwise it fades the source in place with alpha 0.7 and an offset of
		/// 0.5, then draws the overlay unscaled at the bottom-left corner.
		/// </summary>
		public static Image GetFadedImageWithOverlay(Image imgSource, Image imgOverlay)
		{
			if (imgSource == null || imgOverlay == null || imgSource.Width < imgOverlay.Width || imgSource.Height < imgOverlay.Height)
			{
				return imgSource;
			}
			using (Graphics graphics = Graphics.FromImage(imgSource))
			{
				DrawUtil.DrawImageWithMask(graphics, imgSource, new Rectangle(Point.Empty, imgSource.Size), 1f, 1f, 1f, 0.7f, 0.5f);
				graphics.DrawImageUnscaled(imgOverlay, 0, imgSource.Height - imgOverlay.Height);
			}
			return imgSource;
		}
		/// <summary>
		/// Uses the same guard as the faded variant and draws the overlay unscaled at the
		/// bottom-right corner of the caller's image.
		/// </summary>
		public static Image GetImageWithOverlay(Image imgSource, Image imgOverlay)
		{
			if (imgSource == null || imgOverlay == null || imgSource.Width < imgOverlay.Width || imgSource.Height < imgOverlay.Height)
			{
				return imgSource;
			}
			using (Graphics graphics = Graphics.FromImage(imgSource))
			{
				graphics.DrawImageUnscaled(imgOverlay, imgSource.Width - imgOverlay.Width, imgSource.Height - imgOverlay.Height);
			}
			return imgSource;
		}
		public static ImageType GetImageType(string filename)
		{
			ImageType result;
			using (FileStream fileStream = File.OpenRead(filename))
			{
				result = DrawUtil.GetImageType(fileStream);
			}
			return result;
		}
		/// <summary>
		/// Reads ten bytes from the current position; fewer bytes than that return Unknown. Fixed
		/// byte values at fixed offsets are then compared in order: BMP, JPEG with two alternatives
		/// at offsets 6 to 9, GIF, then PNG. The stream is left ten bytes further on, so callers
		/// must rewind it before reusing it.
		/// </summary>
		public static ImageType GetImageType(Stream stream)
		{
			byte[] array = new byte[10];
			int bytesRead = stream.Read(array, 0, array.Length);
			if (bytesRead < array.Length)
			{
				return ImageType.Unknown;
			}
			if (array[0] == 66 && array[1] == 77)
			{
				return ImageType.Bmp;
			}
			if ((array[6] == 74 && array[7] == 70 && array[8] == 73 && array[9] == 70) || (array[6] == 69 && array[7] == 120 && array[8] == 105 && array[9] == 102))
			{
				return ImageType.Jpeg;
			}
			if (array[0] == 71 && array[1] == 73 && array[2] == 70 && array[3] == 56 && array[4] == 57)
			{
				return ImageType.Gif;
			}
			if (array[1] == 80 && array[2] == 78 && array[3] == 71)
			{
				return ImageType.Png;
			}
			return ImageType.Unknown;
		}
	}
}
