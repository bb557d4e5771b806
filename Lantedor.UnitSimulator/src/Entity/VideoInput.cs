/*
 * Simulates one video input of a unit, with nearly every setting read from the unit's XML
 * configuration by entity number. The constructor builds the ROI list and then, for each codec
 * that has an RTSP-capable connection type and a video file, builds one media source per stream.
 * Each source is chosen by file extension, stored under its URI and registered on that stream's
 * RTSP port. OnStreamCommand checks the stream number and then either attaches an HTTP client to a
 * per-URI MJPEG sender, created on first use, or starts or stops a UDP output on the unit.
 * SetValue and DropPackets find running sources again through the same URI keys, and Stop
 * unregisters, stops and disposes all of them and clears the maps.
 */
#region USING DIRECTIVES

using System;
using System.Collections.Generic;
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Http.Commands;
using Lantedor.MediaServer;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using Lantedor.UnitSimulator.Utilities;
using Lantedor.Video.IO;
using System.IO;

#endregion USING DIRECTIVES

namespace Lantedor.UnitSimulator.Entity
{
    public class VideoInput : Entity
    {
        #region XML Constants

        /// <summary>
        /// Leaf name that SetValue compares against to spot a frame-rate parameter, and the last
        /// segment that SetFrameRate appends to the stream path.
        /// </summary>
        protected const string FrameRate = "FrameRate";
        /// <summary>
        /// Filled with entity number, codec and stream number; entity 1, codec "MJPEG", stream 2
        /// gives "VideoInput.1.MJPEG.2".
        /// </summary>
        protected const string m_videoInputStreamAbsoluteXMLPath = "VideoInput.{0}.{1}.{2}";
        protected const string xmlSeparator = ".";
        /// <summary>
        /// Connection type names as returned by GetConnectionTypeList; IsRtspSupportedByVideoInput
        /// accepts any of the first four, and HTTP is not part of that check.
        /// </summary>
        protected const string UNICAST_UDP = "unicast_udp";
        protected const string MULTICAST_UDP = "multicast_udp";
        protected const string RTSP_TCP = "rtsp_tcp";
        protected const string RTSP_HTTP = "rtsp_http";
        protected const string HTTP = "http";

        #endregion XML Constants

        #region ~Fields~

        /// <summary>
        /// Backing fields for the two properties whose setters raise events.
        /// </summary>
        protected VideoSignalStates m_videoSignalState;
        protected TamperingState m_tampering;

        #endregion

        #region ~ Constructors ~

        /// <summary>
        /// ROIs are numbered from 1 up to the configured count for this input; InitializeRTSP runs
        /// after them and creates and registers the RTSP sources with the unit, so constructing an
        /// input already has effects on the unit.
        /// </summary>
        public VideoInput(int inputNumber, Unit unit):base(inputNumber, unit)
        {
            for (int i = 1; i <= unit.XMLConfig.GetRoiCount(inputNumber); i++)
            {
                Rois.Add(new Roi(i, this, unit.XMLConfig));
            }

            InitializeRTSP();
        }

        #endregion ~ Constructors ~

        #region ~ Propertiees ~

        /// <summary>
        /// Only stored here; nothing in this class reads or changes it.
        /// </summary>
        public RecordingState RecState { get; set; }

        public enum RecordingState
        {
            Stopped,
            Started
        }

        /// <summary>
        /// This and the following getters query the configuration on every access, so nothing is
        /// cached and later configuration changes show up at once.
        /// </summary>
        public uint StorageDeviceNum
        {
            get
            {
                return UnitXmlConfig.GetStorageDeviceNum(EntityNbr);
            }
        }

        public int Brightness
        {
            get { return UnitXmlConfig.GetBrightness(EntityNbr); }
        }

        public int Contrast
        {
            get { return UnitXmlConfig.GetContrast(EntityNbr); }
        }

        public int Hue
        {
            get { return UnitXmlConfig.GetHue(EntityNbr); }
        }

        public int Saturation
        {
            get { return UnitXmlConfig.GetSaturation(EntityNbr); }
        }

        public string[] Codecs
        {
            get { return UnitXmlConfig.GetCodecList(EntityNbr); }
        }

        /// <summary>
        /// The configuration returns an unsigned count, cast to int here.
        /// </summary>
        public int GetStreamCount(string codec)
        {
            return (int)UnitXmlConfig.GetStreamCount(EntityNbr, codec);
        }

