/*
 * Records camera images pushed over a SignalR hub into a ZIP archive written to a caller-supplied
 * stream, with start, pause, resume and stop control and a one-shot time limit. Start opens the
 * archive, switches the client's cameras to the requested feed type, attaches three hub handlers
 * and arms the timer. The hub callbacks rebuild each image from base64 chunks in one wrapper per
 * camera kind, and enqueue the LPR/context set once the finishing feed is complete and both kinds
 * agree on the image count. A background thread drains that queue, decodes the chunks into one
 * shared buffer and writes numbered PNG, JPG and XML entries. Stop detaches the handlers and waits
 * for the queue to empty, then adds a diagnostics ZIP and closes the archive.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Services.ImageCapture;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Microsoft.AspNet.SignalR.Client;

#endregion

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Services
{
   using Logger = Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics.Logger;
   /// <summary>
   /// This class is not thread safe.
   /// </summary>
   internal sealed class ImageCaptureManager : IDisposable
   {
      #region Fields

      /// <summary>
      /// Built once and shared by every Description.xml entry, because constructing an
      /// XmlSerializer is costly.
      /// </summary>
      private static readonly XmlSerializer ImageInfoSerializer =
         new XmlSerializer(typeof(ImageInfoXml));

      // Components
      private readonly AutoCaptureLogEnabler m_autoLogEnabler;
      /// <summary>
      /// Runs ProcessingThreadPump for the whole life of the instance; started by the constructor,
      /// joined by Dispose.
      /// </summary>
      private readonly Thread m_capturingThread;
      private readonly HardwareConfiguration m_hardwareConfiguration;
      private readonly IImageFeedSubscriptionManager m_imageFeedManager;
      /// <summary>
      /// Image sets waiting to be written by the pump thread, guarded by m_pendingImageSyncRoot;
      /// OnImageFeedModuleReceivedDone keeps it at two entries at most.
      /// </summary>
      private readonly Queue<List<ImageFeedInfoWrapper>> m_pendingImages;

      // State
      private byte[] m_buffer;
      /// <summary>
      /// Pause time and start time let Resume give the timer only the recording time still left.
      /// </summary>
      private DateTime m_capturePauseTime;
      private DateTime m_captureStartTime;
      private Timer m_captureTimer;
      /// <summary>
      /// Set by Start and read by every callback; the pump thread updates its GrabbedImagesCount
      /// and GrabbedBytes counters.
      /// </summary>
      private CaptureParams m_client;
      /// <summary>
      /// Holds at most one wrapper per camera kind (LPR or not), because
      /// OnImageFeedModuleReceivedStart replaces the entry with the same IsLprCamera value.
      /// </summary>
      private List<ImageFeedInfoWrapper> m_currentImageFeeds;
      /// <summary>
      /// Volatile because the pump thread and the hub callback threads read it while Dispose sets
      /// it.
      /// </summary>
      private volatile Boolean m_disposed;
      /// <summary>
      /// The three registrations returned by IHubProxy.On; disposing one detaches its handler.
      /// </summary>
      private IDisposable m_handlerStart;
      private IDisposable m_handlerChunk;
      private IDisposable m_handlerEnd;
      private HubConnection m_hubConnection;
      private IHubProxy m_imageFeedHubProxy;
      /// <summary>
      /// Signalled by Dispose to wake the pump thread out of WaitAny.
      /// </summary>
      private AutoResetEvent m_instanceDisposed = new AutoResetEvent(false);
      /// <summary>
      /// Signalled only when a set was actually enqueued.
      /// </summary>
      private AutoResetEvent m_pendingImageReceived = new AutoResetEvent(false);
      private Object m_pendingImageSyncRoot = new Object();
      /// <summary>
      /// Set by the pump whenever it finds the queue empty and reset while it writes a set; Stop
      /// blocks on it.
      /// </summary>
      private AutoResetEvent m_queueEmptiedReceived = new AutoResetEvent(false);
      /// <summary>
      /// Guards m_state only; no other field is read under this lock.
      /// </summary>
      private ReaderWriterLockSlim m_rwl = new ReaderWriterLockSlim();
      /// <summary>
      /// Loopback unless the constructor finds a usable IPv4 or IPv6 address.
      /// </summary>
      private String m_plateReaderHost = IPAddress.Loopback.ToString();
      private State m_state;
      /// <summary>
      /// The archive is opened with leaveOpen true, so CloseZipFile flushes and closes the client's
      /// stream in a separate step.
      /// </summary>
      private ZipArchive m_zipArchive;
      private PositionWrapperStream m_zipStream;

      #endregion Fields

      #region Properties

      /// <summary>
      /// Read under the lock, so callers on any thread see the last state fully written.
      /// </summary>
      public State CurrentState
      {
         get
         {
            m_rwl.EnterReadLock();
            try
            {
               return m_state;
            }
            finally
            {
               m_rwl.ExitReadLock();
            }
         }
         // Setting the same value returns early with no event. The event is raised after the write
         // lock is released, so a handler may read CurrentState without lock recursion.
         private set
         {
            State oldState;
            m_rwl.EnterWriteLock();
            try
            {
               if (m_state == value)
               {
                  return;
               }

               oldState = m_state;
               m_state = value;
            }
            finally
            {
               m_rwl.ExitWriteLock();
            }

            RaiseStateChanged(oldState);
         }
      }

      /// <summary>
      /// Null until the first Start; afterwards keeps the last parameters, even after Stop.
      /// </summary>
      public CaptureParams Client
      {
         get
         {
            return m_client;
         }
      }

      #endregion Properties

      #region Constructors

      /// <summary>
      /// Picks the host address the hub URL will use, then builds the components and starts the
      /// pump thread. The hardware configuration is checked only after the address lookup.
      /// </summary>
      public ImageCaptureManager(HardwareConfiguration hardwareConfiguration, IImageFeedSubscriptionManager manager)
      {
         // Get the good IP of the platereader
         var ipV4 = Sharp.Common.Utilities.Networking.Network.GetIpAddress(AddressFamily.InterNetwork);
         if (ipV4 != IPAddress.None)
         {
            // A bare IPv4 address can go straight into the URL host part.
            m_plateReaderHost = String.Format("{0}", ipV4);
         }
         else
         {
            var ipV6 = Sharp.Common.Utilities.Networking.Network.GetIpAddress(AddressFamily.InterNetworkV6);
            if (ipV6 != IPAddress.IPv6None)
            {
               m_plateReaderHost = String.Format("[{0}]", ipV6);
            }
         }
         if (hardwareConfiguration == null)
         {
            throw new ArgumentNullException("hardwareConfiguration", "The hardware configuration must be specified so that the FeedsSelector can work properly.");
         }

         m_imageFeedManager = manager;
         m_hardwareConfiguration = hardwareConfiguration;
         m_currentImageFeeds = new List<ImageFeedInfoWrapper>();
         // Stopped is the enum's default value, so this matches m_state and raises no StateChanged
         // event.
         CurrentState = State.Stopped;
         m_pendingImages = new Queue<List<ImageFeedInfoWrapper>>();
         // One buffer is reused for every decoded image; an image larger than it is skipped, not
         // grown into.
         m_buffer = new byte[2097152]; // 2MB

         // A background thread, so it does not keep the process alive if Dispose is never called.
         m_capturingThread = new Thread(ProcessingThreadPump) { IsBackground = true, Name = "Image Capture Thread" };
         m_autoLogEnabler = new AutoCaptureLogEnabler();
         m_capturingThread.Start();
      }

      #endregion Constructors

      #region Events

      public event EventHandler<RecordingArgs> RecordingProgressing;
      public event EventHandler<StateChangedArgs> StateChanged;

      /// <summary>
      /// Passed with RecordingProgressing; Count is the client's GrabbedImagesCount at the moment
      /// the event is raised.
      /// </summary>
      public class RecordingArgs
      {
         #region Fields

         /// <summary>
         /// Value is true(done), false(still recording)
         /// </summary>
         public Boolean Completed;

         /// <summary>
         /// Value is true(completing), false(still recording)
         /// </summary>
         public Boolean Completing;

         public Int64 Count;

         #endregion Fields
      }

      public class StateChangedArgs
      {
         #region Fields

         public State PreviousState;
         public State State;

         #endregion Fields
      }

      #endregion Events

      #region Methods

      #region Public

      /// <summary>
      /// Disposes the managed resources immediately; there is no finalizer path.
      /// </summary>
      public void Dispose()
      {
         Dispose(true);
      }

      /// <summary>
      /// Returns to Stopped, drops any partly received images and reports Completed. It then
      /// switches every client camera back to thumbnails, with false passed to UpdateSubscription.
      /// When the archive has not already been closed, it is closed here without a diagnostics
      /// entry. Needs a prior Start, because it reads m_client.
      /// </summary>
      public void Cancel(bool zipFileClosed)
      {
         CurrentState = State.Stopped;
         m_currentImageFeeds.Clear();
         RaiseRecordingProgressing(false, true);
         // ToDictionary throws ArgumentException if CameraNames contains a duplicate name.
         var description = m_client.CameraNames.ToDictionary(c => c, c => ImageFeedType.Thumbnail);
         m_imageFeedManager.UpdateSubscription(description, false);
         if (!zipFileClosed)
         {
            CloseZipFile();
         }
      }

      /// <summary>
      /// Only acts from Started. It detaches the hub handlers, which also drops the connection, and
      /// freezes the timer. Sets already queued are still written by the pump thread.
      /// </summary>
      public void Pause()
      {
         if (m_disposed || CurrentState != State.Started)
         {
            return;
         }

         UnRegisterCallback();

         m_capturePauseTime = DateTime.Now;
         m_captureTimer.Change(Timeout.Infinite, Timeout.Infinite);
         m_autoLogEnabler.StopLogTracingAsync();
         CurrentState = State.Paused;
      }

      /// <summary>
      /// Only acts from Paused. It reconnects and re-arms the timer with the time still left, and
      /// shifts the start time so that a later pause measures the total recorded time, pauses
      /// excluded.
      /// </summary>
      public void Resume()
      {
         if (m_disposed || CurrentState != State.Paused)
         {
            return;
         }

         m_autoLogEnabler.StartLogTracingAsync();
         // Example: with 10 minutes to record, started at t=0 and paused at t=240 s, recorded is 4
         // minutes and remain is 6 minutes. The start time becomes now minus 4 minutes.
         var recorded = m_capturePauseTime.Subtract(m_captureStartTime);
         var remain = m_client.MinutesToRecord.Subtract(recorded);
         // Clamped because Timer.Change rejects negative due times other than infinite; zero makes
         // the timer fire at once.
         if (remain < TimeSpan.Zero)
         {
            remain = TimeSpan.Zero;
         }
         m_captureStartTime = DateTime.Now.Subtract(recorded);
         m_captureTimer.Change(remain, TimeSpan.FromMilliseconds(Timeout.Infinite));

         RegisterCallback();
         CurrentState = State.Started;
      }

      public void Start(CaptureParams client)
      {
         // Set before the state check, so a following Stop's wait succeeds unless the pump has
         // since reset it to write a set.
         m_queueEmptiedReceived.Set();
         if (m_disposed || CurrentState != State.Stopped)
         {
            return;
         }

         try
         {
            m_client = client;
            // While Starting, the hub callbacks ignore everything; they act only once Started is
            // set at the end.
            CurrentState = State.Starting;

            // Counters restart at zero, so entry numbering and the byte limit apply per capture.
            m_client.GrabbedImagesCount = 0L;
            m_client.GrabbedBytes = 0L;
            RaiseRecordingProgressing(false, false);

            m_autoLogEnabler.StartLogTracingAsync();
            m_pendingImages.Clear();

            m_zipStream = new PositionWrapperStream(m_client.OutputStream);
            m_zipArchive = new ZipArchive(m_zipStream, ZipArchiveMode.Create, true);
            // An empty marker entry named after the request time, as in "_2024-01-31 03.15.00_".
            // hh is the 12-hour clock, so no AM/PM appears. Starting passes AddEntryToZip's state
            // filter.
            var captureFolder = String.Format("_{0}_", m_client.Requested.ToString("yyyy-MM-dd hh.mm.ss"));
            AddEntryToZip(captureFolder, new byte[0]);

            var description = m_client.CameraNames.ToDictionary(c => c, c => m_client.FeedType);
            // Moves every client camera onto the requested feed type before the handlers are
            // attached.
            m_imageFeedManager.UpdateSubscription(description, true);

            // RegisterCallback blocks until the hub connection has started; any failure is logged
            // below and rethrown to the caller.
            RegisterCallback();
            StartTimer(m_client.MinutesToRecord);
            CurrentState = State.Started;
         }
         catch (Exception ex)
         {
            Logger.Current.TraceEvent(TraceEventType.Warning, 0, $"ImageCaptureManager: Exception while trying to start recording: \"{ex}\"");
            throw;
         }
      }

      /// <summary>
      /// Order matters: freeze the timer, detach handlers so no new sets arrive, then wait until
      /// the pump has emptied the queue. Only then are the diagnostics appended and the archive
      /// closed. Cancel finishes the return to Stopped in every case.
      /// </summary>
      public void Stop()
      {
         if (CurrentState == State.Stopped)
         {
            return;
         }

         bool wasZipFileClosed = false;
         try
         {
            m_captureTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            UnRegisterCallback();
            // Blocks until the pump signals that it found the queue empty; the pump resets the
            // event while it writes a set.
            m_queueEmptiedReceived.WaitOne();
         }
         finally
         {
            if (m_disposed)
            {
               m_autoLogEnabler.StopLogTracingForced();
            }
            else
            {
               m_autoLogEnabler.StopLogTracingAsync();
            }
            // With no image written, or once Dispose has begun, diagnostics are skipped and Cancel
            // closes the archive.
            if (!m_disposed && m_client.GrabbedImagesCount > 0L)
            {
               try
               {
                  RaiseRecordingProgressing(true, false);
                  using (MemoryStream diagnosticZipStream = new MemoryStream())
                  {
                     bool generated = DiagnosticZip.GenerateDiagnosticZipFile(diagnosticZipStream, false);
                     // GetBuffer returns the whole underlying array, which may be longer than the
                     // data, so Length bounds the write. force writes the entry whatever the
                     // state.
                     AddEntryToZip("Diagnostics.zip", diagnosticZipStream.GetBuffer(), (int)diagnosticZipStream.Length, true);
                  }
               }
               finally
               {
                  // Stopping is set before closing, so any unforced AddEntryToZip still running is
                  // skipped.
                  CurrentState = State.Stopping;
                  CloseZipFile();
                  wasZipFileClosed = true;
               }
            }
            // The flag tells Cancel whether the archive is already closed.
            Cancel(wasZipFileClosed);
         }
      }

      #endregion Public

      #region Helpers

      /// <summary>
      /// Writes the whole array.
      /// </summary>
      private void AddEntryToZip(String fileName, Byte[] bytes)
      {
         AddEntryToZip(fileName, bytes, bytes.Length);
      }

      /// <summary>
      /// Entries are stored uncompressed. bytesSize lets callers write only the filled prefix of
      /// the shared m_buffer. Unforced writes are skipped silently while Stopped or Stopping;
      /// Starting and Paused still write.
      /// </summary>
      private void AddEntryToZip(String fileName, Byte[] bytes, Int32 bytesSize, bool force = false)
      {
         if (!force)
         {
            if (bytes == null ||
                CurrentState == State.Stopped ||
                CurrentState == State.Stopping)
            {
               return;
            }
         }

         var link = m_zipArchive.CreateEntry(fileName, CompressionLevel.NoCompression);
         using (var stream = link.Open())
         {
            stream.Write(bytes, 0, bytesSize);
         }
      }

      /// <summary>
      /// Disposing a ZipArchive in Create mode writes its central directory to the stream, so the
      /// flush must come after it. Failures are logged, and IOException on close is ignored. Once
      /// Dispose has begun, nothing is closed here.
      /// </summary>
      private void CloseZipFile()
      {
         if (m_disposed)
         {
            return;
         }

         try
         {
            m_zipArchive.Dispose();
            m_client.OutputStream?.Flush();
         }
         catch (Exception ex)
         {
            Logger.Current.TraceEvent(TraceEventType.Warning, 0, $"ImageCaptureManager: Exception while closing image capture ZIP file: \"{ex.Message}\"");
         }

         try
         {
            m_client.OutputStream?.Close();
         }
         catch (IOException)
         {
            // NP
         }
      }

      /// <summary>
      /// m_disposed is set first, so the nested Stop skips the diagnostics and CloseZipFile. The
      /// pump thread is then woken, the events released and the thread given up to one second to
      /// finish.
      /// </summary>
      private void Dispose(Boolean disposing)
      {
         if (m_disposed)
         {
            return;
         }

         m_disposed = true;
         if (!disposing)
         {
            return;
         }

         Stop();

         // Set before Dispose so the pump's WaitAny returns index 0 and the loop sees m_disposed
         // and exits.
         m_instanceDisposed.Set();
         m_instanceDisposed.Dispose();
         m_pendingImageReceived.Dispose();
         m_queueEmptiedReceived.Dispose();

         m_capturingThread.Join(TimeSpan.FromSeconds(1));
         m_captureTimer?.Dispose();
         m_handlerStart?.Dispose();
         m_handlerChunk?.Dispose();
         m_handlerEnd?.Dispose();

         m_hubConnection?.Dispose();
      }

      /// <summary>
      /// Runs on a thread-pool thread. It only asks the subscription manager to stop capture for
      /// the client's token; it changes no state here.
      /// </summary>
      private void OnCaptureTimerElapsed(Object state)
      {
         m_imageFeedManager.StopImageCapture(m_client.Token);
      }

      /// <summary>
      /// Stores one base64 chunk in the wrapper of the same camera kind. Chunks for any other image
      /// count, or with an index outside the array, are dropped. Example: with 3 expected chunks
      /// and indexes 0, 2, 2, 1 arriving, ChunkCount ends at 3, because the repeated 2 overwrites
      /// without counting twice.
      /// </summary>
      private void OnImageFeedModuleReceivedNextImageChunk(ImageChunk imageChunk)
      {
         try
         {
            if (CurrentState != State.Started || m_disposed)
            {
               return;
            }

            // At most one wrapper per kind, so the first match is the only one.
            var imageFeedInfo = m_currentImageFeeds.FirstOrDefault(x => x.ImageFeedInfo.IsLprCamera == imageChunk.IsLprCamera);
            if (imageFeedInfo == null)
            {
               return;
            }

            if (imageChunk.ImageCount != imageFeedInfo.ImageFeedInfo.ImageCount)
            {
               return;
            }

            var chunks = imageFeedInfo.ImageChunks;
            if (chunks == null || imageChunk.Index < 0 || imageChunk.Index >= chunks.Length)
            {
               return;
            }

            var isNewChunk = chunks[imageChunk.Index] == null;
            chunks[imageChunk.Index] = imageChunk.Chunk;
            if (isNewChunk)
            {
               ++imageFeedInfo.ChunkCount;
            }
         }
         catch (ObjectDisposedException)
         {
            // The callback is received on a different thread. The client socket hub, can be
            // disposed while it is trying to receive the callback.
            // ignore the call.
         }
      }

      /// <summary>
      /// Enqueues the current set once the finishing feed has all its chunks and matches the other
      /// kind's image count. Example: LPR done for image 7 while the context wrapper still holds
      /// image 6 returns; the context done for 7 with every chunk then enqueues both.
      /// </summary>
      private void OnImageFeedModuleReceivedDone(ImageFeedInfo imageFeedInfo)
      {
         try
         {
            if (CurrentState != State.Started || m_disposed)
            {
               return;
            }

            var lprCapture = m_currentImageFeeds.FirstOrDefault(x => x.ImageFeedInfo.IsLprCamera);
            var contextCapture = m_currentImageFeeds.FirstOrDefault(x => !x.ImageFeedInfo.IsLprCamera);

            // When both named cameras are subscribed, nothing is enqueued until a wrapper of each
            // kind exists.
            if (m_imageFeedManager.Subscriptions.Contains(HardwareConfiguration.CameraContextName1)
                && m_imageFeedManager.Subscriptions.Contains(HardwareConfiguration.CameraLprName1)
                && (lprCapture == null || contextCapture == null))
            {
               // If we were supposed to receive both kinds of images and received only one, not ready
               return;
            }

            // New callback for image context or lpr
            if (imageFeedInfo.IsLprCamera)
            {
               if (lprCapture == null)
               {
                  // If for some reason the final setting is wrong.
                  return;
               }

               // Will we receive the context image
               if (imageFeedInfo.ImageCount != lprCapture.ImageFeedInfo.ImageCount)
               {
                  return;
               }

               // Is the image completed
               if (lprCapture.ChunkCount != lprCapture.ImageFeedInfo.ImageChunks)
               {
                  return;
               }

               if (contextCapture != null && lprCapture.ImageFeedInfo.ImageCount != contextCapture.ImageFeedInfo.ImageCount)
               {
                  return;
               }
            }
            else
            {
               if (contextCapture == null)
               {
                  // If for some reason the final setting is wrong.
                  return;
               }

               if (imageFeedInfo.ImageCount != contextCapture.ImageFeedInfo.ImageCount)
               {
                  // Wait.
                  return;
               }

               if (contextCapture.ChunkCount != contextCapture.ImageFeedInfo.ImageChunks)
               {
                  // Wait.
                  return;
               }

               if (lprCapture != null && lprCapture.ImageFeedInfo.ImageCount != contextCapture.ImageFeedInfo.ImageCount)
               {
                  // Wait.
                  return;
               }
            }

            var wasEmpty = false;
            lock (m_pendingImageSyncRoot)
            {
               // Only save 2 images max for 1 second. So we dont overflow the memory with images, in
               // case the system is not fast enough to save the images.
               if (m_pendingImages.Count <= 1)
               {
                  var pendingImage = new List<ImageFeedInfoWrapper>();
                  if (lprCapture != null)
                  {
                     pendingImage.Add(lprCapture);
                  }
                  if (contextCapture != null)
                  {
                     pendingImage.Add(contextCapture);
                  }

                  m_pendingImages.Enqueue(pendingImage);
                  wasEmpty = true;
               }
            }

            // Only signalled when something was enqueued, so the pump never wakes for a dropped
            // set.
            if (wasEmpty)
            {
               m_pendingImageReceived.Set();
            }
         }
         catch (ObjectDisposedException)
         {
            // The callback is received on a different thread. The client socket hub, can be
            // disposed while it is trying to receive the callback.
            // ignore the call.
         }
      }

      /// <summary>
      /// Each new image gets a fresh wrapper with an empty slot per expected chunk, replacing the
      /// same-kind wrapper in the list. The old wrapper may still be held by the queue.
      /// </summary>
      private void OnImageFeedModuleReceivedStart(ImageFeedInfo imageFeedInfo)
      {
         try
         {
            if (CurrentState != State.Started || m_disposed)
            {
               return;
            }

            var index = m_currentImageFeeds.FindIndex(x => x.ImageFeedInfo.IsLprCamera == imageFeedInfo.IsLprCamera);
            if (index != -1)
            {
               m_currentImageFeeds[index] = ImageFeedInfoWrapper.New(imageFeedInfo);
            }
            else
            {
               m_currentImageFeeds.Add(ImageFeedInfoWrapper.New(imageFeedInfo));
            }
         }
         catch (ObjectDisposedException)
         {
            // The callback is received on a different thread. The client socket hub, can be
            // disposed while it is trying to receive the callback.
            // ignore the call.
         }
      }

      /// <summary>
      /// Loops until disposed. It signals the queue as empty and waits when there is nothing to do,
      /// otherwise it dequeues one set and writes it.
      /// </summary>
      private void ProcessingThreadPump()
      {
         var onStop = false;
         // WaitAny returns the lowest index when several handles are signalled, so disposal wins
         // over a pending image.
         var waitHandles = new[] { m_instanceDisposed, m_pendingImageReceived };
         while (!m_disposed)
         {
            bool pendingImagesExist;
            lock (m_pendingImageSyncRoot)
            {
               pendingImagesExist = m_pendingImages.Count > 0;
            }

            if (!pendingImagesExist)
            {
               // Lets a waiting Stop continue before this thread blocks.
               m_queueEmptiedReceived.Set();
               var index = WaitHandle.WaitAny(waitHandles);
               // Continuing goes back to the while test, which sees m_disposed and ends the loop.
               if (index == 0)
               {
                  // disposed event
                  continue;
               }
            }

            // Makes Stop wait while this set is being written.
            m_queueEmptiedReceived.Reset();
            try
            {
               List<ImageFeedInfoWrapper> e;
               lock (m_pendingImageSyncRoot)
               {
                  // Rechecked under the lock, because an image signal can outlast the set it
                  // announced.
                  if (m_pendingImages.Count == 0)
                  {
                     continue;
                  }
                  e = m_pendingImages.Dequeue();
               }

               // Once the byte limit has been reached, sets are disposed instead of written.
               if (!onStop)
               {
                  WriteDataToStream(e);
               }
               else
               {
                  e.ForEach(w => w.Dispose());
               }
            }
            catch (Exception)
            {
               // ignored
            }

            // GrabbedBytes counts decoded image bytes plus XML bytes. Passing the limit fires the
            // capture timer at once, which calls OnCaptureTimerElapsed.
            if (m_client.GrabbedBytes > 3800000000L && !onStop)
            {
               // Don't allow more than 3.8Gb of images. Force stop
               onStop = true;
               m_captureTimer.Change(0, Timeout.Infinite);
            }
         }

         // Releases a Stop still waiting; the event may already be disposed by Dispose.
         try
         {
            m_queueEmptiedReceived.Set();
         }
         catch (ObjectDisposedException)
         {
            // ignored
         }
      }

      /// <summary>
      /// Handler exceptions are logged and swallowed, so the pump thread and the control methods
      /// keep going. Reads m_client, so it needs a prior Start.
      /// </summary>
      private void RaiseRecordingProgressing(Boolean generatingZip, Boolean completed)
      {
         try
         {
            var onRecordingProgressing = RecordingProgressing;
            if (onRecordingProgressing != null)
            {
               onRecordingProgressing(this, new RecordingArgs { Count = m_client.GrabbedImagesCount, Completing = generatingZip, Completed = completed });
            }
         }
         catch (Exception ex)
         {
            Logger.Current.TraceEvent(TraceEventType.Warning, 0, "ImageCaptureManager: RaiseRecordingProgressing callback generated an exception: {0}", ex);
         }
      }

      /// <summary>
      /// Raised on whichever thread changed the state, including the pump thread through Pause;
      /// handler exceptions are logged only.
      /// </summary>
      private void RaiseStateChanged(State previousState)
      {
         try
         {
            var onStateChanged = StateChanged;
            if (onStateChanged != null)
            {
               onStateChanged(this, new StateChangedArgs { PreviousState = previousState, State = m_state });
            }
         }
         catch (Exception ex)
         {
            Logger.Current.TraceEvent(TraceEventType.Warning, 0, "ImageCaptureManager: RaiseStateChanged callback generated an exception: {0}", ex);
         }
      }

      private void RegisterCallback()
      {
         UnRegisterCallback();
         if (m_hubConnection == null)
         {
            var route = "/api/signalr";
            // The web app's secure port (443 unless WebAppConfig.SetPortAndScheme set another).
            var host = String.Format("https://{0}:{1}", m_plateReaderHost, WebAppConfig.SecureBasePort);

            m_hubConnection = new HubConnection(host + route);
            m_imageFeedHubProxy = m_hubConnection.CreateHubProxy("ImageFeedHub");
            // Sets TLS 1.2 for the whole process's ServicePointManager, not just this connection.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Logger.Current.TraceEvent(TraceEventType.Information, 0, $"ImageCaptureManager: Registering recording callbacks with route: \"{host + route}\"");
         }

         // Each registration is kept so UnRegisterCallback can detach it.
         m_handlerStart = m_imageFeedHubProxy.On<ImageFeedInfo>("NewImageFeedInfo", OnImageFeedModuleReceivedStart);
         m_handlerChunk = m_imageFeedHubProxy.On<ImageChunk>("NewImageChunk", OnImageFeedModuleReceivedNextImageChunk);
         m_handlerEnd = m_imageFeedHubProxy.On<ImageFeedInfo>("ImageFeedInfoDone", OnImageFeedModuleReceivedDone);
         // WebSockets first, as the unit's own host offers them; the other transports where the host has
         // none (Mono's HttpListener accepts no WebSocket).
         m_hubConnection.Start().Wait();

      }

      /// <summary>
      /// One-shot: an infinite period means the callback runs once at most. The previous timer is
      /// disposed, and the start time is recorded for Resume.
      /// </summary>
      private void StartTimer(TimeSpan duration)
      {
         m_captureStartTime = DateTime.Now;
         m_captureTimer?.Dispose();
         m_captureTimer = new Timer(OnCaptureTimerElapsed, null, duration, TimeSpan.FromMilliseconds(Timeout.Infinite));
      }

      /// <summary>
      /// Decodes each chunk in order and appends it to m_buffer; size is the total bytes copied.
      /// Example: chunks decoding to 1,000 and 500 bytes give size 1,500. Returns false as soon as
      /// a chunk would not fit. A null or malformed chunk throws, and WriteDataToStream answers
      /// that by pausing.
      /// </summary>
      private Boolean TryCopyChunksToBuffer(String[] chunks, out Int32 size)
      {
         size = 0;
         foreach (var chunk in chunks)
         {
            var l = Convert.FromBase64String(chunk);
            if (l.Length > m_buffer.Length - size)
            {
               return false;
            }

            Array.Copy(l, 0, m_buffer, size, l.Length);
            size += l.Length;
         }

         return true;
      }

      /// <summary>
      /// Safe to call repeatedly. It also disposes the hub connection, so Pause drops it and Resume
      /// reconnects.
      /// </summary>
      private void UnRegisterCallback()
      {
         if (m_handlerStart != null)
         {
            m_handlerStart.Dispose();
            m_handlerStart = null;
         }
         if (m_handlerChunk != null)
         {
            m_handlerChunk.Dispose();
            m_handlerChunk = null;
         }
         if (m_handlerEnd != null)
         {
            m_handlerEnd.Dispose();
            m_handlerEnd = null;
         }
         m_hubConnection?.Dispose();
         m_hubConnection = null;
      }

      /// <summary>
      /// Writes one set as numbered entries, then adds the written bytes to GrabbedBytes and
      /// reports progress. A set with fewer feeds than active subscriptions is discarded without a
      /// number.
      /// </summary>
      private void WriteDataToStream(List<ImageFeedInfoWrapper> feedInfoArgs)
      {
         if (feedInfoArgs == null)
         {
            return;
         }

         try
         {
            if (feedInfoArgs.Count < m_imageFeedManager.Subscriptions.Count)
            {
               return;
            }

            // Incremented before the names are built, so the first set is numbered 1.
            m_client.GrabbedImagesCount++;
            var bytesReceived = 0L;
            // "0000#" pads to five digits: image 7 becomes "00007 - LPR.png".
            var lprFileName = String.Format("{0:0000#} - LPR.png", m_client.GrabbedImagesCount);
            var contextFileName = String.Format("{0:0000#} - Context.jpg", m_client.GrabbedImagesCount);
            var xmlFileName = String.Format("{0:0000#} - Description.xml", m_client.GrabbedImagesCount);

            // Save LPR image, if any
            var lprCapture = feedInfoArgs.FirstOrDefault(o => o.ImageFeedInfo.IsLprCamera);
            if (lprCapture != null)
            {
               Int32 index;
               if (TryCopyChunksToBuffer(lprCapture.ImageChunks, out index))
               {
                  AddEntryToZip(lprFileName, m_buffer, index);
                  bytesReceived += index;
                  Logger.Current.TraceEvent(TraceEventType.Verbose, 0, String.Format("ImageCaptureManager: Writing '{0}' to zip stream ({1} bytes).", lprFileName, index));
               }
               else
               {
                  Logger.Current.TraceEvent(TraceEventType.Warning, 0, String.Format("ImageCaptureManager: Image '{0}' exceeds the buffer size and was skipped.", lprFileName));
               }
            }

            // Save Context image, if any
            var contextCapture = feedInfoArgs.FirstOrDefault(o => !o.ImageFeedInfo.IsLprCamera && o.ImageFeedInfo.CameraName.IndexOf("Context", StringComparison.InvariantCultureIgnoreCase) != -1);
            if (contextCapture != null)
            {
               Int32 index;
               if (TryCopyChunksToBuffer(contextCapture.ImageChunks, out index))
               {
                  AddEntryToZip(contextFileName, m_buffer, index);
                  bytesReceived += index;
                  Logger.Current.TraceEvent(TraceEventType.Verbose, 0, String.Format("ImageCaptureManager: Writing '{0}' to zip stream ({1} bytes).", contextFileName, index));
               }
               else
               {
                  Logger.Current.TraceEvent(TraceEventType.Warning, 0, String.Format("ImageCaptureManager: Image '{0}' exceeds the buffer size and was skipped.", contextFileName));
               }
            }

            // Save XML metadata, if any
            if (lprCapture != null)
            {
               // The XML entry is written only with an LPR capture; each custom field becomes one
               // key/value analytics item.
               var analytics = new List<AnalyticsXml>();
               foreach (var item in lprCapture.ImageFeedInfo.CustomFields)
               {
                  analytics.Add(new AnalyticsXml { Key = item.Key, Value = item.Value });
               }

               var imageFeed = new ImageInfoXml
               {
                  Timestamp = lprCapture.ImageFeedInfo.Timestamp,
                  Timespan = lprCapture.ImageFeedInfo.TimeSpan.Ticks,
                  PlateNumber = lprCapture.ImageFeedInfo.LprRead,
                  PlateState = lprCapture.ImageFeedInfo.State,
                  Analytics = analytics,
                  ThumbnailPoints = (from p in lprCapture.ImageFeedInfo.ThumbnailPoints
                                     select new Lantedor.Geometry.Point2D(p.X, p.Y)).ToList()
               };

               var sb = new StringBuilder();

               using (var sw = new StringWriter(sb))
               {
                  ImageInfoSerializer.Serialize(sw, imageFeed);
               }
               var bytesFeed = Encoding.UTF8.GetBytes(sb.ToString());

               AddEntryToZip(xmlFileName, bytesFeed);
               // Counts encoded XML bytes, the same way the images count decoded bytes.
               bytesReceived += bytesFeed.Length;
               Logger.Current.TraceEvent(TraceEventType.Verbose, 0, String.Format("ImageCaptureManager: Writing '{0}' to zip stream ({1} bytes).", xmlFileName, bytesFeed.Length));
            }

            m_client.GrabbedBytes += bytesReceived;
            RaiseRecordingProgressing(false, false);
         }
         catch (Exception e)
         {
            // Any failure, including an entry skipped for state, pauses the capture from the pump
            // thread and logs the message.
            Pause();
            Logger.Current.TraceEvent(TraceEventType.Warning, 0, "ImageCaptureManager: There was an error while saving images to zip. Pausing image grabbing. Error is: {0}", e.Message);
         }
      }

      #endregion Helpers

      #endregion Methods

      #region Classes

      /// <summary>
      /// Needed so that we can know when chunks of an image have not been totally transferred.
      /// </summary>
      internal sealed class ImageFeedInfoWrapper : IDisposable
      {
         #region Fields

         /// <summary>
         /// Makes a second Dispose a no-op.
         /// </summary>
         private Boolean m_disposed;

         #endregion Fields

         #region Properties

         /// <summary>
         /// Number of distinct chunk indexes filled so far; the image is complete when it equals
         /// ImageFeedInfo.ImageChunks.
         /// </summary>
         public Int32 ChunkCount
         {
            get;
            set;
         }

         public ImageFeedInfo ImageFeedInfo
         {
            get;
            private set;
         }

         /// <summary>
         /// One slot per expected chunk, null until that chunk arrives; set to null on dispose.
         /// </summary>
         public String[] ImageChunks
         {
            get;
            set;
         }

         #endregion Properties

         #region Constructors

         /// <summary>
         /// The array is sized from the declared chunk count, so chunk indexes are checked against
         /// it.
         /// </summary>
         private ImageFeedInfoWrapper(ImageFeedInfo imageFeedInfo)
         {
            ImageFeedInfo = imageFeedInfo;
            ImageChunks = new String[ImageFeedInfo.ImageChunks];
            ChunkCount = 0;
         }

         #endregion Constructors

         #region Methods

         #region Public

         public void Dispose()
         {
            Dispose(true);
         }

         #endregion Public

         #region Helpers

         /// <summary>
         /// Releases the chunk strings only; the ImageFeedInfo is kept.
         /// </summary>
         private void Dispose(Boolean disposing)
         {
            if (m_disposed)
            {
               return;
            }

            m_disposed = true;
            if (!disposing)
            {
               return;
            }

            ImageChunks = null;
         }

         #endregion Helpers

         /// <summary>
         /// The only way to create a wrapper, since the constructor is private.
         /// </summary>
         public static ImageFeedInfoWrapper New(ImageFeedInfo imageFeedInfo)
         {
            return new ImageFeedInfoWrapper(imageFeedInfo);
         }

         #endregion Methods
      }

      /// <summary>
      /// Stopped is the default value. Start goes Stopped, Starting, Started; Pause and Resume
      /// switch between Started and Paused; Stop with images goes through Stopping before Cancel
      /// sets Stopped.
      /// </summary>
      public enum State
      {
         Stopped,
         Starting,
         Paused,
         Started,
         Stopping
      }

      #endregion Classes
   }
}
