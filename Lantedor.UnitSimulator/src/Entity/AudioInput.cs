/*
 * Models one numbered audio input of a simulated unit and publishes it as an RTSP media source. On
 * construction and after every parameter change, InitializeRTSP reads the codec and file from the
 * unit's XML config and builds a media source. It stores that source in a map keyed by its content
 * base path and registers it with the unit on the configured RTSP port. SetValue writes the new
 * parameter to the config, then calls Stop before rebuilding, so old sources are stopped and
 * disposed first. Setting AudioAlarm to ON raises the alarm event.
 */
using Lantedor.MediaServer;
using Lantedor.UnitSimulator.Utilities;
using System;
using System.Collections.Generic;
using Lantedor.UnitSimulator.Common;

namespace Lantedor.UnitSimulator.Entity
{
    public class AudioInput : Entity
    {
        #region XML

        protected const string Codec = "Codec";
        #endregion

        /// <summary>
        /// Combined with the separator and a parameter name in SetValue, input 2 and "Codec" give
        /// "AudioInput.2.Codec".
        /// </summary>
        protected const string m_audioXMLPath = "AudioInput.{0}";
        protected const string xmlSeparator = ".";
        protected const string G711 = "g711";
        protected const string G721 = "g721";
        protected const string G723 = "g723";
        public const string AAC = "aac";

        #region Event

        /// <summary>
        /// Occurs when turning on the audio alarm
        /// </summary>
        public event EventHandler AudioAlarmEventHandler;

        public class AudioAlarmEventArgs : EventArgs
        {
            public AudioAlarmEventArgs()
            {
            }
        }

        #endregion

        #region Members

        protected AudioAlarmState m_audioAlarm;
        protected Dictionary<string, IMediaSource> m_sourceMap = new Dictionary<string, IMediaSource>();

        #endregion

        #region Properties

        public AudioAlarmState AudioAlarm
        {
            get { return m_audioAlarm; }
            set
            {
                // The handler is copied before the state changes so the null check and the call
                // use the same delegate. The event fires on every set to ON, even if the alarm is
                // already ON; other values are only stored.
                EventHandler handler = AudioAlarmEventHandler;
                m_audioAlarm = value;
                if (handler != null && value == AudioAlarmState.ON)
                    handler(this, new AudioAlarmEventArgs());
            }
        }

        #endregion

        #region Methods

        public AudioInput(int inputNumber, Unit unit)
            : base(inputNumber, unit)
        {
            InitializeRTSP();
        }

        // Get the RTPS URI to access this audio input
        public String GetUri()
        {
            // For input 3 this gives "/AudioInput/3", which becomes the source's URI.
            return string.Format("/AudioInput/{0}", EntityNbr);
        }

        public override void SetValue(String param, String value)
        {
            param = string.Format(m_audioXMLPath, EntityNbr) + xmlSeparator + param;

            ParameterPair parameter = new ParameterPair(param, value);
            UnitXmlConfig.SetValue(parameter);

            // Restarting makes the change take effect; the old sources must be released before new
            // ones are registered on the port.
            Stop();
            InitializeRTSP();
        }

        public void Stop()
        {
            foreach (IMediaSource mediaSource in m_sourceMap.Values)
            {
                mediaSource.Stop();
                mediaSource.Dispose();
            }
            // The map is cleared after the loop because removing entries while enumerating a
            // Dictionary throws.
            m_sourceMap.Clear();
        }

        private void InitializeRTSP()
        {
            String codec = m_unit.XMLConfig.GetAudioCodec(EntityNbr);
            String filePath = m_unit.XMLConfig.GetAudioFile(codec);

            // An empty file path leaves the input with no source and logs nothing.
            if (filePath.Length > 0)
            {
                // Register the media source for this audio input
                UInt16 port = m_unit.XMLConfig.GetAudioRtspPort(EntityNbr);

                String uri = GetUri();

                IMediaSource mediaSource = null;

                // The value "Math" selects a generated G.711 source instead of a file. It returns
                // early, so no sampling rate or bit depth is set here.
                if (filePath.CompareTo("Math") == 0)
                {
                    // Start RTP send thread (will wait until the TCP connection is available)
                    mediaSource = new G64SourceG711MathMusic(uri, Unit.MasterDispatcher);

                    m_sourceMap[mediaSource.ContentBaseUrlPath] = mediaSource;

                    m_unit.RegisterRTSPSource(port, mediaSource);
                    return;
                }

                if (filePath.EndsWith(".g64"))
                {
                    var fileInfo = new System.IO.FileInfo(filePath);

                    if (fileInfo.Exists)
                    {
                        // Handle large files by not completely loading them in memory
                        var useOriginalRtpTimestamp = m_unit.XMLConfig.GetAudioUseOriginalTimestamp(EntityNbr);
                        // The cutoff is 50 * 1024 * 1024 = 52,428,800 bytes; a file of exactly
                        // that size still uses the smooth source.
                        var audioSource = fileInfo.Length <= 50 * 1024 * 1024 ? (IMediaSource)new G64SmoothAudioSource(uri, filePath, Unit.MasterDispatcher, useOriginalRtpTimestamp, codec)
                                                                              : new G64MediaSource(uri, filePath, Unit.MasterDispatcher, Video.IO.FrameType.Audio, useOriginalRtpTimestamp);

                        // Codec names are matched case-sensitively against the constants. Any
                        // other value, including "aac" in a different case, falls to 8000 Hz and 8
                        // bits.
                        switch (codec)
                        {
                            case G711:
                                audioSource.SamplingRate = 8000;
                                audioSource.BitsPerSample = 8;
                                break;
                            case G721:
                                audioSource.SamplingRate = 8000;
                                audioSource.BitsPerSample = 4;
                                break;
                            case G723:
                                audioSource.SamplingRate = 8000;
                                audioSource.BitsPerSample = 16;
                                break;
                            case AAC:
                                var aacSamplingRate = m_unit.XMLConfig.GetAacSamplingRate(EntityNbr);
                                // A configured rate of 0 is treated as unset and replaced by 16000
                                // Hz.
                                audioSource.SamplingRate = aacSamplingRate == 0 ? 16000 : aacSamplingRate;
                                audioSource.BitsPerSample = 4;
                                break;
                            default:
                                audioSource.SamplingRate = 8000;
                                audioSource.BitsPerSample = 8;
                                break;
                        }
                        mediaSource = audioSource;

                        m_sourceMap[mediaSource.ContentBaseUrlPath] = mediaSource;

                        m_unit.RegisterRTSPSource(port, mediaSource);
                    }
                    else
                    {
                        // A missing .g64 file is logged together with the whole configuration, and
                        // no source is registered. A path that is not "Math" and does not end in
                        // ".g64" is skipped without a log.
                        m_unit.Log(string.Format("Audio entity {0} could not be started.", EntityNbr),
                            string.Format("File {0} for codec {1} could not be found. Configuration: \r\n{2}", filePath, codec, m_unit.XMLConfig), LogArgumentSeverity.SYSTEM);
                    }
                }
            }
        }

        #endregion
    }
}
