/*
 * Carries an integer usage value to event handlers; only this assembly can construct instances.
 */
using System;
using System.Timers;

namespace Lantedor.Diagnostics.Performance
{
    public sealed class CpuUsageEventArgs : EventArgs
    {
        public int Usage { get; private set; }

        internal CpuUsageEventArgs(int usage)
        {
            Usage = usage;
        }
    }
}
