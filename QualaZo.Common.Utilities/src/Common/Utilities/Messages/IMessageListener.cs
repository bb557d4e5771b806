using QualaZo.Common.Utilities.Events;

namespace QualaZo.Common.Utilities.Messages
{
	/// <summary>
	/// Interface for a listener of IMessageProvider.
	/// </summary>
	public interface IMessageListener : IListener
	{
		/// <summary>
		/// Called by the message provider when a new message is published.
		/// </summary>
		/// <param name="source">Source (sender) of the HandleMessageChanged event.</param>
		/// <param name="e">MessageEventArgs object containing the evennt.</param>
		void HandleMessageChanged(IMessageProvider source, MessageEventArgs e);
	}
}
