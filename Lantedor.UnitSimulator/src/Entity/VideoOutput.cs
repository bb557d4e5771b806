/*
 * Simulates one video output of a unit by reacting to RTP stream commands and optionally driving
 * an external viewer process. Start and stop commands raise a status event and flip a shared
 * started flag, so repeated commands of the same kind are ignored. When the output is enabled, the
 * viewer is launched with this output's connection id and then told over a control channel to play
 * or stop the stream. Enabling must happen before a start for the viewer to be involved.
 */
using Lantedor.MediaServer;
using Lantedor.UnitSimulator.Http.Commands;
using NetworkVideoSnifferControl;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;

namespace Lantedor.UnitSimulator.Entity
{
    public class VideoOutput : Entity
    {
        #region Private field
        private string m_controlConnectionId;
        private bool m_enabled;
        private bool m_started;
        private Process m_externalApp;
        #endregion

        #region Constructor / Destructor
        public VideoOutput(int outputNumber, Unit unit)
            : base(outputNumber, unit)
        {
            // Each output gets its own id, e.g. output 3 gives "GPUnitSimulatorOutput_3". The same
            // id is passed to the viewer on its command line and used to reach its control
            // channel, so both sides must agree on it.
            m_controlConnectionId = "GPUnitSimulatorOutput_" + outputNumber;
            m_enabled = false;
        }

        /// <summary>
        /// Kills the viewer if it is still running when this object is finalized.
        /// </summary>
        ~VideoOutput()
        {
            Close();
        }
        #endregion

        #region Public event
        public event EventHandler<MediaServerStatusEventArgs> MediaServerStatusChanged;
        #endregion

        #region Public method
        /// <summary>
        /// Only RTP stream commands are acted on; any other command type, or an action other than
        /// start or stop, is ignored.
        /// </summary>
        public void OnStreamCommand(StreamCommand videoCommand)
        {
            if (videoCommand is RTPStreamCommand)
            {
                var videoCommandTmp = (RTPStreamCommand)videoCommand;
                switch (videoCommandTmp.Action)
                {
                    case RTPStreamCommand.ActionType.start:
                        StartDecode(videoCommandTmp.IpAddress, videoCommandTmp.Port, videoCommand.Codec);
                        break;
                    case RTPStreamCommand.ActionType.stop:
                        StopDecode();
                        break;
                }
            }
        }

        /// <summary>
        /// Stop the video (used when stop execution of the simulator).
        /// </summary>
        public void Stop()
        {
            // Has no effect unless a stream is currently started, because of the guard in
            // StopDecode.
            StopDecode();
        }
        #endregion

        #region Property
        /// <summary>
        /// Gets or sets a value indicating whether the replay of the video is enabled
        /// </summary>
        public bool Enabled
        {
            get
            {
                return m_enabled;
            }
            set
            {
                // Open runs before the flag is stored, so if it throws because the viewer
                // executable is missing, the output stays disabled.
                if (value == true)
                {
                    Open();
                }
                else
                {
                    Close();
                }
                m_enabled = value;
            }
        }

        private bool Opened
        {
            get
            {
                // True only while a viewer process has been launched by this object and has not
                // exited.
                return m_externalApp != null && (m_externalApp.HasExited == false);
            }
        }
        #endregion

        private void Close()
        {
            if (Opened)
            {
                m_externalApp.Kill();
            }
            if (m_externalApp != null)
            {
                m_externalApp.Dispose();
                m_externalApp = null;
            }
        }

        private void InvokeMediaServerStatusChanged(MediaServerStatusEventArgs e)
        {
            var handler = MediaServerStatusChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        private void Open()
        {
            // A viewer that has exited is replaced by a new one; a running one is reused.
            if (m_externalApp == null || m_externalApp.HasExited)
            {
                string fullPath = "NetworkVideoSniffer.exe";
                // The relative name is resolved against the process's current working directory.
                if (File.Exists(fullPath))
                {
                    if (m_externalApp != null)
                    {
                        m_externalApp.Dispose();
                    }
                    m_externalApp = new Process();
                    m_externalApp.StartInfo.FileName = fullPath;
                    m_externalApp.StartInfo.Arguments = "-d " + m_controlConnectionId;
                    m_externalApp.Start();
                }
                else
                {
                    throw new FileNotFoundException(string.Format("Could not find file [{0}] in the current path.", fullPath));
                }
            }
        }

        private void StartDecode(System.Net.IPAddress addr, ushort port, StreamCommand.CodecType codec)
        {
            if (m_started)
            {
                return;
            }
            // The status event and the started flag are set even when the output is disabled, so a
            // later stop still reports the change.
            InvokeMediaServerStatusChanged(new MediaServerStatusEventArgs(true, true, "", ""));
            m_started = true;
            if (!Enabled)
            {
                return;
            }
            // Relaunches the viewer if it has exited since it was enabled.
            Open();
            string codecStr = null;
            // Any codec other than H.264 or MPEG-4 leaves the codec string null.
            switch (codec)
            {
                case StreamCommand.CodecType.h264:
                    codecStr = "GX_VIDEOCOMPCFGTYPE_LANTEDOR_H264";
                    break;
                case StreamCommand.CodecType.mpeg4:
                    codecStr = "GX_VIDEOCOMPCFGTYPE_LANTEDOR_MPEG4";
                    break;
            }
            bool opened = false;
            // The viewer may not have opened its control endpoint yet, so the call is retried
            // every 500 ms until it succeeds. Exceptions other than a missing endpoint propagate.
            while (!opened)
            {
                try
                {
                    var proxy = new NetworkVideoSnifferRemoteControl(m_controlConnectionId);
                    proxy.Proxy.ListenTo(addr, port, codecStr);
                    opened = true;
                }
                catch (EndpointNotFoundException)
                {
                    Thread.Sleep(500);
                }
            }
        }

        private void StopDecode()
        {
            if (!m_started)
            {
                return;
            }
            InvokeMediaServerStatusChanged(new MediaServerStatusEventArgs(false, true, "", ""));
            m_started = false;
            if (!Enabled)
            {
                return;
            }
            // The viewer is only told to stop if it is still running; otherwise only the status
            // change is reported.
            if (Opened)
            {
                bool closed = false;
                // Uses the same 500 ms retry as the start path while the control endpoint cannot
                // be reached.
                while (!closed)
                {
                    try
                    {
                        var proxy = new NetworkVideoSnifferRemoteControl(m_controlConnectionId);
                        proxy.Proxy.Stop();
                        closed = true;
                    }
                    catch (EndpointNotFoundException)
                    {
                        Thread.Sleep(500);
                    }
                }
            }
        }
    }
}
