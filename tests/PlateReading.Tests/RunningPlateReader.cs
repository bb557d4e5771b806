using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Transactions;
using Microsoft.EntityFrameworkCore;
using PlateReaderTesting;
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
    public sealed class RunningPlateReader : PlateReaderProgram
    {
        private const string UserConfig =
            "<UserConfiguration><CurrentExtension>3c7d2f0a-5b1e-4e8a-9f61-0a2d4c6b8e07</CurrentExtension>" +
            "<ExposureSettings><ExposureMode>Default</ExposureMode></ExposureSettings>" +
            "<ReadModeConfiguration><ReadingMode>{0}</ReadingMode>" +
            "<SingleReadTriggers><SingleReadTriggerConfiguration><SourceType>Input</SourceType><SourceName>A</SourceName>" +
            "<InputState>true</InputState><LprCameraName>Lpr Camera</LprCameraName></SingleReadTriggerConfiguration></SingleReadTriggers>" +
            "<ConditionalReadConfiguration><InputName>B</InputName><InputState>true</InputState></ConditionalReadConfiguration>" +
            "</ReadModeConfiguration><ReadStrategy>FreeFlow</ReadStrategy><UseApiStorage>true</UseApiStorage></UserConfiguration>";

        private readonly List<Tuple<DateTime, string>> m_reads = new List<Tuple<DateTime, string>>();

        public RunningPlateReader()
        {
            Environment.CurrentDirectory = Bin;
            WriteUserConfiguration("Single");
            if (File.Exists(StorePath)) File.Delete(StorePath);
            Start(18180, 18543);
            Manager.AsyncBestPlateChanged += plate => { lock (m_reads) m_reads.Add(Tuple.Create(DateTime.UtcNow, plate.LprRead)); };
            WaitUntil(() => StoredReads().Distinct().Count() >= 2);
        }

        public static string StorePath => HardwareAbstractionFactory.Current.Files.StoreAndForwardSQLitePath;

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
    }
}
