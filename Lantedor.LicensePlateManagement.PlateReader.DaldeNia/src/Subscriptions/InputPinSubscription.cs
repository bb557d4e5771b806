using System;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities;

namespace Lantedor.LicensePlateManagement.PlateReader.DaldeNia.Subscriptions
{
  /// <summary>
  /// This is the subscription to InputPin events.
  /// </summary>
  internal class InputPinSubscription
  {
    /// <summary>
    /// Gets or sets the event handler.
    /// </summary>
    public Action<IInputPin, InputPinState> EventHandler
    {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the event sender.
    /// </summary>
    public IInputPin EventSender
    {
      get;
      set;
    }
  }
}
