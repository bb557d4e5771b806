using System;

namespace Lantedor.Updater.Shared.Messaging.Service
{
	/// <summary>
	/// Response to a synchronization request
	/// </summary>
	[Serializable]
	[MessageType(Id = 8201)]
	public class SynchronizationResponse : MobileSharpResponse
	{
	}
}
