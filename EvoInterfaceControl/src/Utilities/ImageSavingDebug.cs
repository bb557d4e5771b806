/*
 * Debug image helpers that move images between in-memory image types and files or byte arrays.
 * Mono and BGR images become GDI+ bitmaps copied row by row with stride handling and are saved as
 * PNG, with deeper mono formats first reduced to 8 bits by shifting. A bin format is written and
 * read as ASCII header lines followed by planar channel data, and readers reject any header that
 * differs from the one this class would write. NV12 images round-trip through a UTF-16 text
 * prologue that gives width and height, followed by raw pixel bytes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Lantedor.CameraExposureUtilities;
using QualaZo.Common.Utilities.Files;

namespace EvoInterfaceControl.Utilities
{
    public static class ImageSavingDebug
    {
        public static void Save(string path, Bgr24Image image)
        {
            using (Bitmap bitmap = ConvertToBitmap(image))
                SaveBitmap(path, bitmap);
        }

        public static void Save(Stream stream, Mono8Image image) 
        {
            using (Bitmap bitmap = ConvertToBitmap(image))
                bitmap.Save(stream, ImageFormat.Png);
        }

        public static void Save(string path, Mono8Image image)
        {
            using (Bitmap bitmap = ConvertToBitmap(image))
                SaveBitmap(path, bitmap);
        }

        /// <summary>
        /// The caller owns and must dispose the returned bitmap, as the Save overloads do with
        /// using.
        /// </summary>
        public static unsafe Bitmap ConvertToBitmap(Mono8Image image)
        {
            int width = image.Width;
            int height = image.Height;
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed);

            ColorPalette palette = bitmap.Palette;
            // Fills the 8-bit palette with a grey ramp, so pixel value i displays as grey level i.
            for (int i = 0; i < palette.Entries.Length; i++)
                palette.Entries[i] = Color.FromArgb(i, i, i);

            bitmap.Palette = palette;

            BitmapData bitmapData =
                bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);

            // The source rows are packed at exactly width bytes each.
            int bitmapDataPointerOffsetBetweenRows = width;
            
            // The destination rows use the bitmap's stride, which GDI+ pads to a multiple of 4
            // bytes. For width 10, destination row 1 starts at byte 12 while source row 1 starts
            // at byte 10.
            for (int y = 0; y < height; y++)
            {
                // Need to take into account stride for proper copying: there is no guarantee
                // that the stride between rows is equal to [width * pixelstride]
                IntPtr pointerToDestinationRow = new IntPtr(
                                        ((Byte*)bitmapData.Scan0.ToPointer()) + y * bitmapData.Stride);

                Marshal.Copy(image.Pixels,
                             y * bitmapDataPointerOffsetBetweenRows,
                             pointerToDestinationRow,
                             width);
            }

            bitmap.UnlockBits(bitmapData);
            return bitmap;
        }

        internal static unsafe void Save(string path, Mono16Image mono16Image, int shift)
        {
            if (shift < 0 || shift >= 16)
                throw new ArgumentException("Invalid shift.");

            Mono8Image mono8Image = new Mono8Image(mono16Image.Size);

            fixed (byte* p8Base = mono8Image.Pixels)
            fixed (ushort* p16Base = mono16Image.Pixels)
            {
                int length = mono16Image.Pixels.Length;
                // The byte cast keeps only the low 8 bits after the shift. A 12-bit 4095 with
                // shift 4 gives 255, while 4096 with shift 0 gives 0.
                for (int i = 0; i < length; i++)
                    p8Base[i] = (byte)(p16Base[i] >> shift);
            }

            Save(path, mono8Image);
        }

        internal static unsafe void Save(string path, Mono32Image image, int shift, int offset)
        {
            if (shift < 0 || shift >= 32)
                throw new ArgumentException("Invalid shift.");

            Mono8Image mono8Image = new Mono8Image(image.Size);

            fixed (byte* p8Base = mono8Image.Pixels)
            fixed (int* pBase = image.Pixels)
            {
                int length = image.Pixels.Length;
                for (int i = 0; i < length; i++)
                {
                    // The value is shifted, then offset, then clamped to 0..255. For example, 1000
                    // with shift 2 and offset 10 gives 260, which clamps to 255.
                    int value = (pBase[i] >> shift) + offset;
                    
                    if (value > 255)
                        value = 255;
                    
                    if (value < 0)
                        value = 0;
                    
                    p8Base[i] = (byte)value;
                }
            }

            Save(path, mono8Image);
        }

        /// <summary>
        /// These are the codes written on the header's Mode line. The load methods compare the
        /// whole header, so a file with a different code is rejected.
        /// </summary>
        enum XylonVideoMode
        {
            FormatMono = 0,
            FormatC444 = 3,
            FormatRgb = 8,
        }

        internal static unsafe void SaveMono16ImageToXylonBinFormat(string path, Mono16Image image)
        {
            int pixelCount = image.Width * image.Height;
            // The check requires exactly one ushort per pixel before anything is written.
            if (image.Pixels.Length != pixelCount)
                throw new Exception("size and data length do not match.");

            using (Stream stream = FileStreamWithFlush.CreateForWrite(path))
            using (BinaryWriter binaryWriter = new BinaryWriter(stream))
            {
                binaryWriter.Write(XylonBinFormatHeader(image.Size, XylonVideoMode.FormatMono, 12));

                fixed (ushort* p = image.Pixels)
                {
                    for (int i = 0; i < pixelCount; i++)
                        binaryWriter.Write(p[i]);
                }
            }
        }

        internal static unsafe void SaveYcbcrImageToXylonBinFormat(string path, YCbCr24Image imagePackedYcbcr24)
        {
            int pixelCount = imagePackedYcbcr24.Width * imagePackedYcbcr24.Height;
            if (imagePackedYcbcr24.Pixels.Length != pixelCount * 3)
                throw new Exception("size and data length do not match.");

            using (Stream stream = FileStreamWithFlush.CreateForWrite(path))
            using (BinaryWriter binaryWriter = new BinaryWriter(stream))
            {
                binaryWriter.Write(XylonBinFormatHeader(imagePackedYcbcr24.Size, XylonVideoMode.FormatC444, 8));

                fixed (byte* p = imagePackedYcbcr24.Pixels)
                {
                    // Writes the interleaved pixels as three planes: all first components, then
                    // all second, then all third. For 2 pixels the byte order is p0, p3, then p1,
                    // p4, then p2, p5.
                    for (int j = 0; j < 3; j++)
                    {
                        int offset = j;
                        for (int i = 0; i < pixelCount; i++)
                        {
                            binaryWriter.Write(p[offset]);
                            offset += 3;
                        }
                    }
                }
            }
        }

        internal static unsafe void LoadBgr48ImageFromXylonBinFormat(string path, Bgr48Image image)
        {
            int pixelCount = image.Width * image.Height;
            if (image.Pixels.Length != pixelCount * 3)
                throw new Exception("size and data length do not match.");

            using (Stream stream = FileStreamWithFlush.CreateForRead(path))
            using (BinaryReader binaryReader = new BinaryReader(stream))
            {
                byte[] expectedHeader = XylonBinFormatHeader(image.Size, XylonVideoMode.FormatRgb, 12);
                // ReadBytes returns fewer bytes when the file is shorter than the header, and that
                // is caught by the length check.
                byte[] actualHeader = binaryReader.ReadBytes(expectedHeader.Length);

                if (actualHeader.Length != expectedHeader.Length)
                    throw new Exception("Unexpected header.");

                for (int i = 0; i < expectedHeader.Length; i++)
                {
                    if (actualHeader[i] != expectedHeader[i])
                        throw new Exception("Unexpected header.");
                }

                fixed (ushort* p = image.Pixels)
                {
                    // The file holds three planes of little-endian ushorts. The first plane lands
                    // in the third component of each pixel. ReadUInt16 throws at end of stream if
                    // the file is short.
                    for (int j = 0; j < 3; j++)
                    {
                        int pixelBgrOffset = 2 - j; // reverse order because pixels are in reverse order in file
                        for (int i = 0; i < pixelCount; i++)
                        {
                            p[i * 3 + pixelBgrOffset] = binaryReader.ReadUInt16();
                        }
                    }
                }
            }
        }

        public static Nv12Image LoadNv12ImageFromBinaryData(byte[] data)
        {
            UnicodeEncoding encoding = new UnicodeEncoding();

            int textEndIndex = 0;

            // Discard first 3 ':', and memorize position
            int tokenIndex = 0;
            // Walks the data two bytes at a time as UTF-16 units until the third ':' is found.
            // textEndIndex then points just past the prologue. If the data runs out first, the
            // method returns null.
            while (tokenIndex < 3)
            {
                if (textEndIndex + 2 > data.Length)
                    return null;
                string token = encoding.GetString(data, textEndIndex, 2);
                textEndIndex += 2;
                if (token == ":")
                    tokenIndex++;
            }

            string text = encoding.GetString(data, 0, textEndIndex);
            // The writer pads to five digits, as in "NV12:01920:01080:". The \d+ groups and
            // int.TryParse still read the values as 1920 and 1080.
            Match match = Regex.Match(text, @"NV12:(\d+):(\d+):");
            if (!match.Success)
                return null;

            if (!int.TryParse(match.Groups[1].Value, out int width) ||
                !int.TryParse(match.Groups[2].Value, out int height))
                return null;

            Nv12Image image = new Nv12Image(new Size(width, height));
            // Copies the full pixel buffer, sized by the Nv12Image, starting right after the
            // prologue bytes.
            Array.Copy(data, textEndIndex, image.Pixels, 0, image.Pixels.Length);

            return image;
        }

        internal static unsafe void LoadYcbcrImageFromXylonBinFormat(string path, YCbCr24Image imagePackedYcbcr24)
        {
            int pixelCount = imagePackedYcbcr24.Width * imagePackedYcbcr24.Height;
            if (imagePackedYcbcr24.Pixels.Length != pixelCount * 3)
                throw new Exception("size and data length do not match.");

            using (Stream stream = FileStreamWithFlush.CreateForRead(path))
            using (BinaryReader binaryReader = new BinaryReader(stream))
            {
                byte[] expectedHeader = XylonBinFormatHeader(imagePackedYcbcr24.Size, XylonVideoMode.FormatC444, 8);
                byte[] actualHeader = binaryReader.ReadBytes(expectedHeader.Length);

                if (actualHeader.Length != expectedHeader.Length)
                    throw new Exception("Unexpected header.");

                for (int i = 0; i < expectedHeader.Length; i++)
                {
                    if (actualHeader[i] != expectedHeader[i])
                        throw new Exception("Unexpected header.");
                }

                fixed (byte* p = imagePackedYcbcr24.Pixels)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        int offset = j;
                        for (int i = 0; i < pixelCount; i++)
                        {
                            p[offset] = binaryReader.ReadByte();
                            offset += 3; // move to next pixel.
                        }
                    }
                }
            }
        }

        public static byte[] WriteNv12ImageToBinaryData(Nv12Image nv12Image)
        {
            MemoryStream stream = new MemoryStream();

            // D5 pads each dimension to five digits. A 640×480 image gives "NV12:00640:00480:",
            // which is 17 characters, or 34 UTF-16 bytes.
            string prologueText = "NV12:" + nv12Image.Width.ToString("D5") + ":" + nv12Image.Height.ToString("D5") + ":";

            UnicodeEncoding encoding = new UnicodeEncoding();
            // GetBytes emits no byte order mark, so the reader's two-byte scan starts on the first
            // character.
            byte[] prologueData = encoding.GetBytes(prologueText);
            stream.Write(prologueData, 0, prologueData.Length);

            // NV12 uses one luma byte per pixel plus half as many chroma bytes. A 4×2 image writes
            // 8 × 3 / 2 = 12 bytes.
            stream.Write(nv12Image.Pixels, 0, nv12Image.PixelCount * 3 / 2);

            return stream.ToArray();
        }

        /// <summary>
        /// Builds five ASCII lines, each ended by a single 0x0A byte. For example: "Mode: 0",
        /// "Frames: 1", "Rows: 480", "Cols: 640", "Bits per Pixel: 12". The frame count is always
        /// 1.
        /// </summary>
        private static byte[] XylonBinFormatHeader(Size size, XylonVideoMode mode, int bitsPerPixel)
        {
            List<byte> result = new List<byte>();

            byte[] crtlf = new byte[] { 0xa };

            result.AddRange(Encoding.ASCII.GetBytes(string.Format("Mode: {0}", (int)mode)));
            result.AddRange(crtlf);
            result.AddRange(Encoding.ASCII.GetBytes(string.Format("Frames: {0}", 1)));
            result.AddRange(crtlf);
            result.AddRange(Encoding.ASCII.GetBytes(string.Format("Rows: {0}", size.Height)));
            result.AddRange(crtlf);
            result.AddRange(Encoding.ASCII.GetBytes(string.Format("Cols: {0}", size.Width)));
            result.AddRange(crtlf);
            result.AddRange(Encoding.ASCII.GetBytes(string.Format("Bits per Pixel: {0}", bitsPerPixel)));
            result.AddRange(crtlf);

            return result.ToArray();
        }

        private static unsafe Bitmap ConvertToBitmap(Bgr24Image image)
        {
            int width = image.Width;
            int height = image.Height;
            // Format24bppRgb stores each pixel in memory as blue, green, red, so the Bgr24 bytes
            // copy straight across without reordering.
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);

            BitmapData bitmapData =
                bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);

            for (int y = 0; y < height; y++)
            {
                // Need to take into account stride for proper copying: there is no guarantee
                // that the stride between rows is equal to [width * pixelstride]
                IntPtr pointerToDestinationRow = new IntPtr(
                    ((Byte*)bitmapData.Scan0.ToPointer()) + y * bitmapData.Stride);

                // Source rows are packed at width × 3 bytes and destination rows follow the padded
                // stride. For width 10, that is 30 bytes copied into a 32-byte stride.
                Marshal.Copy(image.Pixels,
                    y * width * 3,
                    pointerToDestinationRow,
                    width * 3);
            }

            bitmap.UnlockBits(bitmapData);
            return bitmap;
        }

        private static void SaveBitmap(string path, Bitmap bitmap)
        {
            using (Stream stream = FileStreamWithFlush.CreateForWrite(path))
                bitmap.Save(stream, ImageFormat.Png);
        }
    }
}
