/*
 * Reads NMEA text from a serial GPS receiver, turns it into PositionChanged events and tracks
 * whether positions still arrive through IsActive. Raw text reaches the SerialFilter by one of two
 * paths: the SerialPort DataReceived event, or on Unix a background thread reading the device
 * file. The filter calls RaiseGpsEvent with text to parse into GpsEventArgs, or OnSerialPortError
 * when it reports errors. StartGps and StopGps share the port fields under a lock on the instance,
 * and Restart runs them on the thread pool. A five-second timer, started only after the first
 * successful StartGps, compares the time of the last position against a ten-second window.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Time;
using Lantedor.LicensePlateManagement.Logger;

namespace Lantedor.LicensePlateManagement.PlateReader.Gps
{
    /// <summary>
    /// Provide pushed updates of the vehicle position using the GPS.
    /// </summary>
    public class GpsModule : IDisposable
    {
        private const string ModuleName = "GPS Module";
        /// <summary>
        /// Registered in the constructor and used as the source for each raw line that
        /// LogIfNecessary writes.
        /// </summary>
        private const string ModuleNameVerbose = ModuleName + " (Verbose)";
        /// <summary>
        /// Created stopped; once started it calls OnTimerTick every five seconds to recompute
        /// IsActive.
        /// </summary>
        private readonly Timer m_activityTimer;
        /// <summary>
        /// Shared by both read paths: it receives raw chunks through Enqueue and calls back
        /// RaiseGpsEvent or OnSerialPortError.
        /// </summary>
        private readonly SerialFilter m_filter;
        private readonly GpsSettings m_settings;
        private bool m_disposed;
        /// <summary>
        /// Time of the last parsed position; starting at MinValue keeps IsActive false until the
        /// first position arrives.
        /// </summary>
        private DateTime m_lastUpdate = DateTime.MinValue;
        /// <summary>
        /// Used only off Unix; created on the first StartGps, reused across restarts and disposed
        /// only by Dispose.
        /// </summary>
        private SerialPort m_gpsSerialPort;
        private bool m_isActive;

        /// <summary>
        /// Under Mono on Unix, SerialPort lists devices by path (/dev/ttyS0...), never raises
        /// DataReceived and fails to open a device without modem lines (a pseudo-terminal); there
        /// the port COMn is the device file of that name, opened as Mono's SerialPort opens a port
        /// name (from the working directory), and read on a thread of its own.
        /// </summary>
        private static readonly bool s_isUnix = Environment.OSVersion.Platform == PlatformID.Unix;
        /// <summary>
        /// Open device stream on Unix, or null; ReadUnixPort compares its own stream against this
        /// field to learn whether that stream has been replaced or closed.
        /// </summary>
        private FileStream m_unixPort;

        /// <summary>
        /// Initializes a new instance of the <see cref="GpsModule"/> class.
        /// </summary>
        /// <param name="settings">The settings.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="settings"/> is <c>null</c>.</exception>
        public GpsModule(GpsSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            Log.RegisterSourceIfNecessary(ModuleNameVerbose, false);

            // Timeout.Infinite for both due time and period creates the timer disabled; the worker
            // below enables it.
            m_activityTimer = new Timer(OnTimerTick, null, Timeout.Infinite, Timeout.Infinite);
            m_settings = settings;
            Log.UpdateSource(ModuleNameVerbose, TimeSpan.Zero);
            m_filter = new SerialFilter
            {
                CallbackGps = RaiseGpsEvent,
                ExceptionCallbackGps = OnSerialPortError,
            };

            // Tries to open the port up to three times, five seconds apart, off the constructor's
            // thread. The activity timer starts only after a successful attempt, so three failures
            // leave IsActive false and the timer idle. With settings.Enabled false, StartGps
            // returns true at once and the timer starts with no port open.
            WaitCallback wc = a =>
            {
                try
                {
                    for (int i = 0; i < 3; i++)
                    {
                        var bRes = StartGps();
                        if (bRes)
                        {
                            m_activityTimer.Change(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
                            break;
                        }

                        Thread.Sleep(5000);
                    }
                }
                catch (Exception e)
                {
                    // Catches anything StartGps throws past its own handler, since an exception
                    // escaping a thread-pool work item would end the process.
                    Log.LogError(ModuleName, $"GPS port COM{m_settings.ComPort} cannot be opened.", e);
                }
            };

            bool found = false;
            var portName = $"COM{m_settings.ComPort}";
            // Exact, case-sensitive comparison with names such as COM3 as the platform reports
            // them.
            foreach (var name in SerialPort.GetPortNames())
            {
                if (name == portName)
                {
                    found = true;
                    break;
                }
            }

            // On Unix the port list holds device paths, so the check falls back to a file named
            // COMn relative to the working directory, the same path OpenUnixPort opens.
            if (!found && s_isUnix)
            {
                found = File.Exists(portName);
            }

            if (found)
            {
                ThreadPool.QueueUserWorkItem(wc);
            }
            else
            {
                // Without the port no attempt is queued, so the timer never starts and no events
                // are raised.
                Log.LogWarning(ModuleName, $"GPS port COM{m_settings.ComPort} not found.");
            }
        }

        /// <summary>
        /// Occurs when <see cref="IsActive"/> changed.
        /// </summary>
        public event EventHandler IsActiveChanged;

        /// <summary>
        /// Occurs when the position of the vehicle has changed.
        /// </summary>
        public event EventHandler<GpsEventArgs> PositionChanged;

        /// <summary>
        /// Gets a value indicating whether GPS module is active.
        /// </summary>
        /// <value>
        /// <c>true</c> if active; otherwise, <c>false</c>.
        /// </value>
        public bool IsActive
        {
            get { return m_isActive; }
            private set
            {
                // IsActiveChanged is raised only on a real change, so the timer does not fire it
                // on every tick.
                if (m_isActive != value)
                {
                    m_isActive = value;
                    OnIsActiveChanged();
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        /// <summary>
        /// Finalizes an instance of the <see cref="GpsModule"/> class.
        /// </summary>
        ~GpsModule()
        {
            GC.SuppressFinalize(this);
            Dispose(false);
        }

        /// <summary>
        /// The activity timer is stopped first. StopGps then closes and unsubscribes the port
        /// before the port and the filter are disposed. m_disposed makes repeated calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources.
                    m_activityTimer.Dispose();
                    StopGps();

                    if (m_gpsSerialPort != null)
                    {
                        m_gpsSerialPort.Dispose();
                    }

                    m_filter.Dispose();
                }

                m_disposed = true;
            }
        }

        private void OnIsActiveChanged()
        {
            EventHandler handler = IsActiveChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void OnPositionChanged(GpsEventArgs position)
        {
            // The time is stamped before handlers run, so the next OnTimerTick counts this
            // position even if a handler throws.
            m_lastUpdate = QuickDateTime.Now;

            EventHandler<GpsEventArgs> handler = PositionChanged;
            if (handler != null)
            {
                handler(this, position);
            }
        }

        /// <summary>
        /// The filter calls this with the count of consecutive errors. Below the limit it only
        /// drops buffered data. With ErrorCountBeforeRestart at 3, the fourth consecutive error (4
        /// &gt; 3) triggers Restart. On Unix m_gpsSerialPort stays null, so there only the logging
        /// and the restart apply.
        /// </summary>
        private void OnSerialPortError(Exception exception, int sequenceOfErrors)
        {
            Log.LogError(ModuleName, "Serial port error.", exception);

            // Wait until there are X problems in a row until restarting the serial port
            if (sequenceOfErrors > m_settings.ErrorCountBeforeRestart)
            {
                Log.LogInformation(ModuleName, "The maximum number of consecutive GPS errors has been reached. Reinitializing the port.");
                Restart();
            }
            else
            {
                try
                {
                    // Clear the buffer so we can try receiving again, while avoiding an old message buffered
                    if (m_gpsSerialPort != null && m_gpsSerialPort.IsOpen)
                    {
                        m_gpsSerialPort.DiscardInBuffer();
                        m_gpsSerialPort.DiscardOutBuffer();
                    }
                }
                catch (Exception e)
                {
                    Log.LogWarning(ModuleName, "Problem while discarding buffers.", e);
                }
            }
        }

        private void OnTimerTick(object state)
        {
            // Example: a position 7 s ago gives true and one 12 s ago gives false. If no position
            // ever arrived, the gap from MinValue is huge, so the result is false.
            IsActive = QuickDateTime.Now - m_lastUpdate < TimeSpan.FromSeconds(10);
        }

        private static void LogIfNecessary(string line)
        {
            Log.LogDebug(ModuleNameVerbose, "GPS: " + line);
        }

        /// <summary>
        /// Runs on the SerialPort's event thread. ReadExisting returns whatever has arrived, which
        /// can be part of a line or several lines, and the text goes to the filter as it is.
        /// </summary>
        private void DataReceivedHandler(object sender, EventArgs e)
        {
            try
            {
                // Only read when the port is open.
                if (m_gpsSerialPort.IsOpen)
                {
                    m_gpsSerialPort.ReadTimeout = 1000; // One second - more than enough
                    string message = m_gpsSerialPort.ReadExisting();
                    m_filter.Enqueue(message);
                }
            }
            catch (TimeoutException te)
            {
                // A timeout is only logged; the buffers are kept, unlike on other read errors.
                Log.LogWarning(ModuleName, "Read time out.", te);
            }
            catch (Exception ex)
            {
                Log.LogError(ModuleName, "Read error.", ex);

                try
                {
                    // Clear the buffer so we can try receiving again, while avoiding an old message buffered
                    if (m_gpsSerialPort != null && m_gpsSerialPort.IsOpen)
                    {
                        m_gpsSerialPort.DiscardInBuffer();
                        m_gpsSerialPort.DiscardOutBuffer();
                    }
                }
                catch (Exception exception)
                {
                    Log.LogWarning(ModuleName, "Problem while discarding buffers.", exception);
                }
            }
        }

        /// <summary>
        /// Every serial error, including types without a description here, restarts the connection.
        /// </summary>
        private void HandleErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            string reason;
            switch (e.EventType)
            {
                case SerialError.Frame: reason = "The hardware detected a framing error."; break;
                case SerialError.Overrun: reason = "A character-buffer overrun has occurred. The next character is lost."; break;
                case SerialError.RXOver: reason = "An input buffer overflow has occurred. There is either no room in the input buffer, or a character was received after the end-of-file (EOF) character."; break;
                case SerialError.RXParity: reason =  "The hardware detected a parity error."; break;
                case SerialError.TXFull: reason = "The application tried to transmit a character, but the output buffer was full."; break;
                default: reason = string.Empty; break;
            }           
            Log.LogWarning(ModuleName, $"GPS port warning: {e.EventType}. {reason} Restarting connection to serial port.");
            Restart();
        }

        /// <summary>
        /// Build returns null for lines such as unsupported sentence types; those are logged but
        /// raise no event. Exceptions Build throws for malformed sentences propagate to the caller.
        /// </summary>
        private void RaiseGpsEvent(string message)
        {
           LogIfNecessary(message);

            var args = GpsEventArgs.Build(message);
            if (args != null)
            {
                OnPositionChanged(args);
            }
        }

        /// <summary>
        /// Stops and restarts on a thread-pool thread, so the calling error handler returns without
        /// waiting for the close, the 250 ms pause and the reopen. Unlike the constructor, a failed
        /// reopen is not retried here.
        /// </summary>
        private void Restart()
        {
            WaitCallback wc = a =>
            {
                StopGps();
                StartGps();
            };

            ThreadPool.QueueUserWorkItem(wc);
        }

        /// <summary>
        /// Returns true when the port was opened or when GPS is disabled in settings. It returns
        /// false only when opening the port or writing the initialization string throws. StopGps
        /// runs first inside the same reentrant lock and detaches the event handlers that are
        /// attached again below, so a restart never subscribes twice.
        /// </summary>
        private bool StartGps()
        {
            lock (this)
            {
                if (m_settings.Enabled)
                {
                    StopGps();

                    Log.LogDebug(ModuleName, "StartGps");
                    try
                    {
                        // A fresh start begins a new count of consecutive errors toward
                        // OnSerialPortError's limit.
                        m_filter.ResetErrorCount();

                        if (s_isUnix)
                        {
                            // On Unix no SerialPort is created; an exception from opening the
                            // device file falls to the catch below and gives false.
                            OpenUnixPort();
                            return true;
                        }

                        if (m_gpsSerialPort == null)
                        {
                            m_gpsSerialPort = new SerialPort();
                        }

                        // Handlers and settings are applied before Open, and the initialization
                        // string is sent only once the port is open.
                        m_gpsSerialPort.ErrorReceived += HandleErrorReceived;
                        m_gpsSerialPort.DataReceived += DataReceivedHandler;
                        m_gpsSerialPort.PortName = string.Format("COM{0}", m_settings.ComPort);
                        m_gpsSerialPort.BaudRate = m_settings.BaudRate;
                        m_gpsSerialPort.DtrEnable = true;
                        m_gpsSerialPort.RtsEnable = true;
                        m_gpsSerialPort.ReadTimeout = 1000;
                        m_gpsSerialPort.Open();
                        m_gpsSerialPort.Write(m_settings.InitializationString);
                    }
                    catch (Exception e)
                    {
                        Log.LogError(ModuleName, $"GPS port COM{m_settings.ComPort} cannot be opened.", e);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Closes whichever port is open, under the same lock as StartGps. The handlers are removed
        /// in finally, so they are detached even if Close throws. The 250 ms pause holds the lock,
        /// which delays any StartGps waiting to reopen. The SerialPort object is kept for reuse.
        /// </summary>
        private void StopGps()
        {
            lock (this)
            {
                // Clearing the field tells the reader thread for this stream to stop without
                // logging an error.
                if (m_unixPort != null)
                {
                    Log.LogDebug(ModuleName, "StopGps");
                    m_unixPort.Dispose();
                    m_unixPort = null;
                }

                if (m_gpsSerialPort == null)
                {
                    return;
                }

                Log.LogDebug(ModuleName, "StopGps");
                try
                {
                    if (m_gpsSerialPort.IsOpen)
                    {
                        m_gpsSerialPort.Close();
                    }
                }
                catch (Exception e)
                {
                    Log.LogWarning(ModuleName, $"Port {m_gpsSerialPort.PortName} could not be closed.", e);
                }
                finally
                {
                    m_gpsSerialPort.DataReceived -= DataReceivedHandler;
                    m_gpsSerialPort.ErrorReceived -= HandleErrorReceived;

                }

                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Opens the device file COMn from the working directory for reading and writing, then
        /// sends and flushes the initialization string. The stream is stored before the reader
        /// starts, because the reader's loop stops as soon as its stream differs from m_unixPort.
        /// The background thread does not keep the process alive.
        /// </summary>
        private void OpenUnixPort()
        {
            var port = new FileStream($"COM{m_settings.ComPort}", FileMode.Open, FileAccess.ReadWrite);
            var initialization = Encoding.ASCII.GetBytes(m_settings.InitializationString);
            port.Write(initialization, 0, initialization.Length);
            port.Flush();
            m_unixPort = port;

            var reader = new Thread(() => ReadUnixPort(port)) { Name = ModuleName, IsBackground = true };
            reader.Start();
        }

        private void ReadUnixPort(FileStream port)
        {
            // Reads up to 1024 bytes at a time and hands each chunk to the filter decoded as
            // ASCII. The loop ends when Read returns 0 or when StopGps or a restart has replaced
            // the stream. A chunk read after replacement is dropped.
            var buffer = new byte[1024];
            try
            {
                int count;
                while ((count = port.Read(buffer, 0, buffer.Length)) > 0 && port == m_unixPort)
                {
                    m_filter.Enqueue(Encoding.ASCII.GetString(buffer, 0, count));
                }
            }
            catch (Exception e)
            {
                // A port closed by StopGps ends its reader quietly.
                if (port == m_unixPort)
                {
                    Log.LogError(ModuleName, "Read error.", e);
                }
            }
        }
    }
}
