using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cuistot.Tests
{
    /// <summary>
    /// Instructions whose programs change the machine (boot entries, permissions, drivers, power); a
    /// shutdown pauses the execution and stops the schedule service, so these run on their own host.
    /// </summary>
    public class HostInstructionTests : IClassFixture<CuistotHost>
    {
        private readonly CuistotHost m_host;

        public HostInstructionTests(CuistotHost host)
        {
            m_host = host;
        }

        [Fact]
        public async Task BootPermissionDriverAndPowerInstructions_RunTheirPrograms()
        {
            var dir = m_host.Root;
            var recipe = $@"CreateDirectory ""drivers"" Path: ""{dir}/drivers""
CreateFile ""driver"" Path: ""{dir}/drivers/cuistot.inf""
AddBootFirmwareEntry ""boot entry"" BootLoaderPath: ""\EFI\cuistot\boot.efi"" EntryName: ""CuistotBoot"" SetFirst: ""true""
ICACLS ""grant"" Command: ""GrantRightsAdd"" Path: ""{dir}/drivers"" User: ""Users"" Permissions: ""RX"" IntegrityLevelOptions: """" IntegrityLevel: """" Traverse: ""false""
DeviceUpdate ""driver update"" DeviceId: ""PCI\VEN_2"" DriverPath: ""{dir}/drivers/cuistot.inf"" OsBitsPlatform: ""X86""
Shutdown ""power off"" Conditional: ""false"" Force: ""true"" Timeout: ""30""
";
            var callsLog = Path.Combine(CuistotHost.StandInState, "calls.log");
            // The shutdown pauses the execution (the package stays executing until the machine restarts).
            await m_host.CookAsync("host", recipe, finished: () => File.Exists(callsLog) && File.ReadAllText(callsLog).Contains("shutdown.exe /s"));

            // The paused execution stops the schedule service: the cookbook is not completed.
            await Task.Delay(1000);
            var cookbooks = JObject.Parse(await m_host.Client.GetStringAsync("api/v1/cookbooks"));
            Assert.Contains(cookbooks["cookbooks"], c => (string)c["description"] == "cookbook of host" && ((DateTimeOffset)c["completionTimeUtc"]).Year == 1);

            var calls = File.ReadAllText(callsLog);
            Assert.Contains($"icacls {dir}/drivers /grant Users:RX", calls);
            Assert.Contains($"x86_devcon.exe update {dir}/drivers/cuistot.inf PCI\\VEN_2", calls);
            Assert.Contains("shutdown.exe /s /t 30 /f", calls);
            var bootEntries = File.ReadAllText(Path.Combine(CuistotHost.StandInState, "bcd.tsv"));
            Assert.StartsWith("{", bootEntries);
            Assert.Contains("CuistotBoot\t\\EFI\\cuistot\\boot.efi", bootEntries);
        }
    }
}
