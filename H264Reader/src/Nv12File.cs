/*
 * Reads a file as consecutive blocks of frameSize bytes, all loaded into one reused buffer. Reset
 * rewinds and loads frame 0. MoveNext advances one frame and wraps to frame 0 after the last, so
 * it keeps returning true. GetFrames makes a single pass. All paths share the stream position and
 * CurrentFrame, so each yielded array is overwritten by the next read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using Lantedor;
using Lantedor.Memory;

namespace H264Reader
{
    public class Nv12File : IDisposable
    {
        public byte[] FrameSep = new byte[] { 0x0, 0x0, 0x0, 0x1, 0x9 };
        protected Stream m_stream;
        public int FramesTotal { get; private set; }
        public DateTime FileTime { get; private set; }
        public int FrameLengh { get; private set; }
        protected IBufferPool m_bufferPool;
        private bool m_disposed;

        public Nv12File(string filename, IBufferPool bufferPool, int frameSize)
        {
            m_stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Integer division drops a partial trailing block: length 1000 with frameSize 300
            // gives 3 frames, and the last 100 bytes are never read.
            FramesTotal = Convert.ToInt32(m_stream.Length / frameSize);
            FrameLengh = frameSize;
            // The buffer is allocated once here and refilled by every later read.
            CurrentFrame = new byte[frameSize];
            m_bufferPool = bufferPool;
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppress finalization.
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
                        CurrentFrame = null;
                    }
                }
            }

            m_disposed = true;
        }

        public IEnumerable<byte[]> GetFrames()
        {
            if (FramesTotal < 1) yield break;
            Reset();
            // Reset has already loaded frame 0, so the loop starts at 1.
            yield return CurrentFrame;
            for(int i = 1; i < FramesTotal; ++i)
            {
                m_stream.Read(CurrentFrame, 0, FrameLengh);
                yield return CurrentFrame;
            }
        }

        #region Enumerator
        private byte[] CurrentFrame;
        public byte[] Current
        {
            get
            {
                return CurrentFrame;
            }
        }

        public IEnumerator<byte[]> GetEnumerator()
        {
            return  GetFrames().GetEnumerator();
        }

        int m_currentFrame = 0;
        int m_fileRolls = 0;

        public bool MoveNext()
        {
            // Handles an empty file or one shorter than a single frame.
            if (FramesTotal < 1) return false;
            // With 3 frames, a call at index 2 wraps to index 0 and increments m_fileRolls.
            if (m_currentFrame + 1 == FramesTotal)
            {
                m_fileRolls++;
                Reset();
            }
            else
            {
                m_currentFrame++;
                m_stream.Read(CurrentFrame, 0, FrameLengh);
            }
            return true;
        }

        public void Reset()
        {
            m_stream.Seek(0, SeekOrigin.Begin);
            m_currentFrame = 0;
            m_stream.Read(CurrentFrame, 0, FrameLengh);
        }
        #endregion

        public int Count()
        {
            return FramesTotal;
        }

    }
}
