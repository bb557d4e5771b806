/*
 * Wraps one network adapter and turns its cumulative IPv4 byte counters into per-read deltas.
 * IsValid sets the baseline. Each read of Sent or Received returns the traffic since the previous
 * read and moves the baseline, and Usage combines the last two deltas with the adapter speed.
 */
using System.Net.NetworkInformation;

namespace Lantedor.Diagnostics.Net
{
    public class NetworkInformation
    {
        #region Ctors

        public NetworkInformation(NetworkInterface networkInterface)
        {
            Network = networkInterface;
        }

        #endregion

        #region Public Members

        public NetworkInterface Network { get; set; }

        public int Received
        {
            get
            {
                // The delta covers the time since the previous read, so the caller's read rate
                // sets the interval. The value returned is whole kilobytes times eight, using
                // integer division: 5000 bytes give 4 * 8 = 32.
                var stat      = Network.GetIPv4Statistics();
                var bytes     = stat.BytesReceived;
                var dif       = (int)(bytes - m_bytesReceived);
                m_lastReceived = dif;
                m_bytesReceived = bytes;

                // Convert to Kbps;
                return (dif / 1024) * 8;
            }
        }

        public int Sent
        {
            get
            {
                var stat      = Network.GetIPv4Statistics();
                var bytes     = stat.BytesSent;
                var dif       = (int)(bytes - m_bytesSent);
                m_lastSent    = dif;
                m_bytesSent   = bytes;

                // Convert to Kbps
                return (dif / 1024) * 8;
            }
        }

        public int Usage
        {
            get
            {
                // Uses the deltas stored by the latest Sent and Received reads, so those must be
                // read first in each cycle. Example: 125000 bytes at Speed 100000000 give 122.07 /
                // 97656 * 1000 ≈ 1.25, which rounds to 1; results are capped at 100.
                double sumsQuantity = m_lastSent + m_lastReceived;

                // Compute usage scaled to 100
                long speedKb = Network.Speed / 1024;
                if (speedKb <= 0)
                    return 0;
                double usage = sumsQuantity / 1024 / speedKb * 1000;

                var computedValue = (int)System.Math.Round(usage);
                return computedValue > 100 ? 100 : computedValue;
            }
        }

        #endregion

        #region Public

        public bool IsValid()
        {
            try
            {
                // Reading both counters here sets the baseline, so the first Sent or Received read
                // afterwards reports only traffic since this check.
                m_bytesSent = Network.GetIPv4Statistics().BytesSent;
                m_bytesReceived = Network.GetIPv4Statistics().BytesReceived;
            }
            catch
            {
                // happens because the card is not enabled 
                // for TCP/IP (usually because there are two net cards in)
                return false;
            }
            return true;
        }

        #endregion

        #region Private Fields

        private long m_bytesReceived = 0;
        private long m_bytesSent     = 0;
        private int  m_lastReceived = 0;
        private int  m_lastSent     = 0;

        #endregion
    }
}
