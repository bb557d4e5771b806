/*
 * Holds a colour image as three separate byte planes, one SimpleImage<byte> each for red, green
 * and blue. Size and origin properties read from the red plane only, so the planes must stay the
 * same size; each size-changing method applies the same change to all three in turn. Copy
 * constructors duplicate every plane, the extraction constructors build child planes over the
 * parent's pixel arrays, and SharePixels wraps arrays owned by the caller. Pixels can be read or
 * written per channel or as a System.Drawing.Color combining the three planes.
 */
namespace Lantedor.VideoAnalytics.ImageProcessing.IO
{
    using System.Drawing;

    public class RgbImage
    {
        public enum RgbColorChannel
        {
            R = 0, G = 1, B = 2
        }

        /// <summary>
        /// Index 0, 1 and 2 hold R, G and B, matching the RgbColorChannel values; the array is
        /// never replaced, only its planes change.
        /// </summary>
        private readonly SimpleImage<byte>[] m_colorChannels;

        #region Size

        /// <summary>
        /// Taken from the red plane alone.
        /// </summary>
        public int Width
        {
            get { return m_colorChannels[0].Width; }
        }

        public int Height
        {
            get { return m_colorChannels[0].Height; }
        }

        public Size Size
        {
            get { return GetColorChannel(RgbColorChannel.R).Size; }
        }

        public Rectangle Rectangle
        {
            get { return new Rectangle(0, 0, Width, Height); }
        }

        /// <summary>
        /// Nonzero for an extracted image, where it is the plane's offset inside its parent's pixel
        /// array.
        /// </summary>
        public int FirstX
        {
            get { return GetColorChannel(RgbColorChannel.R).FirstX; }
        }

        public int FirstY
        {
            get { return GetColorChannel(RgbColorChannel.R).FirstY; }
        }

