using System;
using System.IO;
using System.Reflection;
using Lantedor.LicensePlateManagement.PlateReader;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal;
using Lantedor.LicensePlateManagement.PlateReader.Certificate;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using PatrollerStandIn;
using Sharp.Hal.Emulator;

namespace PlateReaderServices.Tests
{
    /// <summary>
    /// The plate reader program started as its service starts (StartService), with a copy of the shipped User.config
    /// in this test's bin folder that chooses one extension (by GUID) and its settings; stopped at the end.
    /// </summary>
    public abstract class RunningPlateReader : IDisposable
    {
        private readonly PlateReaderService m_service;

        protected RunningPlateReader(string extensionGuid, string extensionSettings)
        {
            // The simulated cameras read <first fixed drive>/SIMPATH/simpath.json, which points at the shipped images.
            var simPath = Path.Combine(HardwareAbstractionHelper.GetFirstFixedDrive(), "SIMPATH");
            Directory.CreateDirectory(simPath);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SIMPATH", "simpath.json"), Path.Combine(simPath, "simpath.json"), true);

            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "User.config"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<UserConfiguration>\n" +
                $"  <CurrentExtension>{extensionGuid}</CurrentExtension>\n" +
                $"  <Extension><item><key><guid>{extensionGuid}</guid></key><value><string>{System.Security.SecurityElement.Escape(extensionSettings)}</string></value></item></Extension>\n" +
                "  <ReadStrategy>FreeFlow</ReadStrategy>\n</UserConfiguration>\n");

            // The program has an entry assembly (its version is the unit's software version; the Patroller extension
            // takes its endpoints from the program's config when there is one); the test domain has none: running an
            // exe in it gives it one.
            if (Assembly.GetEntryAssembly() == null)
            {
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(VehicleClient).Assembly.Location);
            }

            WebAppConfig.SetPortAndScheme(18380, 18743);
            m_service = new PlateReaderService(false, new FileSystem(), new CertificateManager());
            m_service.StartService();
        }

        public void Dispose()
        {
            m_service.StopService();
        }
    }
}
