namespace QualaZo.Common.Utilities.Events
{
	/// <summary>
	/// Interface for a provider which publishes events.
	/// </summary>
	/// <typeparam name="TListener">Event listeners in accepted in this interface.</typeparam>
	public interface IProvider<in TListener>
		where TListener : IListener
	{
		/// <summary>
		/// Adds a listener to the provider.
		/// </summary>
		/// <param name="pListener">Listener to add.</param>
		void Add(TListener pListener);

		/// <summary>
		/// Removes a given listener from the provider.
		/// </summary>
		/// <param name="pListener">Listener to remove.</param>
		void Remove(TListener pListener);
	}
}
