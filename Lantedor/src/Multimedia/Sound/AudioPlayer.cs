/*
 * Plays one sound file at a time through a WPF MediaPlayer on the dispatcher of the thread that
 * created the object. Play checks that the file exists, stops anything already playing and starts
 * a callflow. The callflow switches to that dispatcher, opens and plays the file, then waits on a
 * cancel handle. Stop, a media failure or Dispose signal that handle and replace it, which ends
 * the callflow. When the media ends, the handler either rewinds for looping or raises Complete.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Media;
using Lantedor.Concurrency;
using Lantedor.Diagnostics.Logging;

using MediaAudioPlayer = System.Windows.Media.MediaPlayer;

namespace Lantedor.Multimedia.Sound
{
    /// <summary>
    /// Helper class to play sound from files.
    /// </summary>
    public class AudioPlayer : IDisposable
    {
        private readonly ILogger m_logger;
        /// <summary>
        /// This is the dispatcher of the creating thread, or null when that thread has none;
        /// playback and Stop run on it.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher m_callbackThread;
        /// <summary>
        /// A single player is shared by all plays, which is why each Play stops the previous sound
        /// first.
        /// </summary>
        private readonly MediaAudioPlayer m_player = new MediaAudioPlayer();
        private readonly CallflowLock m_callflowLock;
        /// <summary>
        /// This handle is replaced after every cancel. Each callflow keeps the instance that was
        /// current when its Play started, so signalling it ends only that play.
        /// </summary>
        private CallflowWaitHandle m_cancelWaitHandle;
        private bool m_isDisposed;
        /// <summary>
        /// The latest callflow writes this flag, and it is read when the media ends to choose
        /// between replaying and raising Complete.
        /// </summary>
        private bool m_isAudioLoop;

        /// <summary>
        /// Initializes a new instance of the <see cref="AudioPlayer"/> class.
        /// </summary>
        public AudioPlayer()
        {
            m_logger = GlobalLogManager.CreateInstanceLogger(this);
            m_callbackThread = System.Windows.Threading.Dispatcher.FromThread(Thread.CurrentThread);
            m_cancelWaitHandle = new CallflowWaitHandle();
            m_callflowLock = new CallflowLock("Sound audio player");
            m_player.MediaEnded += OnPlayerMediaEnded;
            m_player.MediaFailed += OnPlayerMediaFailed;
        }

        public event EventHandler Complete;

        public void Dispose()
        {
            // The flag is set before Stop, so Stop skips the dispatcher call, and a callflow that
            // resumes later sees it and exits before opening any media.
            m_isDisposed = true;
            Stop();
            m_callflowLock.BlockingEnter();
            try
            {
                m_player.MediaEnded -= OnPlayerMediaEnded;
                m_player.MediaFailed -= OnPlayerMediaFailed;
                m_player.Close();
            }
            catch (Exception ex)
            {
                m_logger.TraceWarning(ex, "exception while disposing audio player");
            }
            finally
            {
                // The lock and the logger are disposed even if closing the player throws.
                m_callflowLock.Dispose();
                m_logger.Dispose();
            }
        }

        /// <summary>
        /// Plays the audio player with the specified file.
        /// </summary>
        public bool Play(string filePath)
        {
            return Play(filePath, false);
        }

        /// <summary>
        /// Plays the audio player with the specified file and set looping if isAudioLoop is true.
        /// </summary>
        public bool Play(string filePath, bool isAudioLoop)
        {
            // The provided file doesn't exist.
            if (!File.Exists(filePath))
            {
                m_logger.Info?.Trace("File {0} does not exist", filePath);
                return false;
            }

            // Stopping first signals the handle of any running callflow before the new callflow
            // takes the fresh handle passed below.
            Stop();
            // Start the callflow without waiting for it to finish.
            Callflow.BeginExecute(PlaySoundCallflow(m_cancelWaitHandle, isAudioLoop, filePath), null);
            return true;
        }

        private IEnumerator<IContinuation> PlaySoundCallflow(CallflowWaitHandle waitHandle, bool isAudioLoop, string filePath)
        {
            // Make sure we are only playing one thing at the same time
            using (m_callflowLock.Lock)
            {
                m_isAudioLoop = isAudioLoop;
                if (m_callbackThread != null)
                {
                    // Playback runs on the creating thread's dispatcher, the thread the player was
                    // created on.
                    yield return DispatcherContinuation.Switch(m_callbackThread);
                }

                yield return m_callflowLock.WaitIfLocked();

                // Make sure we did not stop while we changed threads
                if (m_isDisposed || waitHandle.IsSignaled)
                {
                    // A Stop or Dispose during the thread switch ends the callflow before any
                    // media is opened.
                    yield break;
                }

                try
                {
                    // Calling play and stop will start and end sound.
                    m_player.Open(new Uri(filePath));
                    m_player.Play();
                }
                catch (Exception ex)
                {
                    // Signals this play's own handle, so the wait below finishes at once instead
                    // of holding the callflow open.
                    waitHandle.Set();
                    m_logger.TraceWarning(ex, $"Error on play sound...");
                }

                // Waits until Stop, a media failure, Dispose or the next Play signals the handle.
                // The end of non-looped media raises Complete but does not signal the handle.
                yield return waitHandle.Wait();
            }
        }

        /// <summary>
        /// Stops the sound player from playing.
        /// </summary>
        public void Stop()
        {
            if (!m_isDisposed)
            {
                // Invoke is synchronous, so the player has already stopped by the time the
                // callflows are cancelled.
                m_callbackThread.Invoke(() =>
                {
                    m_player?.Stop();
                });
            }
            CancelCallflows();
        }

        private void OnPlayerMediaFailed(object sender, ExceptionEventArgs e)
        {
            m_logger.TraceError(e.ErrorException, "Error with audio player");
            // A media failure ends the waiting callflow the same way Stop does, without raising
            // Complete.
            CancelCallflows();
        }

        private void CancelCallflows()
        {
            // The old handle is signalled first to release its callflow, then replaced so that the
            // next Play waits on an unsignalled one.
            m_cancelWaitHandle.Set();
            m_cancelWaitHandle = new CallflowWaitHandle();
        }

        private void OnPlayerMediaEnded(object sender, EventArgs e)
        {
            using (m_callflowLock.Lock)
            {
                // Looped playback rewinds to zero and plays again, so Complete is never raised
                // while looping.
                if (m_isAudioLoop)
                {
                    m_player.Position = TimeSpan.Zero;
                    m_player.Play();
                }
                else
                {
                    Complete.Raise(this, EventArgs.Empty);
                }
            }
        }
    }
}
