/*
 * One SNTP-style sample taken by the patroller SNTP client (PlateReader.Extensions): when the request left, the server's
 * time, and when the answer came back. The sample with the shortest round trip is the smallest, and
 * its offset (server time less the local time at half the round trip) is the one trusted.
 */
using System;

namespace QualaZo.Common.Utilities.Time
{
    public class SynchData : IComparable<SynchData>
    {
        public DateTime RequestTransmission { get; set; }

        public DateTime ServerDateTime { get; set; }

        public DateTime ResponseReception { get; set; }

        public TimeSpan RoundTripDuration => ResponseReception - RequestTransmission;

        /// <summary>
        /// Positive when the local clock is behind the server's.
        /// </summary>
        public double PresumedOffsetFromHalfRoundTripInMilliseconds =>
            (ServerDateTime - (RequestTransmission + TimeSpan.FromTicks(RoundTripDuration.Ticks / 2))).TotalMilliseconds;

        public int CompareTo(SynchData other)
        {
            return other == null ? 1 : RoundTripDuration.CompareTo(other.RoundTripDuration);
        }
    }
}
