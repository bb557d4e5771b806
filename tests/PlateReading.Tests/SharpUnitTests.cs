using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using PlateReaderTesting;
using Xunit;

namespace PlateReading.Tests
{
    /// <summary>
    /// The unit's own path, started as the README starts it: the HAL service (Sharp.Hal.Server) and then the plate reader (this
    /// test's bin folder) in namespaces of their own whose host name starts with SHARP (as root), the I210 veth up, the
    /// QuaneVik camera channels fed with the shipped simulation images (QUANEVIK_FRAMES), the board's inputs in a
    /// file (CMU_INPUTS_FILE); Single mode with a read triggered by input A going on.
    /// </summary>
    public class SharpUnitTests
    {
        // tests/PlateReading.Tests/bin/<Configuration>/net48
        private static readonly DirectoryInfo s_bin = new DirectoryInfo(PlateReaderProgram.Bin);
        private static readonly string s_repo = s_bin.Parent.Parent.Parent.Parent.Parent.FullName;

        [Fact]
        public void TheRealHalAndQuaneVikCamerasReadPlatesAndAnInputTriggersARead()
        {
            var work = Path.Combine(Path.GetTempPath(), "SharpUnit" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            var inputs = Path.Combine(work, "inputs");
            File.WriteAllText(inputs, "0 0");
            var log = Path.Combine(work, "PlateReader.log");
            var userConfig = Path.Combine(s_bin.FullName, "Config", "User.config");
            var shippedUserConfig = File.ReadAllText(userConfig);
            Environment.CurrentDirectory = s_bin.FullName;
            RunningPlateReader.WriteUserConfiguration("Single");
            // The LPR stand-in finds the images through <first fixed drive>/SIMPATH/simpath.json, which names this bin's SIMPATH.
            Directory.CreateDirectory("/SIMPATH");
            File.Copy(Path.Combine(s_bin.FullName, "SIMPATH", "simpath.json"), "/SIMPATH/simpath.json", true);

            var hal = Path.Combine(s_repo, "Sharp.Hal.Server", "bin", s_bin.Parent.Name, "net48");
            var script =
                "hostname SHARP-TEST && ip link set lo up && ip link add I210 type veth peer name halpse0 && ip link set halpse0 up && ip link set I210 up && " +
                $"export CMU_INPUTS_FILE='{inputs}' && (cd '{hal}' && PATH='{s_repo}/stubs/HalTools':$PATH mono-service --no-daemon -l:'{work}/hal.lock' -m:SharpHal Sharp.Hal.Server.exe > '{work}/hal.log' 2>&1 &) && " +
                $"cd '{s_bin.FullName}' && QUANEVIK_FRAMES='{s_bin.FullName}/SIMPATH/LPR' exec mono-service --no-daemon -d:'{s_bin.FullName}' -l:'{work}/pr.lock' Sharp.PlateReader.exe > '{log}' 2>&1";
            // Own UTS, network and process namespaces: the unit's host name, its ports and I210; everything ends with the unshare.
            var start = new ProcessStartInfo("unshare", "--uts --net --pid --mount --mount-proc --fork --kill-child sh -c \"" + script + "\"")
            {
                UseShellExecute = false
            };
            using (var unit = Process.Start(start))
            {
                Func<string> programLog = () => File.Exists(log) ? File.ReadAllText(log) : "";
                try
                {
                    Assert.True(PlateReaderProgram.WaitUntil(() => programLog().Contains("Read ABC123 at") || programLog().Contains("Read XYZ789 at"), 180), programLog());
                    var started = programLog();
                    Assert.Contains("Sharp HAL client channel connected", started);
                    Assert.DoesNotContain("SIMULATED", started);
                    Assert.Contains("QuaneVikLpr camera 'Lpr Camera'", started);

                    File.WriteAllText(inputs, "1 0");
                    const string trigger = "Trigger single read on camera Lpr Camera";
                    Assert.True(PlateReaderProgram.WaitUntil(() =>
                    {
                        var text = programLog();
                        var at = text.IndexOf(trigger, StringComparison.Ordinal);
                        return at >= 0 && Regex.IsMatch(text.Substring(at), " Read (ABC123|XYZ789) at ");
                    }, 60), programLog());
                }
                finally
                {
                    unit.Kill();
                    unit.WaitForExit(30000);
                    File.WriteAllText(userConfig, shippedUserConfig);
                    Directory.Delete(work, true);
                }
            }
        }
    }
}
