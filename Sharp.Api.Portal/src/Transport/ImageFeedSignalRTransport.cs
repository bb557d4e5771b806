/*
 * Streams images to every connected SignalR client in base64 pieces and relays download progress
 * to them. For each image, Send announces the feed info with its chunk count, sends the indexed
 * chunks in order, then signals completion, so clients can rebuild the image from a known number
 * of pieces.
 */
using System;
using System.Collections.Generic;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Microsoft.AspNet.SignalR.Hubs;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Transport
{
    /// <summary>
    /// SignalR Transport
    /// </summary>
    internal class ImageFeedSignalRTransport : IImageFeedTransport, IDisposable
    {

        private readonly IHubConnectionContext<dynamic> m_context;
        /// <summary>
        /// Raw bytes per chunk; base64 encoding makes each sent chunk larger than this.
        /// </summary>
        private int m_chunkSize = 9999;

        /// <summary>
        /// ImageFeedTransport
        /// </summary>
        public ImageFeedSignalRTransport(IHubConnectionContext<dynamic> context)
        {
            m_context = context;
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        /// <inheritdoc />
        public async void Send(List<ImageFeedInfo> imageFeedInfos)
        {
            if (m_context == null) return;
            foreach (var imageFeedInfo in imageFeedInfos)
            {
                if (imageFeedInfo.Image == null) continue;
                // With ImageSize 25000 this gives 2 full chunks, and the remainder check adds a
                // third for the last 5002 bytes.
                imageFeedInfo.ImageChunks = imageFeedInfo.ImageSize / m_chunkSize;
                if (imageFeedInfo.Image.Length % m_chunkSize > 0) imageFeedInfo.ImageChunks++;

                await m_context.All.NewImageFeedInfo(imageFeedInfo);

                var index = 0;
                for (var i = 0; i < imageFeedInfo.ImageSize; i += m_chunkSize)
                {
                    var limit = m_chunkSize;

                    // Only the final partial chunk is shortened; at i = 19998 for 25000 bytes the
                    // limit becomes 5002.
                    if (i + m_chunkSize > imageFeedInfo.ImageSize) limit = imageFeedInfo.ImageSize % m_chunkSize;

                    var chunk = Convert.ToBase64String(imageFeedInfo.Image, i, limit);

                    await m_context.All.NewImageChunk(new ImageChunk
                    {
                        Index = index, Chunk = chunk, IsLprCamera = imageFeedInfo.IsLprCamera,
                        ImageCount = imageFeedInfo.ImageCount
                    });
                    // Index lets clients place chunks in their original order.
                    index++;
                }

                await m_context.All.ImageFeedInfoDone(imageFeedInfo);
            }
        }
        /// <summary>
        /// Forwards the progress values unchanged to every connected client; does nothing when no
        /// hub context was given.
        /// </summary>
        public void DownloadProgression(string token, long count, bool completing, bool completed)
        {
            if (m_context != null)
            {
                m_context.All.DownloadProgression(token, count, completing, completed);
            }
        }

    }
}
