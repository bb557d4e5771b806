/*
 * Holds the powered-device side of the PoE LLDP exchange and turns its state into frame payloads
 * through Tlv. A received frame that carries a Power via MDI TLV updates the allocated power,
 * reports it to the callback in watts and yields a reply payload. The periodic and zero-TTL
 * payloads reuse the same stored MAC and power values.
 */
namespace Lantedor.Sharp.Hal
{
    public class PdController
    {
        public uint RequestedPower { get; set; }
        public uint AllocatedPower { get; set; }
        public byte[] MacAddress { get; set; }
        public ushort PeriodicTimeout { get; set; }
        public PoeLldpAgent.PoeDllClassificationResult Callback { get; set; }
        public byte[] ProcessReceivedFrame(byte[] data)
        {
            ushort ttl;
            uint allocatedPower;
            if (Tlv.TryParseHeader(data, out ttl, out allocatedPower))
            {
                AllocatedPower = allocatedPower;
                Callback.Invoke(true, 0.1 * AllocatedPower);
                // The TTL sent is four periodic intervals, e.g. 30 s gives 120. The ushort cast
                // keeps only the low 16 bits, so intervals above 16383 s wrap.
                ttl = (ushort)(PeriodicTimeout * 4);
                return Tlv.GenerateFrameRequiredTlv(MacAddress, ttl, RequestedPower, AllocatedPower);
            }
            return null;
        }

        public byte[] GenerateZeroTlv()
        {
            return Tlv.GenerateFrameZeroTlv(MacAddress);
        }

        public byte[] GeneratePeriodicFrame()
        {
            var ttl = (ushort)(PeriodicTimeout * 4);
            return Tlv.GenerateFrameRequiredTlv(MacAddress, ttl, RequestedPower, AllocatedPower);
        }

        public void ReceiveTimeout()
        {
            Callback.Invoke(false, 0);
        }
    }
}
