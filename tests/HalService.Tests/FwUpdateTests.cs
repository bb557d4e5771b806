using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace HalService.Tests
{
    public class FwUpdateTests
    {
        private static readonly DirectoryInfo s_testDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        private static readonly string s_repo = s_testDir.Parent.Parent.Parent.Parent.Parent.FullName;

        private static int Run(string dir, string arguments)
        {
            var start = new ProcessStartInfo("mono", "FWUPDATE.EXE " + arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = dir,
                RedirectStandardOutput = true
            };
            // No service of this machine is touched: the service manager's stand-in looks in an empty folder.
            start.EnvironmentVariables["LANTEDOR_SERVICES"] = Path.Combine(dir, "services");
            using (var process = Process.Start(start))
            {
                process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void FwUpdateRegeneratesTheManifestReportsTheBundleAndRefusesThisPlatform()
        {
            var dir = Path.Combine(Path.GetTempPath(), "fwupdate-test-" + Guid.NewGuid().ToString("N"));
            var updaterDir = Path.Combine(s_repo, "025_LantedorSharpFirmware", "bin", s_testDir.Parent.Name, "net48");
            try
            {
                foreach (var file in Directory.GetFiles(updaterDir, "*", SearchOption.AllDirectories).Concat(Directory.GetFiles(Path.Combine(s_testDir.FullName, "FwBundle"), "*", SearchOption.AllDirectories)))
                {
                    var root = file.StartsWith(updaterDir) ? updaterDir : Path.Combine(s_testDir.FullName, "FwBundle");
                    var target = Path.Combine(dir, file.Substring(root.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                }
                File.Copy(Path.Combine(dir, "Sharp.Hal.Server.exe"), Path.Combine(dir, "Files", "Sharp.Hal.Server.exe"));
                Directory.CreateDirectory(Path.Combine(dir, "services"));

                Assert.Equal(0, Run(dir, "/REGEN /NOFILELOG"));
                string sha1;
                using (var hash = SHA1.Create())
                {
                    sha1 = string.Concat(hash.ComputeHash(File.ReadAllBytes(Path.Combine(dir, "Files", "Cmu", "SharpV_CMU.bin"))).Select(b => b.ToString("x2")));
                }
                Assert.Contains(sha1, File.ReadAllText(Path.Combine(dir, "Manifest.xml")));

                Assert.Equal(0, Run(dir, "/R /NOFILELOG"));
                var versions = File.ReadAllLines(Path.Combine(dir, "Versions.txt"));
                Assert.Contains("Lantedor SharpV - CMU|Cmu/SharpV_CMU.bin|3.4.420.0|True", versions);
                Assert.Contains("Lantedor SharpV - FPGA|Fpga/EvoFpga.bin|3.8.0|True", versions);

                // The updater's own file version is not 12.x: it refuses the platform and says so to the Deployer.
                var status = Path.Combine(dir, "FwUpdate.status");
                Assert.Equal(1, Run(dir, "/M /noreboot /S:" + status + " /NOFILELOG"));
                Assert.Equal("FAIL", File.ReadAllText(status));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
