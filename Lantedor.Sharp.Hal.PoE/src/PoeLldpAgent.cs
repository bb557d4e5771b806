/*
 * Runs a PoE powered-device LLDP agent on the adapter whose description contains the controller
 * name. Start launches a background thread that finds the adapter, fills the PdController with its
 * MAC and the caller's callback, opens a capture filtered to incoming LLDP frames, and blocks
 * receiving; each frame goes to the PdController and any reply is sent back. A one-shot initial
 * timer switches the periodic timer to the long interval and, if no PSE reply has arrived, reports
 * no DLL classification through the callback. The repeating periodic timer first sends a zero-TTL
 * frame, then full power-request frames. The receive thread and both timer callbacks share
 * m_communicator, m_pdController and m_pseDllSupported; Stop halts the periodic timer, breaks the
 * receive loop and joins the thread.
 */
using PcapDotNet.Core;
using PcapDotNet.Core.Extensions;
using PcapDotNet.Packets;
using PcapDotNet.Packets.Ethernet;
using System.Threading;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Timers;
using Timer = System.Timers.Timer;


namespace Lantedor.Sharp.Hal
{
    public class PoeLldpAgent
    {
        private const string PoeEthernetControllerName              = "I210";
        /// <summary>
        /// InitializePcap prefixes this with a clause that drops frames whose source is our own
        /// MAC.
        /// </summary>
        private const string WinPcapLldpProtoFilter                 = "ether proto 0x88cc";
        private const string LldpNearestBridgeAddress               = "01:80:c2:00:00:0e";

        private const int WinPcapSnapshotLength                     = 1500;
        /// <summary>
        /// Also used as the seconds-to-milliseconds factor whenever the periodic timer interval is
        /// set from PeriodicTimeout.
        /// </summary>
        private const int WinPcapReadTimeoutInMs                    = 1000;
        /// <summary>
        /// Short first interval so the zero-TTL frame and the first request go out quickly; a PSE
        /// reply or the initial timeout switches the timer to PeriodicTimeout seconds.
        /// </summary>
        private const int InitialLldpSendIntervalInSeconds          = 1;
        private const int DefaultInitialTimeoutInSeconds            = 5;
        private const int DefaultPeriodicTimeoutInSeconds           = 30;
        /// <summary>
        /// Matched against NetworkInterface descriptions in GetEthCardStatus, while
        /// PoeEthernetControllerName is matched against capture device descriptions; both hold the
        /// same text.
        /// </summary>
        private const string CardName                               = "I210";

        public delegate void PoeDllClassificationResult(bool dllClassificationSupported, double allocatedPowerInWatts);

        /// <summary>
        /// A single instance for the agent's lifetime, written by the setters and AgentThread and
        /// read by the receive thread and the timer callbacks.
        /// </summary>
        private readonly PdController m_pdController;
        private PacketCommunicator m_communicator;
        private EthernetLayer m_lldpEthernetLayer;
        private Thread m_agentThread;
        private Timer m_periodicTimer;
        /// <summary>
        /// Set only after the zero-TTL frame is actually sent, so a failed first send is retried on
        /// the next tick; the shown code never clears it.
        /// </summary>
        private bool m_didSendZeroTtlTlv;
        /// <summary>
        /// Set by the first reply to a PSE frame; it keeps InitialTimerCallback from reporting a
        /// failed classification.
        /// </summary>
        private bool m_pseDllSupported;
        /// <summary>
        /// In seconds; Start multiplies it by 1000 for the one-shot timer.
        /// </summary>
        private uint m_initialTimeout = DefaultInitialTimeoutInSeconds;

        public bool IsRunning { get; private set; }

        public PoeLldpAgent()
        {
            IsRunning = false;
            m_pdController = new PdController { PeriodicTimeout = DefaultPeriodicTimeoutInSeconds };
        }

        /// <summary>
        /// The thrown exception is caught in AgentThread, which then returns without opening any
        /// capture.
        /// </summary>
        private static LivePacketDevice IdentifyPacketDevice()
        {
            foreach (var device in LivePacketDevice.AllLocalMachine)
            {
                if (device.Description != null && device.Description.Contains(PoeEthernetControllerName))
                {
                    return device;
                }
            }

            throw new Exception("Network interface not found");
        }

