namespace Lantedor.VideoAnalytics.ImageProcessing.IO
{
    using System;
    using System.Drawing;

    [Serializable]
    public class SimpleImage<T> : SimpleImageAbstract where T: struct
    {
        #region Accessors

        /// <summary>
        /// Array of pixels of the parent image. It can be treated by reference or share memory between multiple images
        /// </summary>
        public T[] Pixels { get; private set; }

        public override byte[] Data { get { return Pixels as byte[]; } }

        /// <summary>
        /// Get parent image. The parent is held through a weak reference and may have been collected.
        /// </summary>
        public SimpleImage<T> Parent { get { return m_parent == null ? null : m_parent.Target as SimpleImage<T>; } }

        /// <summary>
        /// Value of the lowest pixel in the image
        /// </summary>
        public double MinValue { get; set; } = DefaultMinValue();

        /// <summary>
        /// Value of the highest pixel in the image
        /// </summary>
        public double MaxValue { get; set; } = DefaultMaxValue();

        #endregion

        #region Min/Max

        private static double DefaultMinValue()
        {
            var tCode = Type.GetTypeCode(typeof(T));

            switch (tCode)
            {
                    case TypeCode.Byte:
                        return byte.MinValue;
                    case TypeCode.SByte:
                        return sbyte.MinValue;
                    case TypeCode.UInt16:
                        return ushort.MinValue;
                    case TypeCode.Int16:
                        return short.MinValue;
                    case TypeCode.UInt32:
                        return uint.MinValue;
                    case TypeCode.Int32:
                        return int.MinValue;
                    case TypeCode.UInt64:
                        return ulong.MinValue;
                    case TypeCode.Int64:
                        return long.MinValue;
                    case TypeCode.Single:
                        return float.NegativeInfinity;
                    case TypeCode.Double:
                        return double.NegativeInfinity;
                    case TypeCode.Decimal:
                        return (double)decimal.MinValue;
                    default:
                        return 0.0d;
            }
        }

        private static double DefaultMaxValue()
        {
            var tCode = Type.GetTypeCode(typeof(T));

            switch (tCode)
            {
                case TypeCode.Byte:
                    return byte.MaxValue;
                case TypeCode.SByte:
                    return sbyte.MaxValue;
                case TypeCode.UInt16:
                    return ushort.MaxValue;
                case TypeCode.Int16:
                    return short.MaxValue;
                case TypeCode.UInt32:
                    return uint.MaxValue;
                case TypeCode.Int32:
                    return int.MaxValue;
                case TypeCode.UInt64:
                    return ulong.MaxValue;
                case TypeCode.Int64:
                    return long.MaxValue;
                case TypeCode.Single:
                    return float.PositiveInfinity;
                case TypeCode.Double:
                    return double.PositiveInfinity;
                case TypeCode.Decimal:
                    return (double)decimal.MaxValue;
                default:
                    return 0.0d;
            }
        }

        #endregion

        #region Constructors

        public SimpleImage()
        {
        }

        public SimpleImage(int width, int height)
            : this(width, height, width)
        {
        }

        public SimpleImage(int width, int height, int pitch)
            : base(0, 0, width, height, pitch)
        {
            Pixels = new T[pitch * height];
        }

        public SimpleImage(Size size)
            : this(size.Width, size.Height)
        {
        }

        //Child image who will share memory with parent image
        public SimpleImage(SimpleImage<T> parent, int firstX, int firstY, int width, int height)
            : base(parent, firstX, firstY, width, height)
        {
            Pixels = parent.Pixels;
            MinValue = parent.MinValue;
            MaxValue = parent.MaxValue;
        }

        public SimpleImage(SimpleImage<T> parent, Rectangle rectangleInParent) : this(parent, rectangleInParent.Left, rectangleInParent.Top, rectangleInParent.Width, rectangleInParent.Height)
        {
        }

        //Pixels are passed by reference
        public SimpleImage(T[] pixels, int firstX, int firstY, int width, int height, int pitch)
            : base(firstX, firstY, width, height, pitch)
        {
            Pixels = pixels;
        }

        public SimpleImage(SimpleImage<T> imageToCopy) : base(imageToCopy)
        {
            var pixelsToCopy = (FirstY + Height) * Pitch;

            if (imageToCopy.Pixels != null)
            {
                Pixels = new T[pixelsToCopy];
                if (imageToCopy.Pixels.Length == pixelsToCopy)
                    imageToCopy.Pixels.CopyTo(Pixels, 0);
                else
                    Array.Copy(imageToCopy.Pixels, Pixels, pixelsToCopy);
            }

            MinValue = imageToCopy.MinValue;
            MaxValue = imageToCopy.MaxValue;
        }
        #endregion