        public string Name { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Create an empty image. Won't be ready until you do an UpdateSize
        /// </summary>
        public RgbImage()
        {
            m_colorChannels = new SimpleImage<byte>[3];
            m_colorChannels[0] = new SimpleImage<byte>();
            m_colorChannels[1] = new SimpleImage<byte>();
            m_colorChannels[2] = new SimpleImage<byte>();
        }

        public RgbImage(int width, int height)
        {
            m_colorChannels = new SimpleImage<byte>[3];
            m_colorChannels[0] = new SimpleImage<byte>(width, height);
            m_colorChannels[1] = new SimpleImage<byte>(width, height);
            m_colorChannels[2] = new SimpleImage<byte>(width, height);
        }

        public RgbImage(Size size)
        {
            m_colorChannels = new SimpleImage<byte>[3];
            m_colorChannels[0] = new SimpleImage<byte>(size);
            m_colorChannels[1] = new SimpleImage<byte>(size);
            m_colorChannels[2] = new SimpleImage<byte>(size);
        }

        /// <summary>
        /// RGB image created from a grayscale image
        /// </summary>
        /// <param name="grayscaleImage"></param>
        public RgbImage(SimpleImage<byte> grayscaleImage)
        {
            // Each plane is an independent copy of the same grayscale image, so the result stays
            // gray until one channel is written.
            m_colorChannels = new SimpleImage<byte>[3];
            m_colorChannels[0] = new SimpleImage<byte>(grayscaleImage);
            m_colorChannels[1] = new SimpleImage<byte>(grayscaleImage);
            m_colorChannels[2] = new SimpleImage<byte>(grayscaleImage);
        }

        /// <summary>
        /// Each plane is copied; the three sources are not checked for equal size.
        /// </summary>
        public RgbImage(SimpleImage<byte> rChannel, SimpleImage<byte> gChannel, SimpleImage<byte> bChannel)
        {
            m_colorChannels = new SimpleImage<byte>[3];
            m_colorChannels[0] = new SimpleImage<byte>(rChannel);
            m_colorChannels[1] = new SimpleImage<byte>(gChannel);
            m_colorChannels[2] = new SimpleImage<byte>(bChannel);
        }

        /// <summary>
        /// A deep copy: writing to the new image leaves parentImage unchanged.
        /// </summary>
        public RgbImage(RgbImage parentImage)
        {
            m_colorChannels = new SimpleImage<byte>[3];
            m_colorChannels[0] = new SimpleImage<byte>(parentImage.GetColorChannel(RgbColorChannel.R));
            m_colorChannels[1] = new SimpleImage<byte>(parentImage.GetColorChannel(RgbColorChannel.G));
            m_colorChannels[2] = new SimpleImage<byte>(parentImage.GetColorChannel(RgbColorChannel.B));
        }

        #endregion

        #region Extracted images

        /// <summary>
        /// Child planes reference the parent's arrays, so writes show in the parent; firstX/firstY
        /// are relative to the parent's own origin, and the region is expected to lie inside it,
        /// which a plane's ChildAcceptable can test beforehand.
        /// </summary>
        public RgbImage(RgbImage parentImage, int firstX, int firstY, int width, int height)
        {
            m_colorChannels = new SimpleImage<byte>[3];
            m_colorChannels[0] = new SimpleImage<byte>(parentImage.GetColorChannel(RgbColorChannel.R), firstX, firstY, width, height);
            m_colorChannels[1] = new SimpleImage<byte>(parentImage.GetColorChannel(RgbColorChannel.G), firstX, firstY, width, height);
            m_colorChannels[2] = new SimpleImage<byte>(parentImage.GetColorChannel(RgbColorChannel.B), firstX, firstY, width, height);
        }

        /// <summary>
        /// The rectangle's Left and Top become firstX and firstY.
        /// </summary>
        public RgbImage(RgbImage parentImage, Rectangle rectangle)
        {
            m_colorChannels = new SimpleImage<byte>[3];
            m_colorChannels[0] = new SimpleImage<byte>(parentImage.GetColorChannel(RgbColorChannel.R), rectangle);
            m_colorChannels[1] = new SimpleImage<byte>(parentImage.GetColorChannel(RgbColorChannel.G), rectangle);
            m_colorChannels[2] = new SimpleImage<byte>(parentImage.GetColorChannel(RgbColorChannel.B), rectangle);
        }

        #endregion

        /// <summary>
        /// Compares against the red plane's size.
        /// </summary>
        public bool IsSameSize(SimpleImageAbstract otherImage)
        {
            return otherImage.Size == Size;
        }

        public bool IsSameSize(RgbImage otherImage)
        {
            return otherImage.Size == Size;
        }

        /// <summary>
        /// A value outside the enum, such as (RgbColorChannel)5, falls through to the red plane.
        /// </summary>
        public SimpleImage<byte> GetColorChannel(RgbColorChannel channel)
        {
            switch(channel)
            {
                case RgbColorChannel.R:
                    return m_colorChannels[0];
                case RgbColorChannel.G:
                    return m_colorChannels[1];
                case RgbColorChannel.B:
                    return m_colorChannels[2];
                default:
                    return m_colorChannels[0];
            }
        }

        /// <summary>
        /// For planes without a parent, a size change resets the origin to zero and the pitch to
        /// the width, and memory is reallocated only when the buffer is too small; a width or
        /// height below 1 sets that plane's pixels to null.
        /// </summary>
        public void UpdateSize(int width, int height)
        {
            m_colorChannels[0].UpdateSize(width, height);
            m_colorChannels[1].UpdateSize(width, height);
            m_colorChannels[2].UpdateSize(width, height);
        }

        /// <summary>
        /// The arrays are referenced, not copied, and the pitch becomes width; an array shorter
        /// than width * height is replaced by a new allocation in SimpleImage.UpdateSize and is
        /// then no longer shared. Returns this so calls can be chained.
        /// </summary>
        public RgbImage SharePixels(int width, int height, byte[] pixelsR, byte[] pixelsG, byte[] pixelsB)
        {
            GetColorChannel(RgbColorChannel.R).SharePixels(pixelsR, width, height);
            GetColorChannel(RgbColorChannel.G).SharePixels(pixelsG, width, height);
            GetColorChannel(RgbColorChannel.B).SharePixels(pixelsB, width, height);
            return this;
        }

        /// <summary>
        /// Coordinates are relative to this image's origin: the plane adds FirstX/FirstY and steps
        /// rows by Pitch.
        /// </summary>
        public byte this[RgbColorChannel channel, int indexX, int indexY]
        {
            get { return GetColorChannel(channel)[indexX, indexY]; }
            set { GetColorChannel(channel)[indexX, indexY] = value; }
        }

        public byte this[RgbColorChannel channel, Point position]
        {
            get { return this[channel, position.X, position.Y]; }
            set { this[channel, position.X, position.Y] = value; }
        }

        /// <summary>
        /// The weights sum to 1.0 and adding 0.5 rounds before the truncating cast: pure red 255
        /// gives 76.5 + 0.5 = 77, and white gives at most 255.5, truncated to 255, so the byte
        /// never overflows. The result is a new standalone image.
        /// </summary>
        public SimpleImage<byte> ToGrayScale()
        {
            var grayScaleImage = new SimpleImage<byte>(Width, Height);
            for (var indexY = 0; indexY < Height; indexY++)
            {
                for (var indexX = 0; indexX < Width; indexX++)
                {
                    grayScaleImage[indexX, indexY] =
                        (byte)(0.30 * GetColorChannel(RgbColorChannel.R)[indexX, indexY] +
                               0.59 * GetColorChannel(RgbColorChannel.G)[indexX, indexY] +
                               0.11 * GetColorChannel(RgbColorChannel.B)[indexX, indexY] + 0.5);
                }
            }
            return grayScaleImage;
        }

        /// <summary>
        /// When directly accessing an RGBImage, get or set the color of the pixel
        /// </summary>
        /// <param name="indexX">X position</param>
        /// <param name="indexY">Y position</param>
        /// <returns>color of the pixel</returns>
        public Color this[int indexX, int indexY]
        {
            // The three-argument FromArgb yields an opaque colour; the setter ignores the alpha of
            // the value it is given.
            get { return Color.FromArgb(GetColorChannel(RgbColorChannel.R)[indexX, indexY],
                                        GetColorChannel(RgbColorChannel.G)[indexX, indexY],
                                        GetColorChannel(RgbColorChannel.B)[indexX, indexY]); }
            set
            {
                GetColorChannel(RgbColorChannel.R)[indexX, indexY] = value.R;
                GetColorChannel(RgbColorChannel.G)[indexX, indexY] = value.G;
                GetColorChannel(RgbColorChannel.B)[indexX, indexY] = value.B;
            }
        }

        public Color this[Point position]
        {
            get { return this[position.X, position.Y]; }
            set { this[position.X, position.Y] = value; }
        }

        public void CheckSizeConsistency()
        {
        }
    }
}
