/*
 * Tracks one recognition job through its states: Created, optionally WaitingInQueue, InProcess,
 * then one final state of ProcessingCompleted, CancelledInQueue or MissingInAction. Each internal
 * transition checks the current state and throws when called out of order. The three final
 * transitions share one lock, set the state, signal the manual-reset event that EndLpr blocks on
 * and then run the supplied callback. Cancel and DieOnTheFieldOfHonnor release the image
 * themselves, and after a completed run ReleaseImage does it.
 */
using System;
using System.Threading;
using QualaZo.Common.Utilities;

namespace QualaZo.LPR.Interface
{
	/// <summary>
	/// Stores the results of the call to Lpr.BeginLpr.
	/// Implements IAsyncResult so that Lpr.EndLpr can be called from the asyncCallback provided to Lpr.BeginLpr.
	/// </summary>
	public class LprResult : IAsyncResult, IDisposable
	{
		/// <summary>
		/// Inputs to LPR.
		/// </summary>
		private readonly LprArguments m_LprArguments;

		/// <summary>
		/// The callback supplied when BeginLpr was called.
		/// </summary>
		private readonly AsyncCallback m_asyncCallback;

		/// <summary>
		/// Signaled when LPR is completed, canceled, or no processing is done.
		/// </summary>
		private readonly ManualResetEvent m_waitHandle = new ManualResetEvent(false);

		/// <summary>
		/// Lock to control access to m_waitHandle and m_asyncCallback.
		/// </summary>
		private readonly object m_lock = new object();

		/// <summary>
		/// Whether this instance has been disposed or not.
		/// </summary>
		private Boolean m_disposed;

		/// <summary>
		/// Stores the LPR image to be processed; null for a result built completed.
		/// </summary>
		public ISimpleImage LprImage
		{
			get
			{
				return m_LprArguments?.LprImage;
			}
		}

		/// <summary>
		/// Corresponds to index in the VideoProcessingSettings.LprCameras file; -1 for a result built completed.
		/// </summary>
		public int CameraId
		{
			get
			{
				return m_LprArguments?.CameraId ?? -1;
			}
		}

		/// <summary>
		/// Same as BeginLpr's asyncState parameter.
		/// </summary>
		public object AsyncState
		{
			get;
			private set;
		}

		/// <summary>
		/// Used to wait on the signaling of m_waitHandle.
		/// </summary>
		public WaitHandle AsyncWaitHandle
		{
			get
			{
				return m_waitHandle;
			}
		}

		/// <summary>
		/// Always false indicating asynchronous operation.
		/// </summary>
		public bool CompletedSynchronously
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Whether m_waitHandle is signaled.
		/// </summary>
		public bool IsCompleted
		{
			get
			{
				// This is derived from State rather than from the wait handle, so it turns true as
				// soon as a final state is assigned inside the lock, before the event is set.
				return State == LprResultState.ProcessingCompleted ||
					   State == LprResultState.CancelledInQueue ||
					   State == LprResultState.MissingInAction;
			}
		}

		/// <summary>
		/// ImageInfo containing LPR results.
		/// </summary>
		public ImageInfo ImageInfo
		{
			get;
			private set;
		}

		/// <summary>
		/// LPR result state.
		/// </summary>
		public LprResultState State
		{
			get;
			private set;
		}

		/// <summary>
		/// Accessor for m_LprArguments.
		/// </summary>
		public LprArguments LprArguments
		{
			get
			{
				return m_LprArguments;
			}
		}

		/// <summary>
		/// Constructs a new LprResult.
		/// </summary>
		/// <param name="lprArguments">Inputs to LPR.</param>
		/// <param name="asyncCallback">The callback supplied when BeginLpr was called.</param>
		/// <param name="asyncState">Same as Lpr.BeginLpr's asyncState parameter.</param>
		internal LprResult(LprArguments lprArguments, AsyncCallback asyncCallback, object asyncState)
		{
			m_LprArguments = lprArguments;
			AsyncState = asyncState;
			// Starting at Created means only WaitInQueue or BeginLpr is accepted as the next
			// transition.
			State = LprResultState.Created;
			m_asyncCallback = asyncCallback;
		}

		/// <summary>
		/// Constructs a new LprResult that is completed.
		/// </summary>
		public LprResult(ImageInfo imageInfo, object asyncState)
		{
			ImageInfo = imageInfo;
			AsyncState = asyncState;
			// This instance starts in a final state, so every internal transition method rejects
			// it by throwing.
			State = LprResultState.ProcessingCompleted;
			m_waitHandle.Set();
		}

		/// <summary>
		/// Releases resources used by this instance.
		/// </summary>
		public void Dispose()
		{
			System.GC.SuppressFinalize(this);
			Dispose(true);
		}

