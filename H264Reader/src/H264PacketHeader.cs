/*
 * Declares a packet header type that holds no fields or state.
 */
namespace H264Reader
{
    public class H264PacketHeader
    {
        public H264PacketHeader()
        {
        }
    }
}
