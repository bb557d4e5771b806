/*
 * The payload of a captured network packet as a media buffer, sent as recorded.
 */
using Lantedor.MediaServer;

namespace Lantedor.UnitSimulator.Entity
{
    public class NetworkPacketMediaBuffer : IMediaBuffer
    {
        public NetworkPacketMediaBuffer(byte[] data, int dataLength)
        {
            Data = data;
            DataLength = dataLength;
        }

        public byte[] Data { get; private set; }

        public int DataLength { get; private set; }

        public void Release()
        {
        }
    }
}
