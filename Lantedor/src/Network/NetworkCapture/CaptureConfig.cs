using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;

namespace Lantedor.Network.NetworkCapture
{
    /// <summary>
    /// Define the capture configuration when interacting with WinPcap.
    /// 
    /// Note that WinPcap sometimes buffers writes to disk in large chunks, so a large
    /// size limit can actually go over the set limit in rare cases.
    /// </summary>
    public class CaptureConfig
    {
        private DateTime m_captureStart = DateTime.MinValue;
        private PhysicalAddress m_interfaceMacAddress;
        private Queue<string> m_dumperFiles = new Queue<string>();
        private int m_fileIndex = 1;

        /// <summary>
        /// Filter to apply on captured packets.
        /// </summary>
        public CaptureFilter CaptureFilter { get; set; }

        /// <summary>
        /// The time when the capture was started.
        /// </summary>
        public DateTime CaptureStart
        {
            get
            {
                if (m_captureStart == DateTime.MinValue)
                {
                    m_captureStart = DateTime.Now;
                }
                return m_captureStart;
            }
        }

        /// <summary>
        /// The current name of the file capturing data.
        /// </summary>
        public string CurrentCaptureFile { get; private set; }

        /// <summary>
        /// The MAC Address on which to capture.
        /// </summary>
        public PhysicalAddress InterfaceMACAddress
        {
            get
            {
                if (m_interfaceMacAddress == null)
                {
                    // Use the first interface as default.
                    m_interfaceMacAddress = NetworkHelper.LocalNetworkAdapters[0].GetPhysicalAddress();
                }
                return m_interfaceMacAddress;
            }
            set { m_interfaceMacAddress = value; }
        }

        /// <summary>
        /// Output folder where captured data will be stored.
        /// </summary>
        public string OutputFolder { get; set; }

        /// <summary>
        /// Ring buffer size for the file. Use 0 (default) for no ring buffer (infinite number of files).
        /// </summary>
        public uint RingBufferSize { get; set; }

        /// <summary>
        /// File size limit.
        /// </summary>
        public FileSize SizeLimit { get; set; }

        /// <summary>
        /// Time limit of the capture.
        /// </summary>
        public TimeSpan TimeLimit { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public CaptureConfig()
        {
            CaptureFilter = CaptureFilter.NoFilter;
            CurrentCaptureFile = string.Empty;
        }

        /// <summary>
        /// Generate a capture file name using a predefined pattern that will not overlap with a current file name.
        /// </summary>
        /// <returns>The capture file name.</returns>
        public string GenerateCaptureFile()
        {
            if (!Directory.Exists(OutputFolder))
            {
                Directory.CreateDirectory(OutputFolder);
            }

            while (true)
            {
                DateTime currentTime = CaptureStart;
                string captureFileName = Path.Combine(OutputFolder, string.Format("Lantedor_capture_{0}_{1}_{2}_{3}h{4}m{5}s_{6}.pcap", currentTime.Year, currentTime.Month.ToString("00"), currentTime.Day.ToString("00"), currentTime.Hour.ToString("00"), currentTime.Minute.ToString("00"), currentTime.Second.ToString("00"), m_fileIndex.ToString("0000")));
                // Make sure we don't overwrite an already existing file.
                if (!File.Exists(captureFileName))
                {
                    m_fileIndex++;
                    CurrentCaptureFile = captureFileName;
                    // Handle ring buffer
                    if (RingBufferSize > 0)
                    {
                        m_dumperFiles.Enqueue(captureFileName);
                        if (m_dumperFiles.Count > RingBufferSize)
                        {
                            var fileToDelete = m_dumperFiles.Dequeue();
                            File.Delete(fileToDelete);
                        }
                    }
                    return captureFileName;
                }

                m_fileIndex++;
            }
        }
    }
}
