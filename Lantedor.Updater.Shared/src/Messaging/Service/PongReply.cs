/*
 * Payload-free reply, type 8450, that Ping.ProcessPingRequest sends back when a PingRequest
 * arrives.
 */
using System;

namespace Lantedor.Updater.Shared.Messaging.Service
{
	#region PongReply

	/// <summary>
	/// Pong reply
	/// </summary>
	[Serializable]
	[MessageType(Id = 8450)]
	public sealed class PongReply : UpdaterMessage
	{
		#region Properties

		/// <summary>
		/// Not treated while disconnected.
		/// </summary>
		public override bool CanBeOffline
		{
			get
			{
				return false;
			}
		}

		#endregion
	}

	#endregion
}
