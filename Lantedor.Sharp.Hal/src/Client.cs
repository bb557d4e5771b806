/*
 * Talks to a local service over the named pipe SharpService with a line protocol: each call writes
 * one command line, such as GetRelay(2), and reads exactly one reply line. Connect must run before
 * any command, because it creates the reader and writer that every command uses and sizes the
 * shared input and relay name tables. Each command takes m_clientLock with a non-blocking
 * TryEnter, so a second thread calling during a request gets BadReplyException("Resource busy.")
 * instead of waiting. Replies that begin with Error: become BadReplyException through
 * ValidateLine. Other replies are parsed with CommandManager.ConvertReply, Double.Parse or
 * Enum.Parse, or are split on the two separator characters.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Security;
using System.Globalization;

using Lantedor.Sharp.Hal.Io;

namespace Lantedor.Sharp.Hal {
    public class Client : IHalClient, IDisposable{
        /// <summary>
        /// Separates whole entries in list replies from GetFirmwareVersions and GetMonitorData, so
        /// a reply holding two units yields two array elements.
        /// </summary>
        public const char FirmwareNewLine = ',';
        /// <summary>
        /// Separates the per-channel fields inside a reply, such as the input values from
        /// GetAuxInputStates or the relay values from GetRelays.
        /// </summary>
        public const char FirmwareSeparator = '|';
        /// <summary>
        /// Sent as the second argument of every Reboot request, whereas HoldReboot passes the
        /// caller's own timeout.
        /// </summary>
        private const int ShutdownRequestTimeout = 3600; //The max timeout in second for a reboot request.

        /// <summary>
        /// Fixed to camera index 0: the getter takes the single element of GetCameraSerialNumbers
        /// and the setter calls SetCameraSerialNumber(0, value), so every access is a full pipe
        /// round trip.
        /// </summary>
        public string CameraSerialNumber {
            get { return GetCameraSerialNumbers()[0]; }
            set { SetCameraSerialNumber(0, value); }
        }

        /// <summary>
        /// Read-only, and each read sends GetIllumID() through the pipe instead of returning a
        /// cached value.
        /// </summary>
        public CommandManager.IllumIDType IllumId {
            get { return GetIllumId(); }
        }

        /// <summary>
        /// Uses camera 0, the only index the underlying methods forward to the service.
        /// </summary>
        public bool StatusLedCovertMode {
            get { return GetStatusLedCovertMode(0); }
            set { SetStatusLedCovertMode(0, value); }
        }

        /// <summary>
        /// Wraps the private GetStatusPlatereader and SetStatusPlatereader, which are reachable
        /// only through this property.
        /// </summary>
        public bool StatusPlatereader {
            get { return GetStatusPlatereader(); }
            set { SetStatusPlatereader(value); }
        }

        /// <summary>
        /// Only builds the pipe object for the local pipe named SharpService. Nothing is connected,
        /// and the reader and writer stay null until Connect runs, so no command may be called
        /// before Connect.
        /// </summary>
        public Client() {
            m_clientPipe = new NamedPipeClientStream("SharpService");
            m_clientLock = new object();
            m_disposed = false;
        }

        public void Dispose() {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sets m_disposed first, so a repeated call does nothing and every command afterwards
        /// throws ObjectDisposedException. The reader and writer are disposed only while the pipe
        /// is still connected. The pipe is closed on every managed dispose, and all three
        /// references are dropped in both paths.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!m_disposed) {
                m_disposed = true;
                if (disposing) {
                    if (m_clientPipe.IsConnected) {
                        if (m_clientPipeWriter != null) m_clientPipeWriter.Dispose();
                        if (m_clientPipeReader != null) m_clientPipeReader.Dispose();
                    }
                    m_clientPipe.Close();
                }
                m_clientPipe = null;
                m_clientPipeReader = null;
                m_clientPipeWriter = null;
            }
        }

        /// <summary>
        /// Sends the requester name so the service can match it to an earlier HoldReboot under the
        /// same name. Only an Error: reply has an effect, and it throws.
        /// </summary>
        public void CancelHoldReboot(string requesterName) {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            // TryEnter with no timeout fails at once when another thread holds the lock, so
            // concurrent callers get an exception instead of queuing. Every command below opens
            // with the same guard.
            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("CancelHoldReboot({0})", requesterName);
                string reply = m_clientPipeReader.ReadLine(); //grab but ignore reply.
                ValidateLine(reply);
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Must run before any command. The timeout goes to NamedPipeClientStream.Connect, which
        /// counts it in milliseconds and throws TimeoutException if the service does not accept in
        /// time. A pipe that is already connected skips the wait, but the reader and writer are
        /// still created anew.
        /// </summary>
        public void Connect(int timeout) {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            if (!m_clientPipe.IsConnected) m_clientPipe.Connect(timeout);
            m_clientPipeReader = new StreamReader(m_clientPipe);
            // AutoFlush sends each command line as soon as it is written. Without it the request
            // could stay in the writer's buffer while ReadLine waits for a reply that never comes.
            m_clientPipeWriter = new StreamWriter(m_clientPipe) { AutoFlush = true };
            // These two round trips need the reader and writer created just above. They size the
            // static name tables to the number of inputs and relays the service reports.
            SetInputNames(GetAuxInputStates().Length);
            SetRelayNames(GetRelays().Length);
        }

        //Input
        public string[] GetAuxInputNames() {
            // Returns the static table built by SetInputNames, for example A, B and C for three
            // inputs. It is empty until Connect or GetAuxInputStates sizes it, and it makes no
            // pipe call and no disposed check.
            return s_auxInputNames;
        }

        /// <summary>
        /// Parses a reply such as 1|0|1 into three booleans, one per input, each converted by
        /// CommandManager.ConvertReply. Empty fields are dropped, so 1||0 gives two values. A null
        /// or empty reply returns null and leaves the name table as it was.
        /// </summary>
        public bool[] GetAuxInputStates() {
            bool[] states = null;

            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");
            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("GetAuxInputStates()");
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);

                if (!String.IsNullOrEmpty(reply)) {
                    string[] stateStr = reply.Split(new[] { FirmwareSeparator }, StringSplitOptions.RemoveEmptyEntries);
                    int nbInput = stateStr.Length;

                    states = new bool[nbInput];
                    // The loop counts i from 1 and writes index i - 1, so the array is filled from
                    // 0 to nbInput - 1.
                    for (int i = 1; i <= nbInput; i++) {
                        states[i - 1] = CommandManager.ConvertReply<bool>(stateStr[i - 1]);
                    }

                    // Keeps the shared name table the same length as the latest reply, so the
                    // entries of GetAuxInputNames line up with this array.
                    if (nbInput != s_auxInputNames.Length) SetInputNames(nbInput);
                }
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
            return states;
        }


        /// <summary>
        /// The reply is a single value converted to bool. The finally block releases the lock even
        /// when the conversion throws.
        /// </summary>
        public bool GetBiosWriteEnable() {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");
            if(!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("GetBiosWriteEnable()");
                var reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);
                var state = CommandManager.ConvertReply<bool>(reply);
                return state;
            } finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Returns true only when the reply holds exactly one non-empty field that converts to
        /// true. A null or empty reply returns false, and so does a reply with several fields such
        /// as 1|0.
        /// </summary>
        public bool GetButtonStatus() {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("GetButtonStatus()");
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);

                if (!String.IsNullOrEmpty(reply)) {
                    string[] temp = reply.Split(new[] { FirmwareSeparator }, StringSplitOptions.RemoveEmptyEntries);
                    if (temp.Length != 1) {
                        return false;
                    }
                    bool buttonStatus = CommandManager.ConvertReply<bool>(temp[0]);
                    return buttonStatus;
                }
                return false;
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }


        /// <summary>
        /// Fetches a list of Camera's serial numbers.  Currently, SharpEvo HAL
        /// only supports serial number for the first camera and returns a list
        /// with only one serial number
        /// </summary>
        /// <returns></returns>
        public string[] GetCameraSerialNumbers() {
            // Allocated before the disposed check. The array always has exactly one slot, filled
            // from the single GetCameraSerialNumber reply.
            var temp = new string[1];

            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("GetCameraSerialNumber()");
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);
                temp[0] = CommandManager.ConvertReply<string>(reply);

                return temp;
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Sends GetEnableHealthMonitor() and converts the one-line reply with ConvertReply.
        /// </summary>
        public bool GetEnableHealthMonitor() {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("GetEnableHealthMonitor()");
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);
                var bState = CommandManager.ConvertReply<bool>(reply);
                return bState;
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Sends GetEnableWatchdog() and converts the one-line reply with ConvertReply.
        /// </summary>
        public bool GetEnableWatchdog() {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("GetEnableWatchdog()");
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);
                var bState = CommandManager.ConvertReply<bool>(reply);
                return bState;
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Gets the Firmware version of all available hardware
        /// </summary>
        /// <param name="formatNumber">The format number</param>
        /// <returns></returns>
        /// <example>
        /// Sample output (Format 0):
        /// Camera|04.12.00.01,SBC|04.12.00.01
        ///
        /// Sample output(Format 1):
        /// DH4472SN-S-1-FW04.12.00.01-FLIC-F3F0G9J50480J1,MODSBC2-S-4-HWA03-BT07-E1.4-FW04.12.00.01-FLIC-F0A0F4J50290J5
        /// </example>
        public string[] GetFirmwareVersions(int formatNumber) {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");
            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                string[] firmwareVersions = new string[0];
                // The format number is sent unchanged, and the samples above show formats 0 and 1
                // giving different entry layouts.
                m_clientPipeWriter.WriteLine("GetFirmwareVersions({0})", formatNumber);
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);

                // A null reply, which ReadLine returns once the stream has ended, leaves the empty
                // array created above. An empty string reply splits into one empty element.
                if (reply != null) {
                    firmwareVersions = reply.Split(FirmwareNewLine);
                }
                return firmwareVersions;
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Get the capture frame rate of the camera in frame per second.
        /// </summary>
        /// <returns></returns>
        public double GetFrameRate() {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");
            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("GetFrameRate()");
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);
                // InvariantCulture keeps the dot as the decimal point on any machine locale, so
                // 29.97 parses the same everywhere. NumberStyles.Float also accepts exponent forms
                // such as 3.000000E+001.
                double rate = Double.Parse(reply, NumberStyles.Float, CultureInfo.InvariantCulture);
                return rate;
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Sends GetVersion() and returns the reply text unparsed, including null when the stream
        /// has ended.
        /// </summary>
        public string GetHalServiceVersion() {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");
            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("GetVersion()");
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);

                return reply;
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Parses the reply as a double with the invariant culture, the same way as GetFrameRate.
        /// </summary>
        public double GetIlluminatorConsecutivePulsesSumDurationsMax() {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");
            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("GetIlluminatorConsecutivePulsesSumDurationsMax()");
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);
                double sumDurationsMax = Double.Parse(reply, NumberStyles.Float, CultureInfo.InvariantCulture);
                return sumDurationsMax;
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Parses the reply as a double with the invariant culture, the same way as GetFrameRate.
        /// </summary>
        public double GetIlluminatorPulseDurationMax() {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");
            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("GetIlluminatorPulseDurationMax()");
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);
                double pulseDurationMax = Double.Parse(reply, NumberStyles.Float, CultureInfo.InvariantCulture);
                return pulseDurationMax;
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        public CommandManager.LedDisplay GetLedStatus() {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");
            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            CommandManager.LedDisplay lStatus = CommandManager.LedDisplay.LedOff;
            try {
                m_clientPipeWriter.WriteLine("GetLedStatus()");
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);
                // Enum.Parse accepts a member name or a numeric string and is case sensitive. A
                // reply that matches neither throws ArgumentException, and a null reply throws
                // ArgumentNullException. In both cases the lock is still released in finally.
                lStatus = (CommandManager.LedDisplay)Enum.Parse(typeof(CommandManager.LedDisplay), reply);
                return lStatus;
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Gets a number of monitored data
        /// </summary>
        /// <param name="formatNumber">The format number</param>
        public string[] GetMonitorData(int formatNumber) {
            // Splits the reply the same way as GetFirmwareVersions: one element per
            // comma-separated entry, or an empty array for a null reply.
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");
            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                string[] monitorData = new string[0];
                m_clientPipeWriter.WriteLine("GetMonitorData({0})", formatNumber);
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);

                if (reply != null) {
                    monitorData = reply.Split(FirmwareNewLine);
                }
                return monitorData;
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// The relay number goes into the command unchanged, as in GetRelay(2), and this client
        /// does no range check on it.
        /// </summary>
        public bool GetRelay(uint relay) {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("GetRelay({0})", relay);
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);
                bool state = CommandManager.ConvertReply<bool>(reply);
                return state;
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Parses relays the same way GetAuxInputStates parses inputs: 0|1 gives two states and,
        /// when the count changes, rebuilds the relay names as 1 and 2. A null or empty reply
        /// returns null.
        /// </summary>
        public bool[] GetRelays() {
            bool[] states = null;

            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");
            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("GetRelays()");
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);

                if (!String.IsNullOrEmpty(reply)) {
                    string[] stateStr = reply.Split(new[] { FirmwareSeparator } , StringSplitOptions.RemoveEmptyEntries);
                    int nbRelays = stateStr.Length;

                    states = new bool[nbRelays];
                    for (int i = 1; i <= nbRelays; i++) {
                        states[i - 1] = CommandManager.ConvertReply<bool>(stateStr[i - 1]);
                    }

                    // Keeps GetRelaysNames the same length as the count just reported.
                    if (nbRelays != s_relayNames.Length) SetRelayNames(nbRelays);
                }
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
            return states;
        }

        /// <summary>
        /// Returns the static table from SetRelayNames, with no pipe call and no disposed check.
        /// </summary>
        public string[] GetRelaysNames() {
            return s_relayNames;
        }

        /// <summary>
        /// Only camera 0 sends a request. Any other index still takes and releases the lock, then
        /// returns false without asking the service.
        /// </summary>
        public bool GetStatusLedCovertMode(uint camera) {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");
            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                if (camera == 0) {
                    m_clientPipeWriter.WriteLine("GetStatusLedCovertMode()");
                    string reply = m_clientPipeReader.ReadLine();
                    ValidateLine(reply);
                    bool state = CommandManager.ConvertReply<bool>(reply);
                    return state;
                }
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
            return false;
        }

        /// <summary>
        /// Sends GetStatusLedFocusMode() and converts the one-line reply to bool.
        /// </summary>
        public bool GetStatusLedFocusMode() {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");
            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("GetStatusLedFocusMode()");
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);
                bool state = CommandManager.ConvertReply<bool>(reply);
                return state;
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Sends GetStatusLedUpdateMode() and converts the one-line reply to bool.
        /// </summary>
        public bool GetStatusLedUpdateMode() {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");
            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("GetStatusLedUpdateMode()");
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);
                bool state = CommandManager.ConvertReply<bool>(reply);
                return state;
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Sends the requester name and timeout on one line, as in HoldReboot(Updater,60).
        /// CancelHoldReboot later takes the same name.
        /// </summary>
        public void HoldReboot(string requesterName, uint timeout) {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("HoldReboot({0},{1})", requesterName, timeout);
                string reply = m_clientPipeReader.ReadLine(); //grab but ignore reply.
                ValidateLine(reply);
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        public void Reboot(string requesterName)
        {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                // The fixed constant makes every request read like Reboot(name,3600).
                m_clientPipeWriter.WriteLine("Reboot({0},{1})", requesterName, ShutdownRequestTimeout); 
                string reply = m_clientPipeReader.ReadLine(); //grab but ignore reply.
                ValidateLine(reply);
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        public void SetBiosWriteEnable(bool enable) {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");    

            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                // String.Format writes the bool as True or False, which is the form every Set
                // command in this class sends.
                m_clientPipeWriter.WriteLine("SetBiosWriteEnable({0})", enable);
                string reply = m_clientPipeReader.ReadLine(); //grab but ignore reply.
                ValidateLine(reply);
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Only camera index 0 is forwarded. Other indexes return without sending anything and
        /// without raising an error.
        /// </summary>
        public void SetCameraSerialNumber(uint cameraIndex, string serialNumber) {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                if (cameraIndex == 0) {
                    m_clientPipeWriter.WriteLine("SetCameraSerialNumber({0})", serialNumber);
                    string reply = m_clientPipeReader.ReadLine(); //grab but ignore reply.
                    ValidateLine(reply);
                }
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Sends the flag as True or False, and an Error: reply throws.
        /// </summary>
        public void SetEnableHealthMonitor(bool healthMonMode) {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("SetEnableHealthMonitor({0})", healthMonMode);
                string reply = m_clientPipeReader.ReadLine(); //grab but ignore reply.
                ValidateLine(reply);
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Sends the flag as True or False, and an Error: reply throws.
        /// </summary>
        public void SetEnableWatchdog(bool watchdogMode) {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("SetEnableWatchdog({0})", watchdogMode);
                string reply = m_clientPipeReader.ReadLine(); //grab but ignore reply.
                ValidateLine(reply);
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Sets the EvoInterface Info.
        /// </summary>
        /// <param name="evoInterfaceInfo">The info message</param>
        /// <returns>How many bytes were set to Mux chip</returns>
        public string SetEvoInterfaceInfo(EvoInterfaceInfoClass evoInterfaceInfo) {
            // The argument is checked before the lock is taken, so a rejected info object never
            // reaches the pipe.
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            if (evoInterfaceInfo == null) {
                throw new Exception("EvoInterfaceInfo is null");
            }

            // Only the name EvoInterfaceInfo with WmiInfoVersion 1.0.0 is accepted. Anything else
            // throws a plain Exception that names the rejected value.
            if (!evoInterfaceInfo.Name.Equals("EvoInterfaceInfo")) {
                throw new Exception("EvoInterfaceInfo.name is not supported: " + evoInterfaceInfo.Name);
            }

            if (!evoInterfaceInfo.WmiInfoVersion.Equals("1.0.0")) {
                throw new Exception("EvoInterfaceInfo.WmiInfoVersion is not supported: " + evoInterfaceInfo.WmiInfoVersion);
            }

            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }

            try {
                // Serialization runs inside the lock, and its output becomes the single argument
                // of the SetEvoInterfaceInfo command.
                var infoStr = EvoInterfaceInfo.SerializeInfo(evoInterfaceInfo);
                m_clientPipeWriter.WriteLine("SetEvoInterfaceInfo({0})", infoStr);
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);
                // The raw reply line is returned to the caller without parsing.
                return reply;
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        public double SetFrameRate(double frameRate) {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            // Clamps the request to 10 through 60 frames per second before sending, so 75 becomes
            // 60 and 5 becomes 10. The lock is already held here, and the try that releases it
            // starts only after these lines.
            if (frameRate > 60.0) frameRate = 60.0;
            if (frameRate < 10.0) frameRate = 10.0;
            try {
                // The value is sent in invariant exponent form, so 30 goes out as 3.000000E+001.
                // The method returns the rate parsed from the reply, not the rate requested.
                m_clientPipeWriter.WriteLine("SetFrameRate({0})", frameRate.ToString("E", CultureInfo.InvariantCulture));
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);
                double rate = Double.Parse(reply, NumberStyles.Float, CultureInfo.InvariantCulture);
                return rate;
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        public void SetRelay(uint relay, bool state) {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                // state.ToString() produces True or False, the same text the other Set commands
                // get from their format placeholders.
                m_clientPipeWriter.WriteLine("SetRelay({0},{1})", relay, state.ToString());
                string reply = m_clientPipeReader.ReadLine(); //grab but ignore reply.
                ValidateLine(reply);
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Camera 0 only; for any other camera the call takes the lock and does nothing else.
        /// </summary>
        public void SetStatusLedCovertMode(uint camera, bool covertMode) {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                if (camera == 0) {
                    m_clientPipeWriter.WriteLine("SetStatusLedCovertMode({0})", covertMode);
                    string reply = m_clientPipeReader.ReadLine(); //grab but ignore reply.
                    ValidateLine(reply);
                }
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Sends the flag as True or False, and an Error: reply throws.
        /// </summary>
        public void SetStatusLedFocusMode(bool focusMode) {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("SetStatusLedFocusMode({0})", focusMode);
                string reply = m_clientPipeReader.ReadLine(); //grab but ignore reply.
                ValidateLine(reply);
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Sends the flag as True or False, and an Error: reply throws.
        /// </summary>
        public void SetStatusLedUpdateMode(bool updateMode) {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("SetStatusLedUpdateMode({0})", updateMode);
                string reply = m_clientPipeReader.ReadLine(); //grab but ignore reply.
                ValidateLine(reply);
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        public string StartCameraLocate(int cameraNumber, int locateTime) {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");

            // Clamps locateTime to 0 through 65000 before locking, so -5 is sent as 0 and 70000 as
            // 65000.
            if (locateTime > 65000) locateTime = 65000;
            if (locateTime < 0) locateTime = 0;

            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                // Only camera 0 sends a request. Other numbers return an empty string without
                // contacting the service.
                if (cameraNumber == 0) {
                    m_clientPipeWriter.WriteLine("StartCameraLocate({0})", locateTime);
                    string reply = m_clientPipeReader.ReadLine(); //grab but ignore reply.
                    ValidateLine(reply);
                    // Unlike most Set-style calls in this class, the reply text is handed back to
                    // the caller.
                    return reply;
                }
                return "";
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Backs the IllumId property, and ConvertReply turns the reply into the enum type.
        /// </summary>
        private CommandManager.IllumIDType GetIllumId() {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");
            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("GetIllumID()");
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);
                return CommandManager.ConvertReply<CommandManager.IllumIDType>(reply);
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Backs the StatusPlatereader getter.
        /// </summary>
        private bool GetStatusPlatereader() {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");
            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("GetStatusPlatereader()");
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);
                bool state = CommandManager.ConvertReply<bool>(reply);
                return state;
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        /// <summary>
        /// Names inputs by counting code points up from A, so a length of 3 gives A, B and C. The
        /// new array is filled completely before it replaces the static table.
        /// </summary>
        void SetInputNames(int length) {
            var names = new string[length];
            for (int i = 0; i < length; i++) {
                names[i] = Char.ConvertFromUtf32(Char.ConvertToUtf32("A", 0) + i);
            }
            s_auxInputNames = names;
        }

        /// <summary>
        /// Relay names start at 1, so a length of 3 gives 1, 2 and 3, and array index 0 holds the
        /// name 1.
        /// </summary>
        void SetRelayNames(int length) {
            var names = new string[length];
            for (int i = 0; i < length; i++) {
                names[i] = (i + 1).ToString();
            }
            s_relayNames = names;
        }

        /// <summary>
        /// Backs the StatusPlatereader setter. The reply is read only so that an Error: line can
        /// throw.
        /// </summary>
        private void SetStatusPlatereader(bool platereaderMode) {
            if (m_disposed) throw new ObjectDisposedException("Resource was disposed.");
            if (!Monitor.TryEnter(m_clientLock)) {
                throw new BadReplyException("Resource busy.");
            }
            try {
                m_clientPipeWriter.WriteLine("SetStatusPlatereader({0})", platereaderMode);
                string reply = m_clientPipeReader.ReadLine();
                ValidateLine(reply);
            }
            finally {
                Monitor.Exit(m_clientLock);
            }
        }

        
        /// <summary>
        /// Turns a reply that starts with Error: into BadReplyException carrying the text after
        /// that 6-character prefix, so Error:Busy gives the message Busy. Null and ordinary replies
        /// pass through unchanged for the caller to parse.
        /// </summary>
        private void ValidateLine(string line) {
            if (line != null && line.StartsWith("Error:")) {
                throw new BadReplyException(line.Substring(6));
            }
        }

        /// <summary>
        /// Created in the constructor, then closed and set to null by Dispose.
        /// </summary>
        private NamedPipeClientStream m_clientPipe;
        /// <summary>
        /// Created by Connect, and null both before Connect and after Dispose.
        /// </summary>
        private StreamReader m_clientPipeReader;
        private StreamWriter m_clientPipeWriter;
        /// <summary>
        /// Covers a whole request and reply pair, so no thread can read the reply meant for another
        /// thread's command.
        /// </summary>
        private readonly object m_clientLock;
        /// <summary>
        /// Checked first by every command, set once by Dispose and never cleared.
        /// </summary>
        private bool m_disposed;

        /// <summary>
        /// Static, so all Client instances share them, and the last instance to size them decides
        /// what every instance's name getters return.
        /// </summary>
        private static string[] s_auxInputNames = new string[0];
        private static string[] s_relayNames = new string[0];

        // custom exceptions
        [Serializable]
        public class BadReplyException : Exception {
            public BadReplyException() {
            }

            /// <summary>
            /// Used by ValidateLine with the service's error text, and by every command with the
            /// message Resource busy. when the lock is taken.
            /// </summary>
            public BadReplyException(string message) : base(message) {
            }

            public BadReplyException(string message, Exception inner) : base(message, inner) {
            }

            /// <summary>
            /// Serialization constructor that rebuilds the exception from SerializationInfo,
            /// matching the Serializable attribute on the class.
            /// </summary>
            protected BadReplyException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) {
            }
        }

        /// <summary>
        /// Provides the names of firmware units
        /// </summary>
        public sealed class FirmwareUnitNames {
            /// <summary>
            /// These labels match the unit prefixes in the format 0 firmware sample, Camera and
            /// SBC.
            /// </summary>
            public const string Camera = "Camera";
            public const string Sbc = "SBC";
        }
    }
}
