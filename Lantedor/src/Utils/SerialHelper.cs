/*
 * Wraps one SerialPort for simple text and byte exchange with a device. The constructors only
 * configure the port: 8 data bits, no parity, one stop bit and a 2 second read timeout. Connect
 * must be called before any read or write. While the port is closed, every read and write quietly
 * does nothing or returns an empty value. Reads block until data arrives or the timeout passes, in
 * which case SerialPort's TimeoutException reaches the caller. Dispose closes the port and drops
 * it, after which the instance cannot be used again.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Lantedor.Utils
{
    /// <summary>
    /// Test Harness class used to abstract Serial Communication with a certain device
    /// </summary>
    public class SerialHelper
    {
        /// <summary>
        /// Owned by this instance; Dispose closes it and sets it to null.
        /// </summary>
        private SerialPort m_objSerial;

        /// <summary>
        /// Used as the ReadTimeout in milliseconds, which bounds how long each Read waits.
        /// </summary>
        private const int PINGPERIOD = 2000;
        private const int DEFAULTBAUDRATE = 9600;
        private const string SERIALPORT = "COM1";
        private bool m_fDisposed;

        public bool IsConnected
        {
            get { return m_objSerial.IsOpen; }
        }

        public string ComPort
        {
            get { return m_objSerial.PortName; }
        }

        /// <summary>Initializes a new instance of the <see cref="SerialHelper" /> class.</summary>
        public SerialHelper() : this(SERIALPORT, DEFAULTBAUDRATE)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerialHelper"/> class.
        /// The Baudrate used is the default baudrate
        /// </summary>
        /// <param name="szSerialPort">The name of the serial port.</param>
        public SerialHelper(string szSerialPort) : this(szSerialPort, DEFAULTBAUDRATE)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerialHelper"/> class.
        /// Setup the serial port
        /// </summary>
        /// <param name="szSerialPort">The name of the serial port.</param>
        /// <param name="iBaudRate">The i baud rate.</param>
        public SerialHelper(string szSerialPort, int iBaudRate)
        {
            m_objSerial = new SerialPort(szSerialPort, iBaudRate, Parity.None, 8, StopBits.One);
            m_objSerial.ReadTimeout = PINGPERIOD;
        }

        /// <summary>
        /// Finalizer path; Dispose(false) goes through the same close logic as an explicit dispose.
        /// </summary>
        ~SerialHelper()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            if (!m_fDisposed)
            {
                Dispose(true);
                // Suppressing finalization after an explicit dispose avoids a second pass from the
                // finalizer.
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="fDisposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        public void Dispose(bool fDisposing)
        {
            if (!m_fDisposed)
            {
                // Set before closing, so a repeated call from Dispose or the finalizer does
                // nothing.
                m_fDisposed = true;
                if (m_objSerial != null)
                {
                    if (m_objSerial.IsOpen)
                    {
                        m_objSerial.Close();
                    }
                    m_objSerial = null;
                }
            }
        }

        /// <summary>Opens the serial port</summary>
        public void Connect()
        {
            try
            {
                // SerialPort.Open throws InvalidOperationException when the port is already open;
                // other failures, such as a port that is in use or missing, land in the general
                // catch. No exception leaves Connect, so callers should check IsConnected
                // afterwards.
                m_objSerial.Open();
                Thread.Sleep(100);
            }
            catch (InvalidOperationException ex)
            {
                Trace.Write("Serial Port already Open, ex = {0}", ex.Message);
            }
            catch (Exception e)
            {
                Trace.Write("Error opening serial port, ex = {0}", e.Message);
            }
        }

        /// <summary>Closes the serial port</summary>
        public void Disconnect()
        {
            // Only InvalidOperationException is caught here; other exceptions from Close reach the
            // caller.
            try
            {
                m_objSerial.Close();
                Thread.Sleep(100);
            }
            catch (InvalidOperationException ie)
            {
                Trace.Write(ie.Message);
            }
        }

        /// <summary>Reads a byte amount from the serial port</summary>
        /// <returns>A byte.</returns>
        public byte ReadByte()
        {
            var t1 = new byte[1];

            if (m_objSerial.IsOpen)
                m_objSerial.Read(t1, 0, 1);

            // With the port closed, the zero-filled buffer yields 0, which the caller cannot tell
            // apart from a received zero byte.
            return t1[0];
        }

        /// <summary>Read a specific count of byte from the serial port</summary>
        /// <param name="iCount">The amount of byte to read.</param>
        /// <returns>A string of read data.</returns>
        public string ReadCount(int iCount)
        {
            var szReturn = string.Empty;

            if (m_objSerial.IsOpen)
            {
                var byteReads = new byte[iCount];
                // Blocks for up to the read timeout. The bytes are then decoded as ASCII, where
                // values above 127 become '?'.
                var iRead = m_objSerial.Read(byteReads, 0, iCount);
                szReturn = Encoding.ASCII.GetString(byteReads, 0, iRead);
            }

            return szReturn;
        }

        /// <summary>Reads all data waiting inside the serial port buffer.</summary>
        /// <returns>String of data.</returns>
        public string ReadAll()
        {
            var szReturn = string.Empty;
            // BytesToRead is sampled once, so bytes that arrive during the read wait for the next
            // call. With nothing pending, the empty result comes back at once without waiting.
            var iBytesToRead = m_objSerial.IsOpen ? m_objSerial.BytesToRead : 0;

            if (m_objSerial.IsOpen && (iBytesToRead > 0))
            {
                var byteReads = new byte[iBytesToRead];
                var iRead = m_objSerial.Read(byteReads, 0, iBytesToRead);
                szReturn = Encoding.ASCII.GetString(byteReads, 0, iRead);
            }

            return szReturn;
        }

        /// <summary>Continuously reads from the serial port until the string to find has been found.</summary>
        /// <param name="szToFind">The string to find.</param>
        public void ReadUntil(string szToFind)
        {
            var intX = 0;
            var t1 = new byte[1];
            var t2 = Encoding.ASCII.GetBytes(szToFind);
            var charfound = 0;

            if (m_objSerial.IsOpen)
            {
                // The loop exits only on a full match. If the device goes quiet, Read throws
                // TimeoutException after the read timeout, which ends the wait.
                while (true)
                {
                    m_objSerial.Read(t1, intX, 1);

                    // charfound counts consecutive matching bytes. Searching for "OK", the bytes
                    // 'x', 'O', 'K' move it to 0, 1 and 2, and the method returns on 'K'. A byte
                    // that does not match sets it to one if it equals the first character, else zero.
                    if (t1[0] != t2[charfound])
                    {
                        charfound = (t1[0] == t2[0]) ? 1 : 0;
                    }
                    else
                    {
                        charfound++;
                        if (charfound == szToFind.Length)
                        {
                            return;
                        }
                    }
                }
            }
        }


        /// <summary>Sends data through the serial port</summary>
        /// <param name="command">String to write to the serial port.</param>
        public void Write(string command)
        {
            var t1 = Encoding.ASCII.GetBytes(command);

            if (m_objSerial.IsOpen)
            {
                // ASCII encoding gives one byte per character, so the string length equals the
                // byte count. Non-ASCII characters are sent as '?'.
                m_objSerial.Write(t1, 0, command.Length);
            }
        }

        /// <summary>Sends data through the serial port</summary>
        /// <param name="command">Bytes to write to the serial port.</param>
        public void Write(byte[] command)
        {
            // A closed port makes the write a silent no-op.
            if (m_objSerial.IsOpen)
            {
                m_objSerial.Write(command, 0, command.Length);
            }
        }
    }
}
