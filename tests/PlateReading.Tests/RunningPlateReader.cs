using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Transactions;
using Lantedor.LicensePlateManagement.PlateReader;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal;
using Lantedor.LicensePlateManagement.PlateReader.Certificate;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.Sharp.Hal.Factory;
using Microsoft.EntityFrameworkCore;
using QualaZo.Common.Objects.PlateReader.Interface;
using Sharp.Hal.Emulator;
using Sharp.Infrastructure.Persistence;

namespace PlateReading.Tests
{
    /// <summary>
    /// The plate reader service started once, as the README starts it, on the shipped simulation images
    /// (SIMPATH: "ABC123" and "XYZ789" in sidecar files, a third image without one) with a User.config that
    /// stores every read (SmartFusion with UseApiStorage), auto exposure from the default exposure settings,
    /// and a single read triggered by input A going on. Every log line and every read the manager raises are kept.
    /// </summary>
    public sealed class RunningPlateReader : IDisposable
    {
        private const string UserConfig =
            "<UserConfiguration><CurrentExtension>3c7d2f0a-5b1e-4e8a-9f61-0a2d4c6b8e07</CurrentExtension>" +
            "<ExposureSettings><ExposureMode>Default</ExposureMode></ExposureSettings>" +
            "<ReadModeConfiguration><ReadingMode>{0}</ReadingMode>" +
            "<SingleReadTriggers><SingleReadTriggerConfiguration><SourceType>Input</SourceType><SourceName>A</SourceName>" +
            "<InputState>true</InputState><LprCameraName>Lpr Camera</LprCameraName></SingleReadTriggerConfiguration></SingleReadTriggers>" +
            "<ConditionalReadConfiguration><InputName>B</InputName><InputState>true</InputState></ConditionalReadConfiguration>" +
            "</ReadModeConfiguration><ReadStrategy>FreeFlow</ReadStrategy><UseApiStorage>true</UseApiStorage></UserConfiguration>";

        private readonly StringWriter m_output = new StringWriter();
        private readonly TextWriter m_console = Console.Out;
        private readonly List<Tuple<DateTime, string>> m_reads = new List<Tuple<DateTime, string>>();
        private readonly PlateReaderService m_service;

        public RunningPlateReader()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var simPath = Path.Combine(HardwareAbstractionHelper.GetFirstFixedDrive(), "SIMPATH");
            Directory.CreateDirectory(simPath);
            File.Copy(Path.Combine("SIMPATH", "simpath.json"), Path.Combine(simPath, "simpath.json"), true);
            WriteUserConfiguration("Single");
            if (File.Exists(StorePath)) File.Delete(StorePath);
            WebAppConfig.SetPortAndScheme(18180, 18543);
            Console.SetOut(TextWriter.Synchronized(m_output));

            m_service = new PlateReaderService(false, new FileSystem(), new CertificateManager());
            m_service.StartService();
            Manager = (IPlateReaderManager)typeof(PlateReaderService)
                .GetProperty("PlateReaderManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m_service);
            Manager.AsyncBestPlateChanged += plate => { lock (m_reads) m_reads.Add(Tuple.Create(DateTime.UtcNow, plate.LprRead)); };
            WaitUntil(() => StoredReads().Distinct().Count() >= 2, TimeSpan.FromSeconds(60));
        }

        public IPlateReaderManager Manager { get; }

        public string Log => m_output.ToString();

        public static string StorePath => HardwareAbstractionFactory.Current.Files.StoreAndForwardSQLitePath;

        public static SharpEvoEmulatedHalClient Hal => (SharpEvoEmulatedHalClient)HalClientFactory.Create();

        /// <summary>The texts of the reads the manager raised since the given time.</summary>
        public List<string> ReadsSince(DateTime utc)
        {
            lock (m_reads) return m_reads.Where(r => r.Item1 >= utc).Select(r => r.Item2).ToList();
        }

        public static List<string> StoredReads()
        {
            var options = new DbContextOptionsBuilder<PlatesContext>().UseSqlite("Data Source=" + StorePath).Options;
            try
            {
                // Under the xunit runner on Mono the test threads carry an ambient transaction, which SQLite refuses.
                using (new TransactionScope(TransactionScopeOption.Suppress))
                using (var context = new PlatesContext(options))
                {
                    return context.Plates.Select(p => p.PlateRead).ToList();
                }
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        /// <summary>Writes the User.config the program reads at its start and at each restart of its reader.</summary>
        public static void WriteUserConfiguration(string readingMode)
        {
            File.WriteAllText(Path.Combine("Config", "User.config"), string.Format(UserConfig, readingMode));
        }

        public static bool WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(200);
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
            }
        }
    }
}
