/*
 * Event data carrying one read-only flag, IsThrottling, set once in the constructor.
 */
using System;

namespace Lantedor.Network.Throttling
{
    public class ThrottlingEventArgs : EventArgs
    {
        public bool IsThrottling { get; }

        public ThrottlingEventArgs(bool isThrottling)
        {
            IsThrottling = isThrottling;
        }
    }
}
