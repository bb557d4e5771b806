using System.Collections.Generic;
using QualaZo.Common.Utilities.Events;

namespace QualaZo.Common.Utilities.Messages
{
	/// <summary>
	/// Interface for implementing a message system with history.
	/// </summary>
	public interface IMessageProvider : IProvider<IMessageListener>
	{
		/// <summary>
		/// Event to signal when message has changed.
		/// </summary>
		event ProviderEventArgsDelegate<IMessageProvider, MessageEventArgs>
			_messageChanged;

		/// <summary>
		/// Returns the current message.
		/// </summary>
		Message Message { get; }

		/// <summary>
		/// Gets a list of messages for a given category.
		/// </summary>
		/// <param name="pCategories">List of message categories to fetch history for.</param>
		/// <returns>List of messages in chronological order.</returns>
		List<Message> GetMessagesFromHistory(
			string[] pCategories);
	}
}
