/*
 * RTP payload types (RFC 3551 static values; H.264 uses the dynamic value 96).
 */
namespace Lantedor.Net.Streaming.Rtp
{
    public enum PayloadType : byte
    {
        ITU_T_G_711_PCM_U = 0,
        ITU_T_G_711_PCM_A = 8,
        JPEG = 26,
        H264 = 96
    }
}
