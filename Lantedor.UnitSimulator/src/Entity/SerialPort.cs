/*
 * Bridges a serial port entity to a TCP socket and to HTTP requests. Open starts a TCP listener on
 * the configured NIC address and port, then opens the COM port named in the unit's XML
 * configuration. Bytes from the single connected TCP client are written to the port, and bytes
 * read from the port are sent back to that client. On Unix, a port that fails to open as a serial
 * port is opened as a plain file with its own reader thread; otherwise a polling thread stands in
 * for DataReceived. OnSimulatedSerialData exposes the same port over HTTP, and Close tears
 * everything down.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Utilities;

namespace Lantedor.UnitSimulator.Entity {
    public class SerialPort : Entity {
        /// <summary>
        /// Milliseconds. The read timeout also serves as the sleep length when a poll finds no
        /// bytes waiting.
        /// </summary>
        public const int SERIAL_PORT_READ_TIMEOUT = 30;
        public const int SERIAL_PORT_WRITE_TIMEOUT = 30;
        /// <summary>
        /// Largest number of bytes moved from the port to the TCP client in one read.
        /// </summary>
        public const int SERIAL_PORT_READ_BUFFERSIZE = 512;

        /// <summary>
        /// Held by both the accept callback and the receive callback, so swapping the connected
        /// socket never interleaves with a read on it.
        /// </summary>
        private readonly object _SocketReadLock = new object(); //used for lock when a connection is opened

        /// <summary>
        /// The only current TCP client. It is null until the first client is accepted, and bytes
        /// read from the port are sent to it.
        /// </summary>
        private Socket _ConnectedSocket = null; //wait for TCP connection

        // controls the access of the socket used for COM port connection
        private Socket _ListeningSocket = null;
        private readonly UInt16 _TCPPort; //Port for serial over TCP connection

        // Used for the physical serial COM port connection
        private System.IO.Ports.SerialPort m_serialPort;

        // Under Mono on Unix, the device file when SerialPort can't open the device (a pseudo-terminal has no modem lines)
        private System.IO.FileStream m_unixPort;

        /// <summary>
        /// True only while Close runs, so callbacks fired by closing sockets return early.
        /// </summary>
        private bool _Closing; //used to determine if the simulator is shuting down or not

        public event EventHandler SerialPortEvent;

        public SerialPort(int entityNumber, Unit unit, UInt16 tcpPort) : base(entityNumber, unit) {
            _TCPPort = tcpPort;
        }

        /// <summary>
        /// Returns true when either a serial port or a Unix file stream ends up open. Settings come
        /// from the XML configuration for this entity number.
        /// </summary>
        private bool OpenSerialPortConnection() {
            try {
                // Any previous port is closed first, so a reopen does not leave two readers
                // running.
                CloseSerialPortConnection();

                //mandatory
                Thread.Sleep(5);

                m_serialPort = new System.IO.Ports.SerialPort();
                m_serialPort.ReadTimeout = SERIAL_PORT_READ_TIMEOUT;
                m_serialPort.WriteTimeout = SERIAL_PORT_WRITE_TIMEOUT;
                m_serialPort.PortName = m_unit.XMLConfig.GetSerialPortLocalPort(EntityNbr);
                m_serialPort.BaudRate = m_unit.XMLConfig.GetSerialPortSpeed(EntityNbr);
                m_serialPort.DataBits = m_unit.XMLConfig.GetSerialPortDataBits(EntityNbr);
                m_serialPort.Parity = m_unit.XMLConfig.GetSerialPortParity(EntityNbr);
                m_serialPort.StopBits = m_unit.XMLConfig.GetSerialPortStopBits(EntityNbr);
                m_serialPort.DtrEnable = false;
                m_serialPort.RtsEnable = false;
                m_serialPort.Handshake = Handshake.None;

                // The port is opened only when its name is listed by GetPortNames. Otherwise it
                // stays closed and the method returns false.
                var availablePorts = new List<string>(System.IO.Ports.SerialPort.GetPortNames());
                if (availablePorts.Contains(m_serialPort.PortName)) {
                    try {
                        m_serialPort.Open();
                    } catch (System.IO.IOException) when (Environment.OSVersion.Platform == PlatformID.Unix) {
                        // On Unix, an IOException from Open switches to a raw file stream on the
                        // same device. The early return skips the DataReceived setup below.
                        OpenUnixPort(m_serialPort.PortName);
                        return true;
                    }
                }

            } catch (Exception e) {
                // Setup errors are caught here, and the method falls through to the IsOpen check.
                string err = "Exception thrown in OpenSerialPortConnection : ";
                err += e.Message;
            }

            // The handler is attached only once the port is really open.
            if (m_serialPort.IsOpen) {
                m_serialPort.DataReceived += new SerialDataReceivedEventHandler(OnSerialPortDataReceived);
                if (Environment.OSVersion.Platform == PlatformID.Unix) {
                    // Mono never raises DataReceived: the same handler polls the port on a thread of its own.
                    var port = m_serialPort;
                    // The loop stops as soon as m_serialPort points to another object or the port
                    // closes. Each idle call sleeps 30 ms, so the loop does not spin.
                    new Thread(() => { while (port == m_serialPort && port.IsOpen) OnSerialPortDataReceived(port, null); }) { IsBackground = true }.Start();
                }
                return true;
            }

            return false;
        }


        private void OpenUnixPort(string portName) {
            // A buffer size of 1 turns off FileStream buffering, so writes reach the device
            // directly. The reader loop ends when Read returns 0, when disposing the stream makes
            // Read throw, or when m_unixPort is replaced.
            var port = new System.IO.FileStream(portName, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite, 1);
            m_unixPort = port;
            new Thread(() => {
                byte[] inData = new byte[SERIAL_PORT_READ_BUFFERSIZE];
                int countRead;
                try {
                    while ((countRead = port.Read(inData, 0, inData.Length)) > 0 && port == m_unixPort) {
                        try {
                            // While no client is connected, _ConnectedSocket is null; the
                            // exception is caught and those bytes are dropped.
                            _ConnectedSocket.Send(inData, 0, countRead, SocketFlags.None);
                        } catch (Exception) {
                        }
                    }
                } catch (Exception) {
                    // a port closed by CloseSerialPortConnection ends its reader
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Returns false only when closing throws. A port that is already closed counts as success.
        /// </summary>
        private bool CloseSerialPortConnection() {
            bool success = true;

            try {
                // Disposing the stream makes the reader thread's blocked Read throw, which ends
                // that thread.
                if (m_unixPort != null) {
                    m_unixPort.Dispose();
                    m_unixPort = null;
                }
                if (m_serialPort != null && m_serialPort.IsOpen) {
                    //make sure we are no longer listenning any more
                    m_serialPort.DataReceived -= new SerialDataReceivedEventHandler(OnSerialPortDataReceived);
                    m_serialPort.Close();
                    m_serialPort.Dispose();
                    // Setting the field to null also ends the Unix polling thread, since its
                    // captured port no longer equals m_serialPort.
                    m_serialPort = null;
                }
            } catch (Exception e) {
                string err = "Exception thrown in CloseSerialPortConnection : ";
                err += e.Message;
                success = false;
            }
            return success;
        }

        // COM port data received
        private void OnSerialPortDataReceived(object sender, SerialDataReceivedEventArgs e) {
            try {
                byte[] inData = new byte[SERIAL_PORT_READ_BUFFERSIZE];

                //get how many bytes are actually available
                int bytesToRead = m_serialPort.BytesToRead;

                //sleep for 30 ms in case
                if (bytesToRead <= 0) {
                    // With nothing pending, the sleep keeps the Unix polling loop from spinning.
                    Thread.Sleep(SERIAL_PORT_READ_TIMEOUT);
                } else {
                    int countRead = 0;

                    // Example: with 700 bytes pending, this call reads 512 and the remaining 188
                    // are picked up by the next call.
                    if (bytesToRead < SERIAL_PORT_READ_BUFFERSIZE) {
                        countRead = m_serialPort.Read(inData, 0, bytesToRead);
                    } else {
                        //make sure we have enough space to read by overrunning the buffer
                        countRead = m_serialPort.Read(inData, 0, SERIAL_PORT_READ_BUFFERSIZE);
                    }

                    // send
                    if (countRead > 0) {
                        try {
                            // A SocketException is ignored. A null socket throws a
                            // NullReferenceException, which the outer catch absorbs, so the bytes
                            // are dropped.
                            _ConnectedSocket.Send(inData, 0, countRead, SocketFlags.None);
                        }
                        catch (SocketException) {
                        }
                    }
                }
            } catch (Exception ex) {
                string err = "Exception thrown in OnSerialPortDataReceived : ";
                err += ex.Message;
            }
        }


        /// <summary>
        /// Simulates serial port reads (GET) and writes (PUT) over HTTP.
        /// </summary>
        /// <param name="context">The Http Context associated to this command</param>
        public void OnSimulatedSerialData(HttpContext context) {
            switch (context.Request.Method) {
                case HttpMethodTypes.Get: {
                    // GET drains whatever is pending on the port into the response in chunks of up
                    // to 100 bytes.
                    byte[] data = new byte[100];

                    context.Response.Status = HttpResponseStatusCodes.Ok;

                    int bytes;
                    do {
                        // Loops until Receive returns 0, so the last pass writes zero bytes before
                        // the stream is disposed.
                        bytes = Receive(data);
                        context.ResponseStream.Write(data, 0, bytes);
                        context.ResponseStream.Flush();
                    } while (bytes > 0);

                    context.ResponseStream.Dispose();
                    break;
                }

                case HttpMethodTypes.Put: {
                    byte[] data = new byte[100];
                    int bytes = 0;

                    // The body is encoded as UTF-8 and sent in 100-byte chunks. Example: 250 bytes
                    // go out as 100, 100 and 50, then a 0-byte Send that ends the loop.
                    System.IO.Stream stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(context.Request.Body));

                    do {
                        bytes = stream.Read(data, 0, data.Length);

                        try {
                            Send(data, bytes);
                        } catch (HttpListenerException) {
                            break;
                        } catch (TimeoutException) {
                            break;
                        } catch (System.IO.IOException) {
                            break;
                        }
                    } while (bytes > 0);

                    context.Response.Status = HttpResponseStatusCodes.Ok;
                    context.Close();
                    break;
                }

                default:
                    // Any method other than GET or PUT gets 405 Method Not Allowed.
                    context.Response.Status = HttpResponseStatusCodes.MethodNotAllowed;
                    context.Close();
                    break;
            }
        }

        public void Close() {
            // Set before any socket is closed, so accept and receive callbacks triggered by the
            // closing see it and return.
            _Closing = true;
            CloseSerialPortConnection();

            if (_ListeningSocket != null) {
                _ListeningSocket.Close();
                _ListeningSocket = null;
            }

            if (_ConnectedSocket != null) {
                _ConnectedSocket.Close();
                _ConnectedSocket = null;
            }

            // Reset so that a later Open can accept connections again.
            _Closing = false;
        }

        public void Open() {
            // The address family follows NicUtilities.UseIPv4 and must match the binding address
            // taken from NicUtilities.IP.
            _ListeningSocket = new Socket((NicUtilities.UseIPv4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6), SocketType.Stream, ProtocolType.Tcp);

            IPAddress bindingAddress = NicUtilities.IP.Address;

            IPEndPoint endPoint = new IPEndPoint(bindingAddress, _TCPPort);
            _ListeningSocket.Bind(endPoint);
            // Up to 100 connections may queue, though only one is served at a time.
            _ListeningSocket.Listen(100);
            _ListeningSocket.BeginAccept(new AsyncCallback(AsyncClientConnection), _ListeningSocket);

            // The result is ignored, so the TCP listener stays up even when the port fails to
            // open.
            OpenSerialPortConnection();
        }

        public void TriggerSerialPortEvent(String state) {
            // The local copy keeps an unsubscribe between the null check and the call from leaving
            // a null delegate.
            EventHandler handler = SerialPortEvent;

            if (handler != null) {
                handler(this, new SerialPortEventArgs { State = state });
            }
        }

        private void AsyncClientConnection(IAsyncResult ar) {
            if (_Closing || _ListeningSocket == null)
                return;

            try {
                //first thing to do ...
                _ListeningSocket.BeginAccept(new AsyncCallback(AsyncClientConnection), _ListeningSocket);

                //force only one connection at a time, because of the root com port, some problems may occur i.e.) Probing and another connection are conflicting
                lock (_SocketReadLock) {
                    // A newly accepted client replaces and closes the previous one.
                    if (_ConnectedSocket != null && _ConnectedSocket.Connected)
                        _ConnectedSocket.Close();

                    _ConnectedSocket = _ListeningSocket.EndAccept(ar);
                    // NoDelay turns off Nagle's algorithm, so small serial chunks are sent at
                    // once.
                    _ConnectedSocket.NoDelay = true;
                    SerialPortConnectionState state = new SerialPortConnectionState();
                    state.workSocket = _ConnectedSocket;
                    //now initiate an asynchronous read too ...
                    _ConnectedSocket.BeginReceive(state.buffer, 0, SerialPortConnectionState.BufferSize, 0, new AsyncCallback(ReadSerialPortTCPData), state);
                }
            } catch (ObjectDisposedException) {
                // Close disposes the listener, which surfaces here; clearing the field stops
                // further accepts.
                _ListeningSocket = null;
            } catch (SocketException) {
            }
        }

        /// <summary>
        /// Per-connection state passed through BeginReceive. Each read fills at most 1024 bytes of
        /// buffer.
        /// </summary>
        public class SerialPortConnectionState {
            public Socket workSocket = null;
            public const int BufferSize = 1024;
            public byte[] buffer = new byte[BufferSize];
            public StringBuilder sb = new StringBuilder();
        }

        private void ReadSerialPortTCPData(IAsyncResult ar) {
            if (_Closing)
                return;

            if (ar.AsyncState == null)
                return;

            try {
                lock (_SocketReadLock) {
                    SerialPortConnectionState state = (SerialPortConnectionState)ar.AsyncState;

                    Socket workSocket = state.workSocket;

                    if (workSocket != null && workSocket.Connected) {
                        // EndReceive completes the read that was started in AsyncClientConnection
                        // or in the previous pass of this method.
                        int bytesRead = workSocket.EndReceive(ar);

                        // Zero bytes means the client closed its side. In that case the socket is
                        // closed and no new receive is armed.
                        if (bytesRead > 0) {
                            // BitConverter.ToString writes the bytes as dashed hex pairs; for
                            // example, bytes 0x41 and 0x0D log as "41-0D".
                            m_unit.Log("Received " + bytesRead + " bytes on TCP Serial Port.\n Data: " + BitConverter.ToString(state.buffer, 0, bytesRead) + " \n", "", LogArgumentSeverity.Info);

                            // The data is written to the port before the next receive is armed, so
                            // chunks reach the port in arrival order.
                            Send(state.buffer, bytesRead);
                            try {
                                workSocket.BeginReceive(state.buffer, 0, SerialPortConnectionState.BufferSize, SocketFlags.None, new AsyncCallback(ReadSerialPortTCPData), state);
                            } catch (ObjectDisposedException) {
                                workSocket.Close();
                            }
                        } else {
                            //this is odd ...
                            workSocket.Close();
                        }
                    }
                }
            } catch (Exception) {
                // Any failure closes this connection's socket, which ends its receive chain.
                SerialPortConnectionState failedState = ar.AsyncState as SerialPortConnectionState;
                if (failedState != null && failedState.workSocket != null)
                    failedState.workSocket.Close();
            }
        }


        /// <summary>
        /// Returns the number of bytes copied. It returns 0 when nothing is pending, when the
        /// buffer is null, or when the read throws, which includes the case where only the Unix
        /// file stream is open and m_serialPort is null.
        /// </summary>
        private int Receive(byte[] outData) {
            int count = 0;

            try {
                int bytesToRead = m_serialPort.BytesToRead;
                if (bytesToRead > 0 && outData != null) {
                    count = m_serialPort.Read(outData, 0, Math.Min(bytesToRead, outData.Length));
                }
            } catch (Exception ex) {
                string err = "Exception thrown in OnSerialPortDataReceived : ";
                err += ex.Message;
            }

            return count;
        }

        /// <summary>
        /// Prefers the open serial port, falling back to the Unix stream, which is flushed after
        /// each write. With neither open, the data is dropped. Only SocketException is caught here,
        /// so timeouts and I/O errors reach the caller.
        /// </summary>
        public void Send(byte[] data, int numBytes) {
            try {
                if (m_serialPort != null && m_serialPort.IsOpen)
                    m_serialPort.Write(data, 0, numBytes);
                else if (m_unixPort != null) {
                    m_unixPort.Write(data, 0, numBytes);
                    m_unixPort.Flush();
                }
            } catch (SocketException) {
            }
        }

        /// <summary>
        /// Event arguments carrying the serial port state.
        /// </summary>
        public class SerialPortEventArgs : EventArgs {
            /// <summary>
            /// The state text passed to TriggerSerialPortEvent.
            /// </summary>
            public String State { get; set; }
        }
    }
}
