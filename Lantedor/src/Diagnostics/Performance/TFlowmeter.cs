/*
 * Measures the rate of a counted quantity: callers feed amounts through Add, and Log reports the
 * rate over the last interval and since construction. Log runs from the base class timer or on
 * demand. Add and Log share the running totals and the last-log time under one lock. The smallest
 * and largest interval rates seen are kept under a second lock, and all formatting and tracing
 * happen outside both locks.
 */
using System;
using Lantedor.Diagnostics.Logging;

namespace Lantedor.Diagnostics.Performance
{
    //===================================================================================
    /// <summary>
    /// Describe how many "something" (network, bytes...) we send or received per seconds.
    /// </summary>
    public class TFlowmeter : TPerfMeter
    {
        //===============================================================================
        //===============================================================================
        internal TFlowmeter( string strName, string strDescription )
            : base( strName, strDescription )
        {
            // Start and last-log times begin equal, so the first Log's recent interval and its
            // overall span have the same length.
            m_datetimeStart = DateTime.UtcNow;
            m_datetimeLastLog = m_datetimeStart;
        }

        //===============================================================================
        public void Add( long n )
        {
            // Both counters always grow together; only Log resets the recent one.
            lock ( m_oSync )
            {
                m_nTotalQuantity += n;
                m_nRecentQuantity += n;
            }
        }

        //===============================================================================
        /// <summary>
        /// Average flow since meter started counting
        /// </summary>
        public double Flow
        {
            get
            {
                TimeSpan ts;
                long     nTotalQuantity;

                lock ( m_oSync )
                {
                    DateTime now = DateTime.UtcNow;
                    ts = now - m_datetimeStart;
                    nTotalQuantity = m_nTotalQuantity;
                }

                // The quantity is a long and the span a double, so the division is floating point:
                // 500 units after 4 seconds give 125. Read at the instant of construction, the
                // zero span yields infinity, or NaN when nothing was added.
                return nTotalQuantity / ts.TotalSeconds;
            }
        }

        //===============================================================================
        internal override void Log()
        {
            TimeSpan ts;
            TimeSpan tsOverall;
            long     nRecentQuantity;
            long     nTotalQuantity;
            double   dblRecentFlow;
            double   dblOverallFlow;
            double   dblMinOverallFlow;
            double   dblMaxOverallFlow;

            string   strRecent;
            string   strOverall;
            DateTime datetimeLastLog;

            // Snapshot and reset happen in one critical section, so an Add racing with Log lands
            // in this interval or the next, never in both or neither.
            lock ( m_oSync )
            {
                datetimeLastLog = DateTime.UtcNow;
                ts = datetimeLastLog - m_datetimeLastLog;
                tsOverall = datetimeLastLog - m_datetimeStart;
                nTotalQuantity = m_nTotalQuantity;
                nRecentQuantity = m_nRecentQuantity;
                m_nRecentQuantity = 0;
                m_datetimeLastLog = datetimeLastLog;
            }

            dblRecentFlow = nRecentQuantity / ts.TotalSeconds;
            dblOverallFlow = nTotalQuantity / tsOverall.TotalSeconds;

            // Min and max track interval rates, not the overall mean, and are never reset.
            // Starting from MaxValue and MinValue lets the first Log set both. Example: logs at 2
            // s with 200 units and at 6 s with 600 more give recent rates 100 and 150, overall
            // 800/6 ≈ 133.3, min 100, max 150.
            lock ( m_oSync2 )
            {
                if ( dblRecentFlow < m_dblMinOverallFlow )
                {
                    m_dblMinOverallFlow = dblRecentFlow;
                }
                if ( dblRecentFlow > m_dblMaxOverallFlow )
                {
                    m_dblMaxOverallFlow = dblRecentFlow;
                }
                dblMinOverallFlow = m_dblMinOverallFlow;
                dblMaxOverallFlow = m_dblMaxOverallFlow;
            }

            strRecent = 
                String.Format( "{0} in {1} secs, {2} x/secs", 
                               nRecentQuantity, ts.TotalSeconds, dblRecentFlow );
            
            strOverall =
                String.Format( "{0} in {1} secs, mean {2} x/secs, min {3} x/secs, max {4} x/secs",
                               nTotalQuantity, tsOverall.TotalSeconds,
                               dblOverallFlow, dblMinOverallFlow, dblMaxOverallFlow );

            // The null-conditional call skips tracing entirely when Info is null.
            Logger.Info?.Trace( "{0}\r\nRecent: {1}\r\nOverall: {2}\r\n",
                               m_strName,  strRecent, strOverall );
        }

        private object m_oSync    = new object();
        private object m_oSync2   = new object();

        private long     m_nRecentQuantity;
        private DateTime m_datetimeLastLog;

        private long     m_nTotalQuantity;
        private DateTime m_datetimeStart;

        double m_dblMinOverallFlow = double.MaxValue;
        double m_dblMaxOverallFlow = double.MinValue;
    }
}
