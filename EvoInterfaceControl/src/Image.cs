using System;
using System.Drawing;

namespace EvoInterfaceControl
{
    /// <summary>
    ///     Represents an image made of pixels.
    /// </summary>
    /// <typeparam name="T">The pixel type.</typeparam>
    public abstract class Image<T>
    {
        /// <summary>
        ///     The height of the image in pixels.
        /// </summary>
        public int Height => Size.Height;

        /// <summary>
        ///     The number of pixels.
        /// </summary>
        public int PixelCount => Width * Height;

        /// <summary>
        ///     The image pixels.
        /// </summary>
        public readonly T[] Pixels;

        /// <summary>
        ///     Gets or sets the pixel at coordinates (x, y).
        /// </summary>
        /// <param name="x">The x coordinate of the pixel.</param>
        /// <param name="y">The y coordinate of the pixel.</param>
        public T this[int x, int y]
        {
            get
            {
                var index = y * Width + x;
                return Pixels[index];
            }
            set
            {
                var index = y * Width + x;
                Pixels[index] = value;
            }
        }

        /// <summary>
        ///     The width of the image in pixels.
        /// </summary>
        public int Width => Size.Width;

        /// <summary>
        ///     The size of the image in pixels.
        /// </summary>
        public readonly Size Size;

        /// <summary>
        ///     Initialize the image instance.
        /// </summary>
        /// <param name="size">The size of the image in pixels.</param>
        /// <param name="bandCount">Number of channels (color bands), use for meno, bgr, etc..</param>
        /// <param name="bandCountDenominator">Denominator of channel (color bands), use for nv12. Example: channels = 3 / 2</param>
        protected Image( Size size, int bandCount = 1, int bandCountDenominator = 1 )
        {
            Size = size;
            Pixels = new T[PixelCount * bandCount / bandCountDenominator];
        }

        /// <summary>
        ///     Initialize the image instance wit his contents.
        /// </summary>
        /// <param name="pixels">The pixels data.</param>
        /// <param name="size">The size of the image in pixels.</param>
        /// <param name="bandCount">Number of channels (color bands), use for meno, bgr, etc..</param>
        /// <param name="bandCountDenominator">Denominator of channel (color bands), use for nv12. Example: channels = 3 / 2</param>
        protected Image( T[] pixels, Size size, int bandCount = 1, int bandCountDenominator = 1 )
        {
            Size = size;

            if( pixels.Length != PixelCount * bandCount / bandCountDenominator )
            {
                throw new Exception( "Invalid image pixels size." );
            }

            Pixels = pixels;
        }
    }

    /// <summary>
    ///     Represents a 24 bits depth BGR image.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public class Bgr24Image : Image<byte>
    {
        /// <summary>
        ///     Gets or sets the pixel at coordinates (x, y).
        /// </summary>
        /// <param name="x">The x coordinate of the pixel.</param>
        /// <param name="y">The y coordinate of the pixel.</param>
        public new Color this[int x, int y]
        {
            get
            {
                var index = y * Width + x;
                return Color.FromArgb( Pixels[index * 3 + 2], Pixels[index * 3 + 1], Pixels[index * 3] );
            }

            set
            {
                var index = y * Width + x;
                Pixels[index * 3 + 2] = value.R;
                Pixels[index * 3 + 1] = value.G;
                Pixels[index * 3] = value.B;
            }
        }

        /// <summary>
        ///     Initialize the image instance wit his contents.
        /// </summary>
        /// <param name="pixels">The pixels data.</param>
        /// <param name="size">The size of the image in pixels.</param>
        public Bgr24Image( byte[] pixels, Size size )
            : base( pixels, size, 3 )
        {
        }

        /// <summary>
        ///     Initialize the image instance
        /// </summary>
        /// <param name="size">The size of the image in pixels.</param>
        public Bgr24Image( Size size )
            : base( size, 3 )
        {
        }
    }

    /// <summary>
    ///     Represents a 48 bits depth BGR image.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    internal class Bgr48Image : Image<ushort>
    {
        /// <summary>
        ///     Gets or sets the pixel at coordinates (x, y).
        /// </summary>
        /// <param name="x">The x coordinate of the pixel.</param>
        /// <param name="y">The y coordinate of the pixel.</param>
        public new Color16Bpp this[int x, int y]
        {
            get
            {
                var index = y * Width + x;
                return new Color16Bpp( Pixels[index * 3 + 2], Pixels[index * 3 + 1], Pixels[index * 3] );
            }

            set
            {
                var index = y * Width + x;
                Pixels[index * 3 + 2] = value.R;
                Pixels[index * 3 + 1] = value.G;
                Pixels[index * 3] = value.B;
            }
        }

        /// <summary>
        ///     Initialize the image instance.
        /// </summary>
        /// <param name="size">The size of the image in pixels.</param>
        public Bgr48Image( Size size )
            : base( size, 3 )
        {
        }
    }

