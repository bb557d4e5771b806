/*
 * Keeps a stack of TObjectContext wrappers around instances of one type, so callers can reuse an
 * instance instead of building a new one each time. The constructor builds iMinSize instances with
 * Activator.CreateInstance and calls Pool on each new context. GetObjectContext pops contexts
 * under a lock on the stack. It skips timed-out contexts while more than the minimum remain, and
 * it creates a fresh instance when none is usable. Pool pushes a returned context back unless the
 * stack already holds the maximum, in which case that context is disposed instead. Dispose empties
 * the stack, disposing every pooled context, and then disposes the logger.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.ComponentModel;

using Lantedor.Diagnostics.Logging;

namespace Lantedor.Threading
{
    /**
     * TObjectPool is a poor man's object pool.
     */
    public sealed class TObjectPool : IDisposable
    {
        #region member data
        private System.Type m_oType         = null;                           
        private int         m_iMinPoolSize  = 0;                           
        private int         m_iMaxPoolSize  = 0;                           
        /// <summary>
        /// Idle timeout handed to every TObjectContext this pool creates; it defaults to
        /// Timeout.Infinite and the constructor replaces it with its Timeout argument.
        /// </summary>
        private int         m_iTimeout      = System.Threading.Timeout.Infinite;
        /// <summary>
        /// Holds the idle contexts and is also the lock object, so every push and pop happens
        /// inside lock (m_oPool).
        /// </summary>
        private Stack       m_oPool         = new Stack();                 
        private ILogger     m_objLogger     = null;
        #endregion // member data

        /// <summary>
        /// Constructor arguments reused by the parameterless GetObjectContext and
        /// CreateObjectContext overloads whenever they build a new instance.
        /// </summary>
        private object[]    m_args          = null;

        private bool        m_disposed      = false;
        public  System.Type Type
        {
            get {return m_oType;}
        }


        /// <summary>
        /// Chains to the main constructor first, so the minimum contexts are created and pooled
        /// while m_objLogger is still null, and nothing is logged for them.
        /// </summary>
        public TObjectPool(bool fLogger, System.Type Type,int iMinSize,int iMaxSize, int Timeout,object[] Args)
            :this(Type,iMinSize,iMaxSize,Timeout,Args)
        {
            if (fLogger)
            {
                m_objLogger = GlobalLogManager.CreateInstanceLogger(this);
            }
        }

        public TObjectPool(System.Type Type, int iMinSize, int iMaxSize, int Timeout,object[] Args)
        {
            m_oType         = Type;
            m_iMinPoolSize   = iMinSize;
            m_iMaxPoolSize   = iMaxSize;
            m_iTimeout      = Timeout;
            m_args          = Args;                

            // create a minimum amount of Objects
            for (int index = 0; index < iMinSize; index++)
            {
                Object o = Activator.CreateInstance(m_oType,Args);
                TObjectContext oc = new TObjectContext(o,this,m_iTimeout);
                oc.Pool();
            }// eo-for

        } // TObjectPool


		public TObjectContext GetObjectContext()				
		{
			return GetObjectContext(m_args);
		}

		/// <summary>
		/// Always builds a new instance, bypassing the stack and both size limits.
		/// </summary>
		public TObjectContext CreateObjectContext()
		{
			return CreateObjectContext(m_args);
		}

		public TObjectContext CreateObjectContext(object[] Args)
		{
			Object o = Activator.CreateInstance(m_oType,Args);
			return new TObjectContext(o,this,m_iTimeout);
		}

        public TObjectContext GetObjectContext(object[] Args)
        {
            TObjectContext oc = null;

            // synchronize
            lock (m_oPool)
            {
                // Pops until a usable context is found or the stack is empty. With a minimum of 2
                // and three timed-out contexts, the first pop leaves 2, which is not above 2, so
                // that context is kept and returned. With four timed-out contexts, the first is
                // dropped and the second is kept.
                while (m_oPool.Count != 0)
                {
                    // get an Object from the stack
                    oc = (TObjectContext)m_oPool.Pop();
                    // A null entry is skipped; oc stays null and the loop goes on.
                    if (oc != null)
                    {
                        if (m_objLogger != null) m_objLogger.Info?.Trace("TObjectPool Remove object to pool count = {0}\r\n",m_oPool.Count);
                        if (oc.TimedOut == false)
                        {
                            // we have our object, stop the timer, return
                            // note that a race might occur where the timer fires
                            // but we won't dispose it yet because we are in a synch block
                            oc.StopIdleTimer();
                            break;
                        }
                        else
                        {
                            // the object just timed out - check if we can discard it
                            if (m_oPool.Count > m_iMinPoolSize)
                            {
                                if (m_objLogger != null) m_objLogger.Info?.Trace("TObjectPool discarding object count = {0}\r\n",m_oPool.Count);
                                // we can discard it
                                oc = null;

                            } // eo-if
                            else
                            {
                                // we have reached the minimum pool size, keep this context
                                if (m_objLogger != null) m_objLogger.Info?.Trace("TObjectPool min size reached count = {0}\r\n",m_oPool.Count);
                                break;

                            } // eo-else
                        }// eo-else
                    } // eo-if

                } // eo-while

            } // eo-lock

            // if we got here, we don't have a context, create one
            if (oc == null)
            {
                // Reached when the stack was empty or every popped context was discarded; the new
                // instance is built outside the lock from the Args given here, not from m_args.
                if (m_objLogger != null) m_objLogger.Info?.Trace("TObjectPool create new object\r\n");
				Object o = Activator.CreateInstance(m_oType,Args);
				oc = new TObjectContext(o,this,m_iTimeout);
            }

            return oc;
        }


        public void Dispose()
        {
            // Call the Dispose with true
            Dispose(true);
            GC.SuppressFinalize(this); 
        }


        /// <summary>
        /// Only Dispose() calls this, always with true; m_disposed makes any second call do
        /// nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing && !m_disposed)
            {
                // synchronize
                lock (m_oPool)
                {
                    while (m_oPool.Count != 0)
                    {
                        TObjectContext oc = (TObjectContext)m_oPool.Pop();
                        oc.Dispose();
                    }

                    if (m_objLogger != null)
                    {
                        m_objLogger.Dispose();
                        m_objLogger = null;
                    }
                } // eo-lock

                m_disposed = true;

            } // eo-if
            
        }



        /// <summary>
        /// Returns a context to the stack. With a maximum of 4 and four contexts already pooled,
        /// the incoming context is disposed instead of pushed.
        /// </summary>
        public void Pool(TObjectContext obj)
        {
            lock (m_oPool)
            {
                // check if we should pool the object
                if (m_oPool.Count >= m_iMaxPoolSize)
                {
                    obj.Dispose();
                    if (m_objLogger != null) m_objLogger.Info?.Trace("TObjectPool max size had been reached count = {0}\r\n",m_oPool.Count);
                    return;
                } // eo
                else
                {
                    // we can pool the object
                    m_oPool.Push(obj);
                } // eo-else
            } // eo-lock

            if (m_objLogger != null) m_objLogger.Info?.Trace("TObjectPool Addding object to pool count = {0}\r\n",m_oPool.Count);


        } // Pool

        /// <summary>
        /// Appends the type name, both limits and the current stack count to
        /// DebugMethodContext.Output for a diagnostic display; the count is read without taking the
        /// lock.
        /// </summary>
        [DebugMethod(DisplayName="Status")]
        public void Status()
        {
            DebugMethodContext.Output.AppendFormat("\r\n\tPool Type = {0}\r\n\t\tMin pool {1}\r\n\t\tMax pool {2}\r\n\t\tCurrent count {3}\r\n",
                                                    m_oType.Name,m_iMinPoolSize,m_iMaxPoolSize,m_oPool.Count);
        }

    } // end-TObjectPool
}
