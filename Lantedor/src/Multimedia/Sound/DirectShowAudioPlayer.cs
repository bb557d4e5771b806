/*
 * Plays one audio file at a time through a DirectShow filter graph. Load stops and tears down any
 * previous graph, then OpenFile builds a new graph for the file, takes its control, event,
 * position and volume interfaces from that one object, starts a background thread that polls the
 * graph's events, and renders the file. Play, Pause, Stop, Position and Volume then act on those
 * interfaces from the caller's thread. The polling thread clears Playing and raises Complete when
 * the graph reports the end of playback. CloseFile aborts that thread and releases the graph, and
 * Dispose sets a flag that ends the polling loop before stopping and closing.
 */
namespace Lantedor.Multimedia.Sound
{
    using System;
    using System.Threading;
    using System.Runtime.InteropServices;
    using Lantedor.Multimedia;
    using Lantedor.Multimedia.DirectX.Show;

    public sealed class DirectShowAudioPlayer : IDisposable
    {
        #region events/delegates
        /// <summary>
        /// Handlers are added and removed under m_eventLock because FireCompletionEvent reads the
        /// delegate from the polling thread, not the caller's thread.
        /// </summary>
        public event EventHandler Complete
        {
            add
            {
                lock (m_eventLock)
                {
                    m_complete += value;
                }
            }
            remove
            {
                lock (m_eventLock)
                {
                    m_complete -= value;
                }
            }
        }
        #endregion events/delegates

        #region Private data member
        // Result codes returned when polling the media events.
        private enum ResultCodes : uint
        {
            success = 0u,         // All ok!
            abort = 0x80004004u,
            wrongState = 0x80040227u
        }

        #region Event

        /// <summary>
        /// Locker used for event handling
        /// </summary>
        private readonly Object m_eventLock = new Object();

        /// <summary>
        /// Play back complete event
        /// </summary>
        private EventHandler m_complete;

        #endregion Event

        /// <summary>
        /// Locker used for the playing state
        /// </summary>
        private readonly Object m_stateLock = new Object();

        /// <summary>
        /// Volume of the play back
        /// </summary>
        private int m_volume = 1;

        /// <summary>
        /// Full path to the audio file
        /// </summary>
        private string m_filename = String.Empty;

        /// <summary>
        /// ::IGraphBuilder interface used in creating the graph
        /// </summary>
        private IGraphBuilder m_graphBuilder;
        /// <summary>
        /// ::IMediaControl interface used to control the play back
        /// </summary>
        private IMediaControl m_mediaControl;
        /// <summary>
        /// ::IMediaEventEx interface used to poll when the play back is over
        /// </summary>
        private IMediaEventEx m_mediaEvents;
        /// <summary>
        /// ::IBasciAudio interface used to set the volume
        /// </summary>
        private IBasicAudio m_basicAudio;
        /// <summary>
        /// ::IMediaPosition interface used to get the total time/position during play back
        /// </summary>
        private IMediaPosition m_mediaPosition;
        /// <summary>
        /// Thread used to poll the ::IMediaEvent and fire the complete event
        /// </summary>
        private Thread m_pollingThread;
        /// <summary>
        /// true if file is playing
        /// </summary>
        private bool m_playing;
        /// <summary>
        /// Player has been disposed
        /// </summary>
        private bool m_disposed;
        #endregion Private data member

        /// <summary>
        /// No graph exists until Load succeeds, so until then Play, Pause and Stop return false,
        /// and Duration, Position and Volume return 0.
        /// </summary>
        public DirectShowAudioPlayer()
        {
            // Nothing to do
        }

        #region IDisposable Members

        /// <summary>
        /// Free up all our resources
        /// </summary>
        public void Dispose()
        {
            // The flag is set before Stop and CloseFile because the polling loop checks it on
            // every pass, so it returns instead of polling a graph that is about to be released.
            m_disposed = true;
            Stop();
            CloseFile();
        }

        #endregion

        #region Properties
        /// <summary>
        /// Guarded by m_stateLock because it is written both by Play, Pause and Stop and by the
        /// polling thread when playback completes.
        /// </summary>
        public bool Playing
        {
            get
            {
                lock (m_stateLock)
                {
                    return m_playing;
                }
            }
            private set
            {
                lock (m_stateLock)
                {
                    m_playing = value;
                }
            }
        }

        /// <summary>
        /// Load sets the name before trying to open the file, so after a failed Load this still
        /// returns the name that failed.
        /// </summary>
        public string FileName
        {
            get { return m_filename; }
        }

        public bool VolumeSupport
        {
            get { return m_basicAudio != null; }
        }


        /// <summary>
        /// Returns 0 when no graph is open. Otherwise it returns the length that IMediaPosition
        /// reports, in seconds.
        /// </summary>
        public double Duration
        {
            get
            {
                double duration = 0;
                if (m_mediaPosition != null)
                    m_mediaPosition.get_Duration(out duration);

                return duration;
            }
        }

