/*
 * Indexes a raw H.264 file into frames by scanning for the five-byte FrameSep marker. Frames are
 * then read strictly in file order from one shared stream into pooled buffers and wrapped as
 * H264Frame objects. MoveNext and Reset run an endless playback loop with one current frame and an
 * elapsed time that keeps growing across loops. GetFrames makes a single pass used to measure bit
 * rate and key-frame spacing. Every path moves the same stream position and CurrentFrame.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Lantedor.Memory;
using Lantedor.Net.Streaming.H264;
using Lantedor.Net.Streaming.Rtp;
using H264Reader;

namespace H264Reader
{
    public class H264File : IH264FrameSource, IDisposable
    {
        protected Stream m_stream;
        protected IBufferPool m_bufferPool;

        private bool m_disposed;
        private List<int> m_frameBegin;
        private List<int> m_frameLengh;

        private int m_currentFrame;
        /// <summary>
        /// Counts wraps back to the start and is never reset, so elapsed times keep increasing.
        /// </summary>
        private int m_fileRolls;
        /// <summary>
        /// 0 means not yet measured.
        /// </summary>
        private int keyFrameInterval;
        private int bytesPerFrame;
        public byte[] FrameSep = new byte[] { 0, 0, 0, 1, 9 };

        private H264Frame CurrentFrame;
        private IBuffer Data { get; set; }

        public int FramesTotal { get; private set; }
        public DateTime FileTime { get; private set; }
        public int FrameRateNum { get; private set; }
        public int FrameRateDen { get; private set; }

        public H264File(string filename, IBufferPool bufferPool, int frameRateNum, int frameRateDen)
        {
            FrameRateNum = frameRateNum;
            FrameRateDen = frameRateDen;
            m_stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            m_frameBegin = new List<int>();
            m_frameLengh = new List<int>();
            int x = 0;
            FramesTotal = 0;

            // The first frame always starts at offset 0, marker or not, and a file no longer than
            // the marker yields no frames.
            for (; (x + FrameSep.Length) < m_stream.Length; x = Finder.FindPosition(m_stream, FrameSep, x + 1))
            {
                if (Finder.FindPosition(m_stream, FrameSep, x + 1) == -1)
                {
                    m_frameBegin.Add(x);
                    m_frameLengh.Add((int)m_stream.Length - x);
                    FramesTotal++;
                    break;
                }

                m_frameBegin.Add(x);
                // Each length is the distance to the next marker, so the frames cover the file
                // without gaps and sequential reads stay on frame boundaries.
                m_frameLengh.Add(Finder.FindPosition(m_stream, FrameSep, x + 1) - x);
                FramesTotal++;
            }
            m_bufferPool = bufferPool;

            keyFrameInterval = 0;

        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    m_stream.Close();
                    if (CurrentFrame != null)
                    {
                        CurrentFrame.Dispose();
                    }
                }
            }

            m_disposed = true;
        }

        public int GetKeyFrameInterval()
        {
            if (m_disposed)
            {
                return 0;
            }
            else
            {
                if (keyFrameInterval == 0)
                {
                    // Measuring goes through GetFrames, which rewinds the shared stream and
                    // replaces CurrentFrame, so it disturbs any playback already running.
                    GetH264Parameters();
                }
                return keyFrameInterval;
            }
        }

        public int GetBitRate()
        {
            if (m_disposed)
            {
                return 0;
            }
            else
            {
                if (bytesPerFrame == 0)
                {
                    GetH264Parameters();
                }
                int bitrate;
                // FrameRateNum/FrameRateDen is seconds per frame, so 5000 bytes per frame at 1/30
                // gives 5000 * 30 * 8 / 1 = 1,200,000 bit/s.
                bitrate = bytesPerFrame * FrameRateDen * 8 / FrameRateNum;
                return bitrate;
            }
        }

        private bool GetH264Parameters()
        {
            if (keyFrameInterval == 0 || bytesPerFrame == 0)
            {
                List<int> keyFrameList = new List<int>();
                int i = 0;
                // The -1 stays when fewer than two key frames are found, so the 0 check in
                // GetKeyFrameInterval does not rescan.
                keyFrameInterval = -1;
                bytesPerFrame = 0;
                foreach (H264Frame frame in GetFrames())
                {
                    if (frame.Header.IsKeyFrame)
                    {
                        keyFrameList.Add(i);
                    }

                    bytesPerFrame = bytesPerFrame + frame.BytesTotal;
                    i = i + 1;
                    if (!ReferenceEquals(frame, CurrentFrame))
                    {
                        frame.Dispose();
                    }
                }

                if (i > 1)
                {
                    bytesPerFrame = bytesPerFrame / i;
                }

                if (keyFrameList.Count >= 2)
                {
                    // Only the first two key frames count: key frames at 0 and 30 give 30.
                    keyFrameInterval = keyFrameList[1] - keyFrameList[0];
                    return true;
                }
            }

            return false;
        }

        public IEnumerable<H264Frame> GetFrames()
        {
            Reset();
            // Reset has already read frame 0, so the loop goes on from frame 1 with the stream
            // just past it.
            yield return CurrentFrame;

            for (int i = 1; i < FramesTotal; i++)
            {
                var data = ReadFrame(i);
                double elapsed = Convert.ToDouble(i * FrameRateNum) / FrameRateDen;
                H264Frame frame = new H264Frame(data, m_bufferPool, FileTime, TimeSpan.FromSeconds(elapsed));
                data.Release();
                yield return frame;
            }
        }

        /// <summary>
        /// Reads at the stream's current position and ignores m_frameBegin, so frameNumber must be
        /// the frame after the last one read, counting from a seek to 0.
        /// </summary>
        public IBuffer ReadFrame(int frameNumber)
        {
            var data = m_bufferPool.GetBuffer(m_frameLengh[frameNumber], "H264Frame");

            m_stream.Read(data.Data, 0, m_frameLengh[frameNumber]);

            data.DataSize = m_frameLengh[frameNumber];

            return data;
        }

        public H264Frame Current
        {
            get
            {
                return CurrentFrame;
            }
        }

        public IEnumerator<H264Frame> GetEnumerator()
        {
            return GetFrames().GetEnumerator();
        }

        public bool MoveNext()
        {
            if (FramesTotal < 1)
            {
                return false;
            }
            else
            {
                // At the last frame playback wraps and Reset rereads frame 0, so with any frames
                // MoveNext always returns true.
                if (CurrentFrame == null)
                {
                    Reset();
                }
                else if (m_currentFrame + 1 == FramesTotal)
                {
                    m_fileRolls++;
                    Reset();
                }
                else
                {
                    m_currentFrame = m_currentFrame + 1;

                    // A frame taken from Current is disposed here, so it is valid only until
                    // the next MoveNext or Reset.
                    CurrentFrame.Dispose();

                    var data = ReadFrame(m_currentFrame);
                    // Counts every frame played across loops: 300 frames at 1/30, one roll and
                    // frame 5 give 305 / 30 ≈ 10.17 seconds.
                    double elapsed = Convert.ToDouble((m_currentFrame + (m_fileRolls * FramesTotal)) * FrameRateNum) / FrameRateDen;
                    if (elapsed < Convert.ToDouble(FrameRateNum / FrameRateDen))
                    {
                        FileTime = DateTime.Now;
                    }

                    CurrentFrame = new H264Frame(data, m_bufferPool, FileTime, TimeSpan.FromSeconds(elapsed));
                }
                return true;
            }
        }

        public void Reset()
        {
            // The seek has to come first because ReadFrame reads from the stream position.
            m_stream.Seek(0, SeekOrigin.Begin);

            if (CurrentFrame != null)
            {
                CurrentFrame.Dispose();
            }
            m_currentFrame = 0;
            var data = ReadFrame(m_currentFrame);
            double elapsed = Convert.ToDouble((m_currentFrame + (m_fileRolls * FramesTotal)) * FrameRateNum) / FrameRateDen;
            if (elapsed < Convert.ToDouble(FrameRateNum) / FrameRateDen)
            {
                FileTime = DateTime.Now;
            }

            CurrentFrame = new H264Frame(data, m_bufferPool, FileTime, TimeSpan.FromSeconds(elapsed));
        }
        
        public int Count()
        {
            return FramesTotal;
        }
    }
}
