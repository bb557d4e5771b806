#region Using Directives

using System;
using System.Threading;
using QualaZo.Common.Objects.PlateReader.Interface;


using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using IRawImage = QualaZo.Common.Objects.PlateReader.Interface.IRawImage;
using RawImage = QualaZo.Common.Objects.PlateReader.Interface.RawImage;

#endregion

namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// This class allows to manage a buffer for storing camera images.
    /// </summary>
    public class CameraImageStorage
    {
        #region Data Members

        private readonly LockableImage[] m_lockableImages = new LockableImage[3];
        private readonly object m_writeIndexLock = new object();
        private int m_writeCallCount;
        private int m_writeIndex;

        #endregion // Data Members


        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="CameraImageStorage" /> class.
        /// </summary>
        public CameraImageStorage()
            : this(() => new RawImage())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CameraImageStorage" /> class.
        /// </summary>
        /// <param name="imageAllocator">Function that returns a new instance of the image class that is compatible
        /// with the camera that will be used to capture.</param>
        public CameraImageStorage(Func<IRawImage> imageAllocator)
        {
            for (var i = 0; i < m_lockableImages.Length; ++i)
            {
                m_lockableImages[i] = new LockableImage(imageAllocator());
            }
        }

        #endregion // Constructor


        /// <summary>
        /// This method is call each time a new image is arrived and so writes it
        /// to a buffer.
        /// </summary>
        /// <param name="image">Received image.</param>
        public void OnImageReceived(RawImage image)
        {
            // Signal a new image is written.
            // It's necessary to test the number of call simultaneous
            // to detect error in multi threads access.
            var w = Interlocked.Increment(ref m_writeCallCount);
            if (w != 1)
                throw new Exception();

            m_lockableImages[m_writeIndex].Image.Copy(image);

            lock (m_writeIndexLock)
            {
                // Move the write index to the next image.
                var nextWriteIndex = m_writeIndex + 1;
                if (nextWriteIndex >= m_lockableImages.Length)
                    nextWriteIndex = 0;

                // Test if the image is locked for reading.
                // If the image is locked, allow only a temporary desynchronisation
                // between the write position and the read position by not modifying
                // the write position. Note that this will not happen with a synchronous
                // callback but could happen with an asynchronous callback having a high
                // frequency and that has to wait for larger value (but next time the
                // write position is put back in sync).
                if (!m_lockableImages[nextWriteIndex].IsLockedForRead())
                {
                    m_writeIndex = nextWriteIndex;
                }
            }

            // We are now done, another call can safely be made to this method.
            w = Interlocked.Decrement(ref m_writeCallCount);
            if (w != 0)
                throw new Exception();
        }

        /// <summary>
        /// Determines whether or not there is an image with a timestamp newer than the one passed in parameter.
        /// </summary>
        /// <param name="timeStamp">The timestamp.</param>
        /// <returns>
        /// 	<c>true</c> if there is a more recent image; otherwise, <c>false</c>.
        /// </returns>
        public bool ExistsMoreRecentImage(DateTime timeStamp)
        {
            return MostRecentImageTimeStamp() > timeStamp;
        }

        /// <summary>
        /// This method returns the image that is closest from the stamp in parameter.
        /// </summary>
        /// <param name="imageToCopyTo">The destination buffer where to copy the image.</param>
        /// <param name="imageStamp">The time stamp.</param>
        /// <returns>The time stamp found on the returned image.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="imageToCopyTo"/> is <see langword="null" />.</exception>
        public ImageAssociationQuality GetClosestImage(IRawImage imageToCopyTo, ImageStamp imageStamp)
        {
            if (imageToCopyTo == null)
                throw new ArgumentNullException("imageToCopyTo");

            var lockedImageIndex = -1;
            try
            {
                ImageAssociationQuality imageAssociationQuality;
                lockedImageIndex = GetClosestImageIndexAndLockIt(imageStamp, out imageAssociationQuality);

                // It's safe to read without synchronization.
                // The image has been locked.
                imageToCopyTo.Copy(m_lockableImages[lockedImageIndex].Image);

                return imageAssociationQuality;
            }

            finally
            {
                if (lockedImageIndex >= 0)
                    m_lockableImages[lockedImageIndex].ReleaseLockForRead();
            }
        }

        /// <summary>
        /// This method returns the latest image.
        /// </summary>
        /// <param name="imageToCopyTo">The destination buffer where to copy the
        /// image.</param>
        public void GetLastImage(IRawImage imageToCopyTo)
        {
            if (imageToCopyTo == null)
                throw new ArgumentNullException("imageToCopyTo");

            var lockedImageIndex = -1;

            try
            {
                lockedImageIndex = GetReadIndexAndLockIt();

                // It's safe to read without synchronization.
                // The image has been locked.
                imageToCopyTo.Copy(m_lockableImages[lockedImageIndex].Image);
            }

            finally
            {
                if (lockedImageIndex >= 0)
                    m_lockableImages[lockedImageIndex].ReleaseLockForRead();
            }
        }

        /// <summary>
        /// This method returns the time stamp of the most recent image.
        /// </summary>
        /// <returns>The shutter time of the most recent captured image.</returns>
        public DateTime MostRecentImageTimeStamp()
        {
            var lockedImageIndex = -1;
            try
            {
                lockedImageIndex = GetReadIndexAndLockIt();

                // It's safe to read without synchronization.
                // The image has been locked.
                return m_lockableImages[lockedImageIndex].Image.TimeStamp;
            }
            finally
            {
                if (lockedImageIndex >= 0)
                    m_lockableImages[lockedImageIndex].ReleaseLockForRead();
            }
        }


        #region Implementation

        // This method requires that the object is locked.
        // The image in the buffer are going to change async.
        private int GetClosestImageIndex(ImageStamp stamp, out ImageAssociationQuality imageAssociationQuality)
        {
            // If a stamp has its index set, try to find
            // the image having the same index.
            if (stamp.IndexStamp != null)
            {
                for (var i = 0; i < m_lockableImages.Length; ++i)
                {
                    // No need to test the write index
                    // as the current image cannot be locked for read. That means it
                    // cannot be used to retrieve an image. Note that this is also true
                    // in case of an asynchronous callback having a high rate. However in
                    // that case, if we don't find the image directly, we will eventually
                    // find it later. So returning a slightly older image is not an issue
                    // as the stamp is used to find another image that has not been used
                    // yet.
                    if (i != m_writeIndex)
                    {
                        var imgI = m_lockableImages[i].Image;
                        if (stamp.IndexStamp == imgI.Stamp.IndexStamp)
                        {
                            // Modify the quality depending on the fact that we found the result
                            // with the image itself or with the stamp information that may not
                            // be accurate.
                            var isReliable = stamp.IndexStampReliable && imgI.Stamp.IndexStampReliable;
                            imageAssociationQuality = isReliable
                                                          ? ImageAssociationQuality.VeryGood
                                                          : ImageAssociationQuality.Reliable;

                            return i;
                        }
                    }
                }

                // If the stamp has an index but we did not find it,
                // signal that this image may not be the one requested.
                imageAssociationQuality = ImageAssociationQuality.NotGoodAsLastTime;
            }
            else
            {
                // If we do not have index information but only timestamp
                // set the quality at normal.
                imageAssociationQuality = ImageAssociationQuality.Unknown;
            }

            var stampTimeStamp = stamp.TimeStamp;

            // If we did not find the image from the index,
            // lets hope that the time difference is maximally
            // not more than one round up of the images. If this
            // happen, the user most probably has used a wrong Exposure/FPS
            // ratio (greater 100%)

            var readIndex = GetReadIndex();

            if (m_lockableImages[readIndex].Image.TimeStamp < stampTimeStamp)
                return readIndex;

            // Find an image having a timestamp "near" of the timestamp
            // wanted.
            var timeDiff = TimeSpan.MaxValue;
            var foundClosestIndex = -1;

            for (var i = 0; i < m_lockableImages.Length; ++i)
            {
                // It's safe to skip the write index position
                // here as we are only interested by the time stamp
                // of each image.
                if (i != m_writeIndex)
                {
                    var imgI = m_lockableImages[i].Image;
                    var difference = (stampTimeStamp - imgI.TimeStamp).Duration();

                    if (difference < timeDiff)
                    {
                        timeDiff = difference;
                        foundClosestIndex = i;
                    }
                }
            }

            return foundClosestIndex;
        }

        private int GetClosestImageIndexAndLockIt(ImageStamp stamp, out ImageAssociationQuality imageAssociationQuality)
        {
            lock (m_writeIndexLock)
            {
                var foundClosestIndex = GetClosestImageIndex(stamp, out imageAssociationQuality);

                // Lock the image to prevent an other thread from reading it.
                m_lockableImages[foundClosestIndex].GetLockForRead();

                return foundClosestIndex;
            }
        }

        private int GetReadIndex()
        {
            var readIndex = m_writeIndex - 1;
            if (readIndex < 0)
                readIndex = m_lockableImages.Length - 1;
            return readIndex;
        }

        private int GetReadIndexAndLockIt()
        {
            lock (m_writeIndexLock)
            {
                var writeIndex = GetReadIndex();

                m_lockableImages[writeIndex].GetLockForRead();

                return writeIndex;
            }
        }

        #endregion // Implementation

        #region Nested Type: LockableImage

        /// <summary>
        /// Wrapper that allow locking for read a raw image.
        /// </summary>
        private struct LockableImage
        {
            public readonly IRawImage Image;
            private int m_readLockCount;

            /// <summary>
            /// Initializes a new instance of the <see cref="LockableImage" /> struct.
            /// </summary>
            /// <param name="image">The image.</param>
            public LockableImage(IRawImage image)
            {
                m_readLockCount = 0;
                Image = image;
            }

            /// <summary>
            /// Locks the image for read.
            /// Can be done simultaneously from different places.
            /// </summary>
            public void GetLockForRead()
            {
                Interlocked.Increment(ref m_readLockCount);
            }

            /// <summary>
            /// Determines whether this instance is locked for read.
            /// </summary>
            /// <returns><c>true</c> if this instance is locked for
            /// read; otherwise, <c>false</c>.</returns>
            public bool IsLockedForRead()
            {
                return m_readLockCount > 0;
            }

            /// <summary>
            /// Releases the lock for read.
            /// </summary>
            public void ReleaseLockForRead()
            {
                var n = Interlocked.Decrement(ref m_readLockCount);
                if (n < 0)
                    throw new Exception("Too many release lock.");
            }
        }

        #endregion // Nested Type: LockableImage
    }
}
