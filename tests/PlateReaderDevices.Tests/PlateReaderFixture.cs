using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.Logger.Internals;
using Lantedor.LicensePlateManagement.PlateReader;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal;
using Lantedor.LicensePlateManagement.PlateReader.Certificate;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.Sharp.Hal.Factory;
using QualaZo.Common.Objects.PlateReader.Interface;
using Sharp.Hal.Emulator;
using LoggerService = Lantedor.LicensePlateManagement.Logger.Logger;
using LoggerProgram = Lantedor.LicensePlateManagement.Logger.Program;

namespace PlateReaderDevices.Tests
{
    /// <summary>
    /// Starts the plate reader service once for the device tests: simulated cameras, the emulated HAL,
    /// web ports 18280/18643, and a GPS on port COM7, a pseudo-terminal whose device the program opens
    /// by that name from the working directory (this test's bin folder, where its Config/ copy is).
    /// The logger service (070) runs in this process at the App.config's LoggerServiceUri, and the
    /// program's log client is pointed at it; the performance counter category is made beforehand.
    /// </summary>
    public sealed class PlateReaderFixture : IDisposable
    {
        public const int GpsPort = 7;

        private readonly StringWriter m_output = new StringWriter();
        private readonly TextWriter m_console = Console.Out;
        private readonly PlateReaderService m_service;
        private readonly int m_gps;
        private readonly string m_logDir = Path.Combine(Path.GetTempPath(), "PlateReaderDevicesLogs" + Guid.NewGuid().ToString("N"));
        private readonly LoggerService m_logger;
        private readonly Service m_loggerService;

        public PlateReaderFixture()
        {
            // On a unit, 075's script makes the category machine-wide; Mono keeps a custom category only in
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
            Log.LogClient = new LogClient(ConfigurationManager.AppSettings["LoggerServiceUri"], Constants.UdpLoggerListeningPort);

            // The verbose LPR log switched on, as from the log viewer, before the start: an LPR camera's
            // LowOverheadMemoryLogger keeps entries only if its source is active when it is made.
            Log.UpdateSource("Plate Reader (Verbose)", TimeSpan.MaxValue);

            // The simulated cameras read <first fixed drive>/SIMPATH/simpath.json.
            var simPath = Path.Combine(HardwareAbstractionHelper.GetFirstFixedDrive(), "SIMPATH");
            Directory.CreateDirectory(simPath);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SIMPATH", "simpath.json"), Path.Combine(simPath, "simpath.json"), true);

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

            WebAppConfig.SetPortAndScheme(18280, 18643);
            Console.SetOut(TextWriter.Synchronized(m_output));

            m_service = new PlateReaderService(false, new FileSystem(), new CertificateManager());
            m_service.StartService();

            // The manager the service built (its web API and WCF services are given the same one), and the
            // emulated HAL it configured.
            Manager = (IPlateReaderManager)typeof(PlateReaderService)
                .GetProperty("PlateReaderManager", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(m_service);
            Hal = (SharpEvoEmulatedHalClient)HalClientFactory.Create();
        }

        /// <summary>The console (every log entry) since the start.</summary>
        public string Output => m_output.ToString();

        public IPlateReaderManager Manager { get; }

        public SharpEvoEmulatedHalClient Hal { get; }

        /// <summary>The receiver sends a sentence on the GPS port.</summary>
        public void SendGps(string sentence)
        {
            var bytes = Encoding.ASCII.GetBytes(sentence + "\r\n");
            write(m_gps, bytes, (IntPtr)bytes.Length);
        }

        public static bool WaitUntil(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }

                Thread.Sleep(100);
            }

            return true;
        }

        public void Dispose()
        {
            try
            {
                m_service.StopService();
            }
            finally
            {
                Console.SetOut(m_console);
                File.WriteAllText("PlateReaderDevices.log", Output);
                close(m_gps);
                File.Delete("COM" + GpsPort);
                m_loggerService.StopService();
                m_logger.Dispose();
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