        /// <summary>
        /// The loop takes the six lowest bytes of the value, least significant first, and Reverse
        /// puts them in wire order; e.g. 0x001122334455 yields 00 11 22 33 44 55.
        /// </summary>
        private static byte[] GetMacAddressBytes(MacAddress macAddress)
        {
            var value = macAddress.ToValue();
            var byteList = new List<byte>();
            for (var i = 0; i < 6; i++)
            {
                byteList.Add((byte)value);
                value >>= 8;
            }
            byteList.Reverse();
            return byteList.ToArray();
        }

        /// <summary>
        /// Every frame built by BuildLldpPacket uses this layer, so all of them carry our MAC as
        /// source and go to the nearest-bridge address.
        /// </summary>
        private static EthernetLayer PrepareLldpEthernetLayer(MacAddress ourMacAddress)
        {
            var ethernetLayer = new EthernetLayer
            {
                Source      = ourMacAddress,
                Destination = new MacAddress(LldpNearestBridgeAddress),
                EtherType   = EthernetType.Lldp
            };

            return ethernetLayer;
        }

        /// <summary>
        /// The resulting filter reads "not ether src &lt;our MAC&gt; and ether proto 0x88cc", so
        /// the agent's own transmissions are not handed back to PacketHandler. The compiled filter
        /// is disposed once SetFilter has applied it.
        /// </summary>
        private void InitializePcap(LivePacketDevice packetDevice)
        {
            m_communicator = packetDevice.Open
                (WinPcapSnapshotLength, PacketDeviceOpenAttributes.Promiscuous, WinPcapReadTimeoutInMs);

            var lldpPacketFilter = "not ether src " + packetDevice.GetMacAddress() + " and " + WinPcapLldpProtoFilter;

            using (var filter = m_communicator.CreateFilter(lldpPacketFilter))
            {
                m_communicator.SetFilter(filter);
            }
        }

        /// <summary>
        /// Receives with no packet limit until Stop calls Break or the call throws; either way the
        /// finally block disposes the communicator that the timer callbacks also send on.
        /// </summary>
        private void ProcessPoeFrames()
        {
            try
            {
                m_communicator.ReceivePackets(0, PacketHandler);
            }
            catch (Exception)
            {
                //Do Nothing
            }
            finally
            {
                m_communicator.Dispose();
            }
        }

