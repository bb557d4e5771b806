/*
 * Stand-in for the PoE+ switch port (an IEEE 802.3at type 2 PSE) that the unit's I210 is plugged into:
 *   mono PoeSwitch.exe <interface> [budget in watts, default 25.5]
 * On <interface> (the other end of the I210 veth) it reads the LLDP frames of the powered device and
 * answers those whose IEEE 802.3 Power via MDI TLV asks for power: it allocates the requested power up
 * to the port's budget, in an LLDP frame of its own carrying its Power via MDI TLV. As the data link
 * layer classification settles, it answers only while the device's echo of the allocation differs
 * from the allocation. Each allocation is printed.
 */
using System;
using System.Globalization;
using System.Linq;
using SharpPcap;
using SharpPcap.LibPcap;

namespace PoeSwitch
{
    internal static class Program
    {
        private const int LldpEtherType = 0x88CC;
        private const int OrganizationallySpecificTlv = 127;
        private static readonly byte[] s_ieee8023PowerViaMdi = { 0x00, 0x12, 0x0F, 0x02 };
        private static readonly byte[] s_portMac = { 0x02, 0x00, 0x00, 0x00, 0x00, 0x01 };

        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: mono PoeSwitch.exe <interface> [budget in watts]");
                return 2;
            }

            int budget = args.Length > 1 ? (int)Math.Round(double.Parse(args[1], CultureInfo.InvariantCulture) * 10) : 255;
            var port = LibPcapLiveDeviceList.New().FirstOrDefault(d => d.Name == args[0]);
            if (port == null)
            {
                Console.Error.WriteLine("no interface " + args[0]);
                return 1;
            }

            port.Open(DeviceModes.Promiscuous, 200);
            port.Filter = "ether proto 0x88cc and not ether src " + string.Join(":", s_portMac.Select(b => b.ToString("x2")));
            Console.WriteLine("PoE+ port on {0}, budget {1:0.0} W", args[0], budget / 10.0);
            while (true)
            {
                if (port.GetNextPacket(out PacketCapture capture) != GetPacketStatus.PacketRead)
                {
                    continue;
                }

                byte[] frame = capture.GetPacket().Data;
                byte[] power = FindPowerViaMdi(frame);
                // A device's TLV (port class bit 0 clear); a PSE's is not for this port.
                if (power == null || (power[0] & 0x01) != 0)
                {
                    continue;
                }

                int requested = power[4] << 8 | power[5];
                int echoed = power[6] << 8 | power[7];
                int allocated = Math.Min(requested, budget);
                if (echoed == allocated)
                {
                    continue;
                }

                port.SendPacket(PseFrame(requested, allocated));
                Console.WriteLine("{0}: requested {1:0.0} W, allocated {2:0.0} W", string.Join(":", frame.Skip(6).Take(6).Select(b => b.ToString("x2"))),
                    requested / 10.0, allocated / 10.0);
            }
        }

        /// <summary>The 8 information bytes of the frame's Power via MDI TLV, or null.</summary>
        private static byte[] FindPowerViaMdi(byte[] frame)
        {
            if (frame.Length < 14 || (frame[12] << 8 | frame[13]) != LldpEtherType)
            {
                return null;
            }

            for (int i = 14; i + 2 <= frame.Length;)
            {
                int type = frame[i] >> 1, length = (frame[i] & 1) << 8 | frame[i + 1];
                if (type == 0 || i + 2 + length > frame.Length)
                {
                    return null;
                }
                if (type == OrganizationallySpecificTlv && length == 12 && frame.Skip(i + 2).Take(4).SequenceEqual(s_ieee8023PowerViaMdi))
                {
                    return frame.Skip(i + 6).Take(8).ToArray();
                }
                i += 2 + length;
            }
            return null;
        }

        private static byte[] PseFrame(int requested, int allocated)
        {
            return new byte[] { 0x01, 0x80, 0xC2, 0x00, 0x00, 0x0E }.Concat(s_portMac).Concat(new byte[] { 0x88, 0xCC })
                .Concat(new byte[] { 0x02, 0x07, 0x04 }).Concat(s_portMac)              // chassis ID: MAC
                .Concat(new byte[] { 0x04, 0x07, 0x03 }).Concat(s_portMac)              // port ID: MAC
                .Concat(new byte[] { 0x06, 0x02, 0x00, 0x78 })                          // TTL 120 s
                .Concat(new byte[] { 0xFE, 0x0C }).Concat(s_ieee8023PowerViaMdi)        // IEEE 802.3 Power via MDI:
                .Concat(new byte[] { 0x0F, 0x01, 0x05, 0x10 })                          // PSE, signal pair, class 4, type 2 PSE, primary power
                .Concat(new byte[] { (byte)(requested >> 8), (byte)requested, (byte)(allocated >> 8), (byte)allocated })
                .Concat(new byte[] { 0x00, 0x00 })                                      // end of LLDPDU
                .ToArray();
        }
    }
}
