using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Lantedor.Sharp.Hal;
using SharpPcap;
using SharpPcap.LibPcap;
using Xunit;

namespace HalService.Tests
{
    public class PoeLldpTests
    {
        // The unit's I210 NIC is one end of a veth pair (made with iproute2, which needs root); the
        // test plays the PoE+ switch (PSE) on the other end.
        private const string SwitchPort = "halpse0";
        private static readonly byte[] s_ieee8023PowerViaMdi = { 0x00, 0x12, 0x0F, 0x02 };

        [Fact]
        public void TheLldpAgentGetsPoePlusFromTheSwitch()
        {
            Process.Start("ip", "link delete I210").WaitForExit();   // left by a run that was killed
            Ip("link add I210 type veth peer name " + SwitchPort);
            var manager = new PoeManager();
            LibPcapLiveDevice port = null;
            try
            {
                Ip("link set " + SwitchPort + " up");
                Ip("link set I210 up");
                var stopwatch = Stopwatch.StartNew();
                while (File.ReadAllText("/sys/class/net/I210/operstate").Trim() != "up" && stopwatch.ElapsedMilliseconds < 5000)
                {
                    System.Threading.Thread.Sleep(100);
                }
                port = LibPcapLiveDeviceList.New().First(d => d.Name == SwitchPort);
                port.Open(DeviceModes.Promiscuous, 200);
                port.Filter = "ether proto 0x88cc";

                Assert.True(manager.StartPoeClient());
                // The agent speaks first (every second until a PSE answers).
                Assert.NotNull(NextPowerViaMdi(port));

                // The switch grants 25.5 W (in 0.1 W) in its Power via MDI TLV.
                port.SendPacket(PseFrame(255));
                Assert.True(manager.GetPoeInfo(out bool classification, out bool poePlus));
                Assert.True(classification);
                Assert.True(poePlus);

                // The agent answers with its request and the power it was allocated.
                byte[] reply;
                do
                {
                    reply = NextPowerViaMdi(port);
                    Assert.NotNull(reply);
                }
                while (reply[7] != 255);
                Assert.Equal(255, reply[4] << 8 | reply[5]);
            }
            finally
            {
                manager.Dispose();
                port?.Close();
                Process.Start("ip", "link delete I210").WaitForExit();
            }
        }

        private static void Ip(string arguments)
        {
            using (var ip = Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                var error = ip.StandardError.ReadToEnd();
                ip.WaitForExit();
                Assert.True(ip.ExitCode == 0, "ip " + arguments + " (needs root): " + error);
            }
        }

        /// <summary>The 8 information bytes of the next Power via MDI TLV the agent sends (null after 40 s: past its 30 s period,
        /// which it falls back to when it was not ready within its initial timeout).</summary>
        private static byte[] NextPowerViaMdi(LibPcapLiveDevice port)
        {
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < 40000)
            {
                if (port.GetNextPacket(out PacketCapture capture) != GetPacketStatus.PacketRead)
                {
                    continue;
                }
                byte[] frame = capture.GetPacket().Data;
                for (int i = 14; i + 4 + 8 <= frame.Length; i++)
                {
                    if (frame.Skip(i).Take(4).SequenceEqual(s_ieee8023PowerViaMdi))
                    {
                        return frame.Skip(i + 4).Take(8).ToArray();
                    }
                }
            }
            return null;
        }

        private static byte[] PseFrame(int allocatedPower)
        {
            byte[] mac = { 0x02, 0x00, 0x00, 0x00, 0x00, 0x01 };
            return new byte[] { 0x01, 0x80, 0xC2, 0x00, 0x00, 0x0E }.Concat(mac).Concat(new byte[] { 0x88, 0xCC })
                .Concat(new byte[] { 0x02, 0x07, 0x04 }).Concat(mac)              // chassis ID: MAC
                .Concat(new byte[] { 0x04, 0x07, 0x03 }).Concat(mac)              // port ID: MAC
                .Concat(new byte[] { 0x06, 0x02, 0x00, 0x78 })                    // TTL 120 s
                .Concat(new byte[] { 0xFE, 0x0C }).Concat(s_ieee8023PowerViaMdi)  // IEEE 802.3 Power via MDI
                .Concat(new byte[] { 0x0F, 0x01, 0x05, 0x10, 0x00, 0xFF, (byte)(allocatedPower >> 8), (byte)allocatedPower }) // PSE, class 4, type 2, requested / allocated
                .Concat(new byte[] { 0x00, 0x00 })                                // end of LLDPDU
                .ToArray();
        }
    }
}
