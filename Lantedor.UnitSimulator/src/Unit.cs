/*
 * One simulated unit. Initialize reads the unit's XML configuration, writes the identity of the
 * UnitConfig into it (HTTP port, MAC, host name, address) and creates the entities it describes;
 * Start opens the HTTP server (CGI commands) and the discovery server. Video and audio inputs
 * register their media sources on RTSP ports: one media server (Lantedor.MediaServer) per port,
 * created on first use. HandleCommand answers the commands the CGI handlers raise, and events of
 * the entities are written to the event streams that subscribed to them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lantedor.MediaServer;
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Entity;
using Lantedor.UnitSimulator.Http.Base;
using Lantedor.UnitSimulator.Http.Commands;
using Microsoft.Ccr.Core;

namespace Lantedor.UnitSimulator
{
    public class Unit : ICommandHandler, IDisposable
    {
        private const string ParamError = "#error.{0}=501:Parameter is not supported";
        private static readonly Dispatcher s_masterDispatcher = new Dispatcher(0, "UnitSimulator");

        private readonly Dictionary<ushort, MediaServer.MediaServer> m_mediaServers = new Dictionary<ushort, MediaServer.MediaServer>();
        private readonly bool m_isEmbedded;
        private readonly Logger m_logger;
        private Http.HttpServer m_httpServer;
        private DiscoveryServer m_discoveryServer;
        private EventStreamHandler m_eventStreamHandler;
        private FirmwareUpgradeManager m_firmwareUpgradeManager;
        private bool m_enableOutput = true;

        /// <param name="name">The unit's name.</param>
        /// <param name="isEmbedded">True when the unit only streams for its host program (DualH264Streamer): no discovery server.</param>
        public Unit(string name, bool isEmbedded)
        {
            Name = name;
            m_isEmbedded = isEmbedded;
            m_logger = new Logger(name, (sender, argument) => EventLogger?.Invoke(this, argument));
            VideoInputs = new List<VideoInput>();
            VideoOutputs = new List<VideoOutput>();
            AudioInputs = new List<AudioInput>();
            AudioOutputs = new List<AudioOutput>();
            InputPins = new List<InputPin>();
            OutputPins = new List<OutputPin>();
            PTZs = new List<PTZ>();
            SerialPorts = new List<SerialPort>();
        }

        public static Dispatcher MasterDispatcher
        {
            get { return s_masterDispatcher; }
        }

        public string Name { get; private set; }

        public bool Started { get; private set; }

        public UnitConfig UnitConfig { get; private set; }

        public UnitXMLConfig XMLConfig { get; private set; }

        public List<VideoInput> VideoInputs { get; private set; }

        public List<VideoOutput> VideoOutputs { get; private set; }

        public List<AudioInput> AudioInputs { get; private set; }

        public List<AudioOutput> AudioOutputs { get; private set; }

        public List<InputPin> InputPins { get; private set; }

        public List<OutputPin> OutputPins { get; private set; }

        public List<PTZ> PTZs { get; private set; }

        public List<SerialPort> SerialPorts { get; private set; }

        public Storage Storage { get; private set; }

        /// <summary>The HTTP port the unit's server listens on once started.</summary>
        public int HttpPort
        {
            get { return UnitConfig.Port; }
        }

        /// <summary>When false, the media servers release the buffers of their sources instead of sending them.</summary>
        public bool EnableOutput
        {
            get { return m_enableOutput; }
            set
            {
                m_enableOutput = value;
                lock (m_mediaServers)
                {
                    foreach (var server in m_mediaServers.Values)
                    {
                        server.SetStreaming(value);
                    }
                }
            }
        }

        public event EventHandler<LogArgument> EventLogger;

        public event EventHandler<MediaServerStatusEventArgs> StatusChanged;

        /// <summary>Bytes sent by the media outputs (the outputs require a subscriber).</summary>
        public event EventHandler<MediaServerStatusEventArgs> ThroughputChanged;

        public void Log(string line, string details, LogArgumentSeverity severity)
        {
            EventLogger?.Invoke(this, new LogArgument(line, details, severity));
        }

        private void OnEntityLog(object sender, LogArgument argument)
        {
            EventLogger?.Invoke(sender, argument);
        }

        public void Initialize(UnitConfig config)
        {
            UnitConfig = config;
            string configPath = config.UnitConfigFile;
            if (!File.Exists(configPath) && !Path.IsPathRooted(configPath))
            {
                configPath = Path.Combine(SimulatorHelper.GetConfigFilePath(), configPath);
            }
            XMLConfig = new UnitXMLConfig(File.ReadAllText(configPath));

            SetConfigValue("Network.Services.Http.Port", config.Port.ToString());
            SetConfigValue("Network.1.MacAddress", config.MAC);
            SetConfigValue("Network.Hostname", config.Hostname);
            SetConfigValue("Network.1.CurrentIpAddress", NicUtilities.IP.Address.ToString());
            if (config.RtspPort > 0)
            {
                // The unit's RTSP port (CreateUnits picks a free one per unit) serves its streams.
                for (int input = 1; input <= XMLConfig.GetVideoInputCount(); input++)
                {
                    foreach (string codec in XMLConfig.GetCodecList(input))
                    {
                        for (uint stream = 1; stream <= XMLConfig.GetStreamCount(input, codec); stream++)
                        {
                            SetConfigValue(string.Format("VideoInput.{0}.{1}.{2}.Rtsp.Port", input, codec, stream), config.RtspPort.ToString());
                        }
                    }
                }
                for (int input = 1; input <= XMLConfig.GetAudioInputCount(); input++)
                {
                    SetConfigValue(string.Format("AudioInput.{0}.Rtsp.Port", input), config.RtspPort.ToString());
                }
            }
            if (config.SerialPassTruStartPort > 0)
            {
                // The unit's serial ports pass through TCP ports from its start port up.
                for (int port = 1; port <= XMLConfig.GetSerialPortTcpPorts().Count; port++)
                {
                    SetConfigValue(string.Format("SerialPort.{0}.Port", port), (config.SerialPassTruStartPort + port - 1).ToString());
                }
            }

            m_eventStreamHandler = new EventStreamHandler(this, new Logger("Events", m_logger));
            m_eventStreamHandler.LogEvent += OnEntityLog;
            m_firmwareUpgradeManager = new FirmwareUpgradeManager();
            m_firmwareUpgradeManager.RebootUnit += Reboot;
            m_httpServer = new Http.HttpServer(this, new Logger("Http", m_logger));
            m_httpServer.LogEvent += OnEntityLog;

            for (int i = 1; i <= XMLConfig.GetInputPinsCount(); i++)
            {
                var pin = new InputPin(i, this);
                pin.InputPinStateChanged += (sender, e) =>
                    RaiseUnitEvent(EventStream.EventType.INPUTPIN, pin.EntityNbr, new InputPinEvent(pin.EntityNbr, ((InputPin.InputPinEventArgs)e).State));
                pin.CustomEvent += OnCustomEvent;
                InputPins.Add(pin);
            }
            for (int i = 1; i <= XMLConfig.GetOutputPinsCount(); i++)
            {
                OutputPins.Add(new OutputPin(i, this));
            }
            for (int i = 1; i <= XMLConfig.GetPTZCount(); i++)
            {
                var ptz = new PTZ((uint)i, XMLConfig);
                ptz.EventLogger += OnEntityLog;
                ptz.PTZPositionEvent += (sender, e) =>
                {
                    var position = ((PTZ.PTZPositionEventArgs)e).Position;
                    RaiseUnitEvent(EventStream.EventType.PTZEVENT, (int)ptz.EntityNumber, new PTZEvent(ptz.EntityNumber, position.Pan, position.Tilt, position.Zoom));
                };
                PTZs.Add(ptz);
            }
            List<ushort> serialTcpPorts = XMLConfig.GetSerialPortTcpPorts();
            for (int i = 1; i <= serialTcpPorts.Count; i++)
            {
                var serialPort = new SerialPort(i, this, serialTcpPorts[i - 1]);
                serialPort.SerialPortEvent += (sender, e) =>
                    RaiseUnitEvent(EventStream.EventType.SERIALPORTEVENT, serialPort.EntityNbr, new SerialPortEvent(serialPort.EntityNbr, ((SerialPort.SerialPortEventArgs)e).State));
                SerialPorts.Add(serialPort);
            }
            if (XMLConfig.GetStorageSupported())
            {
                Storage = new Storage(this, new Logger("Storage", m_logger));
                Storage.StorageStatusEventHandler += (sender, e) => RaiseUnitEvent(EventStream.EventType.STORAGESTATUS, Storage.EntityNbr,
                    new StorageStatusEvent(((StorageStatusEventArgs)e).Status, ((StorageStatusEventArgs)e).Reason));
                Storage.StorageEnabledEventHandler += (sender, e) => RaiseUnitEvent(EventStream.EventType.STORAGESTATE, Storage.EntityNbr,
                    new StorageEnabledEvent(((StorageEnabledEventArgs)e).State));
            }
            for (int i = 1; i <= XMLConfig.GetVideoInputCount(); i++)
            {
                var input = new VideoInput(i, this);
                input.LogEvent += OnEntityLog;
                input.MediaServerStatusChanged += OnMediaServerStatusChanged;
                input.VideoSignalStateChanged += (sender, e) =>
                    RaiseUnitEvent(EventStream.EventType.VIDEOSIGNAL, input.EntityNbr, new VideoSignalEvent(input.EntityNbr, ((VideoInput.VideoSignalEventArgs)e).State));
                input.VideoAnalyticsEvent += (sender, e) =>
                {
                    var args = (VideoInput.VideoAnalyticsEventArgs)e;
                    RaiseUnitEvent(EventStream.EventType.VIDEOINPUTANALYTICS, input.EntityNbr, new VideoInputAnalyticsEvent(input.EntityNbr, args.EventType, args.Value));
                };
                input.TamperingEventHandler += (sender, e) =>
                    RaiseUnitEvent(EventStream.EventType.TAMPERING, input.EntityNbr, new TamperingEvent(input.EntityNbr));
                foreach (Roi roi in input.Rois)
                {
                    roi.RoiMotionStateChanged += (sender, e) =>
                    {
                        var args = (Roi.MotionEventArgs)e;
                        RaiseUnitEvent(EventStream.EventType.MOTIONEVENT, input.EntityNbr, new MotionEvent(input.EntityNbr, roi.RoiNbr, args.State, args.Level));
                    };
                }
                input.CustomEvent += OnCustomEvent;
                VideoInputs.Add(input);
            }
            for (int i = 1; i <= XMLConfig.GetVideoOutputCount(); i++)
            {
                VideoOutputs.Add(new VideoOutput(i, this));
            }
            for (int i = 1; i <= XMLConfig.GetAudioInputCount(); i++)
            {
                var input = new AudioInput(i, this);
                input.AudioAlarmEventHandler += (sender, e) =>
                    RaiseUnitEvent(EventStream.EventType.AUDIOALARM, input.EntityNbr, new AudioAlarmEvent(input.EntityNbr));
                AudioInputs.Add(input);
            }
            for (int i = 1; i <= XMLConfig.GetAudioOutputCount(); i++)
            {
                AudioOutputs.Add(new AudioOutput(i, this));
            }

            if (!m_isEmbedded)
            {
                m_discoveryServer = new DiscoveryServer { UnitXmlConfig = XMLConfig };
                m_discoveryServer.LogEvent += OnEntityLog;
            }
        }

        private void SetConfigValue(string name, string value)
        {
            if (value != null)
            {
                XMLConfig.SetValue(new Sharp.General.ParameterPair(name, value));
            }
        }

        public void Start()
        {
            m_httpServer.Start(UnitConfig.Port, XMLConfig.GetHttpsSupported());
            foreach (var serialPort in SerialPorts)
            {
                serialPort.Open();
            }
            if (m_discoveryServer != null)
            {
                m_discoveryServer.Start();
            }
            Started = true;
        }

        public void Stop()
        {
            if (!Started)
            {
                return;
            }
            Started = false;
            if (m_discoveryServer != null)
            {
                m_discoveryServer.Stop();
            }
            m_httpServer.Stop();
            foreach (var serialPort in SerialPorts)
            {
                serialPort.Close();
            }
            m_eventStreamHandler.Stop();
        }

        public void Dispose()
        {
            Stop();
            foreach (var input in VideoInputs)
            {
                input.Stop();
            }
            foreach (var input in AudioInputs)
            {
                input.Stop();
            }
            if (Storage != null)
            {
                Storage.StopStorage();
            }
            lock (m_mediaServers)
            {
                foreach (var server in m_mediaServers.Values)
                {
                    server.Stop();
                }
                m_mediaServers.Clear();
            }
            if (m_eventStreamHandler != null)
            {
                m_eventStreamHandler.Dispose();
            }
            if (m_firmwareUpgradeManager != null)
            {
                m_firmwareUpgradeManager.Dispose();
            }
        }

        #region Media

        private MediaServer.MediaServer GetMediaServer(ushort rtspPort)
        {
            lock (m_mediaServers)
            {
                MediaServer.MediaServer server;
                if (!m_mediaServers.TryGetValue(rtspPort, out server))
                {
                    var config = new ServerControllerConfig(rtspPort, string.Empty, string.Empty, IPAddress.Any, IPAddress.IPv6Any);
                    server = new MediaServer.MediaServer(config, new Logger("Rtsp:" + rtspPort, m_logger));
                    server.SetEventHandlers(OnMediaServerStatusChanged, OnThroughputChanged);
                    server.SetStreaming(m_enableOutput);
                    m_mediaServers.Add(rtspPort, server);
                }
                return server;
            }
        }

        public void RegisterRTSPSource(ushort rtspPort, IMediaSource source)
        {
            GetMediaServer(rtspPort).RegisterSource(source, m_httpServer.GetUnderlyingServer());
        }

        public void UnregisterRtspSource(ushort rtspPort, IMediaSource source)
        {
            GetMediaServer(rtspPort).UnregisterSource(source, m_httpServer.GetUnderlyingServer());
        }

        public void StartOutput(ushort rtspPort, string rtspUrl, ProtocolType protocolType, IPAddress destination, ushort destinationPort)
        {
            GetMediaServer(rtspPort).StartOutput(rtspUrl, protocolType, destination, destinationPort);
        }

        public void StopOutput(ushort rtspPort, string rtspUrl)
        {
            GetMediaServer(rtspPort).StopOutput(rtspUrl);
        }

        public bool GetStreamsList(out List<Tuple<int, string, IPEndPoint, string, DateTime, bool>> streamsList)
        {
            streamsList = new List<Tuple<int, string, IPEndPoint, string, DateTime, bool>>();
            bool success = true;
            List<MediaServer.MediaServer> servers;
            lock (m_mediaServers)
            {
                servers = m_mediaServers.Values.ToList();
            }
            foreach (var server in servers)
            {
                List<Tuple<int, string, IPEndPoint, string, DateTime, bool>> list;
                if (server.GetStreamsList(out list))
                {
                    streamsList.AddRange(list);
                }
                else
                {
                    success = false;
                }
            }
            return success;
        }

        private void OnMediaServerStatusChanged(object sender, MediaServerStatusEventArgs e)
        {
            StatusChanged?.Invoke(this, e);
        }

        private void OnThroughputChanged(object sender, MediaServerStatusEventArgs e)
        {
            ThroughputChanged?.Invoke(sender, e);
        }

        #endregion

        #region Events

        private void OnCustomEvent(object sender, EventArgs e)
        {
            var entity = (Entity.Entity)sender;
            var args = (Entity.Entity.CustomEventArgs)e;
            RaiseUnitEvent(EventStream.EventType.CUSTOMEVENT, entity.EntityNbr, new CustomEvent(args.EntityType, entity.EntityNbr, args.EventType, args.Value));
        }

        private void RaiseUnitEvent(EventStream.EventType type, int entityNbr, IUnitEvent unitEvent)
        {
            List<EventStream> streams;
            lock (m_eventStreamHandler.EventStreams)
            {
                streams = m_eventStreamHandler.EventStreams.ToList();
            }
            foreach (var stream in streams)
            {
                stream.Send(type, entityNbr, unitEvent);
            }
        }

        #endregion

        #region ICommandHandler

        public void HandleCommand(ICommand command)
        {
            if (command is ParamCommand)
            {
                OnParamCommand((ParamCommand)command);
            }
            else if (command is SimulatorCommand)
            {
                OnSimulatorCommand((SimulatorCommand)command);
            }
            else if (command is EventsStreamCommand)
            {
                m_eventStreamHandler.OnEventsStreamCommand((EventsStreamCommand)command);
            }
            else if (command is PtzCommand)
            {
                var ptzCommand = (PtzCommand)command;
                PTZ ptz = PTZs.FirstOrDefault(p => p.EntityNumber == ptzCommand.PtzNumber);
                if (ptz == null)
                {
                    command.Context.Response.Status = HttpResponseStatusCodes.BadRequest;
                    return;
                }
                ptz.OnPtzCommand(ptzCommand);
            }
            else if (command is StreamCommand)
            {
                OnStreamCommand((StreamCommand)command);
            }
            else if (command is StorageCommand)
            {
                var storageCommand = (StorageCommand)command;
                if (Storage == null)
                {
                    command.Context.Response.Status = HttpResponseStatusCodes.ServiceUnavailable;
                }
                else if (storageCommand.Req == StorageCommand.ReqType.NextResults)
                {
                    Storage.OnNextResultsCommand(storageCommand);
                }
                else
                {
                    Storage.OnSequenceSearchCommand(storageCommand);
                }
            }
            else if (command is StorageDeviceControlCommand)
            {
                if (Storage == null || !new StorageDeviceControl(this, Storage).OnHandleCommand((StorageDeviceControlCommand)command))
                {
                    command.Context.Response.Status = HttpResponseStatusCodes.BadRequest;
                }
            }
            else if (command is StorageRecordingControlCommand)
            {
                if (Storage == null || !new StorageRecordingControl(this, Storage).OnHandleCommand((StorageRecordingControlCommand)command))
                {
                    command.Context.Response.Status = HttpResponseStatusCodes.BadRequest;
                }
            }
            else if (command is ActionCommand)
            {
                OnActionCommand((ActionCommand)command);
            }
            else if (command is FirmwareUpgradeCommand)
            {
                m_firmwareUpgradeManager.OnHandleCommand((FirmwareUpgradeCommand)command, m_logger);
            }
            else if (command is UnitConfigCommand)
            {
                command.Context.Response.SetBody("text/xml", XMLConfig.ToString());
            }
            else if (command is OVReadyCommand)
            {
                string ovReadyFile = SimulatorHelper.GetOVReadyFileName();
                if (File.Exists(ovReadyFile))
                {
                    command.Context.Response.SetBody("text/xml", File.ReadAllText(ovReadyFile));
                }
                else
                {
                    command.Context.Response.Status = HttpResponseStatusCodes.NotFound;
                }
            }
            else
            {
                command.Context.Response.Status = HttpResponseStatusCodes.BadRequest;
            }
        }

        private void OnParamCommand(ParamCommand command)
        {
            var body = new StringBuilder();
            bool isSet = command.Context.Request.Method == HttpMethodTypes.Post;
            // A GET names each parameter in a "req" pair (param.cgi?req=A.B&req=C); a POST body
            // holds "name=value" lines.
            foreach (var pair in command.Param)
            {
                string name = isSet ? pair.Parameter : (pair.Parameter == "req" ? pair.Value : null);
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                string answer = isSet
                    ? (XMLConfig.SetValue(pair) ? XMLConfig.GetValue(name, true) : null)
                    : XMLConfig.GetValue(name, true);
                body.Append(answer ?? string.Format(ParamError, name)).Append(SimulatorHelper.CRLF);
            }
            command.Context.Response.Status = HttpResponseStatusCodes.OK;
            command.Context.Response.SetBody(SimulatorHelper.ContentTypeTextPlain, body.ToString());
        }

        private void OnActionCommand(ActionCommand command)
        {
            bool supported = command.Action == ActionCommand.ActionType.REBOOT ? XMLConfig.IsRebootSupported() : XMLConfig.IsIdentifySupported();
            if (!supported)
            {
                command.Context.Response.Status = HttpResponseStatusCodes.ServiceUnavailable;
                return;
            }
            Log(Name + ": " + command.Action, string.Empty, LogArgumentSeverity.Information);
            if (command.Action == ActionCommand.ActionType.REBOOT)
            {
                Reboot();
            }
            command.Context.Response.Status = HttpResponseStatusCodes.OK;
        }

        /// <summary>A reboot (asked, or at the end of a firmware upgrade) drops the event streams, as the unit's restart would.</summary>
        private void Reboot()
        {
            EventStreamHandler previous = m_eventStreamHandler;
            m_eventStreamHandler = new EventStreamHandler(this, new Logger("Events", m_logger));
            m_eventStreamHandler.LogEvent += OnEntityLog;
            previous.Dispose();
        }

        private void OnStreamCommand(StreamCommand command)
        {
            int index = command.InputNumber - 1;
            switch (command.Type)
            {
                case StreamCommand.EntityType.VideoInput when index >= 0 && index < VideoInputs.Count:
                    VideoInputs[index].OnStreamCommand(command);
                    break;
                case StreamCommand.EntityType.VideoOutput when index >= 0 && index < VideoOutputs.Count:
                    VideoOutputs[index].OnStreamCommand(command);
                    break;
                case StreamCommand.EntityType.AudioOutput when index >= 0 && index < AudioOutputs.Count:
                    AudioOutputs[index].OnStreamCommand(command);
                    break;
                default:
                    command.Context.Response.Status = HttpResponseStatusCodes.BadRequest;
                    break;
            }
        }

        private void OnSimulatorCommand(SimulatorCommand command)
        {
            int index = command.EntityNumber;
            switch (command.Action)
            {
                case SimulatorCommand.ActionType.InputPin when index >= 0 && index < InputPins.Count:
                    InputPins[index].State = command.IntValue == 1 ? InputPinState.INPUT_PIN_CLOSE : InputPinState.INPUT_PIN_OPEN;
                    break;
                case SimulatorCommand.ActionType.VideoSignal when index >= 0 && index < VideoInputs.Count:
                    VideoInputs[index].VideoSignalState = command.IntValue == 1 ? VideoSignalStates.LOST : VideoSignalStates.PRESENT;
                    break;
                case SimulatorCommand.ActionType.VideoAnalytics when index >= 0 && index < VideoInputs.Count:
                    VideoInputs[index].TriggerVideoAnalyticsEvent(command.EventType, command.StringValue);
                    break;
                case SimulatorCommand.ActionType.CustomEvent:
                    Entity.Entity entity = string.Equals(command.EntityType, "InputPin", StringComparison.OrdinalIgnoreCase)
                        ? (index >= 0 && index < InputPins.Count ? InputPins[index] : null)
                        : (index >= 0 && index < VideoInputs.Count ? VideoInputs[index] : null);
                    if (entity == null)
                    {
                        throw new ArgumentOutOfRangeException("EntityNbr", "No such entity");
                    }
                    entity.TriggerCustomEvent(command.EventType, command.StringValue);
                    break;
                case SimulatorCommand.ActionType.DropPackets when index >= 0 && index < VideoInputs.Count:
                    VideoInputs[index].DropPackets(command.StringValue, command.IntValue, command.Roi);
                    break;
                case SimulatorCommand.ActionType.StorageStatusEvent when Storage != null:
                    Storage.TriggerStatusEvent(command.StringValue, command.StringReason);
                    break;
                case SimulatorCommand.ActionType.StorageEnabledEvent when Storage != null:
                    Storage.TriggerEnabledEvent(command.StringValue);
                    break;
                case SimulatorCommand.ActionType.Motion when index >= 0 && index < VideoInputs.Count && command.Roi >= 0 && command.Roi < VideoInputs[index].Rois.Count:
                    VideoInputs[index].Rois[command.Roi].Level = command.IntValue;
                    break;
                case SimulatorCommand.ActionType.TamperingEvent when index >= 0 && index < VideoInputs.Count:
                    VideoInputs[index].Tampering = command.IntValue == 1 ? TamperingState.ON : TamperingState.OFF;
                    break;
                case SimulatorCommand.ActionType.AudioAlarmEvent when index >= 0 && index < AudioInputs.Count:
                    AudioInputs[index].AudioAlarm = command.IntValue == 1 ? AudioAlarmState.ON : AudioAlarmState.OFF;
                    break;
                case SimulatorCommand.ActionType.SerialPortEvent when index >= 0 && index < SerialPorts.Count:
                    SerialPorts[index].TriggerSerialPortEvent(command.StringValue);
                    break;
                default:
                    throw new NotSupportedException("The unit has no entity for " + command.Action);
            }
        }

        #endregion
    }
}
