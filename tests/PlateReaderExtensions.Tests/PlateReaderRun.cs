using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.PlateReader;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal;
using Lantedor.LicensePlateManagement.PlateReader.Certificate;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Sharp.Hal.Emulator;
using Xunit;

namespace PlateReaderExtensions.Tests
{
    /// <summary>
    /// The plate reader program started as its service starts (StartService) in this process, with the shipped
    /// Hardware.config and simulated images and a User.config that the fixture writes beside the tests
    /// (the test's exe.config is the program's: Config/User.config under this folder), put back as shipped when
    /// the program has stopped. One start per fixture.
    /// </summary>
    public abstract class PlateReaderRun : IDisposable
    {
        protected static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly StringWriter m_log = new StringWriter();
        private readonly TextWriter m_writer;
        private TextWriter m_console;
        private PlateReaderService m_service;
        private string m_shippedUserConfiguration;

        /// <summary>Everything the program logged so far (its log entries also go to the console).</summary>
        public string Log
        {
            // The synchronized writer locks itself while it writes.
            get { lock (m_writer) { return m_log.ToString(); } }
        }

        protected PlateReaderRun()
        {
            m_writer = TextWriter.Synchronized(m_log);
        }

        /// <summary>Writes User.config (the shipped one, changed by <paramref name="configure"/>) and starts the program.</summary>
        protected void Start(Action<UserConfiguration> configure)
        {
            var simPath = Path.Combine(HardwareAbstractionHelper.GetFirstFixedDrive(), "SIMPATH");
            Directory.CreateDirectory(simPath);
            File.Copy(Path.Combine(Bin, "SIMPATH", "simpath.json"), Path.Combine(simPath, "simpath.json"), true);
            // The web host listens on 80/443 by default; ports above 1024 let the test run without root.
            WebAppConfig.SetPortAndScheme(18580, 18943);

            m_shippedUserConfiguration = File.ReadAllText(UserConfiguration.DefaultFilePath);
            var userConfiguration = UserConfiguration.Deserialize(m_shippedUserConfiguration);
            configure(userConfiguration);
            userConfiguration.Save(new FileSystem());

            m_console = Console.Out;
            Console.SetOut(m_writer);
            try
            {
                m_service = new PlateReaderService(false, new FileSystem(), new CertificateManager());
                m_service.StartService();
                Assert.Contains("PlateReader is READY", Log);
            }
            catch (Exception)
            {
                // xunit does not dispose a fixture whose constructor failed: stop the program and the peers here.
                Dispose();
                throw;
            }
        }

        /// <summary>Waits up to a minute for the condition.</summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 60)
        {
            return SpinWait.SpinUntil(() => { Thread.Sleep(200); return condition(); }, TimeSpan.FromSeconds(seconds));
        }

        /// <summary>A free TCP port on loopback, for a peer of the program.</summary>
        protected static int FreePort()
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
                if (m_service != null)
                {
                    var exited = Task.Run(() => m_service.WaitForExit());
                    m_service.StopService();
                    exited.Wait(TimeSpan.FromSeconds(30));
                }
            }
            finally
            {
                if (m_shippedUserConfiguration != null)
                {
                    File.WriteAllText(UserConfiguration.DefaultFilePath, m_shippedUserConfiguration);
                }

                if (m_console != null)
                {
                    Console.SetOut(m_console);
                }
            }
        }
    }
}
