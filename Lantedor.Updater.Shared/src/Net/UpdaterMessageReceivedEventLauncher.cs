using System;
using System.Collections.Generic;
using System.Threading;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Messaging.Serialization;

namespace Lantedor.Updater.Shared.Net
{
	#region MessageReceivedEventLauncher

	/// <summary>
	/// This class runs in its own thread and is responsible for handling the queue
	/// of messages and raises the messages received event on a thread independent
	/// of the network.
	/// </summary>
	internal sealed class UpdaterMessageReceivedEventLauncher : IDisposable
	{
		#region Construction

		/// <summary>
		/// Default constructor.
		/// </summary>
		public UpdaterMessageReceivedEventLauncher()
		{
			m_bufferedMessages = new Queue<List<IUpdaterMessage>>();
			m_messagesAvailable = new AutoResetEvent(false);

			ThreadPool.QueueUserWorkItem((_) => DequeueMessageWorkItem());
		}

		#endregion

		#region Public Events

		/// <summary>
		/// The MessageReceived event.
		/// </summary>
		public event EventHandler<MessagesReceivedEventArgs> MessagesReceived;

		#endregion

		#region IDisposable Implementation

		/// <summary>
		/// This method is for the most part a copy / paste of MSDN
		/// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpref/html/frlrfsystemidisposableclasstopic.asp
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Called when the object is disposed
		/// </summary>
		/// <param name="disposing">Flag indicating whether the object is disposing</param>
		private void Dispose(bool disposing)
		{
			if (m_disposed) return;

			if (!disposing) return;

			// Dispose managed resources
			lock (m_bufferedMessagesSyncRoot)
			{
				m_disposed = true;
				m_messagesAvailable.Set();
				m_messagesAvailable.Close();
				m_bufferedMessages.Clear();
			}
		}

		/// <summary>
		/// Called to dequeue a message and raise an event
		/// </summary>
		private void DequeueMessageWorkItem()
		{
			try
			{
				while (!m_disposed)
				{
					List<IUpdaterMessage> messages;

					// Dequeue message
					lock (m_bufferedMessagesSyncRoot)
					{
						messages = m_bufferedMessages.Count > 0 ? m_bufferedMessages.Dequeue() : null;
					}

					if (messages == null)
					{
						m_messagesAvailable.WaitOne();
					}
					else
					{
						try
						{
							// Notify the receiver
							RaiseMessagesReceived(messages);
						}
						catch (Exception ex)
						{
							Logger.Instance.WriteError(TraceSourceType.UpdaterService, string.Format("An unhandled occured while processing messages: {0}", ex.Message));
						}
					}
				}
			}
			catch (ThreadAbortException)
			{
				// The AppDomain is being shut down
			}
			catch (ObjectDisposedException)
			{
				// Disposed while waiting for messages
			}
		}

		/// <summary>
		/// Raises the <see cref="MessagesReceived"/> event.
		/// </summary>
		/// <param name="messages"> The list of newly received messages.</param>
		private void RaiseMessagesReceived(IEnumerable<IUpdaterMessage> messages)
		{
			if (MessagesReceived != null)
			{
				MessagesReceived(this, new MessagesReceivedEventArgs(messages));
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Called to notify of messages being available
		/// </summary>
		/// <param name="messages">Newly received messages</param>
		public void QueueNewMessages(IEnumerable<IUpdaterMessage> messages)
		{
			if (m_disposed) throw new ObjectDisposedException("instance has been disposed");

			lock (m_bufferedMessagesSyncRoot)
			{
				m_bufferedMessages.Enqueue(new List<IUpdaterMessage>(messages));
			}
			m_messagesAvailable.Set();
		}

		#endregion

		#region Fields

		/// <summary>
		/// Buffer of messages pending
		/// </summary>
		private readonly Queue<List<IUpdaterMessage>> m_bufferedMessages;

		/// <summary>
		/// Synchronization object for messages thread safety
		/// </summary>
		private readonly object m_bufferedMessagesSyncRoot = new object();

		/// <summary>
		/// Flag indicating whether the object is disposed
		/// </summary>
		private bool m_disposed;

		/// <summary>
		/// Event used to indicate that messages have arrived
		/// </summary>
		private readonly AutoResetEvent m_messagesAvailable;

		#endregion
	}

	#endregion
}