        /// <summary>
        /// With no graph, reads return 0 and writes are silently ignored. Stop writes 0 here to
        /// rewind.
        /// </summary>
        public double Position
        {
            get
            {
                double position = 0;
                if (m_mediaPosition != null)
                    m_mediaPosition.get_CurrentPosition(out position);

                return position;
            }
            set
            {
                if (m_mediaPosition != null)
                    m_mediaPosition.put_CurrentPosition(value);
            }
        }

        public int Volume
        {
            // Reading refreshes the cached m_volume from the graph. A return of 0 is ambiguous: it
            // is the value when volume is unsupported, and also full volume.
            get
            {
                if (VolumeSupport)
                {
                    m_basicAudio.get_Volume(out m_volume);

                    return m_volume;
                }
                else
                    return 0;
            }
            set
            {
                // The value is clamped to -10000..0. For example, 500 becomes 0 and -12000 becomes
                // -10000. It is kept even with no graph, and OpenFile applies it to the next graph
                // because it is below 1.
                m_volume = value;
                if (m_volume > 0)
                    m_volume = 0;
                if (m_volume < -10000)
                    m_volume = -10000;
                if (VolumeSupport)
                    m_basicAudio.put_Volume(m_volume);
            }
        }

        #endregion Properties

        #region Public Methodes

        /// <summary>
        /// Play an audio file. This method call Load and Play in one.
        /// </summary>
        /// <param name="filename">full path to audio file</param>
        /// <returns>true on success</returns>
        public bool Play(string filename)
        {
            // If the load fails, no playback is attempted. A failed load leaves no graph open.
            if (Load(filename) == false)
            {
                return false;
            }

            return Play();
        }

        /// <summary>
        /// Open audio file for playback
        /// </summary>
        /// <param name="filename">full path to audio file</param>
        /// <returns></returns>
        public bool Load(string filename)
        {
            // The old graph is stopped and released first, so its polling thread and COM object
            // don't outlive the switch to a new file.
            Stop();
            CloseFile();

            m_filename = filename;
            return OpenFile();
        }

        /// <summary>
        /// Begin playback of the audio file previously opened by Load
        /// </summary>
        /// <returns>true on success</returns>
        public bool Play()
        {
            try
            {
                // If already playing, this returns true without calling Run again.
                if (Playing)
                {
                    return true;
                }
                if (m_mediaControl == null)
                {
                    return false;
                }
                // Playing is set before Run so the polling thread already sees it as true. The
                // catch below resets it if Run fails.
                Playing = true;
                int hr = m_mediaControl.Run();
                // Only failing HRESULTs throw. Positive success codes from Run pass through and
                // count as success.
                Marshal.ThrowExceptionForHR(hr);

                return true;
            }
            catch (Exception)
            {
                Playing = false;
                return false;
            }
        }