		/// <summary>
		/// Releases resources used by this instance.
		/// </summary>
		/// <param name="disposing">Whether this instance is disposing its resources.</param>
		private void Dispose(bool disposing)
		{
			if (!m_disposed)
			{
				if (disposing)
				{
					// The finalizer passes false, so the event is closed only through an explicit
					// Dispose call.
					m_waitHandle.Close();
				}
			}
			// The flag is set unconditionally, so repeated Dispose calls close the event at most
			// once.
			m_disposed = true;
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~LprResult()
		{
			Dispose(false);
		}

		/// <summary>
		/// Waits for LPR to complete or cancel and returns the results if completed.
		/// </summary>
		/// <returns>ImageInfo containing LPR results if completed, otherwise null.</returns>
		public ImageInfo EndLpr()
		{
			// This blocks until one of the three final transitions sets the event. A cancelled or
			// lost job then returns null, so null means there is no recognition output rather than
			// an empty one.
			m_waitHandle.WaitOne();
			if (State == LprResultState.ProcessingCompleted)
			{
				return ImageInfo;
			}
			return null;
		}
		
		/// <summary>
		/// If LPR processing has completed, release the image because it's our responsibility.
		/// </summary>
		public void ReleaseImage()
		{
			// Cancel and DieOnTheFieldOfHonnor already release the image themselves, so releasing
			// here only after completion gives each path a single release. In any other state this
			// call does nothing.
			if (State == LprResultState.ProcessingCompleted)
			{
				m_LprArguments?.ReleaseImage();
			}
		}

		/// <summary>
		/// Marks this instance as completed upon completion of LPR.
		/// </summary>
		/// <param name="imageInfo">The ImageInfo that contains LPR results.</param>
		internal void Complete(ImageInfo imageInfo)
		{
			// Only an in-process job can complete. For example, calling Complete on a job still
			// WaitingInQueue throws and leaves its state unchanged.
			if (State != LprResultState.InProcess)
			{
				throw new Exception("LprResult.Complete called while State is " + State);
			}
			lock (m_lock)
			{
				// Set the result.
				ImageInfo = imageInfo;

				// Set the state.
				State = LprResultState.ProcessingCompleted;

				// Notify Lpr.EndLpr to continue.
				m_waitHandle.Set();

				// Notify caller.
				if (m_asyncCallback != null)
				{
					// The callback runs inside the lock and after the event is set, so it may
					// call EndLpr without blocking.
					m_asyncCallback(this);
				}
			}
		}

		/// <summary>
		/// Marks this instance as cancelled awaiting for LPR availability.
		/// </summary>
		internal void Cancel()
		{
			// Cancellation is allowed only while the job is queued. Once BeginLpr has moved it to
			// InProcess, it must end through Complete or DieOnTheFieldOfHonnor.
			if (State != LprResultState.WaitingInQueue)
			{
				throw new Exception("LprResult.Cancel called while State is " + State);
			}
			// Inside the lock the image is released before the callback runs, so the callback
			// already sees the final CancelledInQueue state.
			lock (m_lock)
			{
				// Set the state.
				State = LprResultState.CancelledInQueue;

				// Release the image.
				m_LprArguments.ReleaseImage();

				// Notify Lpr.EndLpr to continue.
				m_waitHandle.Set();

				// Notify caller.
				if (m_asyncCallback != null)
				{
					m_asyncCallback(this);
				}
			}
		}

		/// <summary>
		/// Marks this instance as dead in a fire hole during LPR processing.
		/// </summary>
		internal void DieOnTheFieldOfHonnor()
		{
			if (State != LprResultState.InProcess)
			{
				// This uses the same guard as Complete. The job ends in MissingInAction with its
				// image released and ImageInfo left unset.
				throw new Exception("LprResult.DieOnTheFieldOfHonnor called while State is " + State);
			}
			lock (m_lock)
			{
				// Set the state.
				State = LprResultState.MissingInAction;

				// Release the image.
				m_LprArguments.ReleaseImage();

				// Notify Lpr.EndLpr to continue.
				m_waitHandle.Set();

				// Notify caller.
				if (m_asyncCallback != null)
				{
					m_asyncCallback(this);
				}
			}
		}

		/// <summary>
		/// Marks this instance as waiting in the queue after entering Lpr.BeginLpr.
		/// </summary>
		internal void WaitInQueue()
		{
			// Only a fresh job can enter the queue. A second call throws because the state is
			// already WaitingInQueue.
			if (State != LprResultState.Created)
			{
				throw new Exception("LprResult.WaitInQueue called while State is " + State);
			}
			State = LprResultState.WaitingInQueue;
		}

		/// <summary>
		/// Marks this instance as in process after removal from the queue.
		/// </summary>
		internal void BeginLpr()
		{
			// Both Created and WaitingInQueue are accepted, so a job can start processing directly
			// without ever being queued.
			if (State != LprResultState.Created && State != LprResultState.WaitingInQueue)
			{
				throw new Exception("LprResult.BeginLpr called while State is " + State);
			}
			State = LprResultState.InProcess;
		}
	}
}