        #region Size

        public override void UpdateSize(int width, int height)
        {
            base.UpdateSize(width, height);

            if(width < 1 || height < 1)
            {
                Pixels = null;
                return;
            }

            //Allocate space if necessary
            if (Pixels == null || Pixels.Length < Pitch * Height)
                Pixels = new T[Pitch * Height];
        }

        protected override void UpdateSizeAndPitch(int width, int height, int pitch)
        {
            base.UpdateSizeAndPitch(width, height, pitch);

            if(width < 1 || height < 1)
            {
                Pixels = null;
                return;
            }

            //Allocate space if necessary
            if (Pixels == null || Pixels.Length < Pitch * Height)
                Pixels = new T[Pitch * Height];
        }

        #endregion

        #region Pixels access

        /// <summary>
        /// Share memory of the pixels with the image to share with. Requires that the image has no parent.
        /// </summary>
        /// <param name="pixels">image to share with</param>
        /// <param name="width">width of the image after transaction is complete.</param>
        /// <param name="height">height of the image after transaction is complete.</param>
        public void SharePixels(T[] pixels, int width, int height)
        {
            SharePixels(pixels, width, height, width);
        }

        /// <summary>
        /// Share memory of the pixels with the image to share with. Requires that the image has no parent.
        /// </summary>
        /// <param name="pixels">image to share with</param>
        /// <param name="width">width of the image after transaction is complete.</param>
        /// <param name="height">height of the image after transaction is complete.</param>
        /// <param name="pitch">pitch of the image after transaction is complete.</param>
        public void SharePixels(T[] pixels, int width, int height, int pitch)
        {
            Pixels = pixels;
            base.UpdateSizeAndPitch(width, height, pitch);
        } 

        /// <summary>
        /// Pre-allocate space for pixels according to a max space. Usefull when managing memory
        /// by yourself to make sure you need to allocate only once
        /// </summary>
        public void PreAllocate(int maxNumberOfPixels)
        {
            UpdateSize(maxNumberOfPixels, 1);
        }

        /// <summary>
        /// Copy pixels into another image. 
        /// </summary>
        /// <param name="destinationImage">Image to receive the pixels. It must be big enough to receive everything</param>
        public void CopyTo(SimpleImage<T> destinationImage)
        {
            //Security
            if (Pixels == null)
                return;

            if (m_parent == null && destinationImage.m_parent == null) // Fast path
            {
                destinationImage.UpdateSizeAndPitch(Width, Height, Pitch);
                Array.Copy(Pixels, destinationImage.Pixels, Pitch*Height);
            }
            else
            {
                destinationImage.UpdateSize(Width, Height);
                // we have to copy line by line to link only pixels of the image.
                var i = 0;
                var offsetSource = FirstOffset; //to handle parent images, we take the position in the parent.
                var offsetDest = destinationImage.FirstOffset;
                while (i < Height)
                {
                    Array.Copy(Pixels, offsetSource, destinationImage.Pixels, offsetDest, Width);
                    i++;
                    offsetSource += Pitch;
                    offsetDest += destinationImage.Pitch;
                }                   
            }

            destinationImage.MinValue = MinValue;
            destinationImage.MaxValue = MaxValue;
            destinationImage.Name = Name;
        }

        public void CopyFrom(T[] pixels)
        {
            if (Pixels == null)
                return;

            Array.Copy(pixels, Pixels, Math.Min(Pixels.Length, pixels.Length));
        }

        #endregion

        #region Pixel access by index

        /// <summary>
        /// Gives the value of the pixel at x, y position
        /// Use fast access operators to increase the speed of your 
        /// calculation if you're dealing with big images
        /// </summary>
        /// <param name="indexX">X position</param>
        /// <param name="indexY">Y position</param>
        /// <returns>value of the pixel</returns>
        public T this[int indexX, int indexY]
        {
            get
            {
                var index = (FirstY + indexY) * Pitch + FirstX + indexX;
                return Pixels[index];
            }
            set
            {
                var index = (FirstY + indexY) * Pitch + FirstX + indexX;
                Pixels[index] = value;
            }
        }

        /// <summary>
        /// Gives the value of the pixel at specified position 
        /// Use fast access operators to increase the speed of your 
        /// calculation if you're dealing with big images
        /// </summary>
        /// <param name="position">(X, Y) position</param>
        /// <returns>Grey level of SimpleImage</returns>
        public T this[Point position]
        {
            get { return this[position.X, position.Y]; }
            set { this[position.X, position.Y] = value; }
        }
        #endregion
    }
}
