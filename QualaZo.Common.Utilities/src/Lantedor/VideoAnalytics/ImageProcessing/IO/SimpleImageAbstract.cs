namespace Lantedor.VideoAnalytics.ImageProcessing.IO
{
    using System;
    using System.Drawing;

    [Serializable]
    public abstract class SimpleImageAbstract : QualaZo.Common.Utilities.ISimpleImage
    {
        protected readonly WeakReference m_parent;

        #region Accessors
        public abstract byte[] Data { get; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public int PixelCount { get { return Width*Height; } }

        public Size Size { get { return new Size(Width, Height); } }

        public Rectangle Rectangle { get { return new Rectangle(0, 0, Width, Height); } }

        /// <summary>
        /// Y Index of the first pixel of this image in the parent image
        /// </summary>
        public int FirstY { get; private set; }

        /// <summary>
        /// X Index of the first pixel of this image in the parent image
        /// </summary>
        public int FirstX { get; private set; }

        /// <summary>
        /// Difference in pixels between 2 adjacent line pixels of the parent image.
        /// May be different from the width if this image is an extract of its parent.
        /// </summary>
        public int Pitch { get; private set; }

        /// <summary>
        /// Number of bytes to be added in data lists to go to next line. Used by algorithms
        /// that cannot use Pitch
        /// </summary>
        public int Stride { get { return Pitch; } }

        public bool HasLinePadding { get { return Pitch != Width; } }

        /// <summary>
        /// First index of array of the first pixel of this image in the parent image
        /// Works only for image of bytes and single dimension.
        /// </summary>
        public int FirstOffset { get { return FirstY * Pitch + FirstX; } }

        public string Name { get; set; }

        #endregion

        #region Constructor

        protected SimpleImageAbstract()
        {
        }

        protected SimpleImageAbstract(int width, int height)
            : this(0, 0, width, height, width)
        {
        }

        protected SimpleImageAbstract(int firstX, int firstY, int width, int height, int pitch)
        {
            FirstX = firstX;
            FirstY = firstY;
            Width = width;
            Height = height;
            Pitch = pitch;
        }

        protected SimpleImageAbstract(SimpleImageAbstract imageToCopy)
        {
            FirstX = imageToCopy.FirstX;
            FirstY = imageToCopy.FirstY;
            Width = imageToCopy.Width;
            Height = imageToCopy.Height;
            Pitch = imageToCopy.Pitch;
            Name = imageToCopy.Name;
        }

        /// <summary>
        /// Constructor for extracted images (share memory with parent images)
        /// </summary>
        /// <param name="parent">Parent</param>
        /// <param name="firstX">X Position in parent</param>
        /// <param name="firstY">Y position in parent</param>
        /// <param name="width">width of this image (starting at firstX)</param>
        /// <param name="height">height of this image (starting at firstY)</param>
        protected SimpleImageAbstract(SimpleImageAbstract parent, int firstX, int firstY, int width, int height)
        {
            m_parent = new WeakReference(parent);
            FirstX = parent.FirstX + firstX;
            FirstY = parent.FirstY + firstY;
            Width = width;
            Height = height;
            Pitch = parent.Pitch;
        }

        protected SimpleImageAbstract(SimpleImageAbstract parent, Rectangle rectangleInParent) : this(parent, rectangleInParent.Left, rectangleInParent.Top, rectangleInParent.Width, rectangleInParent.Height)
        {
        }
        #endregion

        public bool ChildAcceptable(int firstX, int firstY, int nbX, int nbY)
        {
            return (firstX >= 0 && firstY >= 0 && firstX < Width && firstY < Height &&
                          nbX >= 1 && nbY >= 1 && nbX <= (Width - firstX) && nbY <= (Height - firstY));
        }

        public bool IsSameSize(SimpleImageAbstract otherImage)
        {
            return otherImage.Size == Size;
        }

        /// <summary>
        /// <para>
        /// Update the size of the image. It updates both the width and the Pitch
        /// of the Image
        /// </para>
        /// <para>
        ///	Make sure enough space is allocated for this image (where necessary)
        /// </para>
        /// </summary>
        /// <param name="width">New width</param>
        /// <param name="height">new height</param>
        public virtual void UpdateSize(int width, int height)
        {
            var isChild = m_parent != null && m_parent.Target is SimpleImageAbstract;

            if (!(Width == width && Height == height)) // If size has changed
            {
                Width = width;
                Height = height;

                if (!isChild)//if image is a child, the pitch is inherited and cannot be changed
                {
                    FirstX = 0;
                    FirstY = 0;
                    Pitch = Width;
                }
            }
        }

        public void UpdateSize(Size size)
        {
            UpdateSize(size.Width, size.Height);
        }

        /// <summary>
        /// Update the size and pitch
        /// Dependencies:
        /// - If the image has a parent image, the pitch will remain the same. Otherwise the pitch
        ///   will be set to the new pitch.
        /// </summary>
        /// <param name="width">New width</param>
        /// <param name="height">New height</param>
        /// <param name="pitch">New pitch</param>
        protected virtual void UpdateSizeAndPitch(int width, int height, int pitch)
        {
            UpdateSize(pitch, height);
            if (!(m_parent != null && m_parent.Target is SimpleImageAbstract))
                Pitch = pitch;

            Width = width;
        }
    }
}
