/*
 * Payload-free ping message, type 8449, that Ping sends before waiting for a PongReply.
 */
using System;

namespace Lantedor.Updater.Shared.Messaging.Service
{
	#region PingRequest

	/// <summary>
	/// Ping request
	/// </summary>
	[Serializable]
	[MessageType(Id = 8449)]
	public sealed class PingRequest : UpdaterMessage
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
