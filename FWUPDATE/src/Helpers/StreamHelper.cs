/*
 * Copies or compares a fixed number of bytes between two streams in BufferSize chunks. After each
 * chunk it logs the percentage done, either to an ILogStream with a prefix or to the console when
 * none is given. The last reported percentage is kept between calls, so ResetProgress should be
 * called before reusing an instance for a new transfer.
 */
using System.IO;

namespace Lantedor.Sharp.Firmware.Helpers
{
    public class StreamHelper
    {
        private readonly string m_logPrefix;
        private readonly ILogStream m_logStream;
        /// <summary>
        /// Starts at -100 so that the first chunk of the first operation is always reported.
        /// </summary>
        private int m_lastReportedPercent = -100;

        public int BufferSize { get; set; } = 1024;

        public StreamHelper(ILogStream logStream, string logPrefix)
        {
            m_logStream = logStream;
            m_logPrefix = logPrefix;
        }

        /// <summary>
        /// Copying 2500 bytes with the default BufferSize of 1024 takes chunks of 1024, 1024 and
        /// 452, logging 40%, 81% and 100%. With zero bytes nothing is read or logged.
        /// </summary>
        public void CopyStreamsWithStatus(Stream sourceStream, Stream destinationStream, int numBytesToCopy)
        {
            var buffer = new byte[BufferSize];
            var processedBytes = 0;
            var bytesLeft = numBytesToCopy;
            while (bytesLeft > 0)
            {
                var currentReadSize = bytesLeft > BufferSize ? BufferSize : bytesLeft;
                var numBytesRead = sourceStream.Read(buffer, 0, currentReadSize);
                if (numBytesRead == 0)
                {
                    break;
                }
                destinationStream.Write(buffer, 0, numBytesRead);
                processedBytes += numBytesRead;
                bytesLeft -= numBytesRead;
                LogPercentDone(processedBytes, numBytesToCopy);
            }
        }

        /// <summary>
        /// Returns false without reading if either stream's Length is below the requested count.
        /// Otherwise it stops at the first differing byte or the first chunk where the two reads
        /// return different counts.
        /// </summary>
        public bool CompareStreamsWithStatus(Stream firstStream, Stream secondStream, int numBytesToCompare)
        {
            if (firstStream.Length < numBytesToCompare || secondStream.Length < numBytesToCompare)
            {
                // Zoinks! The streams are smaller then they're supposed to be!
                Log("Error: stream too short");
                return false;
            }

            var firstBuffer = new byte[BufferSize];
            var secondBuffer = new byte[BufferSize];
            var processedBytes = 0;
            var bytesLeft = numBytesToCompare;
            var buffersIdentical = true;
            while (bytesLeft > 0 && buffersIdentical)
            {
                var currentReadSize = bytesLeft > BufferSize ? BufferSize : bytesLeft;
                var numBytesReadFromFirstStream = firstStream.Read(firstBuffer, 0, currentReadSize);
                var numBytesReadFromSecondStream = secondStream.Read(secondBuffer, 0, currentReadSize);
                processedBytes += currentReadSize;
                bytesLeft -= currentReadSize;

                // Only the bytes actually read are compared when both reads return the same count.
                if (numBytesReadFromFirstStream == numBytesReadFromSecondStream)
                {
                    // Compare each byte read. If there is a difference then no need to keep comparing.
                    for (var byteIndex = 0; byteIndex < numBytesReadFromFirstStream; byteIndex++)
                    {
                        buffersIdentical = firstBuffer[byteIndex] == secondBuffer[byteIndex];
                        if (!buffersIdentical)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    buffersIdentical = false;
                }
                LogPercentDone(processedBytes, numBytesToCompare);
            }
            return buffersIdentical;
        }

        public void ResetProgress()
        {
            // With -1, the next report needs at least 5%.
            m_lastReportedPercent = -1;
        }

        protected void Log(string format, params object[] args)
        {
            if (m_logStream != null)
            {
                m_logStream.WriteLine(m_logPrefix + ": " + string.Format(format, args));
            }
            else
            {
                System.Console.WriteLine(m_logPrefix + ": " + string.Format(format, args));
            }
        }
        /// <summary>
        /// This overload passes the message through unformatted, so braces in it are printed
        /// literally.
        /// </summary>
        protected void Log(string message)
        {
            if (m_logStream != null)
            {
                m_logStream.WriteLine(m_logPrefix + ": " + message);
            }
            else
            {
                System.Console.WriteLine(m_logPrefix + ": " + message);
            }
        }

        /// <summary>
        /// Logs only when the percentage exceeds the last report by more than five points, so
        /// reports come at least six points apart. Callers never pass a zero total, because their
        /// loops do not run for zero bytes.
        /// </summary>
        private void LogPercentDone(int processed, int total)
        {
            var percent = (int)((long)processed * 100 / total);
            if (percent > m_lastReportedPercent + 5)
            {
                Log("{0}%", percent);
                m_lastReportedPercent = percent;
            }
        }
    }
}
