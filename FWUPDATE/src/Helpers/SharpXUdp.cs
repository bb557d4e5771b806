/*
 * Finds camera units and exchanges commands with them over one UDP socket. Each datagram is a
 * 12-byte header ("srpX", version, payload length in 4-byte words, command and sequence number,
 * all high byte first), then the payload padded to a multiple of four, then a 2-byte CRC. A caller
 * takes a sequence number from GetNextSeqNum, builds the packet with AssemblePacket and sends it
 * with UdpSendCommand. It then collects the matching replies with UdpReceiveAllReplies or
 * UdpReceiveReply, which check and unwrap each datagram before matching it against the command and
 * sequence number that were sent.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Lantedor.Sharp.Firmware.Helpers
{
    class SharpXUdp : IDisposable
    {
        // Constants
        private const ushort SharpxTypeReply = 0x1000;
        private const ushort SharpXHeaderVersion = 0x0100;
        private const int SharpXUdpPort = 51456;

        // Operations to SHARPX entry
        public const ushort SHARPX_OP_DISCOVERY = 0x02;
        public const ushort SHARPX_OP_GET_INFO = 0x03;
        public const ushort SHARPX_OP_DISCOVERY2 = 0x13;
        public const ushort SHARPX_OP_SET_FWUPDATE = 0x15;

        // Member variables
        private readonly UdpClient m_udpClient;
        /// <summary>
        /// Shared by all callers and advanced under a lock, so concurrent requests get distinct
        /// numbers.
        /// </summary>
        private ushort m_nextSeqNum;


        /*-----------------
         * Public methods *
         *-----------------*/
        public SharpXUdp()
        {
            m_udpClient = new UdpClient();
            // Receive gives up after 500 ms and throws, which lets the one-second collection loop
            // re-check its deadline when no datagrams arrive.
            m_udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 500);
            m_udpClient.EnableBroadcast = true;
            // Random.Next(65535) gives a starting value from 0 to 65534.
            m_nextSeqNum = (ushort)(new Random().Next(65535));
        }
        public void Dispose()
        {
            m_udpClient.Close();
        }
        /// <summary>
        /// Swaps the two bytes of a 16-bit value, so 0x0100 becomes 0x0001; used to turn a
        /// little-endian BitConverter read into a big-endian field.
        /// </summary>
        static private UInt16 Htons(UInt16 x)
        {
            int low = (int)x & 0x00ff;
            int high = (int)x >> 8;
            return (UInt16)((low << 8) | high);
        }
        private static byte[] ComputeHeader(int payloadLength, ushort cmd, ushort seqNum)
        {
            byte[] headerBytes = new byte[12];
            // A 5-byte payload pads to 8 bytes and is sent as a word count of 2.
            ushort quadByteWordCount = (ushort)(PaddedLength(payloadLength)/4);

            // Magic: "srpX"
            headerBytes[0] = (byte)'s';
            headerBytes[1] = (byte)'r';
            headerBytes[2] = (byte)'p';
            headerBytes[3] = (byte)'X';

            // Version
            headerBytes[4] = BitConverter.GetBytes(SharpXHeaderVersion)[1];
            headerBytes[5] = BitConverter.GetBytes(SharpXHeaderVersion)[0];

            // Length
            headerBytes[6] = BitConverter.GetBytes(quadByteWordCount)[1];
            headerBytes[7] = BitConverter.GetBytes(quadByteWordCount)[0];

            // Command
            headerBytes[8] = BitConverter.GetBytes(cmd)[1];
            headerBytes[9] = BitConverter.GetBytes(cmd)[0];

            // Sequence Number
            headerBytes[10] = BitConverter.GetBytes(seqNum)[1];
            headerBytes[11] = BitConverter.GetBytes(seqNum)[0];

            // Payload is separate
            return headerBytes;
        }
        private static int PaddedLength(int payloadLength)
        {
            int offset = payloadLength % 4;
            if (offset != 0)
            {
                offset = 4 - offset;
            }
            return payloadLength + offset;
        }
        /// <summary>
        /// Throws on any malformed header. The length check needs the datagram to be exactly header
        /// plus padded payload plus CRC: a word count of 2 requires 12 + 8 + 2 = 22 bytes.
        /// </summary>
        private static void CheckHeader(byte[] packetBytes, out UInt16 cmd, out UInt16 seqnum)
        {
            // Sanity check
            if (packetBytes.Length < 12)
            {
                throw new Exception("Header too short");
            }

            // Extract pertinent fields
            ushort version = Htons(BitConverter.ToUInt16(packetBytes, 4));
            ushort payloadSize = Htons(BitConverter.ToUInt16(packetBytes, 6));
            cmd = Htons(BitConverter.ToUInt16(packetBytes, 8));
            seqnum = Htons(BitConverter.ToUInt16(packetBytes, 10));

            // Check pertinent fields
            if ((packetBytes[0] != 's') ||
                (packetBytes[1] != 'r') ||
                (packetBytes[2] != 'p') ||
                (packetBytes[3] != 'X'))
            {
                throw new Exception("Bad magic");
            }
            if (version != SharpXHeaderVersion)
            {
                throw new Exception("Bad version");
            }
            if (packetBytes.Length != 12 + payloadSize * 4 + 2)
            {
                throw new Exception("Bad length");
            }
        }
        /// <summary>
        /// The CRC covers everything except the last two bytes. It is compared in the same swapped
        /// order that AssemblePacket writes it.
        /// </summary>
        private static void CheckCrc(byte[] packetBytes)
        {
            int headerPlusPayloadLength = packetBytes.Length - 2;
            Crc16 crc16 = new Crc16();
            byte[] computedCrc = crc16.ComputeChecksumBytes(packetBytes,
                headerPlusPayloadLength);
            if ((computedCrc[0] != packetBytes[headerPlusPayloadLength+1]) ||
                (computedCrc[1] != packetBytes[headerPlusPayloadLength]))
            {
                throw new Exception("Bad CRC");
            }
        }
        /// <summary>
        /// The buffer is sized to the padded length, so the padding bytes stay zero and count
        /// toward the CRC.
        /// </summary>
        public static byte[] AssemblePacket(byte[] payloadBytes, ushort cmd, ushort seqNum)
        {
            byte[] headerBytes = ComputeHeader(payloadBytes.Length, cmd, seqNum);
            int headerLength = headerBytes.Length;
            int payloadLength = headerLength + PaddedLength(payloadBytes.Length);

            // Make room for CRC
            byte[] packetBytes = new byte[payloadLength+2];

            // Put header and payload in packet
            Array.Copy(headerBytes, 0, packetBytes, 0, headerLength);
            Array.Copy(payloadBytes, 0, packetBytes, headerLength, payloadBytes.Length);

            // Calculate CRC and append it
            Crc16 crc16 = new Crc16();
            byte[] crcBytes = crc16.ComputeChecksumBytes(packetBytes, payloadLength);
            // The CRC array is stored in reverse, element 1 first, which is the order CheckCrc
            // expects.
            packetBytes[payloadLength] = crcBytes[1];
            packetBytes[payloadLength + 1] = crcBytes[0];

            return packetBytes;
        }
        /// <summary>
        /// The header is checked before the CRC, so a datagram under 12 bytes fails with "Header
        /// too short" rather than an index error.
        /// </summary>
        private static byte[] DisassemblePacket(byte[] packetBytes,
            out UInt16 cmd, out UInt16 seqnum)
        {
            CheckHeader(packetBytes, out cmd, out seqnum);
            CheckCrc(packetBytes);

            // Extract payload
            byte[] payloadBytes = new byte[packetBytes.Length - 14];
            Array.Copy(packetBytes, 12, payloadBytes, 0, payloadBytes.Length);

            return payloadBytes;
        }
        public ushort GetNextSeqNum()
        {
            ushort result;
            lock (this)
            {
                // The post-increment wraps from 65535 to 0.
                result = m_nextSeqNum++;
            }
            return result;
        }
        /// <summary>
        /// The address may be a single unit or a broadcast address, because the constructor enables
        /// broadcast.
        /// </summary>
        public void UdpSendCommand(IPAddress ipAddr, byte[] cmdPkt)
        {
            IPEndPoint broadcastEp = new IPEndPoint(ipAddr, SharpXUdpPort);
            m_udpClient.Send(cmdPkt, cmdPkt.Length, broadcastEp);
        }
        /// <summary>
        /// Listens for about one second and returns one payload per sender. Datagrams that time
        /// out, fail their checks or carry another command or sequence number are skipped, and a
        /// later valid reply from the same address replaces an earlier one.
        /// </summary>
        public Dictionary<IPAddress, byte[]> UdpReceiveAllReplies(IPAddress ipAddr,
            UInt16 expectCmd, UInt16 expectSeqNum)
        {
            byte[] replyPkt;
            byte[] replyPayloadBytes;
            UInt16 replyCmd;
            UInt16 replySeqnum;
            IPEndPoint destinationEp = new IPEndPoint(ipAddr, SharpXUdpPort);
            Dictionary<IPAddress, byte[]> repliesReceived = new Dictionary<IPAddress, byte[]>();
            DateTime Now = DateTime.Now;
            do
            {
                try
                {
                    // Receive overwrites the endpoint with the sender's, and that address becomes
                    // the dictionary key.
                    replyPkt = m_udpClient.Receive(ref destinationEp);
                }
                catch
                {
                    continue;
                }

                try
                {
                    replyPayloadBytes = DisassemblePacket(replyPkt,
                        out replyCmd, out replySeqnum);
                }
                catch
                {
                    continue;
                }

                if ((replyCmd == ((ushort)(SharpxTypeReply | expectCmd))) &&
                    (replySeqnum == expectSeqNum))
                {
                    repliesReceived[(destinationEp.Address)] = replyPayloadBytes;
                }
            } while ((DateTime.Now-Now).TotalMilliseconds < 1000);

            return repliesReceived;
        }
        /// <summary>
        /// Waits the full second even when the wanted reply arrives early. Throws if that address
        /// did not answer.
        /// </summary>
        public byte[] UdpReceiveReply(IPAddress ipAddr, UInt16 expectCmd, UInt16 expectSeqNum)
        {
            var repliesReceived = UdpReceiveAllReplies(ipAddr, expectCmd, expectSeqNum);
            foreach (KeyValuePair<IPAddress, byte[]> pair in repliesReceived)
            {
                if (pair.Key.ToString() == ipAddr.ToString())
                {
                    return pair.Value;
                }
            }
            throw new Exception("No reply");
        }

    }
}