        public string[] GetSupportedResolutions(string codec, int streamNumber)
        {
            return UnitXmlConfig.GetResolutionList(EntityNbr, codec, streamNumber);
        }

        public int GetBitrate(string codec, int streamNumber)
        {
            return UnitXmlConfig.GetBitrate(EntityNbr, codec, streamNumber);
        }

        public int GetMaxBitrate(string codec, int streamNumber)
        {
            return UnitXmlConfig.GetMaxBitrate(EntityNbr, codec, streamNumber);
        }

        public int GetMinBitrate(string codec, int streamNumber)
        {
            return UnitXmlConfig.GetMinBitrate(EntityNbr, codec, streamNumber);
        }

        /// <summary>
        /// Subscribers are notified only when the value actually changes; the field is stored in
        /// every case, even with no subscribers.
        /// </summary>
        public VideoSignalStates VideoSignalState
        {
            get { return m_videoSignalState; }

            set
            {
                var handler = VideoSignalStateChanged;
                if (handler != null &&  m_videoSignalState != value)
                {
                    m_videoSignalState = value;
                    handler(this, new VideoSignalEventArgs { State = value });
                }

                m_videoSignalState = value;
            }
        }

        /// <summary>
        /// The event fires on every assignment of ON, even if the state was already ON; any other
        /// value is only stored.
        /// </summary>
        public TamperingState Tampering
        {
            get { return m_tampering; }

            set
            {
                var handler = TamperingEventHandler;
                m_tampering = value;
                if (handler != null && value == TamperingState.ON)
                {
                    handler(this, new TamperingEventArgs());
                }
            }
        }

        #endregion ~ Propertiees ~

        #region ~ Events Declaration ~

        /// <summary>
        /// Raised at the end of OnStreamCommand, but only for commands that passed the
        /// stream-number check.
        /// </summary>
        public event EventHandler<StreamRequestedEventArgs> StreamRequested;

        public event EventHandler VideoAnalyticsEvent;

        public event EventHandler VideoSignalStateChanged;

        public event EventHandler TamperingEventHandler;

        public event EventHandler<MediaServerStatusEventArgs> MediaServerStatusChanged;

        public event EventHandler<LogArgument> LogEvent;

        #endregion ~ Events Declaration ~

        #region ~ Public Fields ~

        /// <summary>
        /// Filled by the constructor and emptied by Stop.
        /// </summary>
        public List<Roi> Rois = new List<Roi>();

        /// <summary>
        /// Both maps use stream URIs as keys, such as "/VideoInput/1/MJPEG/1". m_jpegMap is filled
        /// on demand by OnStreamCommand; m_sourceMap is filled by InitializeRTSP under each
        /// source's ContentBaseUrlPath and read with GetUri keys.
        /// </summary>
        protected Dictionary<string, MJpegImageSender> m_jpegMap = new Dictionary<string, MJpegImageSender>();
        protected Dictionary<string, IMediaSource> m_sourceMap = new Dictionary<string, IMediaSource>();

        #endregion ~ Public Fields ~

        #region ~ Public Methods ~

        /// <summary>
        /// Total clients across all MJPEG senders; 0 before any JPEG request has created a sender.
        /// </summary>
        public int ActiveMjpegStreamsCount
        {
            get { return m_jpegMap.Values.Sum(sender => sender.ActiveStreamsCount); }
        }

        public class VideoAnalyticsEventArgs : EventArgs
        {
            public string EventType { get; set; }

            public string Value { get; set; }
        }

        public class VideoSignalEventArgs : EventArgs
        {
            public VideoSignalStates State { get; set; }
        }

        public class TamperingEventArgs : EventArgs
        {
        }

