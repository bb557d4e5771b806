/*
 * Loops a folder of JPEG images as Motion-JPEG to every connected viewer from one background
 * thread. The constructor reads all *.jpg files into memory. AddStream registers viewers, and
 * SenderThread writes the current image to each one, drops any viewer whose write throws, then
 * sleeps for the rest of the frame period. m_streamerList is the shared state, and the sender
 * thread, AddStream, Stop and RemoveStreamer all lock it. MediaServerStatusChanged fires on every
 * add, on every removal and on Stop.
 */
namespace Lantedor.UnitSimulator.Entity
{
    #region Using Directives

    using System;
    using System.IO;
    using System.Threading;

    using System.Collections.Generic;
    using System.Windows.Forms;

    using Lantedor.UnitSimulator.Utilities;
    using Lantedor.MediaServer;
    #endregion

    public class MJpegImageSender : IDisposable
    {
        private bool m_isDisposed;
        private bool m_isRunning;
        private Thread m_senderThread;
        private int m_currentJpeg;
        private TimeSpan m_frameDelay;
        private int m_frameRate;

        private readonly List<MJpegStreamer> m_streamerList = new List<MJpegStreamer>();
        private readonly List<byte[]> m_jpegs = new List<byte[]>();

        public event EventHandler<MediaServerStatusEventArgs> MediaServerStatusChanged;

        public string URI { get; set; }

        public int FrameRate
        {
            get
            {
                return m_frameRate; 
            }

            set
            {
                // Zero becomes 1 so the division below cannot fail; the delay is in whole
                // milliseconds, so 30 fps gives 1000/30 = 33 ms.
                m_frameRate = (value == 0) ? 1 : value;
                m_frameDelay = TimeSpan.FromMilliseconds(1000 / FrameRate);
            }
        }

        public int ActiveStreamsCount
        {
            get
            {
                return m_streamerList.Count;
            }
        }

        public MJpegImageSender(string uri, string jpegFolder, int framerate)
        {
            Lantedor.Guard.ArgumentNotNullOrEmptyString(jpegFolder, "jpegFolder");

            URI = uri;
            FrameRate = framerate;
            m_isRunning = false;

            DirectoryInfo dir = new DirectoryInfo(jpegFolder);

            // Every image is loaded once, here, in the order GetFiles returns them; files changed
            // later are not seen.
            var jpegs = dir.GetFiles("*.jpg");
            foreach (var file in jpegs)
            {
                var fileStream = file.OpenRead();
                BinaryReader fileReader = new BinaryReader(fileStream);

                m_jpegs.Add(fileReader.ReadBytes((int)fileReader.BaseStream.Length));

                fileStream.Close();
                fileReader.Close();
            }

        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer path only marks the object disposed; it does not call Stop.
        /// </summary>
        ~MJpegImageSender()
        {
            Dispose(false);
        }

        private void Dispose(bool isDisposing)
        {
            if (!m_isDisposed)
            {
                if (isDisposing)
                {
                    m_isDisposed = true;
                    Stop();
                }

                m_isDisposed = true;
            }
        }

        /// <summary>
        /// Does nothing while the sender is running; once the sender thread has ended, calling it
        /// again starts a new thread.
        /// </summary>
        public void Start()
        {
            if (!m_isRunning)
            {
                m_isRunning = true;
                // A background thread, so it does not keep the process alive; it is named after
                // URI.
                m_senderThread = new Thread(SenderThread,1) { IsBackground = true, Name = URI };
                m_senderThread.Start();
            }
        }

        public void Stop()
        {
            // Clearing the flag lets SenderThread leave its loop after its current pass.
            m_isRunning = false;

            lock (m_streamerList)
            {
                foreach (MJpegStreamer streamer in m_streamerList)
                {
                    streamer.Close();
                }

                m_streamerList.Clear();

                var handler = MediaServerStatusChanged;
                // Reports the drop with false as the first argument, once for the whole batch of
                // closed viewers.
                if (handler != null)
                    handler(this, new MediaServerStatusEventArgs(false, true, "", ""));
            }
        }

        public void AddStream(MJpegStreamer streamer)
        {
            lock(m_streamerList)
            {
                m_streamerList.Add(streamer);

                var handler = MediaServerStatusChanged;
                // Raised inside the lock, so handlers run while the list is held.
                if (handler != null)
                    handler(this, new MediaServerStatusEventArgs(true, true, "", ""));
            }
        }

        private void SenderThread(object state)
        {
            while (m_isRunning)
            {
                try
                {
                    DateTime loopStart = DateTime.UtcNow;

                    byte[] jpeg = m_jpegs[m_currentJpeg];

                    if (jpeg != null)
                    {
                        // Held for the whole write pass so AddStream and Stop cannot change the
                        // list while it is being enumerated.
                        lock (m_streamerList)
                        {
                            List<MJpegStreamer> failedStreamers = null;

                            foreach (MJpegStreamer streamer in m_streamerList)
                            {
                                try
                                {
                                    streamer.Write(jpeg);
                                }
                                catch (Exception)
                                {
                                    // Failed viewers are collected and removed after the loop,
                                    // because removing from m_streamerList inside the foreach
                                    // would invalidate the enumerator.
                                    if (failedStreamers == null)
                                    {
                                        failedStreamers = new List<MJpegStreamer>();
                                    }
                                    failedStreamers.Add(streamer);
                                }
                            }

                            if (failedStreamers != null)
                            {
                                foreach (MJpegStreamer streamer in failedStreamers)
                                {
                                    // RemoveStreamer locks m_streamerList again; Monitor locks are
                                    // reentrant on the same thread, so this call does not block.
                                    RemoveStreamer(streamer);
                                }
                            }
                        }
                    }

                    m_currentJpeg++;
                    // Wraps back to the first image after the last; with 5 images the index cycles
                    // 0 to 4.
                    m_currentJpeg %= m_jpegs.Count;

                    TimeSpan loopDuration = DateTime.UtcNow - loopStart;

                    if (m_isRunning && loopDuration < m_frameDelay)
                    {
                        // Sleeps only for what remains of the frame period; for example, a 33 ms
                        // delay and a 12 ms pass give a 21 ms sleep.
                        Thread.Sleep(m_frameDelay - loopDuration);
                    }
                }
                catch
                {
                    Thread.Sleep(m_frameDelay);
                }

            }
        }

        private void RemoveStreamer(MJpegStreamer streamer)
        {
            lock (m_streamerList)
            {
                streamer.Close();
                m_streamerList.Remove(streamer);
                var handler = MediaServerStatusChanged;
                if (handler != null)
                    handler(this, new MediaServerStatusEventArgs(false, true, "", ""));
                // When the last viewer is gone, the sender thread ends at its next loop check, and
                // Start must be called again before new viewers get images.
                if (m_streamerList.Count == 0)
                {
                    m_isRunning = false;
                }
            }
        }
    }
}
