/*
 * Starts an external decoder process for an audio output and waits until its remote-control
 * endpoint can be reached when an RTP stream command asks for it. Setting Enabled launches the
 * executable from the working directory with the control id as argument, or kills the process.
 * Start and stop commands are ignored while the output is disabled. StartDecode relaunches the
 * process if it has exited, then retries creating a remote-control client every 500 ms until the
 * endpoint answers. The finalizer kills a process that is still running.
 */
namespace Lantedor.UnitSimulator.Entity
{
    using Lantedor.UnitSimulator.Common;
    using Lantedor.UnitSimulator.Http.Commands;
    using NetworkVideoSnifferControl;
    using System.Diagnostics;
    using System.IO;
    using System.ServiceModel;
    using System.Threading;

    ///<inherit />
    public class AudioOutput : Entity
    {
        /// <summary>
        /// Passed to the decoder after "-d" on its command line and also to every
        /// NetworkVideoSnifferRemoteControl constructor, so both sides receive the same id.
        /// </summary>
        private string m_controlConnectionId;

        private bool m_enabled;

        /// <summary>
        /// The launched decoder process; null until the first successful Open, and a process that
        /// has exited counts as closed.
        /// </summary>
        private Process m_externalApp;
        /// <summary>
        /// Gets or sets the Enabled property.
        /// </summary>

        public bool Enabled
        {
            get
            {
                return m_enabled;
            }

            set
            {
                // Open runs before the flag is stored, so a missing executable throws
                // FileNotFoundException and leaves Enabled at its previous value.
                if (value)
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
                return null != m_externalApp && !m_externalApp.HasExited;
            }
        }

        /// <summary>
        /// Initializes a new instance of the AudioOutput class.
        /// </summary>
        public AudioOutput(int outputNumber, Unit unit)
            : base(outputNumber, unit)
        {
            m_enabled = false;
            m_controlConnectionId = System.Guid.NewGuid().ToString();
        }

        ///<inherit />
        ~AudioOutput()
        {
            // Kills a decoder that is still running when this object is collected, so the child
            // process does not outlive it.
            Close();
        }
        ///<inherit />
        public void OnStreamCommand(StreamCommand videoCommand)
        {
            // Only RTP stream commands are acted on; other StreamCommand types and any other
            // action are ignored.
            if (videoCommand is RTPStreamCommand)
            {
                RTPStreamCommand streamCommand = (RTPStreamCommand)videoCommand;

                switch (streamCommand.Action)
                {
                    case RTPStreamCommand.ActionType.start:
                    {
                        StartDecode(streamCommand.IpAddress, streamCommand.Port, videoCommand.Codec);
                        break;
                    }

                    case RTPStreamCommand.ActionType.stop:
                    {
                        StopDecode();
                        break;
                    }
                }
            }
        }

        private void Close()
        {
            if (Opened)
            {
                // The field keeps the killed Process object; Open sees HasExited and replaces it
                // with a new process.
                m_externalApp.Kill();
            }
        }

        private void Open()
        {
            // Launches only when no live process exists, so repeated Open calls reuse the running
            // decoder.
            if (null == m_externalApp || m_externalApp.HasExited)
            {
                // A relative path, resolved against the current working directory, not the
                // simulator's install folder.
                string programFilePath = @"NetworkVideoSniffer.exe";
                if (File.Exists(programFilePath))
                {
                    m_externalApp = new Process();
                    m_externalApp.StartInfo.FileName = programFilePath;
                    m_externalApp.StartInfo.Arguments = "-d " + m_controlConnectionId;
                    m_externalApp.Start();
                }
                else
                {
                    throw new FileNotFoundException(string.Format("Could not find file [{0}] in the current path.", programFilePath));
                }
            }
        }

        private void StartDecode(System.Net.IPAddress addr, ushort port, StreamCommand.CodecType codec)
        {
            if (!Enabled)
            {
                return;
            }

            // Relaunches the decoder if it exited after Enabled was set.
            Open();

            // Make sure the video decoder is ready to receive commands.
            bool sucess = false;
            // Loops until constructing the client stops throwing EndpointNotFoundException,
            // sleeping 500 ms between tries; the calling thread blocks for as long as the decoder
            // needs to open its endpoint, with no upper limit, and any other exception propagates.
            do
            {
                try
                {
                    NetworkVideoSnifferRemoteControl audioDecodeCommand = new NetworkVideoSnifferRemoteControl(
                                                                                                                m_controlConnectionId);
                    sucess = true;
                }
                catch (EndpointNotFoundException)
                {
                    Thread.Sleep(500);
                }
            }while (!sucess);
        }

        private void StopDecode()
        {
            if (!Enabled)
            {
                return;
            }

            // Waits for the endpoint only while the decoder is still running; unlike StartDecode,
            // a stopped decoder is not relaunched here.
            if (Opened)
            {
                // Make sure the video decoder is ready to receive commands.
                bool sucess = false;
                do
                {
                    try
                    {
                        NetworkVideoSnifferRemoteControl audioDecodeCommand = new NetworkVideoSnifferRemoteControl(
                                                                                                                    m_controlConnectionId);
                        sucess = true;
                    }
                    catch (EndpointNotFoundException)
                    {
                        Thread.Sleep(500);
                    }
                }while (!sucess);
            }
        }
    }
}
