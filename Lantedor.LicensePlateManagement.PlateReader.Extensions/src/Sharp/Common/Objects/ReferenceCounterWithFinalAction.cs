/*
 * Counts the users of an object shared between threads (StartUse/EndUse) and runs its final action,
 * once, when the last user is done. ReferenceCounterUsage holds one use for a using block. The
 * Security Center extension (PlateReader.Extensions) releases the pooled image buffers of a read this way.
 */
using System;
using System.Threading;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects
{
    public class ReferenceCounterWithFinalAction : IReferenceCounterWithFinalAction
    {
        private readonly Action m_finalAction;
        private readonly string m_sourceName;
        private int m_count;

        public ReferenceCounterWithFinalAction(Action finalAction, string sourceName)
        {
            m_finalAction = finalAction;
            m_sourceName = sourceName;
        }

        public void StartUse()
        {
            Interlocked.Increment(ref m_count);
        }

        public void EndUse()
        {
            var count = Interlocked.Decrement(ref m_count);
            if (count == 0)
            {
                try
                {
                    m_finalAction?.Invoke();
                }
                catch (Exception e)
                {
                    Log.LogError(m_sourceName, "The final action of a shared object failed.", e);
                }
            }
            else if (count < 0)
            {
                Log.LogWarning(m_sourceName, "A shared object was released more times than it was used.");
            }
        }
    }

    public sealed class ReferenceCounterUsage : IDisposable
    {
        private IReferenceCounterWithFinalAction m_counter;

        public ReferenceCounterUsage(IReferenceCounterWithFinalAction counter)
        {
            m_counter = counter;
            m_counter.StartUse();
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref m_counter, null)?.EndUse();
        }
    }
}
