/*
 * Carries one sample of the busiest adapter, with values set once in the constructor. Sent and
 * received are in the units NetworkInformation returns, usage is capped at 100, and the card is
 * the adapter's parsed description.
 */
using System;

namespace Lantedor.Diagnostics.Net
{
    public sealed class NetworkWatcherEventArgs : EventArgs
    {
        public string NetworkCard { get; private set; }

        public int NetworkUsage { get; private set; }

        public int Received { get; private set; }

        public int Sent { get; private set; }

        public NetworkWatcherEventArgs(int sent, int received, int networkUsage, string networkCard)
        {
            Sent = sent;
            Received = received;
            NetworkUsage = networkUsage;
            NetworkCard = networkCard;
        }
    }
}