    /// <summary>
    ///     Represents a 96 bits depth BGR image.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    internal class Bgr96Image : Image<int>
    {
        /// <summary>
        ///     Gets or sets the pixel at coordinates (x, y).
        /// </summary>
        /// <param name="x">The x coordinate of the pixel.</param>
        /// <param name="y">The y coordinate of the pixel.</param>
        public new Color32Bpp this[int x, int y]
        {
            get
            {
                var index = y * Width + x;
                return new Color32Bpp( Pixels[index * 3 + 2], Pixels[index * 3 + 1], Pixels[index * 3] );
            }

            set
            {
                var index = y * Width + x;
                Pixels[index * 3 + 2] = value.R;
                Pixels[index * 3 + 1] = value.G;
                Pixels[index * 3] = value.B;
            }
        }

        /// <summary>
        ///     Initialize the image instance.
        /// </summary>
        /// <param name="size">The size of the image in pixels.</param>
        public Bgr96Image( Size size )
            : base( size, 3 )
        {
        }
    }

    /// <summary>
    ///     Represents a 16 bits depth grayscale image.
    /// </summary>
    internal class Mono16Image : Image<ushort>
    {
        /// <summary>
        ///     Initialize the image instance.
        /// </summary>
        /// <param name="size">The size of the image in pixels.</param>
        public Mono16Image( Size size )
            : base( size )
        {
        }
    }

    /// <summary>
    ///     Represents a 32 bits depth grayscale image.
    /// </summary>
    internal class Mono32Image : Image<int>
    {
        /// <summary>
        ///     Initialize the image instance.
        /// </summary>
        /// <param name="size">The size of the image in pixels.</param>
        public Mono32Image( Size size )
            : base( size )
        {
        }
    }

    /// <summary>
    ///     Represents a 8 bits depth grayscale image.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public class Mono8Image : Image<byte>
    {
        /// <summary>
        ///     Initialize the image instance wit his contents.
        /// </summary>
        /// <param name="pixels">The pixels data.</param>
        /// <param name="size">The size of the image in pixels.</param>
        public Mono8Image( byte[] pixels, Size size )
            : base( pixels, size )
        {
        }

        /// <summary>
        ///     Initialize the image instance.
        /// </summary>
        /// <param name="size">The size of the image in pixels.</param>
        public Mono8Image( Size size )
            : base( size )
        {
        }
    }

    /// <summary>
    ///     Represents an NV12 Y'CbCr image using 12 bits depth.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public class Nv12Image : Image<byte>
    {
        /// <summary>
        ///     Accessing pixels is not supported.
        /// </summary>
        /// <param name="x">The x coordinate of the pixel.</param>
        /// <param name="y">The y coordinate of the pixel.</param>
        public new byte this[int x, int y]
        {
            get => throw new Exception( "Not supported on Nv12 image." );
            set => throw new Exception( "Not supported on Nv12 image." );
        }

        /// <summary>
        ///     Initialize the image instance wit his contents.
        /// </summary>
        /// <param name="pixels">The pixels data.</param>
        /// <param name="size">The size of the image in pixels.</param>
        public Nv12Image( byte[] pixels, Size size )
            : base( pixels, size, 3, 2 )
        {
            AssertSizeValidity( size );
        }

        /// <summary>
        ///     Initialize the image instance.
        /// </summary>
        /// <param name="size">The size of the image in pixels.</param>
        public Nv12Image( Size size )
            : base( size, 3, 2 )
        {
            AssertSizeValidity( size );
        }

        private static void AssertSizeValidity( Size size )
        {
            if( size.Width % 2 != 0 || size.Height % 2 != 0 )
            {
                throw new Exception( "Nv12Image should have even dimensions." );
            }
        }
    }

    /// <summary>
    ///     Represents a planar Y'CbCr image using 24 bits depth.
    /// </summary>
    internal class YCbCr24Image : Image<byte>
    {
        /// <summary>
        ///     Accessing pixels is not supported.
        /// </summary>
        /// <param name="x">The x coordinate of the pixel.</param>
        /// <param name="y">The y coordinate of the pixel.</param>
        public new byte this[int x, int y]
        {
            get => throw new Exception( "Not supported on Y Cb Cr image." );
            set => throw new Exception( "Not supported on Y Cb Cr image." );
        }

        /// <summary>
        ///     Initialize the image instance.
        /// </summary>
        /// <param name="size">The size of the image in pixels.</param>
        public YCbCr24Image( Size size )
            : base( size, 3 )
        {
        }
    }
}
