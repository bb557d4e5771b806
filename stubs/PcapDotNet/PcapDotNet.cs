/*
 * Replacement for the PcapDotNet API (LivePacketDevice, PacketCommunicator, Packet, PacketBuilder,
 * EthernetLayer, PayloadLayer, MacAddress) as the PoE+ LLDP agent uses it, written on SharpPcap
 * (capture, BPF filter, send) and PacketDotNet (Ethernet frames). A device's description is the
 * pcap description, or its name where the platform gives none (Linux).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using PcapDotNet.Packets;
using SharpPcap;
using SharpPcap.LibPcap;

namespace PcapDotNet.Core
{
    [Flags]
    public enum PacketDeviceOpenAttributes
    {
        None = 0,
        Promiscuous = 1
    }

    public delegate void HandlePacket(Packet packet);

    public sealed class LivePacketDevice
    {
        internal readonly LibPcapLiveDevice Device;

        private LivePacketDevice(LibPcapLiveDevice device)
        {
            Device = device;
        }

        public static ReadOnlyCollection<LivePacketDevice> AllLocalMachine
        {
            get { return LibPcapLiveDeviceList.New().Select(d => new LivePacketDevice(d)).ToList().AsReadOnly(); }
        }

        public string Name
        {
            get { return Device.Name; }
        }

        public string Description
        {
            get { return string.IsNullOrEmpty(Device.Description) ? Device.Name : Device.Description; }
        }

        public PacketCommunicator Open(int snapshotLength, PacketDeviceOpenAttributes attributes, int readTimeout)
        {
            Device.Open(new DeviceConfiguration
            {
                Snaplen = snapshotLength,
                Mode = (attributes & PacketDeviceOpenAttributes.Promiscuous) != 0 ? DeviceModes.Promiscuous : DeviceModes.None,
                ReadTimeout = readTimeout
            });
            return new PacketCommunicator(Device);
        }
    }

    public sealed class BerkeleyPacketFilter : IDisposable
    {
        internal readonly string Expression;

        internal BerkeleyPacketFilter(string expression)
        {
            Expression = expression;
        }

        public void Dispose()
        {
        }
    }

    public sealed class PacketCommunicator : IDisposable
    {
        private readonly LibPcapLiveDevice m_device;
        private volatile bool m_break;

        internal PacketCommunicator(LibPcapLiveDevice device)
        {
            m_device = device;
        }

        public BerkeleyPacketFilter CreateFilter(string expression)
        {
            // Compiled here so that a bad expression fails where PcapDotNet fails.
            if (!PcapDevice.CheckFilter(expression, out string error))
            {
                throw new ArgumentException(error, "expression");
            }
            return new BerkeleyPacketFilter(expression);
        }

        public void SetFilter(BerkeleyPacketFilter filter)
        {
            m_device.Filter = filter.Expression;
        }

        /// <summary>Hands each received packet to the callback until count packets (0: no limit) or Break.</summary>
        public void ReceivePackets(int count, HandlePacket callback)
        {
            m_break = false;
            int received = 0;
            while (!m_break && (count <= 0 || received < count))
            {
                GetPacketStatus status = m_device.GetNextPacket(out PacketCapture capture);
                if (status == GetPacketStatus.PacketRead)
                {
                    RawCapture raw = capture.GetPacket();
                    callback(new Packet(raw.Data, raw.Timeval.Date));
                    received++;
                }
                else if (status != GetPacketStatus.ReadTimeout)
                {
                    break;
                }
            }
        }

        public void SendPacket(Packet packet)
        {
            m_device.SendPacket(packet.Buffer);
        }

        public void Break()
        {
            m_break = true;
        }

        public void Dispose()
        {
            m_break = true;
            m_device.Close();
        }
    }
}

namespace PcapDotNet.Core.Extensions
{
    using PcapDotNet.Core;
    using PcapDotNet.Packets.Ethernet;

    public static class LivePacketDeviceExtensions
    {
        public static MacAddress GetMacAddress(this LivePacketDevice device)
        {
            PhysicalAddress address = device.Device.MacAddress ?? PhysicalAddress.None;
            return new MacAddress(string.Join(":", address.GetAddressBytes().Select(b => b.ToString("x2"))));
        }
    }
}

namespace PcapDotNet.Packets
{
    public interface ILayer
    {
        int Length { get; }
    }

    public class Packet
    {
        public Packet(byte[] buffer, DateTime timestamp)
        {
            Buffer = buffer;
            Timestamp = timestamp;
        }

        public byte[] Buffer { get; private set; }

        public DateTime Timestamp { get; private set; }

        public int Length
        {
            get { return Buffer.Length; }
        }
    }

    public class Datagram
    {
        public Datagram(byte[] buffer)
        {
            Buffer = buffer;
        }

        internal byte[] Buffer { get; private set; }
    }

    public sealed class PayloadLayer : ILayer
    {
        public Datagram Data { get; set; }

        public int Length
        {
            get { return Data == null ? 0 : Data.Buffer.Length; }
        }
    }

    public sealed class PacketBuilder
    {
        private readonly ILayer[] m_layers;

        public PacketBuilder(params ILayer[] layers)
        {
            m_layers = layers;
        }

        public Packet Build(DateTime timestamp)
        {
            var ethernet = m_layers.OfType<Ethernet.EthernetLayer>().Single();
            var payload = new List<byte>();
            foreach (var layer in m_layers.OfType<PayloadLayer>())
            {
                payload.AddRange(layer.Data.Buffer);
            }
            var frame = new PacketDotNet.EthernetPacket(
                new PhysicalAddress(ethernet.Source.GetBytes()),
                new PhysicalAddress(ethernet.Destination.GetBytes()),
                (PacketDotNet.EthernetType)(ushort)ethernet.EtherType)
            {
                PayloadData = payload.ToArray()
            };
            return new Packet(frame.Bytes, timestamp);
        }
    }
}

namespace PcapDotNet.Packets.Ethernet
{
    public enum EthernetType : ushort
    {
        None = 0,
        IpV4 = 0x0800,
        Arp = 0x0806,
        Lldp = 0x88CC
    }

    public struct MacAddress
    {
        private readonly ulong m_value;

        public MacAddress(string address)
        {
            m_value = 0;
            foreach (var part in address.Split(':', '-'))
            {
                m_value = (m_value << 8) | byte.Parse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The 48-bit address, first byte in the most significant place.</summary>
        public ulong ToValue()
        {
            return m_value;
        }

        internal byte[] GetBytes()
        {
            var bytes = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                bytes[i] = (byte)(m_value >> (8 * (5 - i)));
            }
            return bytes;
        }

        public override string ToString()
        {
            return string.Join(":", GetBytes().Select(b => b.ToString("x2")));
        }
    }

    public sealed class EthernetLayer : ILayer
    {
        public MacAddress Source { get; set; }

        public MacAddress Destination { get; set; }

        public EthernetType EtherType { get; set; }

        public int Length
        {
            get { return 14; }
        }
    }
}
