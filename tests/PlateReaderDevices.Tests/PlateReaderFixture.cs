using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Lantedor.LicensePlateManagement.PlateReader;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal;
using Lantedor.LicensePlateManagement.PlateReader.Certificate;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.Sharp.Hal.Factory;
using QualaZo.Common.Objects.PlateReader.Interface;
using Sharp.Hal.Emulator;

namespace PlateReaderDevices.Tests
{
    /// <summary>
    /// Starts the plate reader service once for the device tests: simulated cameras, the emulated HAL,
    /// web ports 18280/18643, and a GPS on port COM7, a pseudo-terminal whose device the program opens
    /// by that name from the working directory (this test's bin folder, where its Config/ copy is).
    /// </summary>
    public sealed class PlateReaderFixture : IDisposable
    {
        public const int GpsPort = 7;

        private readonly StringWriter m_output = new StringWriter();
        private readonly TextWriter m_console = Console.Out;
        private readonly PlateReaderService m_service;
        private readonly int m_gps;

        public PlateReaderFixture()
        {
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