        /// <summary>
        /// Pause the playback of the audio
        /// </summary>
        /// <returns>true on success</returns>
        public bool Pause()
        {
            try
            {
                if (m_mediaControl == null)
                {
                    return false;
                }
                // On success Playing becomes false, so a later Play() passes its Playing check and
                // calls Run on the same graph again.
                int hr = m_mediaControl.Pause();
                Marshal.ThrowExceptionForHR(hr);
                Playing = false;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Stop the playback of the audio
        /// </summary>
        /// <returns>true on success</returns>
        public bool Stop()
        {
            try
            {
                if (m_mediaControl == null)
                {
                    return false;
                }
                // After stopping, the position is rewound to 0 so the next Play starts from the
                // beginning. If Stop fails, Playing keeps its previous value.
                int hr = m_mediaControl.Stop();
                Marshal.ThrowExceptionForHR(hr);
                Position = 0;
            }
            catch (Exception)
            {
                return false;
            }
            Playing = false;
            return true;
        }


        #endregion Methods

        #region Private Methodes

        /// <summary>
        /// Open the audio for playback. As a result, the <code>IGraph</code>
        /// is instantiated and the <code>IBaseFilter</code> and
        /// <code>IPin</code> are initialized
        /// </summary>
        /// <returns>true if the open is successful, false otherwise</returns>
        private bool OpenFile()
        {
            try
            {
                // An empty name creates no graph. Load then returns false with every interface
                // still null.
                if (m_filename == String.Empty)
                    return false;

                // Instantiate the ::IGraphBuilder interface to have
                // access to the builder services
                m_graphBuilder = (IGraphBuilder)Activator.CreateInstance(Type.GetTypeFromCLSID(Clsid.FilterGraph, true));

                // Instantiate the ::IMediaControl interface to have
                // access to the control services
                m_mediaControl = (IMediaControl)m_graphBuilder;

                // Instantiate the ::IMediaEventEx interface to have
                // access to the event polling services
                m_mediaEvents = (IMediaEventEx)m_graphBuilder;

                // Instantiate the ::IMediaPosition interface to have
                // access to the query time services
                m_mediaPosition = (IMediaPosition)m_graphBuilder;

                // Instantiate the ::IBasicAduio interface to have
                // access to the volume setting services
                m_basicAudio = m_graphBuilder as IBasicAudio;

                // The Volume setter only stores values in -10000..0, so the starting value 1 means
                // no volume was ever set. In that case the graph's own volume is read into
                // m_volume instead of being overwritten.
                if (m_basicAudio != null)
                {
                    // set the volume if m_volume was set previously
                    if (m_volume < 1)
                    {
                        m_basicAudio.put_Volume(m_volume);
                    }
                    else
                    {
                        m_basicAudio.get_Volume(out m_volume);
                    }
                }

                // Create a completion polling thread
                m_pollingThread = new Thread(CompletionThreadMethod) { Name = "AudioPlayer", IsBackground = true };
                // The poller starts before RenderFile. If rendering fails, the catch calls
                // CloseFile, which aborts the thread along with releasing the graph.
                m_pollingThread.Start();

                // Render the audio file
                int hr = m_graphBuilder.RenderFile(m_filename, null);
                // A failing HRESULT from RenderFile becomes an exception. It is handled by the
                // general catch, which closes the graph and returns false.
                Marshal.ThrowExceptionForHR(hr);

                return true;
            }
            catch (System.Threading.ThreadStateException)
            {
                // Thrown if the polling thread cannot be started. The half-built graph is torn
                // down the same way as any other failure.
                CloseFile();
                return false;
            }
            catch (Exception)
            {
                // Close up shop
                CloseFile();
                return false;
            }
        }

        /// <summary>
        /// Close the file by destroying the COM objects
        /// </summary>
        private void CloseFile()
        {
            // Every teardown step sits inside a catch-all, so CloseFile never throws and Load and
            // Dispose always continue after it.
            try
            {
                if (m_pollingThread != null)
                {
                    // A live thread is aborted, waited on for up to one second, and cleared. A
                    // thread not started yet keeps its reference until OpenFile replaces it.
                    if (m_pollingThread.IsAlive)
                    {
                        // first stop the completion event thread
                        m_pollingThread.Abort();
                        m_pollingThread.Join(1000);
                        m_pollingThread = null;
                    }
                }

                if (m_graphBuilder != null)
                {
                    // The control, event, position and volume fields are casts of this same graph
                    // object. Releasing it once covers them all, so they are only cleared below.
                    Marshal.ReleaseComObject(m_graphBuilder);
                }

                m_graphBuilder = null;
                m_mediaEvents = null;
                m_mediaControl = null;
                m_basicAudio = null;
                m_mediaPosition = null;

                GC.Collect();
            }
            catch { }
        }

        /// <summary>
        /// The delegate is copied under the lock and invoked outside it. A handler can then
        /// unsubscribe without blocking, and a concurrent removal can't change the delegate
        /// mid-call. Handlers run on the polling thread.
        /// </summary>
        private void FireCompletionEvent()
        {
            EventHandler copyComplete;

            lock (m_eventLock)
            {
                copyComplete = m_complete;
            }

            if (copyComplete != null)
            {
                copyComplete(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Loops until the player is disposed, CloseFile aborts it, or m_mediaEvents is found null
        /// inside the lock. Each pass waits up to 100 ms in GetEvent. The thread keeps
        /// polling after a completion, so a later Play on the same graph is reported too.
        /// </summary>
        private void CompletionThreadMethod()
        {
            while (true)
            {
                if (m_disposed)
                {
                    return;
                }

                // hr starts as a failure code, so when GetEvent isn't called on a pass, the
                // completion test below fails and the loop simply polls again.
                ResultCodes hr = ResultCodes.wrongState;
                DsEvCode code = DsEvCode.None;
                int param1 = 0;
                int param2 = 0;

                try
                {
                    // this if is extremely important while exiting the application not to use a disposed object
                    if (m_mediaEvents != null)
                    {
                        // Extremely important to have the thread alive or to stop playing audio or it will through an exeption $MARK$
                        // might have something to do with the destroy of COM objects...
                        lock (m_mediaEvents)
                        {
                            // This is here in case the object turns into a null object while the music is still playing.  In this case the Application will hang till the end of the audio playback.
                            if (m_mediaEvents != null)
                            {
                                // Waits up to 100 ms for the next graph event. Events other than
                                // Complete are taken off the queue and ignored.
                                hr = (ResultCodes)m_mediaEvents.GetEvent(out code, out param1, out param2, 100);
                            }
                            else
                            {
                                // Losing the event interface while inside the lock is treated like
                                // the end of playback: Playing is cleared and Complete is raised
                                // before the thread ends.
                                Playing = false;
                                FireCompletionEvent();
                                break;
                            }
                        }

                        // A successful GetEvent carrying Complete ends playback. Playing is
                        // cleared before handlers run, so a handler that checks Playing already
                        // sees false.
                        if (hr == ResultCodes.success && (code == DsEvCode.Complete))
                        {
                            Playing = false;
                            FireCompletionEvent();
                            continue;
                        }
                    }
                }
                catch (AccessViolationException)
                {
                    // $MARK$ which occurs while destroying COM and calling GetEvent to make sure not to crash
                }
            }
        }
        #endregion Private methodes
    }

}
