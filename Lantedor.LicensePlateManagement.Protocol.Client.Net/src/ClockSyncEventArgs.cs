/*
 * Carries the updated UTC date and time from a clock sync to event subscribers; the constructor
 * checks the value with Guard.CheckForUtcDateTime before storing it.
 */
using System;

using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    public class ClockSyncEventArgs
    {
        public DateTime UpdatedDateTimeUtc { get; }

        public ClockSyncEventArgs(DateTime updatedDateTimeUtc)
        {
            Guard.CheckForUtcDateTime(updatedDateTimeUtc, nameof(updatedDateTimeUtc));
            UpdatedDateTimeUtc = updatedDateTimeUtc;
        }
    }
}
