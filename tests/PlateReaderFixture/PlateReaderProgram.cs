using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.PlateReader;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal;
using Lantedor.LicensePlateManagement.PlateReader.Certificate;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.Sharp.Hal.Factory;
using QualaZo.Common.Objects.PlateReader.Interface;
using Sharp.Hal.Emulator;
using Xunit;

namespace PlateReaderTesting
{
    /// <summary>
    /// The plate reader program (PlateReader) started in the test's process as its service starts (StartService), with the
    /// test's copies of the shipped Hardware.config and User.config (the test's exe.config is the program's: Config/
    /// under its bin folder) and the simulated images, on the emulated HAL; the web host on ports above 1024 (it listens
    /// on 80/443 by default), every log entry (also written to the console) kept. Stopped at the end, User.config then
    /// put back as shipped. Compiled into each test project that starts the program.
    /// </summary>
    public class PlateReaderProgram : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly StringWriter m_log = new StringWriter();
        private readonly TextWriter m_writer;
        private readonly string m_shippedUserConfiguration = File.ReadAllText(UserConfiguration.DefaultFilePath);
        private TextWriter m_console;
        private PlateReaderService m_service;

        public PlateReaderProgram()
        {
            m_writer = TextWriter.Synchronized(m_log);
        }

        /// <summary>Everything the program logged so far.</summary>
        public string Log
        {
            // The synchronized writer locks itself while it writes.
            get { lock (m_writer) { return m_log.ToString(); } }
        }

        /// <summary>The manager the service built (its web API and WCF services are given the same one).</summary>
        public IPlateReaderManager Manager { get; private set; }

        /// <summary>The emulated HAL the service configured.</summary>
        public static SharpEvoEmulatedHalClient Hal => (SharpEvoEmulatedHalClient)HalClientFactory.Create();

        /// <summary>Starts the program, User.config the shipped one changed by <paramref name="configure"/> if given.</summary>
        public void Start(uint httpPort, uint httpsPort, Action<UserConfiguration> configure = null)
        {
            // The simulated cameras read <first fixed drive>/SIMPATH/simpath.json, which points at the shipped images.
            var simPath = Path.Combine(HardwareAbstractionHelper.GetFirstFixedDrive(), "SIMPATH");
            Directory.CreateDirectory(simPath);
            File.Copy(Path.Combine(Bin, "SIMPATH", "simpath.json"), Path.Combine(simPath, "simpath.json"), true);
            if (configure != null)
            {
                var userConfiguration = UserConfiguration.Deserialize(m_shippedUserConfiguration);
                configure(userConfiguration);
                userConfiguration.Save(new FileSystem());
            }

            WebAppConfig.SetPortAndScheme(httpPort, httpsPort);
            m_console = Console.Out;
            Console.SetOut(m_writer);
            try
            {
                m_service = new PlateReaderService(false, new FileSystem(), new CertificateManager());
                m_service.StartService();
                Assert.Contains("PlateReader is READY", Log);
                Manager = (IPlateReaderManager)typeof(PlateReaderService)
                    .GetProperty("PlateReaderManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m_service);
            }
            catch (Exception)
            {
                // xunit does not dispose a fixture whose constructor failed: stop the program and its peers here.
                Dispose();
                throw;
            }
        }

        /// <summary>Stops the program; whether it exited within 30 seconds.</summary>
        public bool Stop()
        {
            var service = m_service;
            m_service = null;
            if (service == null)
            {
                return true;
            }

            var exited = Task.Run(() => service.WaitForExit());
            service.StopService();
            return exited.Wait(TimeSpan.FromSeconds(30));
        }

        public static bool WaitUntil(Func<bool> condition, int seconds = 60)
        {
            return SpinWait.SpinUntil(() => { Thread.Sleep(100); return condition(); }, TimeSpan.FromSeconds(seconds));
        }

        /// <summary>A free TCP port on loopback, for a peer of the program.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public virtual void Dispose()
        {
            try
            {
                Stop();
            }
            finally
            {
                File.WriteAllText(UserConfiguration.DefaultFilePath, m_shippedUserConfiguration);
                if (m_console != null)
                {
                    Console.SetOut(m_console);
                }
            }
        }
    }
}
