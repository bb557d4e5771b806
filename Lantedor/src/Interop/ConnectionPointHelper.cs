using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;


namespace Lantedor.Interop
{
    /// <summary>
    /// Helper for COM connection points
    /// </summary>
    public sealed class ConnectionPointHelper
    {
        //---------------------------------------------------------------------//
        #region Constructors

        // <summary>
        // Constructor
        // </summary>
        public ConnectionPointHelper(ref Guid iid)
        {
            m_iid = iid;
        }

        #endregion

        //---------------------------------------------------------------------//
        #region Methods

        // <summary>
        // Call this version of Advise when you have already created
        // a sink which implements the sink interface,  and just want to register
        // it as a sink to the connection point, in which case the <paramref name="sink"/>
        // parameter can be another object identifier.  If <paramref name="source"/> 
        // is not null, the source interface is queried off the source.
        // </summary>
        public void Advise(ref Object source, ref Object sink)
        {
            if (++m_count == 1)
            {
                IConnectionPointContainer cpc = (IConnectionPointContainer)source;
                cpc.FindConnectionPoint(ref m_iid, out m_connectionPoint);
                m_connectionPoint.Advise(sink, out m_cookie);
            }
        }

        public void Unadvise()
        {
            if (--m_count == 0)
            {
                m_connectionPoint.Unadvise(m_cookie);
                m_cookie = 0;
                Marshal.ReleaseComObject(m_connectionPoint);
                m_connectionPoint = null;
            }
        }

        #endregion

        //---------------------------------------------------------------------//
        #region Member Variables

        private int m_count = 0;
        private int m_cookie;
        private Guid m_iid = Guid.Empty;
        private IConnectionPoint m_connectionPoint;

        #endregion
    }
}
