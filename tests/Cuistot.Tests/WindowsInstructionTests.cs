using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Cuistot.Tests
{
    public class WindowsInstructionTests : IClassFixture<CuistotHost>
    {
        private readonly CuistotHost m_host;

        public WindowsInstructionTests(CuistotHost host)
        {
            m_host = host;
        }

        [Fact]
        public async Task RegistryInstructions_ChangeTheRegistry()
        {
            var recipe = @"CreateRegistrySubKey ""create"" Hive: ""LocalMachine"" SubKey: ""SOFTWARE\CuistotTest\Created""
SetRegistryValue ""set"" Hive: ""LocalMachine"" SubKey: ""SOFTWARE\CuistotTest"" Name: ""Version"" Value: ""1.2.3"" ValueKind: ""String""
SetRegistryValue ""set another"" Hive: ""LocalMachine"" SubKey: ""SOFTWARE\CuistotTest"" Name: ""Gone"" Value: ""x"" ValueKind: ""String""
DeleteRegistryKey ""delete"" Hive: ""LocalMachine"" SubKey: ""SOFTWARE\CuistotTest"" Name: ""Gone""
SetNtfsTimestamp ""no last access time"" Enabled: ""false""
";
            var package = await m_host.CookAsync("registry", recipe);

            Assert.True(6 /* Succeeded */ == (int)package["status"], package.ToString());
            var registry = File.ReadAllText(Path.Combine(CuistotHost.StandInState, "registry.json"));
            Assert.Contains("LocalMachine\\\\SOFTWARE\\\\CuistotTest\\\\Created", registry);
            Assert.Contains("\"1.2.3\"", registry);
            Assert.DoesNotContain("Gone", registry);
            Assert.Contains("NtfsDisableLastAccessUpdate", registry);
        }

        [Fact]
        public async Task ServiceInstructions_DriveTheServiceTable()
        {
            var dir = m_host.Root;
            var recipe = $@"var $state = """"
var $installed = """"
InstallService ""install a dependency"" Name: ""CuistotTestDep"" Path: ""/usr/bin/true"" StartMode: ""Manual"" DisplayName: ""Cuistot dependency""
InstallService ""install"" Name: ""CuistotTestSvc"" Path: ""/usr/bin/true"" StartMode: ""Automatic"" DisplayName: ""Cuistot test""
SetServiceStartMode ""manual start"" Name: ""CuistotTestSvc"" StartMode: ""Manual""
SetServiceDescription ""describe"" Name: ""CuistotTestSvc"" NewDescription: ""made by a test""
SetServiceDisplayName ""rename"" Name: ""CuistotTestSvc"" NewDisplayName: ""Cuistot test service""
SetServiceDependencies ""depend"" Name: ""CuistotTestSvc"" Dependencies: ""CuistotTestDep""
SetServiceFailureModes ""on failure"" Name: ""CuistotTestSvc"" Reset: ""60"" Command: """" Actions: ""restart/5000""
SetServiceStatus ""start"" Name: ""CuistotTestSvc"" WantRunning: ""true"" ServiceTimeoutSeconds: ""5""
WaitForServiceStatus ""wait"" Name: ""CuistotTestSvc"" ExpectedState: ""Running"" Timeout: ""5""
GetServiceState ""state"" Name: ""CuistotTestSvc"" Output: $state
WriteFile ""keep the state"" Path: ""{dir}/service-state.txt"" Content: $state
UninstallService ""uninstall"" Name: ""CuistotTestDep""
IsServiceInstalled ""installed?"" Name: ""CuistotTestDep"" Output: $installed
WriteFile ""keep installed"" Path: ""{dir}/service-installed.txt"" Content: $installed
";
            var package = await m_host.CookAsync("services", recipe);

            Assert.True(6 /* Succeeded */ == (int)package["status"], package.ToString());
            Assert.Equal("4" /* ServiceState.Running */, File.ReadAllText(Path.Combine(dir, "service-state.txt")));
            Assert.Equal("False", File.ReadAllText(Path.Combine(dir, "service-installed.txt")), ignoreCase: true);
            var calls = File.ReadAllText(Path.Combine(CuistotHost.StandInState, "calls.log"));
            Assert.Contains("sc.exe config CuistotTestSvc depend= CuistotTestDep", calls);
            Assert.Contains("sc.exe config CuistotTestSvc DisplayName= Cuistot test service", calls);
            Assert.Contains("sc.exe FAILURE CuistotTestSvc reset= 60 actions= restart/5000", calls);
            // The service's key, written by the create and changed by the start mode; the uninstalled one's key is gone.
            var registry = File.ReadAllText(Path.Combine(CuistotHost.StandInState, "registry.json"));
            Assert.Matches("CuistotTestSvc[^}]*\"Start\": \\[\\s*\"DWord\",\\s*\"3\"" /* StartMode.Manual */, registry);
            Assert.DoesNotContain("CuistotTestDep", registry);
        }

        [Fact]
        public async Task ProcessDeviceAndSystemInstructions_RunThroughTheirPrograms()
        {
            var dir = m_host.Root;
            var sleeper = Path.Combine(dir, "cuistotsleeper");
            // A link, not a copy: a copy still open for writing when another test's host starts a program cannot be run.
            File.CreateSymbolicLink(sleeper, "/bin/sleep");
            using var sleeping = System.Diagnostics.Process.Start(sleeper, "300");
            // A firewall rule and a scheduled task of this machine, as the stand-ins keep them; a directory to rename.
            var state = CuistotHost.StandInState;
            Directory.CreateDirectory(state);
            File.WriteAllText(Path.Combine(state, "firewall.tsv"), "Cuistot test rule\tyes\n");
            File.WriteAllText(Path.Combine(state, "tasks.tsv"), "\\CuistotTestTask\tTrue\n");
            Directory.CreateDirectory(Path.Combine(dir, "old"));

            var recipe = $@"var $name = """"
var $startsWith = """"
var $newer = """"
ExecuteProcess ""run"" Program: ""/usr/bin/touch"" Arguments: ""{dir}/executed.txt"" ExitCodes: ""0""
KillProcess ""kill"" ImageName: ""cuistotsleeper.exe""
SetComputerName ""rename"" NewName: ""cuistot-renamed""
GetComputerName ""name"" Output: $name
CompareInput ""compare"" Input: ""abcdef"" Comparing: ""abc"" Type: ""StartsWith"" Output: $startsWith
VerifyVersion ""version"" Input: ""1.2.3"" ComparedTo: ""1.0.0"" Type: ""HigherThan"" Output: $newer
CompareInput ""compare by keyword"" Input: ""abcdef"" NotEndsWith: ""abc"" Output: $startsWith
VerifyVersion ""between"" Input: ""1.2.3"" LowerBound: ""1.0.0"" HigherBound: ""1.2.3"" Between: ""Higher"" Output: $newer
Section ""both true"" IfAll $startsWith $newer {{
    WriteFile ""keep the comparisons"" Path: ""{dir}/compared.txt"" Content: ""true""
}}
WriteFile ""keep"" Path: ""{dir}/misc.txt"" Content: $name
DeviceRescan ""rescan"" OsBitsPlatform: ""X64""
DeviceChangeState ""disable"" DeviceId: ""PCI\VEN_1"" Enabled: ""false"" OsBitsPlatform: ""X64""
TakeOwnership ""own"" Path: ""{dir}""
SetWriteCache ""no write cache"" DrivePath: ""\\.\C:"" Enabled: ""false""
EnableFirewallRule ""rule off"" Name: ""Cuistot test rule"" Enabled: ""false""
MountExt2 ""mount"" DriveIndex: ""1"" PartitionIndex: ""2"" MountLetter: ""F""
DisableScheduledTask ""task off"" TaskName: ""CuistotTestTask""
RenameDirectory ""rename dir"" Path: ""{dir}/old"" NewPath: ""{dir}/New""
";
            var package = await m_host.CookAsync("misc", recipe);

            Assert.True(6 /* Succeeded */ == (int)package["status"], package.ToString());
            Assert.True(File.Exists(Path.Combine(dir, "executed.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "compared.txt")));
            // The new computer name is pending until the restart (the running name stays).
            Assert.Equal(System.Environment.MachineName, File.ReadAllText(Path.Combine(dir, "misc.txt")));
            Assert.Equal("cuistot-renamed\n", File.ReadAllText(Path.Combine(state, "computername.txt")));
            Assert.Contains("WriteCacheEnabled=0", File.ReadAllText(Path.Combine(state, "diskcache-C.txt")));
            Assert.Equal("Cuistot test rule\tno\n", File.ReadAllText(Path.Combine(state, "firewall.tsv")));
            Assert.Equal("F:\t1\t2\n", File.ReadAllText(Path.Combine(state, "mounts.tsv")));
            Assert.Equal("\\CuistotTestTask\tFalse\n", File.ReadAllText(Path.Combine(state, "tasks.tsv")));
            Assert.True(Directory.Exists(Path.Combine(dir, "New")));
            Assert.True(sleeping.WaitForExit(5000));
            var calls = File.ReadAllText(Path.Combine(CuistotHost.StandInState, "calls.log"));
            Assert.Contains("x64_devcon.exe rescan", calls);
            Assert.Contains("x64_devcon.exe disable PCI\\VEN_1", calls);
            Assert.Contains("takeown", calls);
        }

        [Fact]
        public async Task SharpInstructions_TalkToTheHalServiceOverItsPipe()
        {
            using var stop = new System.Threading.CancellationTokenSource();
            var hal = Cuistot.SharpHalStandIn.SharpHalServer.RunAsync(stop.Token);

            var package = await m_host.CookAsync("sharp", @"WaitForHalReady ""hal up"" Timeout: ""10""
SetWatchdogState ""watchdog on"" State: ""true""
SetUpdateLedState ""led flashing"" State: ""true""
SetHealthMonitorState ""monitor reports only"" State: ""false""
");
            stop.Cancel();
            await hal;

            Assert.True(6 /* Succeeded */ == (int)package["status"], package.ToString());
            var state = File.ReadAllText(Path.Combine(CuistotHost.StandInState, "hal-state.txt"));
            Assert.Contains("EnableWatchdog=True", state);
            Assert.Contains("StatusLedUpdateMode=True", state);
            Assert.Contains("EnableHealthMonitor=False", state);
        }
    }
}
