/*
 * Contract that DmaEnabler implements for its start, pair, status and stop calls, disposable to
 * free resources.
 */
using System;

namespace Quanevik
{
    public interface IDmaEnabler : IDisposable
    {
        void GetPair(out byte[] lprBytes, out byte[] ctxBytes, out uint pairId, out uint lag, out int lprTag, out bool didOverrun);
        void GetStatus(out uint status);
        void Start();
        void Stop();
    }
}
