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

        /// <summary>Runs FWUPDATE in <paramref name="dir"/> on the given processors (taskset: Mono's processor count
        /// follows the affinity) and returns its exit code and output.</summary>
        private static int Run(string dir, string arguments, string cpus, out string output)
        {
            var start = new ProcessStartInfo("taskset", "-c " + cpus + " mono FWUPDATE.EXE " + arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = dir,
                RedirectStandardOutput = true
            };
            // No service of this machine is touched: the service manager's stand-in looks in an empty folder,
            // and the reboot asked for after the FPGA flash goes to the shutdown stand-in, which records it.
            start.EnvironmentVariables["LANTEDOR_SERVICES"] = Path.Combine(dir, "services");
            start.EnvironmentVariables["PATH"] = Path.Combine(s_repo, "stubs", "HalTools") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            start.EnvironmentVariables["WINDOWS_TOOLS_LOG"] = Path.Combine(dir, "windows-tools.log");
            using (var process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000));
                return process.ExitCode;
            }
        }

        private static int Run(string dir, string arguments) => Run(dir, arguments, "0", out _);

        [Fact]
        public void FwUpdateRegeneratesTheManifestReportsTheBundleAndFlashesItOnFourProcessors()
        {
            var dir = Path.Combine(Path.GetTempPath(), "fwupdate-test-" + Guid.NewGuid().ToString("N"));
            var updaterDir = Path.Combine(s_repo, "FWUPDATE", "bin", s_testDir.Parent.Name, "net48");
            try
            {
                foreach (var file in Directory.GetFiles(updaterDir, "*", SearchOption.AllDirectories).Concat(Directory.GetFiles(Path.Combine(s_testDir.FullName, "FwBundle"), "*", SearchOption.AllDirectories)))
                {
                    var root = file.StartsWith(updaterDir) ? updaterDir : Path.Combine(s_testDir.FullName, "FwBundle");
                    var target = Path.Combine(dir, file.Substring(root.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                }
                File.Copy(Path.Combine(dir, "Sharp.Hal.Server.exe"), Path.Combine(dir, "Files", "Sharp.Hal.Server.exe"), true);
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
                Assert.Contains("Lantedor SharpV - CMU|Cmu/SharpV_CMU.bin|1.8.2500.0|True", versions);
                Assert.Contains("Lantedor SharpV - FPGA|Fpga/EvoFpga.bin|1.8.2510|True", versions);

                // An unknown updater name is refused, also after a known one.
                Assert.Equal(1, Run(dir, "/J:CmuUpdater /J:NoSuchUpdater /R /NOFILELOG"));

                // On one processor the platform check refuses, and says so to the Deployer.
                var status = Path.Combine(dir, "FwUpdate.status");
                Assert.Equal(1, Run(dir, "/M /noreboot /S:" + status + " /NOFILELOG"));
                Assert.Equal("FAIL", File.ReadAllText(status));

                // taskset only narrows the processors: a machine with fewer than four can't pass the platform check.
                if (Environment.ProcessorCount < 4) return;
                // On four (and file version 12), the bundle's images go to the stand-in boards: the MCUs through their
                // bootloader, which then run the flashed versions, the FPGA image to the NOR flash; the FPGA asks for the
                // reboot, which is recorded.
                Assert.Equal(0, Run(dir, "/M /S:" + status + " /NOFILELOG", "0-3", out string output));
                Assert.Equal("OK", File.ReadAllText(status));
                Assert.Contains("CmuUpdater: InstalledVersion = 1.8.2500.0", output);
                Assert.Contains("PmuUpdater: InstalledVersion = 1.8.77.0", output);
                var image = File.ReadAllBytes(Path.Combine(dir, "Files", "Fpga", "EvoFpga.bin"));
                using (var flash = File.OpenRead(Path.Combine(dir, "FpgaFlash.bin")))
                {
                    var flashed = new byte[image.Length];
                    Assert.Equal(image.Length, flash.Read(flashed, 0, image.Length));
                    Assert.Equal(image, flashed);
                }
                Assert.Contains("shutdown /s /t 0", File.ReadAllText(Path.Combine(dir, "windows-tools.log")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
