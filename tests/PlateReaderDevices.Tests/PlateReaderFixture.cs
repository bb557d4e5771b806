using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.Logger.Internals;
using PlateReaderTesting;
using QualaZo.Common.Objects.PlateReader.Interface;
using ProgramLog = Lantedor.LicensePlateManagement.Logger.Log;
using LoggerService = Lantedor.LicensePlateManagement.Logger.Logger;
using LoggerProgram = Lantedor.LicensePlateManagement.Logger.Program;

namespace PlateReaderDevices.Tests
{
    /// <summary>
    /// Starts the plate reader service once for the device tests: web ports 18280/18643, and a GPS on port
    /// COM7, a pseudo-terminal whose device the program opens by that name from the working directory (this
    /// test's bin folder, where its Config/ copy is).
    /// The logger service (Logger.Service) runs in this process at the App.config's LoggerServiceUri, and the
    /// program's log client is pointed at it; the performance counter category is made beforehand.
    /// </summary>
    public sealed class PlateReaderFixture : PlateReaderProgram
    {
        public const int GpsPort = 7;

        private readonly int m_gps;
        private readonly string m_logDir = Path.Combine(Path.GetTempPath(), "PlateReaderDevicesLogs" + Guid.NewGuid().ToString("N"));
        private readonly LoggerService m_logger;
        private readonly Service m_loggerService;

        public PlateReaderFixture()
        {
            // On a unit, SharpPerfCounterRebuilder's script makes the category machine-wide; Mono keeps a custom category only in
            // the process that made it, so it is made here, in the process the program runs in.
            if (!PerformanceCounterCategory.Exists(PlateReaderPerformanceCounterFactory.CategoryName))
            {
                var counters = new CounterCreationDataCollection();
                foreach (var name in new[] { "BestPlatePerSecond", "ExposureSetPerSecond", "FPS", "GrabbedImagePerSecond", "LiveReadPerSecond", "ProcessingStartedPerSecond", "SyncsPerSecond" })
                {
                    counters.Add(new CounterCreationData(name, name, PerformanceCounterType.RateOfCountsPerSecond32));
                }

                PerformanceCounterCategory.Create(PlateReaderPerformanceCounterFactory.CategoryName, "Plate reader", PerformanceCounterCategoryType.MultiInstance, counters);
            }

            // The logger service, as its Program builds it, over a temporary log directory; the program logs to it.
            Directory.CreateDirectory(m_logDir);
            m_logger = new LoggerService(m_logDir);
            LoggerProgram.Logger = m_logger;
            m_loggerService = new Service(m_logger);
            m_loggerService.StartServiceAsync().Wait();
            ProgramLog.LogClient = new LogClient(ConfigurationManager.AppSettings["LoggerServiceUri"], Constants.UdpLoggerListeningPort);

            // The verbose LPR log switched on, as from the log viewer, before the start: an LPR camera's
            // LowOverheadMemoryLogger keeps entries only if its source is active when it is made.
            ProgramLog.UpdateSource("Plate Reader (Verbose)", TimeSpan.MaxValue);

            // This test's copy of Hardware.config names the GPS port.
            var hardwareConfig = XDocument.Load("Config/Hardware.config");
            hardwareConfig.Root.SetElementValue("GpsPort", GpsPort);
            hardwareConfig.Save("Config/Hardware.config");

            // The GPS receiver: a pseudo-terminal, its device linked as COM7.
            var master = posix_openpt(0x102 /* O_RDWR | O_NOCTTY */);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                throw new IOException("No pseudo-terminal.");
            }

            var portPath = "COM" + GpsPort;
            File.Delete(portPath);
            if (symlink(Marshal.PtrToStringAnsi(ptsname(master)), portPath) != 0)
            {
                throw new IOException("Cannot link " + portPath);
            }

            m_gps = master;

            Start(18280, 18643);
        }

        /// <summary>The receiver sends a sentence on the GPS port.</summary>
        public void SendGps(string sentence)
        {
            var bytes = Encoding.ASCII.GetBytes(sentence + "\r\n");
            write(m_gps, bytes, (IntPtr)bytes.Length);
        }

        public override void Dispose()
        {
            try
            {
                base.Dispose();
            }
            finally
            {
                File.WriteAllText("PlateReaderDevices.log", Log);
                close(m_gps);
                File.Delete("COM" + GpsPort);
                // The logger is left open as its Program leaves it: a datagram still in its receive callback is stored.
                m_loggerService.StopService();
                Directory.Delete(m_logDir, true);
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern int close(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);
    }
}
