using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.Sharp.Hal;
using Lantedor.Sharp.Hal.Io;
using Xunit;

namespace Hal.Tests
{
    public class ClientTests
    {
        // The HAL service's side of the "SharpService" pipe: one line in, one line out.
        private static Task<List<string>> Serve(Dictionary<string, string> replies)
        {
            var server = new NamedPipeServerStream("SharpService", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            return Task.Run(() =>
            {
                var received = new List<string>();
                using (server)
                {
                    server.WaitForConnection();
                    var reader = new StreamReader(server);
                    var writer = new StreamWriter(server) { AutoFlush = true };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        received.Add(line);
                        writer.WriteLine(replies.TryGetValue(line, out var reply) ? reply : "Error: Unknown command " + line);
                    }
                }
                return received;
            });
        }

        [Fact]
        public void TheClientSendsEachCommandAndReadsItsReply()
        {
            var served = Serve(new Dictionary<string, string>
            {
                { "GetAuxInputStates()", "True|False" },
                { "GetRelays()", "False|True" },
                { "HoldReboot(tester,30)", "" },
                { "CancelHoldReboot(tester)", "" },
                { "GetLedStatus()", "LiveReady" },
            });

            using (var client = new Client())
            {
                client.Connect(5000);
                Assert.Equal(new[] { true, false }, client.GetAuxInputStates());
                client.HoldReboot("tester", 30);
                client.CancelHoldReboot("tester");
                Assert.Equal(CommandManager.LedDisplay.LiveReady, client.GetLedStatus());
                var error = Assert.Throws<Client.BadReplyException>(() => client.GetEnableWatchdog());
                Assert.Contains("Unknown command GetEnableWatchdog", error.Message);
            }

            Assert.True(served.Wait(5000));
            Assert.Equal(new[] { "GetAuxInputStates()", "GetRelays()", "GetAuxInputStates()", "HoldReboot(tester,30)", "CancelHoldReboot(tester)", "GetLedStatus()", "GetEnableWatchdog()" },
                         served.Result);
        }

        [Fact]
        public void UnderACommaCultureTheFrameRateGoesWithADot()
        {
            var served = Serve(new Dictionary<string, string>
            {
                { "GetAuxInputStates()", "True|False" },
                { "GetRelays()", "False|True" },
                { "GetFrameRate()", "2.500000E+001" },
                { "SetFrameRate(3.000000E+001)", "3.000000E+001" },
            });

            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var client = new Client())
                {
                    client.Connect(5000);
                    Assert.Equal(25.0, client.GetFrameRate());
                    Assert.Equal(30.0, client.SetFrameRate(30.0));
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            Assert.True(served.Wait(5000));
        }
    }
}
