using System;

namespace Lantedor.Updater.Shared.Messaging.Service
{
	/// <summary>
	/// Response to a rollback request
	/// </summary>
	[Serializable]
	[MessageType(Id = 8196)]
	public sealed class RollbackResponse : MobileSharpResponse
	{
		#region Properties

		public override bool CanBeOffline
		{
			get
			{
				return true;
			}
		}

		#endregion
	}
}
