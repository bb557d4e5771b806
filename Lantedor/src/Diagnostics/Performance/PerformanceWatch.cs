using System;
using Lantedor.Diagnostics.Logging;

namespace Lantedor.Diagnostics.Performance
{
    /// <summary>
    /// This class mesure execution time based on the return value of <seealso cref="DateTime.UtcNow"/>.
    /// </summary>
    public class PerformanceWatch
    {
        private DateTime m_startTime;

        /// <summary>
        /// Starts the current counter.
        /// </summary>
        public virtual void Start()
        {
            m_startTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Stops the current counter.
        /// </summary>
        /// <returns>The elapsed TimeSpan</returns>
        public virtual TimeSpan Stop()
        {
            return DateTime.UtcNow - m_startTime;
        }
    }

    /// <summary>
    /// PerformanceWatch to be used in a using(new PerformanceWatchScope(result)). 
    ///     This way, the result will be set, automatically on Dispose.
    /// </summary>
    public class PerformanceWatchScope: PerformanceWatch, IDisposable
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="performanceResult"></param>
        public PerformanceWatchScope(PerformanceResult performanceResult)
        {
            m_performanceResult = performanceResult;
            base.Start();
        }

        /// <summary>
        /// Starts the current counter.
        /// </summary>
        public override void Start()
        {
            throw new NotSupportedException("Cannot invoke Start on this object");
        }

        /// <summary>
        /// Stops the current counter.
        /// </summary>
        /// <returns>The elapsed TimeSpan</returns>
        public override TimeSpan Stop()
        {
            throw new NotSupportedException("Cannot invoke Stop on this object");
        }

        /// <summary>
        /// Dispose function, it will set the results
        /// </summary>
        public void Dispose()
        {
            m_performanceResult.ElapsedTime = base.Stop();
            GC.SuppressFinalize(this);
        }

        private readonly PerformanceResult m_performanceResult;
    }
}
