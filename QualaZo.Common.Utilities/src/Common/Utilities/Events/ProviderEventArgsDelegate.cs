using System;

namespace QualaZo.Common.Utilities.Events
{
	/// <summary>
	/// Event handler delegate.
	/// </summary>
	/// <typeparam name="TProvider">Provider.</typeparam>
	/// <typeparam name="TEventArgs">Event arguments.</typeparam>
	/// <param name="pProvider">Source of the event.</param>
	/// <param name="pEventArgs">Event arguments.</param>
	[Serializable]
	public delegate void ProviderEventArgsDelegate<in TProvider, in TEventArgs>(TProvider pProvider, TEventArgs pEventArgs)
		where TProvider : class
		where TEventArgs : EventArgs;
}