        /// <summary>
        /// An invalid codec or stream number gets a 400 response with a plain-text body, the
        /// context is closed, and the method returns before StreamRequested is raised.
        /// </summary>
        public void OnStreamCommand(StreamCommand videoCommand)
        {
            if (!IsStreamNumberValid(videoCommand.Codec.ToString(), videoCommand.StreamNumber))
            {
                videoCommand.Context.Response.Status = Common.Http.HttpResponseStatusCodes.BAD_REQUEST;
                videoCommand.Context.Response.SetBody("text/plain", "Invalid codec type or Stream number");
                videoCommand.Context.Close();
                return;
            }
            else
            {
                if (videoCommand is JpegStreamCommand)
                {
                    var jpegVideoCommand = (JpegStreamCommand)videoCommand;

                    MJpegImageSender jpegSource;
                    string streamUri = GetUri(jpegVideoCommand.Codec.ToString(), jpegVideoCommand.StreamNumber);

                    // Only the first request for a URI creates a sender; later requests reuse it,
                    // so several HTTP clients share one sender and its frame rate.
                    if (!m_jpegMap.TryGetValue(streamUri, out jpegSource))
                    {
                        // Debug-only check that a JPEG folder is configured for the sender to read
                        // images from.
                        Debug.Assert(m_unit.XMLConfig.GetJpegFolder().Length != 0);

                        jpegSource = new MJpegImageSender(
                            streamUri,
                            m_unit.XMLConfig.GetJpegFolder(),
                            jpegVideoCommand.FrameRate);

                        // Forwards the sender's status changes to this input's subscribers with
                        // the sender as source; the handler is read on each call, so subscribers
                        // added later are included.
                        jpegSource.MediaServerStatusChanged += (s, e) => { var h = this.MediaServerStatusChanged; if (h != null) h(s, e); };

                        m_jpegMap.Add(streamUri, jpegSource);
                    }

                    // The requested rate is written to the configuration and then applied to the
                    // shared sender, so the most recent request sets the rate for every client on
                    // that URI.
                    SetFrameRate(jpegVideoCommand.Codec.ToString(), jpegVideoCommand.StreamNumber, jpegVideoCommand.FrameRate);

                    var client = new MJpegStreamer(jpegVideoCommand.Context);

                    // The new client is attached before Start, so it is part of the sender's
                    // streams when sending begins.
                    jpegSource.AddStream(client);
                    jpegSource.FrameRate = jpegVideoCommand.FrameRate;
                    jpegSource.Start();

                }else if (videoCommand is RTPStreamCommand)
                {
                    var rtpStreamCommand = (RTPStreamCommand)videoCommand;
                    // The stream's configured RTSP port and its URI identify the output that the
                    // unit starts or stops; start sends over UDP to the address and port carried
                    // in the command.
                    ushort port = m_unit.XMLConfig.GetStreamRtspPort(EntityNbr,
                        rtpStreamCommand.Codec.ToString(), (uint)rtpStreamCommand.StreamNumber);

                    string streamUri = GetUri(rtpStreamCommand.Codec.ToString(), rtpStreamCommand.StreamNumber);

                    // Any other action value does nothing here, but StreamRequested is still
                    // raised afterwards.
                    switch (rtpStreamCommand.Action)
                    {
                        case RTPStreamCommand.ActionType.start:
                            m_unit.StartOutput(
                                port, streamUri, ProtocolType.Udp, rtpStreamCommand.IpAddress, rtpStreamCommand.Port);
                            break;

                        case RTPStreamCommand.ActionType.stop:
                            m_unit.StopOutput(port, streamUri);
                            break;
                    }

                }
            }

            OnStreamRequested(new StreamRequestedEventArgs(videoCommand));
        }

        /// <summary>
        /// Falls back to 15 when the configured value does not parse as an integer, for example
        /// when it is empty or "abc".
        /// </summary>
        public int GetFrameRate(string codec, int streamNumber)
        {
            int frameRate;
            bool valid = Int32.TryParse(UnitXmlConfig.GetFrameRate(EntityNbr, streamNumber, codec), out frameRate);

            if (!valid)
            {
                return 15;
            }
            return frameRate;
        }

        /// <summary>
        /// Same pattern as GetFrameRate with a fallback of 100; the local named frameRate holds the
        /// GOP size.
        /// </summary>
        public int GetGopSize(string codec, int streamNumber)
        {
            int frameRate;
            bool valid = Int32.TryParse(UnitXmlConfig.GetGopSize(EntityNbr, streamNumber, codec), out frameRate);

            if (!valid)
            {
                return 100;
            }
            return frameRate;
        }

        /// <summary>
        /// Entity 2, codec "H264", stream 1 gives "/VideoInput/2/H264/1"; this string is the key in
        /// both source maps.
        /// </summary>
        public string GetUri(string codec, int streamNumber)
        {
            return string.Format("/VideoInput/{0}/{1}/{2}", EntityNbr, codec, streamNumber);
        }

        /// <summary>
        /// Stream numbers are 1-based: with 3 configured streams only 1 to 3 pass, and a codec with
        /// no streams rejects every number.
        /// </summary>
        public bool IsStreamNumberValid(string codec, int streamNumber)
        {
            return (streamNumber > 0 && streamNumber <= UnitXmlConfig.GetStreamCount(EntityNbr, codec));
        }

