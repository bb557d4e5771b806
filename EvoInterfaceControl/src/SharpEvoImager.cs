/*
 * Drives a camera pair (an LPR channel plus an optional context channel) over DMA. Start powers on
 * and initializes the channels, optionally synchronizes them, then launches a capture thread and
 * waits for it to signal that DMA has started before marking the channels ready. The capture
 * thread pulls frame pairs, drops the first FramesMaxLatency of them, timestamps each frame from
 * its frame id via the clock synchronizer, and hands the frames to both channels. StopAsync sets a
 * flag the loop polls, joins the thread, then stops the context channel, the timebase and the info
 * provider. Repeated capture failures are logged periodically and eventually end the process.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.CameraExposureUtilities;
using Lantedor.Sharp.Hal.Io;
using Quanevik;
using EvoInterfaceControl.ContextControl;
using EvoInterfaceControl.LprControl;
using EvoInterfaceControl.Utilities;

namespace EvoInterfaceControl
{
    internal class SharpEvoImager : ISharpEvoImager, IDisposable
    {
        public ISequencerAccess SequencerAccess { get; }

        public SharpEvoImager(ContextCameraChannel contextCameraChannel,
                              LprCameraChannel lprCameraChannel,
                              TimebaseController timebaseController,
                              CdmaController cdmaController,
                              ISequencerAccess sequencerAccess,
                              SharpEvoImagerDependencyInjectionFactory factory)
        {
            m_timebaseController = timebaseController;
            m_contextCameraChannel = contextCameraChannel;
            m_lprCameraChannel = lprCameraChannel;
            m_cdmaController = cdmaController;
            SequencerAccess = sequencerAccess;
            // The nominal time between frames; at 30 frames per second this is 1/30 s, about 33.33
            // ms, and it is later multiplied by the frame id.
            m_period = TimeSpanUtilities.FromSecondsAccurate(1.0 / lprCameraChannel.FrameRate);

            var lprImageSize = m_lprCameraChannel.TotalGrabbedDataLengthBytes;
            // The context channel is optional; when it is null a size of zero is passed, so the
            // enabler is given no context buffer size.
            var contextImageSize = m_contextCameraChannel?.TotalGrabbedDataLengthBytes ?? 0;
            // Built through the factory delegate rather than directly, so the enabler can be
            // swapped; the ring size of 4 and both image sizes fix its buffers.
            m_dmaEnabler = factory.DmaEnablerSupplier(RingSize, lprImageSize, contextImageSize);
            m_infoProviderManager = new InfoProviderManager(m_lprCameraChannel, m_contextCameraChannel, m_timebaseController);
        }

        public void Dispose()
        {
            // Repeated sequencer commands are turned off before the capture thread is stopped and
            // the DMA enabler is disposed.
            SequencerAccess.EnableSequencerRepeatedCommands(0);
            StopAsync().Wait();
            ((IDisposable)m_dmaEnabler).Dispose();
            m_captureThreadStartedEvent.Dispose();
        }

        public void Start()
        {
            SequencerAccess.EnableSequencerRepeatedCommands(0);

            m_lprCameraChannel.PowerOn();
            m_contextCameraChannel?.PowerOn();
            // Each stage waits 100 ms, so every channel is powered before any Init and initialized
            // before the running check.
            SleepUtilities.Sleep(100);

            m_lprCameraChannel.Init();
            m_contextCameraChannel?.Init();
            SleepUtilities.Sleep(100);

            m_lprCameraChannel.CheckIfRunning();
            m_contextCameraChannel?.CheckIfRunning();

            // Synchronization needs both channels, so it is skipped when there is no context
            // channel even if the LPR channel requests it.
            if (m_contextCameraChannel != null && m_lprCameraChannel.RequiresSynchronization)
            {
                TimebaseController.SynchronizeAptinas(m_lprCameraChannel, m_contextCameraChannel);
            }

            StartCaptureThread();
            // The event is set only after the DMA enabler has started. On a 5 s timeout Start logs
            // an error and carries on rather than failing.
            if (!m_captureThreadStartedEvent.WaitOne(TimeSpan.FromSeconds(5)))
            {
                Log.LogError("Timeout when waiting for capture thread to start.", null);
            }

            m_infoProviderManager.UpdateInfoProvider();

            // The info is applied only when retrieval succeeds; a failure is logged at debug level
            // and does not stop start-up.
            if (m_infoProviderManager.GetEvoInterfaceInfo(out EvoInterfaceInfoClass evoInterfaceInfo, out double aptina0Temperature))
            {
                m_infoProviderManager.UpdateEvoInterfaceInfo(evoInterfaceInfo, aptina0Temperature);
            }
            else
            {
                Log.LogDebug("GetEvoInterfaceInfo failed");
            }

            // cameras are ready to be used
            m_lprCameraChannel.Ready = true;
            if (m_contextCameraChannel != null)
            {
                m_contextCameraChannel.Ready = true;
            }
        }

        public async Task StopAsync()
        {
            // A null thread means capture never started or was already stopped, so a second
            // StopAsync, or the one made by Dispose, returns at once.
            if (m_captureThread == null)
            {
                // Already stopped
                return;
            }
            Log.LogInformation("Stopping SharpEvoImager.");

            // The loop reads this flag only between iterations, and GetPair blocks, so the thread
            // ends only after the current GetPair returns or throws.
            m_shouldStop = true;
            // The blocking Join runs on a pool task so the awaiting caller's thread is not held
            // while the capture thread finishes.
            var task = Task.Factory.StartNew(() => m_captureThread.Join());
            await task.ConfigureAwait(false);
            m_captureThread = null;

            if (m_contextCameraChannel != null)
            {
                await m_contextCameraChannel.StopAsync().ConfigureAwait(false);
            }

            m_timebaseController.Stop();
            m_infoProviderManager.StopInfoProvider();
            Log.LogInformation("SharpEvoImager has been successfully stopped.");
        }

        private void StartCaptureThread()
        {
            if (m_captureThread != null)
            {
                throw new Exception("Thread is already started.");
            }
            m_captureThread = new Thread(CaptureThread)
            {
                Name = "CameraCaptureThread"
            };
            m_captureThread.Start();
        }

        private void CaptureThread()
        {
            // Runs on the capture thread itself, before the DMA enabler is started on that same
            // thread.
            m_lprCameraChannel.ProtectAgainstDmaControl();
            m_contextCameraChannel?.ProtectAgainstDmaControl();

            Log.LogInformation("Starting capture thread.");

            m_dmaEnabler.Start();
            m_captureThreadStartedEvent.Set();

            // The counter is local, so frames are dropped only when the thread starts: the first
            // 20 pairs that arrive are discarded, and a failed GetPair does not use up a drop.
            int initialPatience = FramesMaxLatency;
            while (!m_shouldStop)
            {
                try
                {
                    // Try to capture an image pair. This call is blocking.
                    m_dmaEnabler.GetPair(out byte[] lprPixelsBytes,
                                         out byte[] contextPixelsBytes,
                                         out uint frameId,
                                         out uint sequencerReplies,
                                         out int foundLightChannel,
                                         out bool decodeLight);

                    if (initialPatience > 0)
                    {
                        // Ignore the frame because the cameras are late
                        initialPatience--;
                        continue;
                    }

                    // Calculate times at which the frame was taken
                    var framePeriod = TimeSpanUtilities.MultiplyBy(m_period, frameId);
                    // The synchronizer turns the growth of frameId × period into wall-clock time.
                    // Its first call adopts DateTime.UtcNow as is. Later, going from frame 90 to
                    // 91 at 30 fps adds 33.33 ms scaled by 1.02, about 34 ms, and the result is
                    // pulled back to UtcNow whenever it runs ahead.
                    var frameTime = m_clocksSynchronizer.GetTime(framePeriod, DateTime.UtcNow);

                    // Signal to clients that an image is available
                    m_lprCameraChannel.GiveNextImage(lprPixelsBytes,
                                                     frameTime,
                                                     framePeriod,
                                                     frameId,
                                                     (int)sequencerReplies,
                                                     foundLightChannel);
                    // The context channel gets the same timestamp and frame id, so the two images
                    // of a pair can be matched, but it is given no light channel.
                    m_contextCameraChannel?.GiveNextImage(contextPixelsBytes,
                                                          frameTime,
                                                          framePeriod,
                                                          frameId,
                                                          (int)sequencerReplies);

                    // Cleared after each fully delivered pair, so the counter holds consecutive
                    // failures only; dropped start-up frames skip this reset.
                    m_problemCounter = 0;
                }
                catch (Exception e)
                {
                    m_problemCounter++;
                    // Diagnostics are logged on failures 1, 301, 601 and so on; because the exit
                    // check below sits inside this branch, the process ends at the 301st
                    // consecutive failure, after its dump.
                    if (m_problemCounter % 300 == 1)
                    {
                        // Display VDMA registers
                        var sVDMA = string.Format("Vdma status:");
                        var status = m_lprCameraChannel.GetVdmaStatus();
                        foreach (var element in status) { sVDMA += string.Format(" 0x{0:X}", element); }
                        if (m_contextCameraChannel != null)
                        {
                            var status2 = m_contextCameraChannel.GetVdmaStatus();
                            foreach (var element2 in status2) { sVDMA += string.Format(" 0x{0:X}", element2); }
                        }
                        Log.LogInformation(sVDMA);

                        // Display CDMA registers
                        var sCDMA = $"{m_cdmaController.Name} config(CR): 0x{m_cdmaController.GetConfig():X}," +
                            $" status(SR): 0x{m_cdmaController.GetStatus():X}";
                        Log.LogInformation(sCDMA);

                        // Display DMA driver status
                        uint dmaDriverStatus = 0;
                        m_dmaEnabler.GetStatus(out dmaDriverStatus);
                        var sDMA = $"Driver buffer status: 0x{dmaDriverStatus:X}";
                        Log.LogInformation(sDMA);

                        Log.LogError($"{m_problemCounter} exception(s) during capture", e);
                        if (m_problemCounter > 300)
                        {
                            KillProgramNow();
                        }
                    }
                }
            }

            Log.LogInformation("Capture thread is stopping.");
            m_dmaEnabler.Stop();
        }

        private static void KillProgramNow()
        {
            try
            {
                Log.LogInformation("*** KILLING PROGRAM NOW (will be automatically restarted) ***");
                // The process is ended with this fixed exit code; the catch below swallows any
                // exception the exit call raises.
                Environment.Exit(1277067);
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        private const int FpgaVdmaRingBufferSize = 16;
        /// <summary>
        /// Public, and also used as the number of frames dropped when capture starts.
        /// </summary>
        public const int FramesMaxLatency = 20;
        private const int RingSize = 4;

        private readonly CdmaController m_cdmaController;
        private readonly ContextCameraChannel m_contextCameraChannel;
        private readonly IDmaEnabler m_dmaEnabler;
        private readonly LprCameraChannel m_lprCameraChannel;
        private readonly TimeSpan m_period;
        private readonly TimebaseController m_timebaseController;
        private readonly InfoProviderManager m_infoProviderManager;

        /// <summary>
        /// An auto-reset event: the capture thread sets it once and the single WaitOne in Start
        /// consumes it.
        /// </summary>
        private readonly AutoResetEvent m_captureThreadStartedEvent = new AutoResetEvent(false);
        /// <summary>
        /// One instance per imager, so its reference ticks and offset carry from frame to frame
        /// across the capture loop.
        /// </summary>
        private readonly MixedPrecisionClocksSynchronizer m_clocksSynchronizer = new MixedPrecisionClocksSynchronizer();
        private Thread m_captureThread;
        private bool m_shouldStop;
        private ulong m_problemCounter;
    }
}
