/*
 * Holds a private copy of one frame of a live feed. CopyToBuffer clones each ImageFeedInfo and
 * copies its image bytes into arrays owned by this instance, so the data stays valid after the
 * source reader reuses its own arrays. Instances handed out by LiveFeedBufferPool keep their 2 MiB
 * arrays when disposed, because Dispose returns them to the pool instead of freeing anything. The
 * next frame is therefore copied without allocating. GetImageFeedInfo looks up the stored entry
 * for a camera by name.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Imaging
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
    using Lantedor.LicensePlateManagement.Sharp.Common.IO.Http;

    /// <summary>
    /// Buffer to store every <see cref="ImageFeedInfo" /> and its <see cref="ImageFeedInfo.Image" /> in reusable buffers.
    /// </summary>
    /// <remarks>The goal of this object is to hold and rotate the feed information of a certain camera.</remarks>
    public sealed class LiveFeedBuffer : ILiveFeedBuffer, IDisposable
    {
        /// <summary>
        /// Fixed size of every image array, 2,097,152 bytes; larger images are refused rather than
        /// given a bigger array.
        /// </summary>
        private const int InternalBufferSize = 2 * 1024 * 1024;

        /// <summary>
        /// List of multipart feed ResultInfos.
        /// </summary>
        private readonly List<ImageFeedInfo> m_feedInfos;

        /// <summary>
        /// Indexed in step with m_feedInfos, so the n-th stored entry always points at the n-th
        /// array. The list only grows, so arrays survive from frame to frame.
        /// </summary>
        private readonly List<byte[]> m_imageData;

        /// <summary>
        /// Pool that owns this buffer.
        /// </summary>
        private readonly LiveFeedBufferPool m_owner;

        /// <summary>
        /// Initializes a new instance of the <see cref="LiveFeedBuffer" /> class.
        /// </summary>
        /// <remarks>
        /// Given the new implementation, we need to control the number of buffers in the pool.
        /// For this reason, the <see cref="LiveFeedBuffer" /> is coupled with its parent pool.
        /// </remarks>
        public LiveFeedBuffer()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LiveFeedBuffer" /> class.
        /// </summary>
        public LiveFeedBuffer(LiveFeedBufferPool owner)
        {
            // A null owner, as from the parameterless constructor, makes Dispose do nothing, so
            // such a buffer is never returned to a pool.
            m_owner = owner;
            m_feedInfos = new List<ImageFeedInfo>();
            m_imageData = new List<byte[]>();
        }

        /// <inheritdoc />
        public IEnumerable<ImageFeedInfo> FeedInfo => m_feedInfos;

        /// <summary>
        /// Releases the referenced buffer to its pool.
        /// </summary>
        public void Dispose()
        {
            if (m_owner != null)
            {
                // Only the instance is queued; its feed list and arrays are kept as they are until
                // the next CopyToBuffer replaces them.
                m_owner.Release(this);
            }
        }

        /// <summary>
        /// Fills the internal buffers of the <see cref="LiveFeedBuffer" /> with the input array.
        /// </summary>
        /// <param name="imageFeedInfos">Actual stream content.</param>
        public void CopyToBuffer(ICollection<ImageFeedInfo> imageFeedInfos)
        {
            if (imageFeedInfos == null)
            {
                throw new ArgumentNullException(nameof(imageFeedInfos));
            }

            // Grows the internal buffers when needed
            UpdateImageData(imageFeedInfos);

            // Clear last feed
            m_feedInfos.Clear();

            // Counts the entries copied so far and selects the internal array for each entry in
            // order.
            var imageRead = 0;

            foreach (var feed in imageFeedInfos)
            {
                // Checked against the fixed size before copying, so BlockCopy cannot overrun the 2
                // MiB target. Because the previous feed list is already cleared, a throw here
                // leaves FeedInfo holding only the entries copied before it.
                if (feed.ImageSize > InternalBufferSize)
                {
                    throw new NotSupportedException(
                        "ImageFeedInfo has an image larger than the internal buffer. LiveFeedBuffer does not support the resizing of the internal buffer.");
                }

                // The clone is shallow: reference members such as CustomFields and ThumbnailPoints
                // stay shared with the source, and only Image is replaced by an array of this
                // instance.
                var copy = CloneImageFeedInfo(feed);

                // The copy always uses an internal buffer of this instance
                copy.Image = m_imageData[imageRead++];

                // An entry without image data still gets an internal array, but nothing is copied
                // into it.
                if (feed.Image != null)
                {
                    // Ensure that the written image is not out-of-bounds
                    if (feed.Image.Length < feed.ImageSize)
                    {
                        // Example: an Image of 4096 bytes with an ImageSize of 8050 throws here
                        // instead of reading past the end of the source array.
                        throw new InvalidOperationException(
                            "The Length of the ImageFeedInfo's buffer is lower than its specified ImageSize.");
                    }

                    // In order for the memory allocated for the image to be reused, the buffer of each image must be
                    // copied to the new buffer:
                    Buffer.BlockCopy(feed.Image, 0, copy.Image, 0, feed.ImageSize);
                }

                // Append the feed and its content to the feed list
                m_feedInfos.Add(copy);
            }
        }

        /// <summary>
        /// Provides the specific <see cref="ImageFeedInfo" />.
        /// </summary>
        /// <param name="selectedCameraName">The selected camera.</param>
        /// <returns></returns>
        public ImageFeedInfo GetImageFeedInfo(string selectedCameraName)
        {
            // A null or empty name returns null without searching.
            if (string.IsNullOrEmpty(selectedCameraName))
            {
                return null;
            }

            // Matching ignores case and returns the first entry with that camera name, or null
            // when none matches.
            var imageFeedInfo = FeedInfo
                .FirstOrDefault(ifi => string.Equals(ifi.CameraName, selectedCameraName, StringComparison.OrdinalIgnoreCase));

            return imageFeedInfo;
        }

        /// <summary>
        /// Creates a shallow copy of an image feed info.
        /// </summary>
        /// <param name="imageFeedInfo">The image feed info to clone.</param>
        /// <returns>A copy of the image feed info</returns>
        private static ImageFeedInfo CloneImageFeedInfo(ImageFeedInfo imageFeedInfo)
        {
            // Every member is copied by assignment; the Image reference copied here is replaced by
            // CopyToBuffer right afterwards.
            var cloneFeedInfo = new ImageFeedInfo
            {
                AverageFrameRatePerSecond = imageFeedInfo.AverageFrameRatePerSecond,
                BestRead = imageFeedInfo.BestRead,
                BestReadCount = imageFeedInfo.BestReadCount,
                Bottom = imageFeedInfo.Bottom,
                CameraName = imageFeedInfo.CameraName,
                ContextBottom = imageFeedInfo.ContextBottom,
                ContextLeft = imageFeedInfo.ContextLeft,
                ContextRight = imageFeedInfo.ContextRight,
                ContextTop = imageFeedInfo.ContextTop,
                CustomFields = imageFeedInfo.CustomFields,
                FeedType = imageFeedInfo.FeedType,
                FrameRatePerSecond = imageFeedInfo.FrameRatePerSecond,
                ImageSize = imageFeedInfo.ImageSize,
                Image = imageFeedInfo.Image,
                IsLprCamera = imageFeedInfo.IsLprCamera,
                Left = imageFeedInfo.Left,
                LprRead = imageFeedInfo.LprRead,
                Right = imageFeedInfo.Right,
                SourceUrl = imageFeedInfo.SourceUrl,
                State = imageFeedInfo.State,
                ThumbnailPoints = imageFeedInfo.ThumbnailPoints,
                TimeSpan = imageFeedInfo.TimeSpan,
                Timestamp = imageFeedInfo.Timestamp,
                Top = imageFeedInfo.Top,
            };

            return cloneFeedInfo;
        }

        private void UpdateImageData(ICollection<ImageFeedInfo> imageFeedInfos)
        {
            // There are already enough buffer for all the result, no resize event needed.
            if (m_imageData.Count >= imageFeedInfos.Count)
            {
                return;
            }

            // Example: with 2 arrays and 3 incoming entries, one 2 MiB array is added, so
            // m_imageData[imageRead] exists for every entry.
            var missingBufferCount = imageFeedInfos.Count - m_imageData.Count;
            for (var i = 0; i < missingBufferCount; i++)
            {
                m_imageData.Add(new byte[InternalBufferSize]);
            }
        }
    }
}