        /// <summary>
        /// Entity 1, codec "MJPEG", stream 2, rate 10 stores the pair
        /// "VideoInput.1.MJPEG.2.FrameRate" = "10".
        /// </summary>
        public void SetFrameRate(string codec, int streamNumber, int frameRate)
        {
            string param = string.Format(m_videoInputStreamAbsoluteXMLPath + xmlSeparator + FrameRate, EntityNbr, codec, streamNumber);
            string value = string.Format("{0}", frameRate);
            var pair = new ParameterPair(param, value);
            UnitXmlConfig.SetValue(pair);
        }

        /// <summary>
        /// Splits a parameter relative to this input: "H264.1.FrameRate" gives root "H264", stream
        /// 1 and child "FrameRate". Only FrameRate is acted on; other names are ignored.
        /// </summary>
        public override void SetValue(string param, string value)
        {
            string newRoot = null;
            string newChild;
            int streamNumber = 0;

            // Without a dot, the whole parameter becomes the child and the root stays null.
            int posOfFirstPoint = param.IndexOf('.');
            if (posOfFirstPoint >= 0)
            {
                newRoot = param.Substring(0, posOfFirstPoint);
                newChild = param.Substring(posOfFirstPoint + 1, param.Length - (posOfFirstPoint + 1));
            }
            else
            {
                newChild = param;
            }

            // A stream segment is read only when the child starts with a digit; otherwise the
            // stream number stays 0.
            if (newChild != null && char.IsDigit(newChild[0]))
            {
                posOfFirstPoint = newChild.IndexOf('.');
                streamNumber = Convert.ToInt32(newChild.Substring(0, posOfFirstPoint));
                newChild = newChild.Substring(posOfFirstPoint + 1,
                            newChild.Length - (posOfFirstPoint + 1));
            }


            // The new rate, converted with Convert.ToInt32, goes to the RTSP source and to the
            // MJPEG sender at that URI, whichever exist; if neither exists, nothing changes.
            if (newChild == FrameRate)
            {
                string uri = GetUri(newRoot, streamNumber);

                IMediaSource t;
                if (m_sourceMap.TryGetValue(uri, out t))
                {
                    t.FrameRate = Convert.ToInt32(value);
                }

                MJpegImageSender jpgt;
                if (m_jpegMap.TryGetValue(uri, out jpgt))
                {
                    jpgt.FrameRate = Convert.ToInt32(value);
                }
            }
        }

        /// <summary>
        /// Only G64MediaSource sources can drop packets; other source types and unknown URIs are
        /// silently ignored.
        /// </summary>
        public void DropPackets(string codec, int streamId, int nbPackets)
        {
            IMediaSource t;
            var streamPath = this.GetUri(codec, streamId);
            if (m_sourceMap.TryGetValue(streamPath, out t))
            {
                var src = t as G64MediaSource;
                if (src != null)
                {
                    src.DropPackets(nbPackets);
                }
            }
        }

        /// <summary>
        /// The handler is copied to a local first, so an unsubscription between the null check and
        /// the call cannot leave it null.
        /// </summary>
        public void TriggerVideoAnalyticsEvent(string eventType, string value)
        {
            var handler = VideoAnalyticsEvent;

            if (handler != null)
            {
                handler(this, new VideoAnalyticsEventArgs { EventType = eventType, Value = value });
            }
        }

        /// <summary>
        /// For each RTSP source, the ports are worked out from the configuration the same way as in
        /// InitializeRTSP, and the source is unregistered from each port of each qualifying codec
        /// before it is stopped and disposed.
        /// </summary>
        public void Stop()
        {
            foreach (var stream in m_sourceMap.Values)
            {
                string[] codecs = m_unit.XMLConfig.GetCodecList(EntityNbr);
                foreach (var codec in codecs)
                {

                    uint streamCount = m_unit.XMLConfig.GetStreamCount(EntityNbr, codec);
                    string filepath = m_unit.XMLConfig.GetVideoFile(codec);
                    if (IsRtspSupportedByVideoInput(EntityNbr, codec) && filepath.Length > 0)
                    {  
                        for (uint streamNumber = 1; streamNumber <= streamCount; ++streamNumber)
                        {
                            ushort rtspPort = m_unit.XMLConfig.GetStreamRtspPort(EntityNbr, codec, streamNumber);
                            m_unit.UnregisterRtspSource(rtspPort, stream);
                        }
                    }
                }

                stream.Stop();
                stream.Dispose();
            }
            // After the maps are cleared, SetValue, DropPackets and ActiveMjpegStreamsCount see no
            // streams.
            m_sourceMap.Clear();

            foreach (var s in m_jpegMap.Values)
            {
                s.Stop();
                s.Dispose();
            }
            m_jpegMap.Clear();

            Rois.Clear();
        }