        /// <summary>
        /// Runs on the agent thread for each captured frame. The whole buffer, Ethernet header
        /// included, is passed on because TryParseHeader skips the first 14 bytes itself.
        /// Exceptions from one frame are dropped here.
        /// </summary>
        private void PacketHandler(Packet packet)
        {
            try
            {
                var responseLldpPayload = m_pdController.ProcessReceivedFrame(packet.Buffer);

                if (responseLldpPayload != null)
                {
                    m_communicator.SendPacket(BuildLldpPacket(responseLldpPayload));

                    if (!m_pseDllSupported)
                    {
                        // First reply only: e.g. a PeriodicTimeout of 30 gives 30000 ms, replacing
                        // the 1 s start-up interval.
                        m_periodicTimer.Interval = m_pdController.PeriodicTimeout * WinPcapReadTimeoutInMs;
                        m_pseDllSupported = true;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Depends on m_lldpEthernetLayer, which AgentThread sets before the capture opens.
        /// </summary>
        private Packet BuildLldpPacket(byte[] lldpPayloadBytes)
        {
            var lldpPayloadLayer = new PayloadLayer
            {
                Data = new Datagram(lldpPayloadBytes)
            };


            var builder = new PacketBuilder(m_lldpEthernetLayer, lldpPayloadLayer);

            return builder.Build(DateTime.Now);
        }

        /// <summary>
        /// obj is the callback passed by Start; the as-cast gives null for any other type. The MAC
        /// and callback are stored before capture starts, because the first received frame already
        /// calls into the PdController.
        /// </summary>
        private void AgentThread(object obj)
        {
            try
            {
                var packetDevice    = IdentifyPacketDevice();
                var ourMacAddress   = packetDevice.GetMacAddress();
                m_pdController.MacAddress   = GetMacAddressBytes(ourMacAddress);
                m_pdController.Callback     = obj as PoeDllClassificationResult;
                m_lldpEthernetLayer         = PrepareLldpEthernetLayer(ourMacAddress);
                
                InitializePcap(packetDevice);
                ProcessPoeFrames();
            }
            catch (Exception)
            {
                // No I210 or no capture on it: no LLDP frame is read or sent. The agent stays started until Stop.
            }
        }

        /// <summary>
        /// Fires once, m_initialTimeout seconds after Start. It moves the periodic timer to the
        /// long interval whether or not a PSE replied, but sends the (false, 0) result only if none
        /// did.
        /// </summary>
        private void InitialTimerCallback(object sender, ElapsedEventArgs e)
        {
            m_periodicTimer.Interval = m_pdController.PeriodicTimeout * WinPcapReadTimeoutInMs;
            if (!m_pseDllSupported)
            {
                m_pdController.ReceiveTimeout();
            }
        }
        /// <summary>
        /// Scans every interface; when several descriptions match, the out values come from the
        /// last one. Speed is in bits per second, so 1000000000 becomes 1000 Mbit/s.
        /// </summary>
        public static bool GetEthCardStatus(out bool linkFail,out int linkSpeed)
        {
            bool Ethernetfound = false;
            linkFail = false;
            linkSpeed = 0;
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface nic in interfaces)
            {
                if (nic.Description.Contains(CardName))
                {
                    Ethernetfound = true;
                    OperationalStatus os = nic.OperationalStatus;
                    if (os.Equals(OperationalStatus.Up))
                    {
                        linkFail = false;
                    }
                    else
                    {
                        linkFail = true;
                    }
                    linkSpeed = Convert.ToInt32(nic.Speed/1000000);
                }
            }
            return Ethernetfound;
        }
        /// <summary>
        /// Sends only while the adapter is found and up. Exceptions, such as sending before the
        /// communicator is open or after it is disposed, are ignored, and the next tick tries
        /// again.
        /// </summary>
        private void PeriodicTimerCallback(object sender, ElapsedEventArgs e)
        {

            bool linkFail = false;
            int linkspeed = 0;
            try
            {
                bool bStatus = GetEthCardStatus(out linkFail, out linkspeed);
                if ((bStatus)&&(!linkFail))
                {
                    if (!m_didSendZeroTtlTlv)
                    {
                        m_communicator.SendPacket(BuildLldpPacket(m_pdController.GenerateZeroTlv()));
                        m_didSendZeroTtlTlv = true;
                    }
                    else
                    {
                        var periodicLldpPayload = m_pdController.GeneratePeriodicFrame();
                        if (periodicLldpPayload != null)
                        {
                            m_communicator.SendPacket(BuildLldpPacket(periodicLldpPayload));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Out-of-range values, including NaN, fail the comparison and leave the previous request
        /// unchanged; e.g. 12.5 W is stored as 125.
        /// </summary>
        public void SetRequestedPower(double requestedPowerInWatts)
        {
            // The units are in 0.1 W increments, with a valid range from 0.0 to 25.5 W. 
            // Setting the value to 10 sets the PD power requirement to 1 W. 
            if (requestedPowerInWatts >= 0 && requestedPowerInWatts <= 25.5)
            {
                m_pdController.RequestedPower = Convert.ToUInt32(10 * requestedPowerInWatts);
            }
        }

        /// <summary>
        /// Read only by Start, so it affects the next Start call.
        /// </summary>
        public void SetInitialTimeout(UInt16 timeoutInSeconds)
        {
            m_initialTimeout = timeoutInSeconds;
        }

        /// <summary>
        /// Read each time a frame is built and when the timer interval is switched; it does not
        /// reschedule a tick that is already pending.
        /// </summary>
        public void SetPeriodicTimeout(UInt16 timeoutInSeconds)
        {
            m_pdController.PeriodicTimeout = timeoutInSeconds;
        }

        /// <summary>
        /// Each call creates a new thread and new timers and overwrites the fields that held the
        /// previous ones.
        /// </summary>
        public void Start(PoeDllClassificationResult callback)
        {
            m_agentThread = new Thread(AgentThread)
            {
                IsBackground = true
            };
            m_agentThread.Start(callback);             // Pass callback as our state variable

            IsRunning = true;

            // Interval in milliseconds, e.g. the default 5 s gives 5000.
            var initialTimer = new Timer(m_initialTimeout*1000)
            {
                AutoReset   = false,
                Enabled     = true
            };

            initialTimer.Elapsed    += InitialTimerCallback;

            m_periodicTimer = new Timer(InitialLldpSendIntervalInSeconds*1000)
            {
                AutoReset   = true,
                Enabled     = true
            };

            m_periodicTimer.Elapsed += PeriodicTimerCallback;
        }

        public void Stop()
        {
            IsRunning = false;
            // Also called for an agent that was created but never started (link down).
            m_periodicTimer?.Stop();
            // Break makes ReceivePackets return, so ProcessPoeFrames disposes the communicator and
            // the thread ends, letting Join return.
            m_communicator?.Break();
            m_agentThread?.Join();
        }
    }
}
