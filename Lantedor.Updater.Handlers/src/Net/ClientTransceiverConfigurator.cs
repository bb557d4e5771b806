/*
 * Places a static decorator, held separately for each message type, in front of a transceiver, or
 * returns the transceiver unchanged when none is set.
 */
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Net;

namespace Lantedor.Updater.Handlers.Net
{
  
  public static class ClientTransceiverConfigurator<TMessage> where TMessage : class, IUpdaterMessage
  {
    public static IClientTransceiverDecorator<TMessage> ClientTransceiverDecorator { get; set; }


    public static IClientTransceiver<TMessage> Configure(IClientTransceiver<TMessage> clientTransceiver)
    { 
      if (ClientTransceiverDecorator == null)
      {
        return clientTransceiver;
      }

      // The single decorator is rewired on each call, so the last transceiver passed in wins.
      ClientTransceiverDecorator.SetWrappedTransceiver(clientTransceiver);
      return ClientTransceiverDecorator;
    }
  }
}
