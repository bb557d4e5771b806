/*
 * Named input pin with an entity number; its event reports the pin and its new state.
 */
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities
{
	public interface IInputPin
	{
		string Name { get; }
		InputPinState State { get; set; }
		int EntityNbr { get; }
		event Action<IInputPin, InputPinState> InputPinStateChanged;
	}
}
