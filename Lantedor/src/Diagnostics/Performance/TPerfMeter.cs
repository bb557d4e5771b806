/*
 * Base for every meter: it holds the name, the description and a logger, and owns a timer that
 * calls the subclass's Log on a thread-pool thread. The timer is created disabled. StartLogging
 * and StopLogging switch periodic reporting on and off, and Dispose releases the timer and the
 * logger. As a MarshalByRefObject with no lease, a meter published over remoting stays reachable
 * for the life of the process.
 */
using System;
using System.Threading;
using Lantedor.Diagnostics.Logging;

namespace Lantedor.Diagnostics.Performance
{
    //===================================================================================
    public abstract class TPerfMeter : MarshalByRefObject, IDisposable
    {
        //===============================================================================
        //===============================================================================
        public override object InitializeLifetimeService()
        {
            // A null lease means remoting never expires the object, so remote proxies keep working
            // however long they sit idle.
            return null;
        }
        //===============================================================================
        //===============================================================================
        internal TPerfMeter( string strName, string strDescription )
        {
            m_logger = GlobalLogManager.CreateInstanceLogger(this, "PerformanceMeter");
            // A due time and period of -1 keep the timer stopped until StartLogging.
            m_oTimer = new Timer( new TimerCallback( m_oTimer_OnFire ), null, -1, -1 );
            m_strName = strName;
            m_strDescription = strDescription;
        }

        ~TPerfMeter()
        {
            // From the finalizer only the disposed flag is set; the timer and logger are managed
            // objects that may already have been finalized.
            Dispose( false );
        }

        //===============================================================================
        //===============================================================================
        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        //=============================================================================== 
        /// <summary>
        /// The event fires immediately, then every nPeriodSeconds seconds.
        /// </summary>
        internal void StartLogging( int nPeriodSeconds )
        {
            // A due time of 0 makes the first Log run at once; a period of 5 seconds becomes 5000
            // ms.
            m_oTimer.Change( 0, nPeriodSeconds * 1000 );
        }

        //===============================================================================
        internal void StopLogging()
        {
            m_oTimer.Change( -1, -1 );
        }

        //===============================================================================
        internal abstract void Log();

        //===============================================================================
        internal string Name
        {
            get
            {
                return m_strName;
            }
        }
        //===============================================================================
        internal string Description
        {
            get
            {
                return m_strDescription;
            }
        }

        //===============================================================================
        protected ILogger Logger { get => m_logger; }

        //===============================================================================
        private void Dispose( bool disposing )
        {
            if( !m_disposed )
            {
                // Managed members are released only on the explicit Dispose path. They are then
                // set to null, so a second call does nothing.
                if ( disposing )
                {
                    if ( m_oTimer != null )
                    {
                        m_oTimer.Dispose();
                        m_oTimer = null;
                    }
                    if (m_logger != null)
                    {
                        m_logger.Dispose();
                        m_logger = null;
                    }
                }

                m_disposed = true;
            }
        }

        //===============================================================================
        //===============================================================================
        private void m_oTimer_OnFire( object state )
        {
            // Exceptions are swallowed because an unhandled one on a timer thread would end the
            // process; a failed Log is simply skipped until the next tick.
            try
            {
                Log();
            }
            catch ( Exception )
            {
                //
                // Ignore
                //
            }
        }


        protected string    m_strName;
        protected string    m_strDescription;
        private ILogger m_logger;

        private bool        m_disposed = false;

        private Timer       m_oTimer = null;
    }
}