        #endregion ~ Public Methods ~

        #region ~ Events Methods ~

        /// <summary>
        /// Log entries from sources and from this class are dropped when nobody subscribes to
        /// LogEvent.
        /// </summary>
        private void OnEventToLog(object from, LogArgument args)
        {
            if (LogEvent != null)
            {
                LogEvent(from, args);
            }
        }

        /// <summary>
        /// True as soon as any listed connection type is one of the four UDP/RTSP types; a list
        /// holding only "http" gives false.
        /// </summary>
        private bool IsRtspSupportedByVideoInput(int entityNbr, string codec)
        {
            bool ret = false;
            string[] conTypesVec = m_unit.XMLConfig.GetConnectionTypeList(entityNbr, codec);
            foreach (string t in conTypesVec)
            {
                if (t == UNICAST_UDP || t == MULTICAST_UDP || t == RTSP_TCP || t == RTSP_HTTP)
                {
                    ret = true;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Only "rtsp_http" counts here.
        /// </summary>
        private bool IsRtspOverHttpSupportedByVideoInput(int entityNbr, string codec)
        {
            string[] conTypesVec = m_unit.XMLConfig.GetConnectionTypeList(entityNbr, codec);
            return conTypesVec.Contains(RTSP_HTTP);
        }

        #endregion ~ Events Methods ~

        #region ~ Private Methods ~

        /// <summary>
        /// Every stream of a codec uses that codec's single video file; the extension decides the
        /// source type, and each source built is stored and registered on its stream's RTSP port.
        /// </summary>
        private void InitializeRTSP()
        {
            string[] codecs = m_unit.XMLConfig.GetCodecList(EntityNbr);
            foreach (var codec in codecs)
            {

                uint streamCount = m_unit.XMLConfig.GetStreamCount(EntityNbr, codec);
                string filepath = m_unit.XMLConfig.GetVideoFile(codec);
                if (IsRtspSupportedByVideoInput(EntityNbr, codec) && filepath.Length > 0)
                {
                    for (uint streamNumber = 1; streamNumber <= streamCount; ++streamNumber)
                    {
                        ushort rtspPort = this.m_unit.XMLConfig.GetStreamRtspPort(EntityNbr, codec, streamNumber);
                        bool rtspOverHttpSupport = IsRtspOverHttpSupportedByVideoInput(EntityNbr, codec);

                        string uri = GetUri(codec, (int)streamNumber);
                        bool originalTimeStamp = this.m_unit.XMLConfig.GetUseOriginalRtpTimeStamp(EntityNbr, codec, streamNumber);

                        IMediaSource src;

                        // Files larger than 500 MiB use G64MediaSource with FrameType.IFrame;
                        // smaller files use G64SmoothVideoSource, whose log entries are passed on
                        // through OnEventToLog.
                        if (filepath.EndsWith(".g64"))
                        {
                            var filesize = new FileInfo(filepath);
                            IMediaSource fileSrc;
                            // 500 * 1024 * 1024 = 524,288,000 bytes.
                            if (filesize.Length > 500 * 1024 * 1024)
                            {
                                fileSrc = new G64MediaSource(
                                    uri, filepath, Unit.MasterDispatcher, FrameType.IFrame, originalTimeStamp);
                            }
                            else
                            {
                                G64SmoothVideoSource src1 = new G64SmoothVideoSource(uri, filepath, Unit.MasterDispatcher, originalTimeStamp);
                                src1.LogEvent += new EventHandler<LogArgument>(OnEventToLog);
                                fileSrc = src1;
                            }

                            fileSrc.FrameRate = GetFrameRate(codec, (int)streamNumber);
                            src = fileSrc;
                        }
                        else if (filepath.EndsWith(".h264"))
                        {
                            IMediaSource fileH264Src;
                            String fileH264Path = filepath;

                            // When the video file is not found, File_1.h264 or File_2.h264 is used
                            if (!File.Exists(fileH264Path))
                            {
                                int extPos = filepath.LastIndexOf('.');
                                // The entity number is inserted before the extension: "video.h264"
                                // for entity 2 becomes "video_2.h264"; this path is used without a
                                // second existence check.
                                fileH264Path = filepath.Substring(0, extPos) + "_" + this.EntityNbr + filepath.Substring(extPos);
                            }
                            fileH264Src = new H264VideoSource(uri, fileH264Path, Unit.MasterDispatcher, originalTimeStamp);
                            fileH264Src.FrameRate = GetFrameRate(codec, (int)streamNumber);
                            src = fileH264Src;
                        }
                        else if (filepath.EndsWith(".nv12"))
                        {
                            IMediaSource fileSrc;

                            int bitsPerSample = 12;
                            String NV12FilePath = filepath;

                            // Entity 1 reads "<base>.nv12" at 12 bits per pixel and entity 2 reads
                            // "<base>.mono8" at 8; other entities use the configured path at 12.
                            if (this.EntityNbr == 1)
                            {
                                var splitString = filepath.Substring(0, filepath.LastIndexOf('.'));
                                NV12FilePath = splitString + ".nv12";
                                bitsPerSample = 12;
                            }
                            else if (this.EntityNbr == 2)
                            {
                                var splitString = filepath.Substring(0, filepath.LastIndexOf('.'));
                                NV12FilePath = splitString + ".mono8";
                                bitsPerSample = 8;
                            }

                            // A missing file is only logged; the source is still created with that
                            // path.
                            if (!File.Exists(NV12FilePath))
                            {
                                OnEventToLog(this,
                                    new LogArgument(
                                        string.Format("Error while trying to open a video file to be streamed: the file “{0}” is not found.",
                                            NV12FilePath), LogArgumentSeverity.ERROR));
                            }

                            // The first listed resolution sets the encoder size; "640x480" gives
                            // width 640 and height 480.
                            string[] videoResolution = GetSupportedResolutions(codec, (int)streamNumber);
                            string[] resolution = videoResolution[0].Split('x');
                            int width = Convert.ToInt32(resolution[0]);
                            int height = Convert.ToInt32(resolution[1]);
                            int bitrate = (width * height * bitsPerSample / 8);
                            int fourcc =  8;

                            fileSrc = new Nv12VideoSource(uri, NV12FilePath, Unit.MasterDispatcher, originalTimeStamp)
                            {
                                BitsPerSample = bitsPerSample,
                                FrameRate = GetFrameRate(codec, (int)streamNumber)
                            };
                            ((Nv12VideoSource)fileSrc).MaxBitRate = GetMaxBitrate(codec, (int)streamNumber);
                            ((Nv12VideoSource)fileSrc).MinBitRate = GetMinBitrate(codec, (int)streamNumber);
                            ((Nv12VideoSource)fileSrc).EncoderConstructor(fourcc, width, height, true);
                            // The configured GOP size becomes the keyframe interval, and the
                            // configured bitrate is used for playback.
                            MediaPlaybackParams param = new MediaPlaybackParams
                            {
                                KeyframesInterval = GetGopSize(codec, (int)streamNumber),
                                Bitrate = GetBitrate(codec, (int)streamNumber),
                            };

                            ((Nv12VideoSource)fileSrc).PlayParams = param;
                            src = fileSrc;
                        }
                        else if (filepath.EndsWith(".pcap"))
                        {
                            // PCAP sources get no frame rate from the configuration.
                            src = new PcapMediaSource(uri, filepath, Unit.MasterDispatcher);
                        }
                        else
                        {
                            // An unsupported extension is logged and skips only this stream; no
                            // source is stored or registered for it.
                            OnEventToLog(this, new LogArgument(
                                string.Format("Error while trying to open a video file to be streamed: the file format “{0}” is not supported.", filepath), LogArgumentSeverity.ERROR));
                            continue;
                        }

                        // The indexer replaces any earlier source stored under the same path
                        // instead of throwing.
                        m_sourceMap[src.ContentBaseUrlPath] = src;

                        // The source is stored before it is registered, so Stop can later find it
                        // and unregister it.
                        m_unit.RegisterRTSPSource(rtspPort, src);
                    }
                }
            }
        }

        #endregion ~ Private Methods ~

        /// <summary>
        /// Protected and virtual so derived inputs can change how requests are announced; the
        /// arguments are passed on unchanged.
        /// </summary>
        protected virtual void OnStreamRequested(
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1")] 
                StreamRequestedEventArgs e)
        {
            var handler = StreamRequested;
            if (handler != null) handler(this, e);
        }
    }
}
