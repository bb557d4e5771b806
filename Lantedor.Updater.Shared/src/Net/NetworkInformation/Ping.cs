using System;
using System.Threading;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging.Serialization;
using Lantedor.Updater.Shared.Messaging.Service;
using Lantedor.Updater.Shared.Net;

namespace Lantedor.Updater.Shared.Net.NetworkInformation
{
	#region Helper classes

	/// <summary>
	/// Keeps track of connection state using a Ping/Pong mechanism 
	/// The endpoint indicates a connection timed out when pong messages dont reach the
	/// ping sender 
	/// </summary>
	internal sealed class Ping : IDisposable
	{
		#region Construction

		/// <summary>
		/// Static constructor
		/// </summary>
		static Ping()
		{
			DefaultPingInterval = TimeSpan.FromSeconds(15);
			DefaultPongResponseTimeout = TimeSpan.FromSeconds(15);
		}

		/// <summary>
		/// Constructor that uses the default ping interval and response timeout
		/// </summary>
		/// <param name="endpoint">Destination connection endpoint</param>
		public Ping(IEndpoint endpoint)
			: this(endpoint, DefaultPingInterval, DefaultPongResponseTimeout)
		{
		}

		/// <summary>
		/// Constructor that allows to specify ping interval and different reponse timeouts
		/// </summary>
		/// <param name="endpoint">Destination connection endpoint</param>
		/// <param name="interval">Time between Ping</param>
		/// <param name="pongTimeout">Timeout waiting for an incoming Pong</param>
		public Ping(IEndpoint endpoint, TimeSpan interval,  TimeSpan pongTimeout)
		{
			m_endpoint = endpoint;
			m_interval = interval;
			m_pongTimeout = pongTimeout;

			m_pingTimer = new Timer(OnPing, null, Timeout.Infinite, Timeout.Infinite);
			m_pingRequestSerializer = new MessageSerializer<PingRequest>(new PingRequest());
			m_pongRequestSerializer = new MessageSerializer<PongReply>(new PongReply());
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the default value for time between pings
		/// </summary>
		public static TimeSpan DefaultPingInterval { get; set; }

		/// <summary>
		/// Gets or sets the default value for time to wait for a pong response
		/// </summary>
		public static TimeSpan DefaultPongResponseTimeout { get; set; }

		#endregion

		#region Events

		/// <summary>
		/// Event used to declare the connection has timed out
		/// </summary>
		public event EventHandler<EventArgs> ConnectionTimedOut;

		#endregion

		#region IDisposable Implementation

		public void Dispose()
		{
			Dispose(true);
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Called when the ping timer timed out
		/// </summary>
		/// <param name="state">Context</param>
		private void OnPing(object state)
		{
			SendPing();
		}

		/// <summary>
		/// Raises the <see cref="ConnectionTimedOut"/> event.
		/// </summary>
		private void RaiseConnectionTimedOut()
		{
			if (ConnectionTimedOut != null)
			{
				ConnectionTimedOut(this, new EventArgs());
			}
		}

		/// <summary>
		/// Schedule a new ping
		/// </summary>
		private void ScheduleNextPing()
		{
			m_pingTimer.Change(m_interval, TimeSpan.FromMilliseconds(-1));
		}

		/// <summary>
		/// Called to send a Ping
		/// </summary>
		private void SendPing()
		{
			try
			{
				m_pongReceivedEvent.Reset();
				m_endpoint.SendData(m_pingRequestSerializer.Bytes);
				if (!m_pongReceivedEvent.WaitOne(m_pongTimeout))
				{
					Logger.Instance.WriteInfo(string.Format("Pong message has not been received within {0} sec.", m_pongTimeout.TotalSeconds));
					ThreadPool.QueueUserWorkItem((_) => RaiseConnectionTimedOut());
				}
				else
				{
					ScheduleNextPing();
				}
			}
            //Socket Is closed for writing, over.
            catch (ObjectDisposedException) { }
			catch (Exception ex)
			{
                Logger.Instance.WriteInfo(string.Format("An error occurred when trying to send ping message: {0}", ex.Message));
                ThreadPool.QueueUserWorkItem((_) => RaiseConnectionTimedOut());
			}
		}

		/// <summary>
		/// Called when the ping object is disposed
		/// </summary>
		/// <param name="disposing">Flag indicating whether the object is disposing</param>
		private void Dispose(bool disposing)
		{
			if (m_disposed) return;

			m_disposed = true;

			if (!disposing) return;

			// Dispose managed resources
			m_pingTimer.Change(Timeout.Infinite, Timeout.Infinite);
			m_pingTimer.Dispose();

			m_pongReceivedEvent.Close();
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Force the connection to sent PingRequests that the other peer will respond to
		/// with a pong response
		/// </summary>
		public void Start()
		{
			ScheduleNextPing();
		}

		/// <summary>
		/// Raised when a ping request arrives
		/// </summary>
		public void ProcessPingRequest(PingRequest pingRequest)
		{
			m_endpoint.SendData(m_pongRequestSerializer.Bytes);
		}

		/// <summary>
		/// Raised when a pong reply arrives
		/// </summary>
		public void ProcessPongReply(PongReply pongReply)
		{
			m_pongReceivedEvent.Set();
		}

		#endregion

		#region Fields

		/// <summary>
		/// Destination connection endpoint
		/// </summary>
		private readonly IEndpoint m_endpoint;

		/// <summary>
		/// Time between pings
		/// </summary>
		private readonly TimeSpan m_interval;

		/// <summary>
		/// Serialized ping request
		/// </summary>
		private readonly MessageSerializer<PingRequest> m_pingRequestSerializer;

		/// <summary>
		/// Timer used to schedule pings
		/// </summary>
		private readonly Timer m_pingTimer;

		/// <summary>
		/// Serialized pong reply
		/// </summary>
		private readonly MessageSerializer<PongReply> m_pongRequestSerializer;

		/// <summary>
		/// Timeout waiting for an incoming pong
		/// </summary>
		private readonly TimeSpan m_pongTimeout;

		/// <summary>
		/// Flag indicating whether the object is disposed
		/// </summary>
		private bool m_disposed;

		/// <summary>
		/// Event used to indicate that a pong has arrived
		/// </summary>
		private readonly ManualResetEvent m_pongReceivedEvent = new ManualResetEvent(false);

		#endregion
	}

	#endregion
}
