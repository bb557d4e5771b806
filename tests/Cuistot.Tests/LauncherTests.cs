using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Cuistot.Tests
{
    public class LauncherTests
    {
        [Fact]
        public async Task RegisterAndRemove_ReachTheServiceManager_AndAreLoggedToFileAndUdp()
        {
            _ = CuistotHost.StandInState; // sets the UDP log port
            var table = Path.Combine(AppContext.BaseDirectory, "service-table.json");

            QualaZo.Tools.Cuistot.Program.Main(new[] { "-i" });
            Assert.Contains("\"LantedorCuistot\"", File.ReadAllText(table));
            QualaZo.Tools.Cuistot.Program.Main(new[] { "-u" });
            Assert.DoesNotContain("\"LantedorCuistot\"", File.ReadAllText(table));

            var received = new List<string>();
            while (received.Count < 2)
            {
                var receive = CuistotHost.LogListener.ReceiveAsync();
                Assert.True(await Task.WhenAny(receive, Task.Delay(5000)) == receive, "no UDP log entry");
                received.Add(Encoding.UTF8.GetString(receive.Result.Buffer));
            }

            Assert.Contains(received, e => e.Contains("is now registered") && e.Contains("\"Source\":\"Cuistot\""));
            Assert.Contains(received, e => e.Contains("is now deregistered"));
            Assert.Contains("is now deregistered", File.ReadAllText(Path.GetFullPath(Path.Combine("logs", "Cuistot.log"))));
        }
    }
}
