/*
 * Update reply, type 8202, carrying only the base RequestId, Succeeded and Failure attributes.
 */
using System;

namespace Lantedor.Updater.Shared.Messaging.Service
{
	#region UpdateResponse

	/// <summary>
	/// Response to a update request
	/// </summary>
	[Serializable]
	[MessageType(Id = 8202)]
	public sealed class UpdateResponse : MobileSharpResponse
	{
		#region Properties

		/// <summary>
		/// May be treated while disconnected, unlike the base default.
		/// </summary>
		public override bool CanBeOffline
		{
			get
			{
				return true;
			}
		}

		#endregion
	}

	#endregion
}
