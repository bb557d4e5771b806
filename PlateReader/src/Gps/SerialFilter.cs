/*
 * Reassembles GPS receiver text that arrives in arbitrary chunks into whole sentences, each
 * starting at a '$', and hands fix and course sentences to a callback on a dedicated background
 * thread. Enqueue runs on the caller's thread: it appends to a shared partial-sentence buffer,
 * cuts complete sentences into a queue under a lock and signals the data event. ProcessLines waits
 * for either the quit or the data event, drains the queue only while both callbacks are set, and
 * passes a running count of consecutive callback failures to the exception callback. Dispose
 * clears the callbacks and signals the quit event to stop the worker.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lantedor.LicensePlateManagement.Protocol.Common;

namespace Lantedor.LicensePlateManagement.PlateReader.Gps
{
    /// <summary>
    /// Serial filter
    /// </summary>
    public class SerialFilter : IDisposable
    {
        private readonly Thread m_thead;
        /// <summary>
        /// Auto-reset, so one Set wakes the worker for one pass; it is set for new queue entries
        /// and whenever a callback changes.
        /// </summary>
        private readonly AutoResetEvent m_dataEvent = new AutoResetEvent(false);
        /// <summary>
        /// Holds complete sentences waiting for the worker; locking it also guards m_builderGps.
        /// </summary>
        private readonly Queue<string> m_queue = new Queue<string>();
        private readonly ManualResetEvent m_quitEvent = new ManualResetEvent(false);

        private StringHandler m_callbackGps;
        private ExceptionHandler m_exceptionCallbackGps;
        private bool m_disposed;
        /// <summary>
        /// Received text that does not yet form a complete sentence.
        /// </summary>
        private string m_builderGps = string.Empty;
        /// <summary>
        /// Consecutive callback failures, cleared by a successful callback or by ResetErrorCount.
        /// </summary>
        private int m_errorSequenceGps;

        /// <summary>
        /// GPS callback
        /// </summary>
        public StringHandler CallbackGps
        {
            get { return m_callbackGps; }
            set
            {
                m_callbackGps = value;
                // Wakes the worker so sentences queued while a callback was missing are delivered
                // once both are set.
                m_dataEvent.Set();
            }
        }

        /// <summary>
        /// Exception callback
        /// </summary>
        public ExceptionHandler ExceptionCallbackGps
        {
            get { return m_exceptionCallbackGps; }
            set
            {
                m_exceptionCallbackGps = value;
                m_dataEvent.Set();
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public SerialFilter()
        {
            // Background, so it does not keep the process alive; it starts waiting before any
            // callback is assigned.
            m_thead = new Thread(ProcessLines) { IsBackground = true, Name = "Serial Filter" };
            m_thead.Start();
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~SerialFilter()
        {
            Dispose(false);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                // Set first so repeated Dispose calls do nothing and the worker loop returns on
                // its next check.
                m_disposed = true;
                if (disposing)
                {
                    // Going through the setters also signals the data event, waking the worker so
                    // it reaches its m_disposed check.
                    CallbackGps = null;
                    ExceptionCallbackGps = null;
                    try
                    {
                        // The worker's finally closes the quit event, so Set can meet an already
                        // closed handle.
                        m_quitEvent.Set();
                    }
                    catch (ObjectDisposedException)
                    {
                        //It's a race condition so ignore it, we want to dispose as soon as possible so no checking before hand
                    }

                    // Only the data event is closed here; the quit event is closed by the worker
                    // as it exits.
                    m_dataEvent.Close();
                }
            }
        }

        /// <summary>
        /// Process data
        /// </summary>
        public void Enqueue(string line)
        {
            if (!string.IsNullOrEmpty(line))
            {
                lock (m_queue)
                {
                    // Line breaks are stripped so a sentence split across chunks joins up; only
                    // '$' marks boundaries.
                    m_builderGps += line.Replace("\r", string.Empty).Replace("\n", string.Empty);
                    do
                    {
                        // For the buffer "xx$GPGGA,1$GPRMC,2": start is 2, so "xx" is dropped,
                        // "$GPGGA,1" is queued, and "$GPRMC,2" is checked on the next pass.
                        int start = m_builderGps.IndexOf('$');
                        if (start == -1)
                        {
                            // Without a '$' nothing can begin a sentence, so the text is
                            // discarded.
                            m_builderGps = string.Empty;
                        }
                        else
                        {
                            //Remove any extra info at start of string
                            if (start > 0)
                            {
                                m_builderGps = m_builderGps.Remove(0, start);
                            }

                            // Searching from 1 skips the '$' now at index 0.
                            int end = m_builderGps.IndexOf('$', 1);
                            if (end != -1)
                            {
                                m_queue.Enqueue(m_builderGps.Substring(0, end));
                                m_builderGps = m_builderGps.Remove(0, end);
                            }
                            else if (GpsEventArgs.HasEnoughTokens(m_builderGps))
                            {
                                // A trailing sentence has no following '$', so it is queued only
                                // if GpsEventArgs.HasEnoughTokens accepts it; otherwise the loop
                                // breaks and keeps it for later chunks.
                                m_queue.Enqueue(m_builderGps);
                                m_builderGps = string.Empty;
                            }
                            else
                            {
                                break;
                            }

                        }
                    }
                    while (m_builderGps.Length != 0);

                    if (m_queue.Count > 0)
                    {
                        m_dataEvent.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Rests GPS Error Count
        /// </summary>
        public void ResetErrorCount()
        {
            // After this the next callback failure reports a count of 1.
            m_errorSequenceGps = 0;
        }

        /// <summary>
        /// Process line
        /// </summary>
        private void ProcessLines()
        {
            // WaitAny returns the lowest signalled index, so quit wins when both events are set.
            WaitHandle[] handles = { m_quitEvent, m_dataEvent };

            try
            {
                while (true)
                {
                    try
                    {
                        if (m_disposed)
                        {
                            return;
                        }

                        int signal = WaitHandle.WaitAny(handles);
                        if (signal == 0) // Quit 
                        {
                            return;
                        }

                        // Without both callbacks the queue is left untouched until a setter
                        // signals again.
                        if (CallbackGps != null && ExceptionCallbackGps != null)
                        {
                            string[] lines;

                            lock (m_queue)
                            {
                                // Snapshot taken under the lock; callbacks then run outside it so
                                // Enqueue is not blocked.
                                lines = m_queue.ToArray();
                                m_queue.Clear();
                            }

                            // Only sentences starting with $GPGGA or $GPRMC are delivered; the
                            // rest are dropped.
                            foreach (var line in lines)
                            {
                                //
                                // Process GPS
                                //
                                if (line.StartsWith("$GPGGA") || line.StartsWith("$GPRMC"))
                                {
                                    try
                                    {
                                        CallbackGps(line);
                                        m_errorSequenceGps = 0;
                                    }
                                    catch (Exception x)
                                    {
                                        // Three failing calls in a row report 1, 2 and 3; a
                                        // success in between starts again from 1.
                                        m_errorSequenceGps++;
                                        ExceptionCallbackGps(x, m_errorSequenceGps);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        //eat the exception and keep processing
                    }
                }
            }
            finally
            {
                // The worker closes the quit event once it leaves the loop.
                m_quitEvent.Close();
            }
        }

        #region Delegates

        /// <summary>
        /// String Handler
        /// </summary>
        public delegate void StringHandler(string filteredLine);

        /// <summary>
        /// Exception handler
        /// </summary>
        /// <param name="x">exception</param>
        public delegate void ExceptionHandler(Exception x, int sequence);

        #endregion

    }
}
