using System;

namespace QualaZo.Common.Utilities.Events
{
	/// <summary>
	/// Event handler delegate.
	/// </summary>
	/// <typeparam name="TProvider">Provider.</typeparam>
	/// <typeparam name="TArgs">Type of arguments of the event.</typeparam>
	/// <param name="pProvider">Source of the event.</param>
	/// <param name="pArgs">Arguments of the event.</param>
	[Serializable]
	public delegate void ProviderDelegate<in TProvider, in TArgs>(TProvider pProvider, TArgs pArgs)
		where TProvider : class;
}
