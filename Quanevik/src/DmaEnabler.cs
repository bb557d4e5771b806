/*
 * Wraps a DriverAdapter and one or two ring buffers of pinned arrays, turning each nonzero driver
 * return code into a Win32Exception. Start hands the rings to the adapter and then enables it, and
 * Stop disables it and then releases the rings, in the reverse order. GetPair maps the slot the
 * adapter reports onto the matching arrays.
 */
using System.ComponentModel;

namespace Quanevik
{
    public class DmaEnabler : IDmaEnabler
    {
        private readonly RingBuffer m_ctxRingBuffer;
        private readonly DriverAdapter m_driverAdapter;
        private readonly RingBuffer m_lprRingBuffer;

        public DmaEnabler(int pRingSize, int pLprImageSize, int pCtxImageSize)
        {
            m_driverAdapter = new DriverAdapter();
            m_lprRingBuffer = new RingBuffer(pRingSize, pLprImageSize);
            // With a context image size of zero or less no second ring exists, so m_ctxRingBuffer
            // stays null and GetPair returns a null ctxBytes.
            if (pCtxImageSize > 0) m_ctxRingBuffer = new RingBuffer(pRingSize, pCtxImageSize);
        }

        public void Dispose()
        {
            m_driverAdapter?.Dispose();
            m_ctxRingBuffer?.Dispose();
            m_lprRingBuffer?.Dispose();
        }

        public void GetPair(out byte[] lprBytes, out byte[] ctxBytes, out uint pairId, out uint lag, out int lprTag, out bool didOverrun)
        {
            // Both rings are built with pRingSize slots, so the one index bufAddr selects the same
            // position in each.
            var h = m_driverAdapter.GetPair(out var bufAddr, out pairId, out lag, out lprTag, out didOverrun);
            if (h != 0) throw new Win32Exception(h);
            lprBytes = m_lprRingBuffer[bufAddr];
            ctxBytes = m_ctxRingBuffer?[bufAddr];
        }

        public void GetStatus(out uint status)
        {
            var h = m_driverAdapter.GetStatus(out var statusInfo);
            if (h != 0) throw new Win32Exception(h);
            status = statusInfo.BufmanError;
        }

        public void Start()
        {
            var h = m_driverAdapter.SetRingBuffer(m_lprRingBuffer, m_ctxRingBuffer);
            if (h != 0) throw new Win32Exception(h);
            h = m_driverAdapter.BufmanEnable();
            if (h != 0) throw new Win32Exception(h);
        }

        public void Stop()
        {
            var h = m_driverAdapter.BufmanDisable();
            if (h != 0) throw new Win32Exception(h);
            h = m_driverAdapter.ReleaseRingBuffer();
            if (h != 0) throw new Win32Exception(h);
        }
    }
}
